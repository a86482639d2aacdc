/*
 * Describes the liquid board's protocol and the records it fills. LiquidControlCommands turns each
 * command into a function code plus comma-separated invariant-culture arguments, sent through an
 * AsciiDispatcher to one address. Any answer counts as success and a null answer as failure. Live
 * data comes back as Name=value pairs, written by reflection into a copy of the previous record,
 * so fields an answer leaves out keep their earlier values. The feature class carries fixed
 * accumulator limits, and the diagnosis class turns the board's accumulator-low flag into its
 * current item list.
 */
using MPC.BLL.Controller.Board;
using MPC.BLL.Controller.Board.Calibration;
using MPC.BLL.Controller.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xmas12.Comm;
using Xmas12.Comm.Dispatcher;
using Xmas12.Core;
using Xmas12.Diagnosis;

namespace MPC.BLL.Controller.Liquid.Board
{
    public struct LiquidCtrlInformationData
    {
        public bool VisoClose;
    }

    /// <summary>
    /// One live-data record of the liquid board; pressures in kPa.
    /// </summary>
    public struct LiquidBoardLiveData : ILiveData
    {
        public PressureType CtrllingPressureType;
        public ControllerRunningStatus CtrlStatus;
        public double Target;
        public byte CtrlExecutingProgress;
        public bool IsCtrlModuleChanging;
        public byte CurrentCtrlModuleIndex;
        public bool IsCtrlModuleAuto;
        public bool SwitchTestSignalLevel;
        public byte SwitchingValueType;
        public double SwitchActionValue;
        public bool HighBarmometerOnline;
        public double Atmosphere;
        public bool IPMHOnline;
        public bool IPMLOnline;
        public bool EPMAOnline;
        public double IPMH_kPa_InnerPType;
        public BoardCalibrationData CalibrationData;
        public double ExtAPressure;
        public double Pressure;
        public double CurrentCtrlModulePressureRaw;
        public bool IsFrontDoorOpened;
        public LiquidCtrlInformationData CtrlInformationData;
        public double PistonPosition;
        public double SuperchargeFrontPressure;
        public double PumpSourcePressure;

        /// <summary>
        /// A new two-element array on each read: high module first, then low.
        /// </summary>
        public bool[] IPMOnlineStatuses => new[] { IPMHOnline, IPMLOnline };
    }

    public class LiquidControlBoardFeature : ControlBoardFeature
    {
        /// <summary>
        /// Both versions are 0.0.0 until real ones are given.
        /// </summary>
        public LiquidControlBoardFeature() : this(new XVersion(0, 0, 0), new XVersion(0, 0, 0))
        {
        }

        public LiquidControlBoardFeature(XVersion firmwareVersion, XVersion hardwareVersion) : base(firmwareVersion, hardwareVersion)
        {
        }

        /// <summary>
        /// Fixed limits in kPa; the inflating band of 330 to 380 lies inside the working band of
        /// 300 to 450.
        /// </summary>
        public double Accumulator_Working_LowLimitkPa { get; } = 300;
        public double Accumulator_Working_HighLimitkPa { get; } = 450;
        public double Accumulator_Inflating_LowLimitkPa { get; } = 330;
        public double Accumulator_Inflating_HighLimitkPa { get; } = 380;
        public double Accumulator_Checking_TimeIntervalHours { get; } = 24;
    }

    public class LiquidControlSettingParameters
    {
        /// <summary>
        /// One shared gauge-type instance; its only member is a getter.
        /// </summary>
        public static readonly LiquidControlSettingParameters Empty = new LiquidControlSettingParameters(PressureType.Gauge);

        public LiquidControlSettingParameters(PressureType pressureType)
        {
            PressureType = pressureType;
        }

        public PressureType PressureType { get; }
    }

    /// <summary>
    /// Keeps the board's current diagnosis items from its live rules.
    /// </summary>
    public class LiquidBoardLiveDiagnosis
    {
        /// <summary>
        /// The item is named after the board property that raises it.
        /// </summary>
        public static readonly DiagnosisItem AccumulatorWorkingPressureTooLow = new DiagnosisItem(nameof(LiquidControlBoard.Accumulator_Working_PressureIsTooLow));

