// Stand-in for the Xmas12 company library (not served by any registry): the business modules,
// pressure channels and the pressure module with its commands that MPC.BLL calls, and nothing more.
using System;
using System.Collections.Generic;
using System.Globalization;
using Xmas12.Business;
using Xmas12.Business.Pressure;
using Xmas12.Business.PressureModule.Commands;
using Xmas12.Comm.Dispatcher;
using Xmas12.Core;

namespace Xmas12.Business
{
    public enum ModuleStatus
    {
        OK,
        Offline
    }

    public class BusinessSounds
    {
        public BusinessSounds(Action startOverRangeAlarm, Action stopOverRangeAlarm, Action onlinePrompt, Action offlinePrompt)
        {
            StartOverRangeAlarm = startOverRangeAlarm;
            StopOverRangeAlarm = stopOverRangeAlarm;
            OnlinePrompt = onlinePrompt;
            OfflinePrompt = offlinePrompt;
        }

        public Action StartOverRangeAlarm { get; }
        public Action StopOverRangeAlarm { get; }
        public Action OnlinePrompt { get; }
        public Action OfflinePrompt { get; }
    }

    public abstract class BusinessModule
    {
        public ModuleStatus Status { get; private set; } = ModuleStatus.Offline;
        public bool IsOnline => Status == ModuleStatus.OK;
        public BusinessSounds? Sounds { get; set; }

        public void SetModuleStatus(ModuleStatus status)
        {
            Status = status;
        }
    }
}

namespace Xmas12.Business.Pressure
{
    public class PressureRange
    {
        public PressureRange(PressureType pType, double low_kPa, double high_kPa)
        {
            PType = pType;
            Low_kPa = low_kPa;
            High_kPa = high_kPa;
        }

        public PressureType PType { get; }
        public double Low_kPa { get; }
        public double High_kPa { get; }
    }

    public class TPressureVar
    {
        public TPressureVar(double value, PressureUnit pUnit)
        {
            Value = value;
            PUnit = pUnit;
        }

        public double Value { get; }
        public PressureUnit PUnit { get; }
        public double Value_kPa => PressureUnit.ConverttoKPa(Value, PUnit);
    }

    public class PressureVarRefs
    {
        private readonly PressureVarManager _VarMgr;

        internal PressureVarRefs(PressureVarManager varMgr)
        {
            _VarMgr = varMgr;
        }

        /// <summary>
        /// The process value, in the selected item's pressure type and unit.
        /// </summary>
        public TPressureVar? PV => _VarMgr["PV"];
    }

    /// <summary>
    /// The variables a channel keeps by name: "PV" and "Raw".
    /// </summary>
    public class PressureVarManager
    {
        private readonly Dictionary<string, TPressureVar> _Vars = new Dictionary<string, TPressureVar>();

        public PressureVarManager()
        {
            Ref = new PressureVarRefs(this);
        }

        public PressureVarRefs Ref { get; }

        public TPressureVar? this[string name]
        {
            get
            {
                lock (_Vars)
                {
                    return _Vars.TryGetValue(name, out var v) ? v : null;
                }
            }
        }

        internal void SetVar(string name, TPressureVar v)
        {
            lock (_Vars)
            {
                _Vars[name] = v;
            }
        }
    }

    public class PressureFunctionalItem
    {
        private bool _IsOverRange = false;

        public PressureFunctionalItem(PressureChannel channel)
        {
            Channel = channel;
        }

        public PressureChannel Channel { get; }
        public PressureType PType { get; internal set; } = PressureType.Gauge;
        public PressureUnit PUnit { get; internal set; } = PressureUnit.kPa;
        public int Digits { get; internal set; } = 3;
        public PressureRange InnerRange { get; internal set; } = new PressureRange(PressureType.Gauge, double.MinValue, double.MaxValue);

        /// <summary>
        /// Takes a reading of the given type and unit as this item's process value, turning absolute
        /// into gauge and back with the channel's atmosphere, and sounds the over-range alarm when the
        /// reading leaves the inner range.
        /// </summary>
        public void SetProcessValues(PressureType pType, PressureUnit pUnit, double value, double raw = double.NaN)
        {
            double value_kPa = PressureUnit.ConverttoKPa(value, pUnit);
            double pv_kPa = Channel.ConvertType(value_kPa, pType, PType);
            if (PType == PressureType.Gauge)
                pv_kPa -= Channel.Zero_kPa;
            Channel.VarMgr.SetVar("PV", new TPressureVar(PressureUnit.ConvertFromKPa(pv_kPa, PUnit), PUnit));
            if (!double.IsNaN(raw))
                Channel.VarMgr.SetVar("Raw", new TPressureVar(raw, pUnit));

            double inner_kPa = Channel.ConvertType(value_kPa, pType, InnerRange.PType);
            bool isOverRange = inner_kPa < InnerRange.Low_kPa || inner_kPa > InnerRange.High_kPa;
            if (isOverRange != _IsOverRange)
            {
                _IsOverRange = isOverRange;
                var sounds = Channel.Module?.Sounds;
                if (sounds != null)
                {
                    if (isOverRange)
                        sounds.StartOverRangeAlarm();
                    else
                        sounds.StopOverRangeAlarm();
                }
            }
        }
    }

