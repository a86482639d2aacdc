/*
 * Checks that control settings are kept only when the board accepts them, and that SetFeature
 * swaps the feature and forces a reconnect. It also checks what the running loop does with each
 * sample: switch-action capture, live diagnosis, change rate, stability, auto-zero after venting
 * and the front-door stop.
 */
using MPC.BLL.Controller.Board;
using MPC.BLL.Controller.Enums;
using MPC.BLL.Controller.Liquid.Board;
using System;
using System.Linq;
using System.Threading;
using Xmas12.Core;
using Xunit;

namespace MPC.BLL.Tests
{
    public class RunningLoopTests : BoardTestBase
    {
        [Fact]
        public void ControlSettings_AreKeptOnlyWhenTheBoardAcceptsThem()
        {
            Assert.True(Board.SetControlSettingParameters(new LiquidControlSettingParameters(PressureType.Absolute)));
            Assert.Equal(PressureType.Absolute, Board.PressureTypeFromControlSettingParams);
            Assert.Equal((int)PressureType.Absolute, Sim["CtrllingPressureType"]);

            Sim.IsAnswering = false;
            // A refused setting leaves the last accepted pressure type in place.
            Assert.False(Board.SetControlSettingParameters(new LiquidControlSettingParameters(PressureType.Gauge)));
            Assert.Equal(PressureType.Absolute, Board.PressureTypeFromControlSettingParams);
        }

        [Fact]
        public void SetFeature_ReplacesTheFeature_AndDisconnectsUntilInitialize()
        {
            Assert.True(Board.Initialize());

            // SetFeature drops the connection to NoConnect until Initialize runs again.
            Board.SetFeature(XVersion.Parse("3.2.1"), XVersion.Parse("1.1.0"));

            Assert.Same(Board.LiquidFeature, Board.Feature);
            Assert.Equal("3.2.1", Board.Feature.FirmwareVersion.ToString());
            Assert.Equal(BoardConnectionStatus.NoConnect, Board.ConnectionStatus);
            Assert.True(Board.Initialize());
            Assert.Equal(BoardConnectionStatus.Connected, Board.ConnectionStatus);
        }

        [Fact]
        public void SwitchTest_KeepsTheActionWhenTheSignalLevelChanges()
        {
            // Matching the board's current level first means Start records no new action; the
            // sleep lets the daemon settle before lastAction is captured.
            Sim["SwitchTestSignalLevel"] = Board.SwitchStatus ? 1 : 0;
            Start();
            Thread.Sleep(300);
            var lastAction = Board.LastSwitchAction;

            Sim["SwitchingValueType"] = 2;
            Sim["SwitchActionValue"] = 123.5;
            // Flipping the level, with value type 2 and value 123.5 already set, must produce one
            // new gauge action for the controlling item.
            Sim["SwitchTestSignalLevel"] = Board.SwitchStatus ? 0 : 1;
            WaitFor(() => Board.LastSwitchAction != lastAction);

            var action = Board.LastSwitchAction!;
            Assert.Equal(Board.SwitchStatus, action.Status);
            Assert.Equal(Sim["SwitchTestSignalLevel"] == 1, Board.SwitchStatus);
            Assert.Equal(2, action.ValueType);
            Assert.Equal(123.5, action.ActionValue);
            Assert.Equal(PressureType.Gauge, action.PressureType);
            Assert.Same(Board.ControllingFunctionItem, action.Item);
            // After another 300 ms the same instance remains, so no further action is recorded
            // while the level holds.
            Thread.Sleep(300);
            Assert.Same(action, Board.LastSwitchAction);
        }

        [Fact]
        public void LiveDiagnosis_ShowsTheAccumulatorBelowItsWorkingRange()
        {
            Start();

            // At 200 kPa the too-low item appears; at 350 kPa the diagnosis list empties.
            Board.UpdateAccumulatorInfo(200, DateTime.Now);
            WaitFor(() => Board.BoardLiveDiagnosis.CurrentItems.Contains(LiquidBoardLiveDiagnosis.AccumulatorWorkingPressureTooLow));
            Board.UpdateAccumulatorInfo(350, DateTime.Now);
            WaitFor(() => Board.BoardLiveDiagnosis.CurrentItems.Count == 0);
        }

        [Fact]
        public void RunningLoopHooks_ChangeRate_Stability_AutoZero_FrontDoor()
        {
            Start();

            Board.ControlCommands!.SetToControl(1000, 0);
            // The change rate rises past 100 kPa/s while the pressure climbs toward 1000.
            WaitFor(() => Board.PressureChangeRate_kPaPerSecond > 100);
            WaitFor(() => Board.Status == ControllerRunningStatus.Controlling && Board.IsPressureStable);

            Board.ControlCommands!.SetToVent(Board.VentSetting);
            WaitFor(() => Board.Status == ControllerRunningStatus.Venting && Board.ControlExecutingProgress == 100 && Board.IsPressureStable);

            // A finished vent that reads 1.5 kPa is zeroed once.
            Sim["CtrlStatus"] = (int)ControllerRunningStatus.Measuring;
            // Measuring is awaited first so the venting below is seen as a new transition.
            WaitFor(() => Board.Status == ControllerRunningStatus.Measuring);
            Sim["Pressure"] = 1.5;
            Sim["CtrlStatus"] = (int)ControllerRunningStatus.Venting;
            Sim["CtrlExecutingProgress"] = 100;
            // The raw live reading stays 1.5 while the final pressure reads 0, so a 1.5 kPa offset
            // is now subtracted.
            WaitFor(() => Math.Abs(Board.FinalPressure_kPa) < 1e-9 && Board.Livedata.Pressure == 1.5);
            Sim["Pressure"] = 0;
            // With the raw reading at 0, the final pressure is -1.5, showing that the offset is
            // kept and not taken again.
            WaitFor(() => Math.Abs(Board.FinalPressure_kPa + 1.5) < 1e-9);
            Board.ControllingModule.Channel.Zero();

            Board.ControlCommands!.SetToControl(1000, 0);
            WaitFor(() => Board.Status == ControllerRunningStatus.Controlling);
            // Opening the front door during control sends the simulator back to Measuring.
            Sim["IsFrontDoorOpened"] = 1;
            WaitFor(() => Sim["CtrlStatus"] == (int)ControllerRunningStatus.Measuring);
        }
    }
}