        public IReadOnlyList<DiagnosisItem> CurrentItems { get; private set; } = Array.Empty<DiagnosisItem>();

        public void Execute(LiquidControlBoard board)
        {
            // Rebuilt on each call: one item while board.Accumulator_Working_PressureIsTooLow is
            // true, else an empty list.
            CurrentItems = board.Accumulator_Working_PressureIsTooLow
                ? new[] { AccumulatorWorkingPressureTooLow }
                : Array.Empty<DiagnosisItem>();
        }
    }

    /// <summary>
    /// The liquid board's commands, one function code each; a set command succeeds when the board answers.
    /// </summary>
    public class LiquidControlCommands : IControlCommands
    {
        #region Function codes

        public const byte FuncGetSerialNumber = 0x01;
        public const byte FuncSetToControl = 0x02;
        public const byte FuncSetToVent = 0x03;
        public const byte FuncSetToMeasure = 0x04;
        public const byte FuncSetToExhaust = 0x05;
        public const byte FuncGetLiveData = 0x10;
        public const byte FuncSetControlParameters = 0x11;
        public const byte FuncSetValvesStatus = 0x12;
        public const byte FuncSetControlModuleRange = 0x13;
        public const byte FuncSetProcessDiagnosticItem = 0x14;
        public const byte FuncGetProcessDiagnosticMessages = 0x16;
        public const byte FuncSetProcessDiagnosticStepState = 0x17;
        public const byte FuncSetSwitchTestParameters = 0x18;
        public const byte FuncSetControlStatus = 0x19;

        #endregion Function codes

        private readonly AsciiDispatcher _Dispatcher;
        private readonly byte _Address;
        private readonly object _LiveDataLock = new object();
        /// <summary>
        /// Starts as default, so a field no answer has reported reads as zero, false or the
        /// zero-valued enum member.
        /// </summary>
        private LiquidBoardLiveData _LastLiveData = default;

        public LiquidControlCommands(CommClient client, byte address)
        {
            _Dispatcher = new AsciiDispatcher(client);
            _Address = address;
        }

        #region IControlCommands

        public bool GetSerialNumber(out string serialNumber)
        {
            // A null answer becomes empty, and an empty answer also counts as failure.
            serialNumber = Execute(FuncGetSerialNumber) ?? string.Empty;
            return serialNumber.Length > 0;
        }

        public bool SetToControl(float target, int mode)
        {
            // Goes out as "target,mode", e.g. 5000 and 0 give "5000,0".
            return Execute(FuncSetToControl, target, mode) != null;
        }

        public bool SetToVent(VentSettings ventSettings)
        {
            return Execute(FuncSetToVent) != null;
        }

        public bool SetToMeasure()
        {
            return Execute(FuncSetToMeasure) != null;
        }

        public bool SetToExhaust()
        {
            return Execute(FuncSetToExhaust) != null;
        }

        #endregion IControlCommands

        /// <summary>
        /// The board answers "Name=value;..." pairs of the type's group, laid over the last record,
        /// so the result is always a whole record.
        /// </summary>
        public bool GetLiveData(LiquidBoardLiveDataType liveDataType, out LiquidBoardLiveData liveData)
        {
            lock (_LiveDataLock)
            {
                // Set first, so a failed poll still hands back the last whole record.
                liveData = _LastLiveData;
                string? answer = Execute(FuncGetLiveData, (int)liveDataType);
                if (answer == null)
                    return false;
                // A boxed copy: FieldInfo.SetValue on a struct has to work on the box, otherwise
                // each write would land on a temporary copy and be lost.
                object record = _LastLiveData;
                foreach (var pair in answer.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eqIndex = pair.IndexOf('=');
                    // Pairs with no '=' or with nothing before it are skipped.
                    if (eqIndex > 0)
                        SetField(record, pair.Substring(0, eqIndex), pair.Substring(eqIndex + 1));
                }
                // Stored only after every pair parsed; a pair whose value fails to parse throws
                // out of the lock and leaves the previous record in place.
                _LastLiveData = (LiquidBoardLiveData)record;
                liveData = _LastLiveData;
                return true;
            }
        }

