/*
 * Drives the board's control tasks, its process and switch test commands, the leak-test message
 * parsing and the accumulator rules through the simulator. A task is started, then polled until
 * IsControlTaskRunning is false, and its outcome is read from LastControlTaskResult and
 * ControlExecutingProgress. Simulator values that steer a task are set before Start, so the first
 * samples already carry them.
 */
using MPC.BLL.Controller.Enums;
using MPC.DataCenter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xmas12.Core;
using Xunit;

namespace MPC.BLL.Tests
{
    public class ControlTaskTests : BoardTestBase
    {
        /// <summary>
        /// This is longer than the five-second default of WaitFor, since the tasks below run
        /// through several stages before they end.
        /// </summary>
        private const int TaskTimeoutMilliseconds = 30000;

        [Fact]
        public void AccumulatorCheck_MeasuresTheAccumulator_AndKeepsTheReading()
        {
            // Deleting the file first means the final check sees only the line this run writes.
            File.Delete(DataManager.AccumulatorDataFile);
            var readings = new List<double>();
            Board.OnAccumulatorPressureUpdatingEvent += v => { lock (readings) readings.Add(v); };
            Start();

            Assert.True(Board.StartCheckingAccumulatorTask());
            // A second start while the first task runs is refused.
            Assert.False(Board.StartCheckingAccumulatorTask());
            WaitFor(() => !Board.IsControlTaskRunning, TaskTimeoutMilliseconds);

            Assert.Equal(XResult.Success, Board.LastControlTaskResult!.XResult);
            Assert.Equal(ControllerRunningStatus.CheckingAccumulator, Board.Status);
            Assert.Equal(100, Board.ControlExecutingProgress);
            // Compared to six decimal places; the same 350 must also reach the event subscribers
            // and the end of the data file.
            Assert.Equal(350, Board.AccumulatorPressure_kPa, 6);
            WaitFor(() => { lock (readings) return readings.Contains(350); });
            Assert.EndsWith(",350", File.ReadAllText(DataManager.AccumulatorDataFile).Trim());
        }

        [Fact]
        public void AccumulatorCheck_Fails_WhenThePumpSourcePressureIsAboveTheLimit()
        {
            Sim["PumpSourcePressure"] = 550;
            Start();

            Assert.True(Board.StartCheckingAccumulatorTask());
            WaitFor(() => !Board.IsControlTaskRunning, TaskTimeoutMilliseconds);

            Assert.Equal(XResult.Failed_By_Execute, Board.LastControlTaskResult!.XResult);
            // On failure, the progress field carries the StopByExecutedFailed sub-status value
            // rather than a percentage.
            Assert.Equal((int)ControllerRunningSubStatus.StopByExecutedFailed, Board.ControlExecutingProgress);
        }

        [Fact]
        public void AuxiliaryLiquidSuction_Succeeds_OnceThePumpSourcePressureIsReached()
        {
            Sim["PumpSourcePressure"] = 2050;
            Start();

            Assert.True(Board.StartAuxiliaryliquidsuctionTask());
            WaitFor(() => !Board.IsControlTaskRunning, TaskTimeoutMilliseconds);

            Assert.Equal(XResult.Success, Board.LastControlTaskResult!.XResult);
            Assert.Equal(100, Board.ControlExecutingProgress);
            Assert.Equal((int)ControllerRunningStatus.Measuring, Sim["CtrlStatus"]);
        }

        [Fact]
        public void ControlTasks_AreCancelledBySetMeasure()
        {
            Start();

            Assert.True(Board.StartAuxiliaryliquidsuctionTask());
            // Waiting for progress 20 puts SetMeasure in the middle of the task, which then ends
            // as Failed_By_Execute with the simulator back in Measuring.
            WaitFor(() => Board.ControlExecutingProgress == 20);
            Board.SetMeasure();
            WaitFor(() => !Board.IsControlTaskRunning);

            Assert.Equal(XResult.Failed_By_Execute, Board.LastControlTaskResult!.XResult);
            Assert.Equal((int)ControllerRunningStatus.Measuring, Sim["CtrlStatus"]);
        }

