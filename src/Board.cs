/*
 * Holds the small shared types the boards build on. These are a firmware-version gate for which
 * pressure modules may be controlled, the connection states, the command contract a board's
 * protocol fills in, value records for features, targets, switch actions and calibration, a
 * sliding-window stability check, and the handle and result of a control task. A PressureStability
 * keeps its own window of samples, so each instance has to be fed from one stream of readings. A
 * task's ControlTaskData is how a caller reaches the running task: setting its WaitEvent is the
 * only cancel signal.
 */
using MPC.BLL.Controller.Enums;
using System;
using System.Collections.Generic;
using System.Threading;
using Xmas12.Business.Pressure;
using Xmas12.Core;

namespace MPC.BLL.Controller
{
    public class BaseController
    {
        /// <summary>
        /// The lowest pressure module firmware that a board may control with.
        /// </summary>
        public static readonly XVersion MinimumControlableModuleVersion = new XVersion(2, 0, 0);

        /// <summary>
        /// A null version is never controllable; any other version passes when it compares at or
        /// above the 2.0.0 minimum.
        /// </summary>
        public static bool IsPressureModuleControlableByVersion(XVersion? version)
        {
            // The null test comes first so CompareTo is never called on a missing version.
            return version != null && version.CompareTo(MinimumControlableModuleVersion) >= 0;
        }
    }
}

namespace MPC.BLL.Controller.Board
{
    public enum BoardConnectionStatus
    {
        NoConnect,
        Connected,
        Working,
        Suspend
    }

    /// <summary>
    /// Marks a board's live-data record.
    /// </summary>
    public interface ILiveData
    {
    }

    public interface IControlCommands
    {
        bool GetSerialNumber(out string serialNumber);
        bool SetToControl(float target, int mode);
        bool SetToVent(VentSettings ventSettings);
        bool SetToMeasure();
        bool SetToExhaust();
    }

    public class ControlBoardFeature
    {
        public ControlBoardFeature(XVersion firmwareVersion, XVersion hardwareVersion)
        {
            FirmwareVersion = firmwareVersion;
            HardwareVersion = hardwareVersion;
        }

        public XVersion FirmwareVersion { get; }
        public XVersion HardwareVersion { get; }
    }

    public class VentSettings
    {
    }

    public class ControlTargetParameters
    {
        public double InternalTargetPressure_kPa_FromLivedata { get; set; }
    }

    public class SwitchActionData
    {
        public SwitchActionData(PressureFunctionalItem item, bool status, byte valueType, double actionValue, PressureType pressureType)
        {
            Item = item;
            Status = status;
            ValueType = valueType;
            ActionValue = actionValue;
            PressureType = pressureType;
        }

        public PressureFunctionalItem Item { get; }
        public bool Status { get; }
        public byte ValueType { get; }
        public double ActionValue { get; }
        public PressureType PressureType { get; }
    }

    /// <summary>
    /// Keeps the last samples; stable when they are all there and their spread is within the band.
    /// </summary>
    public class PressureStability
    {
        /// <summary>
        /// Holds at most _SampleCount readings, oldest at the head, so dequeuing drops the oldest
        /// one.
        /// </summary>
        private readonly Queue<double> _Samples = new Queue<double>();
        private readonly int _SampleCount;
        private readonly double _Band_kPa;

        public PressureStability(int sampleCount, double band_kPa)
        {
            _SampleCount = sampleCount;
            _Band_kPa = band_kPa;
        }

        public bool IsStable { get; private set; }

        /// <summary>
        /// Pushes the reading, drops the oldest once the window holds one too many, then rescans
        /// the window for its spread. Example with 5 samples and a 0.5 band: 100.0, 100.2, 100.4,
        /// 100.1 and 100.3 give a spread of 0.4, so it is stable. A sixth reading of 100.7 drops
        /// 100.0 and gives 0.6, so it is unstable. Fewer than 5 readings are never stable.
        /// </summary>
        public void SetValue(double value)
        {
            _Samples.Enqueue(value);
            if (_Samples.Count > _SampleCount)
                _Samples.Dequeue();
            // Start values chosen so the first sample sets both min and max.
            double min = double.MaxValue, max = double.MinValue;
            foreach (var sample in _Samples)
            {
                min = Math.Min(min, sample);
                max = Math.Max(max, sample);
            }
            IsStable = _Samples.Count == _SampleCount && max - min <= _Band_kPa;
        }

        /// <summary>
        /// Same as SetValue but hands back the new flag, for callers that feed and test in one
        /// step.
        /// </summary>
        public bool Execute(double value)
        {
            SetValue(value);
            return IsStable;
        }
    }
}

namespace MPC.BLL.Controller.Board.Calibration
{
    public struct BoardCalibrationData
    {
        public double IPMHRaw_kPa;
        public double IPMLRaw_kPa;
    }
}

namespace MPC.BLL.Controller.ControlTask
{
    public class ControlTaskData
    {
        /// <summary>
        /// The id is fixed at creation and used to pair the task with its ControlTaskResult.
        /// </summary>
        public ControlTaskData(int taskId)
        {
            TaskId = taskId;
        }

        public int TaskId { get; }

        /// <summary>
        /// Set to cancel the task.
        /// </summary>
        public ManualResetEvent WaitEvent { get; } = new ManualResetEvent(false);
    }

    public class ControlTaskResult
    {
        public ControlTaskResult(int taskId, XResult xResult)
        {
            TaskId = taskId;
            XResult = xResult;
        }

        public int TaskId { get; }
        public XResult XResult { get; }
    }
}
