// Stand-in for the device: the liquid pressure control board at address 0x01 with its pressure
// modules behind the board's proxy, simulated in process as a CommClient. Plain rules, no physics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Xmas12.Comm;
using Xmas12.Core;

namespace LiquidBoardSimulator
{
    public class SimulatedModule
    {
        public SimulatedModule(string version, PressureType pType, double low_kPa, double high_kPa)
        {
            Version = version;
            PType = pType;
            Low_kPa = low_kPa;
            High_kPa = high_kPa;
        }

        public string Version { get; set; }
        public PressureType PType { get; set; }
        public double Low_kPa { get; set; }
        public double High_kPa { get; set; }
    }

    public class SimulatedLiquidBoard : CommClient
    {
        #region Protocol

        private const byte BoardAddress = 0x01;
        private const byte FuncGetSerialNumber = 0x01;
        private const byte FuncSetToControl = 0x02;
        private const byte FuncSetToVent = 0x03;
        private const byte FuncSetToMeasure = 0x04;
        private const byte FuncSetToExhaust = 0x05;
        private const byte FuncGetLiveData = 0x10;
        private const byte FuncSetControlParameters = 0x11;
        private const byte FuncSetValvesStatus = 0x12;
        private const byte FuncSetControlModuleRange = 0x13;
        private const byte FuncSetProcessDiagnosticItem = 0x14;
        private const byte FuncModuleProxy = 0x15;
        private const byte FuncGetProcessDiagnosticMessages = 0x16;
        private const byte FuncSetProcessDiagnosticStepState = 0x17;
        private const byte FuncSetSwitchTestParameters = 0x18;
        private const byte FuncSetControlStatus = 0x19;
        private const byte FuncModuleGetVersion = 0x01;
        private const byte FuncModuleGetRange = 0x02;

        private const int StatusMeasuring = 0;
        private const int StatusControlling = 1;
        private const int StatusVenting = 2;
        private const int StatusExhausting = 4;
        private const int StatusTestingLeakage = 5;

        // The fields each light live-data type answers, by type number; type 0 answers every field.
        private static readonly string[][] _LightGroups =
        {
            new string[0],
            new[] { "CtrlStatus", "CtrlExecutingProgress", "Target", "Pressure", "CtrllingPressureType", "Atmosphere", "CurrentCtrlModulePressureRaw" },
            new[] { "CtrlStatus", "CtrlExecutingProgress", "Pressure" },
            new[] { "CtrllingPressureType", "CtrlStatus", "Target", "CtrlExecutingProgress", "IsCtrlModuleChanging", "CurrentCtrlModuleIndex",
                "IsCtrlModuleAuto", "CtrlInformationData.VisoClose", "PistonPosition", "SuperchargeFrontPressure", "PumpSourcePressure" },
            new[] { "SwitchTestSignalLevel", "SwitchingValueType", "SwitchActionValue" },
            new[] { "HighBarmometerOnline", "IPMHOnline", "IPMLOnline", "EPMAOnline" },
        };

        private static readonly Dictionary<byte, string> _ModuleOnlineFields = new Dictionary<byte, string>
        {
            { 0x81, "IPMHOnline" }, { 0x82, "IPMLOnline" }, { 0x83, "EPMAOnline" }, { 0x85, "HighBarmometerOnline" },
        };

        #endregion Protocol

        private readonly object _Lock = new object();
        private readonly Dictionary<string, double> _Fields = new Dictionary<string, double>();
        private readonly List<string> _Received = new List<string>();
        private bool _IsOpen = false;
        private int _PendingModuleIndex = -1;
        private int _ModuleChangeReadsLeft = 0;

        public SimulatedLiquidBoard()
        {
            Reset();
        }

        public string SerialNumber { get; set; } = "LCB-SIM-0001";
        /// <summary>
        /// False: the board is off and answers nothing.
        /// </summary>
        public bool IsAnswering { get; set; }
        /// <summary>
        /// What the leak test measures.
        /// </summary>
        public double AccumulatorPressure_kPa { get; set; }
        /// <summary>
        /// When set, the leak-test message answered as it is.
        /// </summary>
        public string? LeakTestMessage { get; set; }
        public Dictionary<byte, SimulatedModule> Modules { get; } = new Dictionary<byte, SimulatedModule>();

