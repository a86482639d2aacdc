/*
 * Gives the boards small platform services. These are a system-wide status that remembers what it
 * last changed from, console-beep prompts with an over-range alarm flag, an appending text log of
 * accumulator pressure, and a digital output on the extend interface. The output is reached
 * through one shared service instance. The status, the alarm flag, the log path and DRV1 are
 * shared by every caller in the process.
 */
using MPC.BLL.ExtInterface.Modes;
using MPC.Common.Enum;
using System;
using System.Globalization;
using System.IO;

namespace MPC.Common.Enum
{
    public enum SystemStatus
    {
        Normal,
        ReciprocationControl
    }
}

namespace MPC.Common
{
    public static class XEnvironment
    {
        private static SystemStatus _SystemStatus = SystemStatus.Normal;

        /// <summary>
        /// The status before the last change.
        /// </summary>
        public static SystemStatus LastSystemStatus { get; private set; } = SystemStatus.Normal;

        public static SystemStatus SystemStatus
        {
            get => _SystemStatus;
            set
            {
                // Setting the same value leaves LastSystemStatus alone. Example: Normal to
                // ReciprocationControl gives LastSystemStatus Normal, and setting
                // ReciprocationControl again keeps it Normal.
                if (value != _SystemStatus)
                {
                    LastSystemStatus = _SystemStatus;
                    _SystemStatus = value;
                }
            }
        }
    }
}

namespace MPC.Platform
{
    public static class SoundManager
    {
        public static bool IsOverRangeAlarmOn { get; private set; }

        public static void SwitchActionPrompt()
        {
            Console.Beep();
        }

        public static void OnlinePrompt()
        {
            Console.Beep();
        }

        public static void OfflinePrompt()
        {
            Console.Beep();
        }

        public static void StartOverRangeAlarm()
        {
            // The flag is set before the beep, so it reads true even while the beep plays.
            IsOverRangeAlarmOn = true;
            Console.Beep();
        }

        public static void StopOverRangeAlarm()
        {
            // Only clears the flag; no sound is made.
            IsOverRangeAlarmOn = false;
        }
    }
}

namespace MPC.DataCenter
{
    public static class DataManager
    {
        private static readonly object _FileLock = new object();

        public static string DataFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");
        public static string AccumulatorDataFile => Path.Combine(DataFolder, "AccumulatorData.txt");

        /// <summary>
        /// Appends "time,kPa" to the accumulator data file.
        /// </summary>
        public static void WriteAccumulatorData(double accumulatorPressure_kPa, DateTime updateDatetime)
        {
            // One lock around creating the folder and appending, so two writers in this process
            // cannot interleave lines.
            lock (_FileLock)
            {
                // Does nothing when the folder already exists.
                Directory.CreateDirectory(DataFolder);
                // The invariant culture writes the pressure with a dot, e.g. 350.5, after a
                // 24-hour time stamp and a comma.
                File.AppendAllText(AccumulatorDataFile, string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss},{1}{2}", updateDatetime, accumulatorPressure_kPa, Environment.NewLine));
            }
        }
    }
}

namespace MPC.BLL.ExtInterface.Modes
{
    public enum ExtendInterfaceRunningMode
    {
        None,
        SPLight
    }
}

namespace MPC.BLL.ExtInterface
{
    public class BaseRunningMode
    {
        public BaseRunningMode(ExtendInterfaceRunningMode mode)
        {
            Mode = mode;
        }

        public ExtendInterfaceRunningMode Mode { get; }
    }

    /// <summary>
    /// A digital output of the extend interface.
    /// </summary>
    public class DOInterface
    {
        public BaseRunningMode? RunningMode { get; set; }
        public bool Level { get; private set; }

        /// <summary>
        /// Always reports success; only the stored level changes.
        /// </summary>
        public bool SetStatus(bool level)
        {
            Level = level;
            return true;
        }
    }

    public class ExtendInterfaceService
    {
        /// <summary>
        /// Created once with the class, so every caller shares the same DRV1.
        /// </summary>
        public static ExtendInterfaceService Instance { get; } = new ExtendInterfaceService();

        public DOInterface DRV1 { get; } = new DOInterface();
    }
}
