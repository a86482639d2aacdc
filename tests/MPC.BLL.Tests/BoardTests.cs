/*
 * Checks connecting, daemon sampling with suspend and resume, and the light live-data mode against
 * the shared board and simulator. Tests that need sampling call Start, which runs Initialize and
 * StartDaemon; the connection test calls Initialize alone, so no daemon runs there.
 */
using MPC.BLL.Controller.Board;
using MPC.BLL.Controller.Enums;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace MPC.BLL.Tests
{
    public class BoardTests : BoardTestBase
    {
        [Fact]
        public void Initialize_ConnectsAndBringsTheModulesOnline_AndFailsWhenTheBoardDoesNotAnswer()
        {
            Assert.True(Board.Initialize());

            Assert.Equal(BoardConnectionStatus.Connected, Board.ConnectionStatus);
            Assert.True(Board.IPMH.IsOnline);
            Assert.True(Board.IPML.IsOnline);
            Assert.True(Board.ATMRefModule.IsOnline);
            Assert.Same(Board.IPMH, Board.ControllingModule);
            Assert.Contains(Board.IPMH, Board.ControlableModules);
            Assert.DoesNotContain(Board.IPML, Board.ControlableModules);

            // With the simulator silent, Initialize returns false, but the status stays Connected
            // from the earlier successful call.
            Sim.IsAnswering = false;
            Assert.False(Board.Initialize());
            Assert.Equal(BoardConnectionStatus.Connected, Board.ConnectionStatus);
        }

        [Fact]
        public void Daemon_SamplesFollowTheBoard_AndSuspendStopsThem()
        {
            int samples = 0;
            var statuses = new List<ControllerRunningStatus>();
            // This is assigned rather than added because the base Dispose clears the delegate.
            // Interlocked is used because the daemon thread calls it.
            Board.OnLivedataUpdating = _ => Interlocked.Increment(ref samples);
            Board.OnControllingStatusChangedEvent += status => { lock (statuses) statuses.Add(status); };
            Start();
            Assert.Equal(BoardConnectionStatus.Working, Board.ConnectionStatus);

            Board.ControlCommands!.SetToControl(3000, 0);
            WaitFor(() => Board.Status == ControllerRunningStatus.Controlling && Board.FinalPressure_kPa > 2900);
            Assert.Equal(3000, Board.Livedata.Target);
            lock (statuses) Assert.Contains(ControllerRunningStatus.Controlling, statuses);

            Board.SuspendDaemon();
            Assert.Equal(BoardConnectionStatus.Suspend, Board.ConnectionStatus);
            // The first sleep lets any sample already in progress finish; the count must then stay
            // fixed over the next 500 ms.
            Thread.Sleep(400);
            int suspendedSamples = samples;
            Thread.Sleep(500);
            Assert.Equal(suspendedSamples, samples);

            Board.ResumeDaemon();
            WaitFor(() => samples > suspendedSamples);
        }

        [Fact]
        public void LightLiveDataMode_CyclesThroughTheTypes_AndKeepsTheRecordWhole()
        {
            bool isAlwaysWhole = true;
            // The &= makes one incomplete record turn the flag false for good; Atmosphere is
            // compared exactly with 101.325.
            Board.OnLivedataUpdating = _ => isAlwaysWhole &= Board.Livedata.Atmosphere == 101.325 && Board.Livedata.IPMHOnline;
            Start();
            Board.LiveDataRunningMode = 1;

            for (int type = 1; type <= 5; ++type)
            {
                // Builds the requests "01101" to "01105". Each is awaited in turn, but only its
                // presence in Received is checked, not its order.
                string request = "0110" + type;
                WaitFor(() => System.Array.IndexOf(Sim.Received, request) >= 0);
            }
            Assert.True(isAlwaysWhole);
        }
    }
}