        [Fact]
        public void ProcessAndSwitchTests_ReachTheBoard()
        {
            // Only Initialize is called; these commands reach the board without the daemon
            // running.
            Assert.True(Board.Initialize());

            Assert.True(Board.StartProcessTest(ControllerProcessTestType.LeakTestEx));
            Assert.True(Board.SetProcessTestState(ControllerProcessTestType.LeakTestEx, 2));
            Assert.True(Board.SetSwitchTest(1, 2, 100.5f, 200, 5));
            Assert.True(Board.GetProcessTestStatus(ControllerProcessTestType.LeakTestEx, out string message));

            // Received holds the exact request strings, so the arguments of the calls above appear
            // comma-joined, for example 100.5f as "100.5".
            Assert.Contains("01141", Sim.Received);
            Assert.Contains("01171,2", Sim.Received);
            Assert.Contains("01181,2,100.5,200,5", Sim.Received);
            Assert.StartsWith("ERRcode=100:OK;value=0.35MPa gauge,", message);
        }

        /// <summary>
        /// Only codes 100 and 119 with both a value and a time field change the reading. For
        /// example, 0.5MPa gives 500 kPa and 0.01MPa gives 10 kPa, while a value without an MPa
        /// unit such as 120 is taken as it stands. Code 101, or a message without a time field,
        /// leaves the seeded 333.
        /// </summary>
        [Theory]
        [InlineData("ERRcode=100:OK;value=0.5MPa gauge,time=3.0sec", 500)]
        [InlineData("ERRcode=119:BAD Calibrate;value=0.01MPa gauge,time=38.6sec", 10)]
        [InlineData("ERRcode=100:OK;value=120psx gauge,time=3.0sec", 120)]
        [InlineData("ERRcode=101:BAD Leak;value=0.5MPa gauge,time=3.0sec", 333)]
        [InlineData("ERRcode=100:OK;value=0.5MPa gauge", 333)]
        public void LeakTestMessage_GivesTheAccumulatorPressure_ForCodes100And119(string message, double expected_kPa)
        {
            Assert.True(Board.Initialize());
            // Seeds 333 so the cases that change nothing show up as 333.
            Board.UpdateAccumulatorInfo(333, DateTime.Now);
            Sim.LeakTestMessage = message;

            Assert.True(Board.GetProcessTestStatus(ControllerProcessTestType.LeakTestEx, out _));

            Assert.Equal(expected_kPa, Board.AccumulatorPressure_kPa, 6);
        }

        [Fact]
        public void AccumulatorRules_CheckRequired_Ranges_EventValues()
        {
            var readings = new List<double>();
            Board.OnAccumulatorPressureUpdatingEvent += v => { lock (readings) readings.Add(v); };
            // NaN counts as never checked: a check is required and the pressure is out of the
            // working range.
            Board.UpdateAccumulatorInfo(double.NaN, DateTime.Now);
            Assert.True(Board.IsAccumulatorCheckRequired);
            Assert.False(Board.AccumulatorPressureInWorkRange);

            Board.UpdateAccumulatorInfo(360, DateTime.Now.AddHours(-23));
            Assert.False(Board.IsAccumulatorCheckRequired);
            Assert.True(Board.AccumulatorPressureInWorkRange);
            Assert.True(Board.AccumulatorInInflationRange);
            Assert.False(Board.Accumulator_Working_PressureIsTooLow);

            // At 360 kPa, a 23-hour-old reading needs no check, but a 25-hour-old one does.
            Board.UpdateAccumulatorInfo(360, DateTime.Now.AddHours(-25));
            Assert.True(Board.IsAccumulatorCheckRequired);

            // At 200 kPa, a 25-hour-old reading still does not require a check, while the working
            // and inflation range flags turn false and the too-low flag turns true.
            Board.UpdateAccumulatorInfo(200, DateTime.Now.AddHours(-25));
            Assert.False(Board.IsAccumulatorCheckRequired);
            Assert.False(Board.AccumulatorPressureInWorkRange);
            Assert.False(Board.AccumulatorInInflationRange);
            Assert.True(Board.Accumulator_Working_PressureIsTooLow);

            // Each subscriber call gets the value that was set, not a later one. Other values may
            // come late from earlier tests.
            WaitFor(() => { lock (readings) return readings.Count(v => v == 360) == 2 && readings.Contains(200); });
        }
    }
}
