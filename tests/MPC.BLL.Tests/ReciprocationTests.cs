/*
 * Triggers reciprocation through the simulator by controlling to a target, then setting the IPMH
 * pressure, the piston position and the valve-closed flag. It follows the stage, sub-status
 * progress, state code, DRV1 output and system status through an upward pass that succeeds and a
 * downward pass that fails.
 */
using MPC.BLL.Controller.Enums;
using MPC.BLL.ExtInterface;
using MPC.BLL.ExtInterface.Modes;
using MPC.Common;
using MPC.Common.Enum;
using Xunit;

namespace MPC.BLL.Tests
{
    public class ReciprocationTests : BoardTestBase
    {
        private static DOInterface DRV1 => ExtendInterfaceService.Instance.DRV1;

        public ReciprocationTests()
        {
            // Each test puts DRV1 back in SPLight mode, since the service instance outlives the
            // test.
            DRV1.RunningMode = new BaseRunningMode(ExtendInterfaceRunningMode.SPLight);
        }

        private void ControlWithClosedValve(float target, double ipmh_kPa, double pistonPosition)
        {
            Start();
            Board.ControlCommands!.SetToControl(target, 0);
            WaitFor(() => Board.Status == ControllerRunningStatus.Controlling);
            Sim["IPMH_kPa_InnerPType"] = ipmh_kPa;
            Sim["PistonPosition"] = pistonPosition;
            Sim["CtrlInformationData.VisoClose"] = 1;
        }

        [Fact]
        public void UpwardReciprocation_RunsByItself_AndRestoresControl()
        {
            var systemStatusBefore = XEnvironment.SystemStatus;
            ControlWithClosedValve(100000, 50000, 56);

            // While it runs, DRV1 is driven low and the system status switches to
            // ReciprocationControl, yet Status stays Controlling.
            WaitFor(() => Board.ReciprocationStage == ReciprocationExecuteStage.Running && !DRV1.Level
                && XEnvironment.SystemStatus == SystemStatus.ReciprocationControl);
            Assert.Equal(ControllerRunningStatus.Controlling, Board.Status);

            // Raising IPMH through 3000, 6000 and 96000 kPa, with the piston at 0.05, walks
            // progress through the awaited sub-statuses to Done.
            Sim["IPMH_kPa_InnerPType"] = 3000;
            WaitFor(() => Board.ControlExecutingProgress == (int)ControllerRunningSubStatus.PressurelnghtoIme);
            Sim["IPMH_kPa_InnerPType"] = 6000;
            Sim["PistonPosition"] = 0.05;
            WaitFor(() => Board.ControlExecutingProgress == (int)ControllerRunningSubStatus.PowerOnVISO);
            Sim["IPMH_kPa_InnerPType"] = 96000;

            WaitFor(() => Board.ReciprocationStage == ReciprocationExecuteStage.Done);
            Assert.Equal(1000, Board.ReciprocationStateCode);
            // Afterwards the simulator is back in Controlling at the original target, DRV1 is high
            // again and the system status returns to the captured value.
            Assert.Equal((int)ControllerRunningStatus.Controlling, Sim["CtrlStatus"]);
            Assert.Equal(100000, Sim["Target"]);
            Assert.True(DRV1.Level);
            Assert.Equal(systemStatusBefore, XEnvironment.SystemStatus);
        }

        [Fact]
        public void ReciprocationRules_DownwardTrigger_FailureEndsInMeasuring_IdleTurnsTheValveOn()
        {
            // Target 5000 lies below the IPMH reading of 50000, which starts a downward pass.
            ControlWithClosedValve(5000, 50000, 5);

            WaitFor(() => Board.ReciprocationStage == ReciprocationExecuteStage.Running
                && Board.ControlExecutingProgress == (int)ControllerRunningSubStatus.PressurelowToStart);
            // A piston position of 0.01 makes the pass end with state code 2009 and the board fall
            // back to Measuring.
            Sim["PistonPosition"] = 0.01;

            WaitFor(() => Board.ReciprocationStage == ReciprocationExecuteStage.Done);
            Assert.Equal(2009, Board.ReciprocationStateCode);
            WaitFor(() => Board.Status == ControllerRunningStatus.Measuring);

            // With no pass running, turning DRV1 off is followed by the board setting it high
            // again.
            DRV1.SetStatus(false);
            WaitFor(() => DRV1.Level);
        }
    }
}