        /// <summary>
        /// A live-data field by its name, e.g. "Pressure" or "CtrlInformationData.VisoClose"; bools 0/1.
        /// </summary>
        public double this[string name]
        {
            get
            {
                lock (_Lock)
                {
                    return _Fields[name];
                }
            }
            set
            {
                lock (_Lock)
                {
                    if (!_Fields.ContainsKey(name))
                        throw new KeyNotFoundException(name);
                    _Fields[name] = value;
                }
            }
        }

        /// <summary>
        /// Every request frame received, oldest first.
        /// </summary>
        public string[] Received
        {
            get
            {
                lock (_Lock)
                {
                    return _Received.ToArray();
                }
            }
        }

        /// <summary>
        /// Back to the defaults: IPMH, IPML and the barometer online, EPM offline, status Measuring.
        /// </summary>
        public void Reset()
        {
            lock (_Lock)
            {
                string[] names =
                {
                    "CtrllingPressureType", "CtrlStatus", "Target", "CtrlExecutingProgress", "IsCtrlModuleChanging",
                    "CurrentCtrlModuleIndex", "IsCtrlModuleAuto", "SwitchTestSignalLevel", "SwitchingValueType", "SwitchActionValue",
                    "HighBarmometerOnline", "Atmosphere", "IPMHOnline", "IPMLOnline", "EPMAOnline", "IPMH_kPa_InnerPType",
                    "CalibrationData.IPMHRaw_kPa", "CalibrationData.IPMLRaw_kPa", "ExtAPressure", "Pressure", "CurrentCtrlModulePressureRaw",
                    "IsFrontDoorOpened", "CtrlInformationData.VisoClose", "PistonPosition", "SuperchargeFrontPressure", "PumpSourcePressure",
                };
                foreach (var name in names)
                {
                    _Fields[name] = 0;
                }
                _Fields["HighBarmometerOnline"] = 1;
                _Fields["IPMHOnline"] = 1;
                _Fields["IPMLOnline"] = 1;
                _Fields["Atmosphere"] = 101.325;

                Modules.Clear();
                Modules[0x81] = new SimulatedModule("2.1.0", PressureType.Gauge, 0, 140000);
                Modules[0x82] = new SimulatedModule("2.1.0", PressureType.Gauge, 0, 10000);
                Modules[0x83] = new SimulatedModule("2.1.0", PressureType.Gauge, 0, 100000);
                Modules[0x85] = new SimulatedModule("1.0.0", PressureType.Absolute, 80, 120);

                IsAnswering = true;
                AccumulatorPressure_kPa = 350;
                LeakTestMessage = null;
                _PendingModuleIndex = -1;
                _Received.Clear();
            }
        }

        #region CommClient

        public override bool IsOpen => _IsOpen;

        public override bool Connect()
        {
            _IsOpen = true;
            return true;
        }

        public override string? Exchange(string request)
        {
            lock (_Lock)
            {
                if (!IsAnswering || request.Length < 4 || Convert.ToByte(request.Substring(0, 2), 16) != BoardAddress)
                    return null;
                _Received.Add(request);
                string? payload = Answer(Convert.ToByte(request.Substring(2, 2), 16), request.Substring(4));
                return payload == null ? null : request.Substring(0, 4) + payload;
            }
        }

        #endregion CommClient