    public class PressureChannel
    {
        public PressureChannel(BusinessModule? module)
        {
            Module = module;
            SelectedPressureFunctionalItem = new PressureFunctionalItem(this);
        }

        public BusinessModule? Module { get; }
        public PressureFunctionalItem SelectedPressureFunctionalItem { get; }
        public PressureVarManager VarMgr { get; } = new PressureVarManager();
        public double Atmosphere_kPa { get; private set; } = 101.325;
        public double Zero_kPa { get; private set; } = 0;

        public void SetProcessValues(PressureType pType, PressureUnit pUnit, double value, double raw = double.NaN)
        {
            SelectedPressureFunctionalItem.SetProcessValues(pType, pUnit, value, raw);
        }

        public void UpdateAtmosphere(double value, PressureUnit pUnit)
        {
            Atmosphere_kPa = PressureUnit.ConverttoKPa(value, pUnit);
        }

        public void SetParameters(PressureType pType, PressureUnit pUnit, int digits)
        {
            SelectedPressureFunctionalItem.PType = pType;
            SelectedPressureFunctionalItem.PUnit = pUnit;
            SelectedPressureFunctionalItem.Digits = digits;
        }

        /// <summary>
        /// Takes the current gauge process value as zero for the readings that follow.
        /// </summary>
        public void Zero()
        {
            if (SelectedPressureFunctionalItem.PType == PressureType.Gauge && VarMgr.Ref.PV is TPressureVar pv)
                Zero_kPa += pv.Value_kPa;
        }

        internal double ConvertType(double value_kPa, PressureType from, PressureType to)
        {
            if (from == to)
                return value_kPa;
            return to == PressureType.Gauge ? value_kPa - Atmosphere_kPa : value_kPa + Atmosphere_kPa;
        }
    }
}

namespace Xmas12.Business.PressureModule
{
    public class PMCommParams
    {
        public PMCommParams(AsciiDispatcher dispatcher, byte address, bool isCppiProtocol)
        {
            Dispatcher = dispatcher;
            Address = address;
            IsCppiProtocol = isCppiProtocol;
        }

        public AsciiDispatcher Dispatcher { get; }
        public byte Address { get; }
        public bool IsCppiProtocol { get; }
    }

    /// <summary>
    /// What a module tells of itself when it is initialized.
    /// </summary>
    public class PressureModuleFeature
    {
        public XVersion? SWVersion { get; set; }
        public PressureRange? Range { get; set; }
    }

    public class TelveriaPressureModule : BusinessModule
    {
        public TelveriaPressureModule(string name, bool isInternal)
        {
            Name = name;
            IsInternal = isInternal;
            Channel = new PressureChannel(this);
        }

        public string Name { get; }
        public bool IsInternal { get; }
        public PressureModuleFeature Feature { get; } = new PressureModuleFeature();
        public PMCommParams PMCommParams { get; private set; } = null!;
        public TelveriaPressureModuleCommands? Commands { get; private set; }
        public PressureChannel Channel { get; }
        public XVersion? SWVersion => Feature.SWVersion;

        public void SetCommParams(PMCommParams commParams)
        {
            PMCommParams = commParams;
        }

        public void SetCommands(TelveriaPressureModuleCommands commands)
        {
            Commands = commands;
        }

        /// <summary>
        /// Reads the module's version, pressure type and range; its item takes that type and range.
        /// </summary>
        public bool Initialize()
        {
            if (Commands == null || !Commands.ReadFeature() || Feature.Range == null)
                return false;
            var item = Channel.SelectedPressureFunctionalItem;
            item.InnerRange = Feature.Range;
            Channel.SetParameters(Feature.Range.PType, item.PUnit, item.Digits);
            return true;
        }

        public void UnInitialize()
        {
            Feature.SWVersion = null;
            Feature.Range = null;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}

namespace Xmas12.Business.PressureModule.Commands
{
    public class TelveriaPressureModuleCommands
    {
        public const byte FuncGetVersion = 0x01;
        public const byte FuncGetRange = 0x02;

        private readonly PressureModuleFeature _Feature;
        private readonly PMCommParams _CommParams;

        public TelveriaPressureModuleCommands(PressureModuleFeature feature, PMCommParams commParams)
        {
            _Feature = feature;
            _CommParams = commParams;
        }

        /// <summary>
        /// Reads the version ("1.2.3") and the range ("type,low,high" in kPa) into the feature.
        /// </summary>
        public bool ReadFeature()
        {
            string? version = _CommParams.Dispatcher.Execute(_CommParams.Address, FuncGetVersion, string.Empty);
            string? range = _CommParams.Dispatcher.Execute(_CommParams.Address, FuncGetRange, string.Empty);
            if (version == null || range == null)
                return false;
            var parts = range.Split(',');
            if (parts.Length != 3)
                return false;
            _Feature.SWVersion = XVersion.Parse(version);
            _Feature.Range = new PressureRange((PressureType)int.Parse(parts[0], CultureInfo.InvariantCulture),
                double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture));
            return true;
        }
    }
}