        public bool SetControlParameters(LiquidControlSettingParameters ctrlSettingParams)
        {
            // Only the pressure type goes out, as its number.
            return Execute(FuncSetControlParameters, (int)ctrlSettingParams.PressureType) != null;
        }

        public bool SetValvesStatus(byte mode, float valve1, float valve2, float valve3, float valve4, float valve5, float valve6)
        {
            // Example: mode 1, valve1 0.5 and five zeros go out as "1,0.5,0,0,0,0,0".
            return Execute(FuncSetValvesStatus, mode, valve1, valve2, valve3, valve4, valve5, valve6) != null;
        }

        public bool SetControlModuleRange(bool isAuto, byte moduleIndex)
        {
            // The auto flag goes as 1 or 0, ahead of the module index.
            return Execute(FuncSetControlModuleRange, isAuto ? 1 : 0, moduleIndex) != null;
        }

        public bool SetProcessDiagnosticItem(byte item)
        {
            return Execute(FuncSetProcessDiagnosticItem, item) != null;
        }

        public bool GetProcessDiagnosticMessages(byte item, out string message)
        {
            string? answer = Execute(FuncGetProcessDiagnosticMessages, item);
            message = answer ?? string.Empty;
            // Unlike GetSerialNumber, an empty answer still counts as success here.
            return answer != null;
        }

        public bool SetProcessDiagnosticStepState(byte item, byte state)
        {
            return Execute(FuncSetProcessDiagnosticStepState, item, state) != null;
        }

        public bool SetSwichTestParameters(byte state, byte mode, float pressLower, float pressUpper, float maxSlewRate)
        {
            return Execute(FuncSetSwitchTestParameters, state, mode, pressLower, pressUpper, maxSlewRate) != null;
        }

        public bool SetControlStatus(ControllerRunningStatus status)
        {
            return Execute(FuncSetControlStatus, (int)status) != null;
        }

        private string? Execute(byte funcCode, params object[] args)
        {
            string[] texts = new string[args.Length];
            for (int i = 0; i < args.Length; ++i)
            {
                // The invariant culture keeps a dot as the decimal mark on any locale, so 0.5 is
                // never sent as "0,5".
                texts[i] = Convert.ToString(args[i], CultureInfo.InvariantCulture) ?? string.Empty;
            }
            // With no arguments the payload is an empty string.
            return _Dispatcher.Execute(_Address, funcCode, string.Join(",", texts));
        }

        /// <summary>
        /// Sets a field of a boxed record by its name ("CalibrationData.IPMHRaw_kPa" for a nested one);
        /// bools are 0/1, enums numbers. Unknown names are passed over.
        /// </summary>
        private static void SetField(object record, string name, string text)
        {
            // Only the first dot splits the name, so a deeper path recurses one level at a time.
            int dotIndex = name.IndexOf('.');
            var field = record.GetType().GetField(dotIndex < 0 ? name : name.Substring(0, dotIndex));
            if (field == null)
                return;
            if (dotIndex >= 0)
            {
                // A struct field comes back boxed. The inner box is changed and then written back,
                // which is how the nested change reaches the record.
                object inner = field.GetValue(record)!;
                SetField(inner, name.Substring(dotIndex + 1), text);
                field.SetValue(record, inner);
                return;
            }
            // Every value is read as a double first; a value that is not a number throws
            // FormatException to the caller.
            double value = double.Parse(text, CultureInfo.InvariantCulture);
            Type type = field.FieldType;
            // Example: "IPMHOnline=1" sets true, "CtrlStatus=2" sets Venting, and
            // "CurrentCtrlModuleIndex=3" converts 3.0 to a byte. Enum values are truncated, so 2.9
            // gives 2.
            if (type == typeof(bool))
                field.SetValue(record, value != 0);
            else if (type.IsEnum)
                field.SetValue(record, Enum.ToObject(type, (int)value));
            else
                field.SetValue(record, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }
    }
}