        private string? Answer(byte funcCode, string args)
        {
            string[] a = args.Split(',');
            switch (funcCode)
            {
                case FuncGetSerialNumber:
                    return SerialNumber;
                case FuncSetToControl:
                    _Fields["Target"] = Number(a[0]);
                    SetStatus(StatusControlling);
                    return string.Empty;
                case FuncSetToVent:
                    SetStatus(StatusVenting);
                    return string.Empty;
                case FuncSetToMeasure:
                case FuncSetValvesStatus:
                    // Direct valve commands end automatic control.
                    SetStatus(StatusMeasuring);
                    return string.Empty;
                case FuncSetToExhaust:
                    SetStatus(StatusExhausting);
                    return string.Empty;
                case FuncSetProcessDiagnosticItem:
                    SetStatus(StatusTestingLeakage);
                    return string.Empty;
                case FuncSetControlStatus:
                    SetStatus((int)Number(a[0]));
                    return string.Empty;
                case FuncGetLiveData:
                    Step();
                    return LiveData((int)Number(a[0]));
                case FuncSetControlParameters:
                    _Fields["CtrllingPressureType"] = Number(a[0]);
                    return string.Empty;
                case FuncSetControlModuleRange:
                    // The board reports the change as running for a few reads, then the new index.
                    _Fields["IsCtrlModuleAuto"] = Number(a[0]);
                    _Fields["IsCtrlModuleChanging"] = 1;
                    _PendingModuleIndex = (int)Number(a[1]);
                    _ModuleChangeReadsLeft = 3;
                    return string.Empty;
                case FuncGetProcessDiagnosticMessages:
                    return LeakTestMessage ?? string.Format(CultureInfo.InvariantCulture,
                        "ERRcode=100:OK;value={0}MPa gauge,time=10.0sec", AccumulatorPressure_kPa / 1000);
                case FuncSetProcessDiagnosticStepState:
                case FuncSetSwitchTestParameters:
                    return string.Empty;
                case FuncModuleProxy:
                    return ModuleAnswer(args);
                default:
                    return null;
            }
        }

        private string? ModuleAnswer(string request)
        {
            if (request.Length < 4)
                return null;
            byte address = Convert.ToByte(request.Substring(0, 2), 16);
            byte funcCode = Convert.ToByte(request.Substring(2, 2), 16);
            if (!Modules.TryGetValue(address, out var module) || _Fields[_ModuleOnlineFields[address]] == 0)
                return null;
            string header = request.Substring(0, 4);
            if (funcCode == FuncModuleGetVersion)
                return header + module.Version;
            if (funcCode == FuncModuleGetRange)
                return header + string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", (int)module.PType, module.Low_kPa, module.High_kPa);
            return null;
        }

        private void SetStatus(int status)
        {
            _Fields["CtrlStatus"] = status;
            _Fields["CtrlExecutingProgress"] = 0;
        }

        /// <summary>
        /// One step on each live-data read: controlling moves the pressure toward the target, venting
        /// toward zero gauge; exhausting and leak testing raise their progress to 100 and hold there.
        /// </summary>
        private void Step()
        {
            double pressure = _Fields["Pressure"];
            double progress = _Fields["CtrlExecutingProgress"];
            switch ((int)_Fields["CtrlStatus"])
            {
                case StatusControlling:
                    _Fields["Pressure"] = pressure + (_Fields["Target"] - pressure) * 0.3;
                    break;
                case StatusVenting:
                    if (progress < 100)
                    {
                        double zero = _Fields["CtrllingPressureType"] == (int)PressureType.Absolute ? _Fields["Atmosphere"] : 0;
                        bool isDone = Math.Abs(zero - pressure) < 0.5;
                        _Fields["Pressure"] = isDone ? zero : pressure + (zero - pressure) * 0.3;
                        _Fields["CtrlExecutingProgress"] = isDone ? 100 : progress;
                    }
                    break;
                case StatusExhausting:
                case StatusTestingLeakage:
                    _Fields["CtrlExecutingProgress"] = Math.Min(100, progress + 25);
                    break;
            }

            if (_PendingModuleIndex >= 0 && --_ModuleChangeReadsLeft <= 0)
            {
                _Fields["CurrentCtrlModuleIndex"] = _PendingModuleIndex;
                _Fields["IsCtrlModuleChanging"] = 0;
                _PendingModuleIndex = -1;
            }
        }

        private string LiveData(int liveDataType)
        {
            var answer = new StringBuilder();
            IEnumerable<string> names = liveDataType > 0 && liveDataType < _LightGroups.Length ? _LightGroups[liveDataType] : _Fields.Keys;
            foreach (var name in names)
            {
                answer.Append(name).Append('=').Append(_Fields[name].ToString("R", CultureInfo.InvariantCulture)).Append(';');
            }
            return answer.ToString();
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
