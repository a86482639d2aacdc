/*
 * Checks how modules come online and go offline, how the controlling module is switched, and the
 * rules for minimum version, forward lookup, gauge and absolute display, and module-index
 * clamping. The tests change the simulator's online flags and module table, then wait for the
 * board's daemon to reflect them. EPM is the first external module throughout.
 */
using MPC.BLL.Controller.Enums;
using System.Collections.Generic;
using System.Linq;
using Xmas12.Business.Pressure;
using Xmas12.Business.PressureModule;
using Xmas12.Core;
using Xunit;

namespace MPC.BLL.Tests
{
    public class ModuleTests : BoardTestBase
    {
        private TelveriaPressureModule EPM => Board.ExternalModules[0];

        [Fact]
        public void Modules_ComeOnlineAndGoOffline_WithTheirEvents()
        {
            Start();
            // Waits for EPM to be offline before subscribing, so the event list holds only the
            // changes made below.
            WaitFor(() => !EPM.IsOnline);
            var moduleEvents = new List<string>();
            Board.OnPressureModuleStatusChangedEvent += (pm, isInternal, isOnline) => { lock (moduleEvents) moduleEvents.Add($"{pm}:{isOnline}"); };
            Board.OnATMModuleStatusChangedEvent += (pm, isOnline) => { lock (moduleEvents) moduleEvents.Add($"ATM:{isOnline}"); };

            Sim["EPMAOnline"] = 1;
            WaitFor(() => EPM.IsOnline && Board.ControlableModules.Contains(EPM));
            Assert.Equal("2.1.0", EPM.SWVersion!.ToString());

            Board.ControlCommands!.SetToControl(1000, 0);
            WaitFor(() => Board.Status == ControllerRunningStatus.Controlling);
            // Losing IPMH while it controls makes the board go to Measuring and drops IPMH from
            // the controllable modules.
            Sim["IPMHOnline"] = 0;
            WaitFor(() => !Board.IPMH.IsOnline && Sim["CtrlStatus"] == (int)ControllerRunningStatus.Measuring);
            Assert.DoesNotContain(Board.IPMH, Board.ControlableModules);

            // With absolute control selected, losing the barometer also ends control in Measuring.
            Sim["CtrllingPressureType"] = (int)PressureType.Absolute;
            Board.ControlCommands!.SetToControl(1000, 0);
            WaitFor(() => Board.Status == ControllerRunningStatus.Controlling);
            Sim["HighBarmometerOnline"] = 0;
            WaitFor(() => !Board.ATMRefModule.IsOnline && Sim["CtrlStatus"] == (int)ControllerRunningStatus.Measuring);

            // Exactly these three events, in this order, must have been raised.
            lock (moduleEvents) Assert.Equal(new[] { "EPM:True", "IPMH:False", "ATM:False" }, moduleEvents);
        }

        [Fact]
        public void SetControllingModuleRange_SwitchesToTheItemsModule_WhenTheBoardHasChanged()
        {
            var changingEvents = new List<bool>();
            Board.OnControlModuleChangingEvent += isChanged => { lock (changingEvents) changingEvents.Add(isChanged); };
            Sim["EPMAOnline"] = 1;
            Start();
            WaitFor(() => EPM.IsOnline);

            var ipmhItem = Board.IPMH.Channel.SelectedPressureFunctionalItem;
            // Selecting an item of the module that already controls succeeds and raises the
            // changing event with false.
            Assert.True(Board.SetControllingModuleRange(false, ipmhItem, Board.VentSetting));
            Assert.Same(ipmhItem, Board.ControllingFunctionItem);

            var epmItem = EPM.Channel.SelectedPressureFunctionalItem;
            // Selecting EPM's item sends "01130,2" and raises the event with true; the new
            // ControllingModule is awaited because it is read back from the board.
            Assert.True(Board.SetControllingModuleRange(false, epmItem, Board.VentSetting));
            Assert.Contains("01130,2", Sim.Received);
            WaitFor(() => Board.ControllingModule == EPM);
            Assert.Same(epmItem, Board.ControllingFunctionItem);
            lock (changingEvents) Assert.Equal(new[] { false, true }, changingEvents);

            // An item from a channel made with null is refused, and so is any selection while a
            // control task runs; SetMeasure then ends that task.
            Assert.False(Board.SetControllingModuleRange(false, new PressureChannel(null).SelectedPressureFunctionalItem, Board.VentSetting));
            Assert.True(Board.StartCheckingAccumulatorTask());
            Assert.False(Board.SetControllingModuleRange(false, ipmhItem, Board.VentSetting));
            Board.SetMeasure();
        }

        [Fact]
        public void ModuleRules_Version_ForwardLookup_ClampedIndex_AbsoluteGauge()
        {
            Sim["EPMAOnline"] = 1;
            // Version 1.9.9 keeps EPM, key 0x83, out of the controllable modules even though it
            // comes online.
            Sim.Modules[0x83].Version = "1.9.9";
            Sim.Modules[0x82].PType = PressureType.Absolute;
            Sim["CalibrationData.IPMLRaw_kPa"] = 201.325;
            Start();

            // Version rule: online, but below the minimum it is not controllable.
            WaitFor(() => EPM.IsOnline);
            Assert.DoesNotContain(EPM, Board.ControlableModules);

            // Forward lookup.
            Assert.Same(Board.IPMH, Board.GetForwardModule(0x81));
            Assert.Same(EPM, Board.GetForwardModule(0x83));
            Assert.Same(Board.ATMRefModule, Board.GetForwardModule(0x85));
            Assert.Null(Board.GetForwardModule(0x84));

            // IPML reads absolute; the board shows gauge through the barometer's reading, then absolute.
            WaitFor(() => System.Math.Abs(Board.IPML.Channel.VarMgr.Ref.PV!.Value_kPa - 100) < 1e-6);
            Sim["Atmosphere"] = 100;
            WaitFor(() => System.Math.Abs(Board.IPML.Channel.VarMgr.Ref.PV!.Value_kPa - 101.325) < 1e-6);
            Sim["CtrllingPressureType"] = (int)PressureType.Absolute;
            WaitFor(() => System.Math.Abs(Board.IPML.Channel.VarMgr.Ref.PV!.Value_kPa - 201.325) < 1e-6);

            // A module index past the last external module selects the last one.
            Sim["CurrentCtrlModuleIndex"] = 4;
            WaitFor(() => Board.ControllingModule == EPM);

            Sim["HighBarmometerOnline"] = 0;
            WaitFor(() => !Board.ATMRefModule.IsOnline);
            // Once the barometer is offline, its key no longer resolves.
            Assert.Null(Board.GetForwardModule(0x85));
        }
    }
}
