/*
 * Keeps the state every control board shares and the threads that move it. A derived board feeds
 * it through the protected setters and handlers: the original status and progress from live data,
 * readings into the stability windows, and calls to the stabilizing, auto-zero and front-door
 * handlers. On top of that, this class shows a finished control task's status over the board's
 * own. It also runs at most one control task at a time on its own thread, and a 100 ms loop that
 * calls the derived OnControlTaskDaemon. A timer samples FinalPressure_kPa every 500 ms for a
 * rate. Command wrappers forward to ControlCommands and return false while it is null.
 */
using MPC.BLL.Controller.ControlTask;
using MPC.BLL.Controller.Enums;
using System;
using System.Collections.Generic;
using System.Threading;
using Xmas12.Business.Pressure;
using Xmas12.Business.PressureModule;
using Xmas12.Comm;
using Xmas12.Core;

namespace MPC.BLL.Controller.Board
{
    /// <summary>
    /// Base of the control boards: comm, modules, status, control tasks, pressures, stability and events.
    /// </summary>
    public abstract class ControlBoard
    {
        #region Board

        /// <summary>
        /// Set by the host before the board's instance is first used.
        /// </summary>
        public static CommClient CommClient { get; set; } = null!;

        /// <summary>
        /// Null until the derived board has its commands; every wrapper below then returns false
        /// without sending.
        /// </summary>
        public abstract IControlCommands? ControlCommands { get; }
        public abstract ControlBoardFeature Feature { get; }
        public abstract bool IsLiquidControl { get; }
        public abstract ILiveData? BoardLiveData { get; }
        public abstract PressureType PressureType { get; }
        public abstract PressureType PressureTypeFromControlSettingParams { get; }
        /// <summary>
        /// Starts as NoConnect; only a derived class can move it.
        /// </summary>
        public BoardConnectionStatus ConnectionStatus { get; protected set; } = BoardConnectionStatus.NoConnect;
        /// <summary>
        /// 0: a full live-data record every poll; else the polls cycle through the light record types.
        /// </summary>
        public int LiveDataRunningMode { get; set; } = 0;
        public VentSettings VentSetting { get; set; } = new VentSettings();
        public ControlTargetParameters TargetParams { get; } = new ControlTargetParameters();

        public abstract bool Initialize();
        public abstract bool UnInitialize();
        public abstract bool StartDaemon();
        public abstract bool StopDaemon();
        public abstract bool SuspendDaemon();
        public abstract bool ResumeDaemon();
        public abstract void SetFeature(XVersion firmwareVersion, XVersion hardwareVersion);
        public abstract bool SetControllingModuleRange(bool isAuto, PressureFunctionalItem pFuncItem, VentSettings ventSettings);

        /// <summary>
        /// serialNumber stays empty when there are no commands; otherwise it is whatever the
        /// commands put out.
        /// </summary>
        public bool GetSerialNumber(out string serialNumber)
        {
            serialNumber = string.Empty;
            return ControlCommands != null && ControlCommands.GetSerialNumber(out serialNumber);
        }

        /// <summary>
        /// The user's stop: cancels the running control task, ends the status a finished task left
        /// shown, and sets the board to measure.
        /// </summary>
        public bool SetMeasure()
        {
            // Signals the running task's wait event, if there is one, before the board is told to
            // measure. Clearing the shown flag makes Status read the board's own status again at
            // once.
            CancelControlTask();
            _IsTaskStatusShown = false;
            return ControlCommands != null && ControlCommands.SetToMeasure();
        }

        public bool SetExhaust()
        {
            return ControlCommands != null && ControlCommands.SetToExhaust();
        }

        #endregion Board

        #region Modules

        /// <summary>
        /// Filled by the derived board; GetForwardModule searches this list before the external
        /// one.
        /// </summary>
        protected readonly List<TelveriaPressureModule> _InternalModules = new List<TelveriaPressureModule>();
        protected readonly List<TelveriaPressureModule> _ExternalModules = new List<TelveriaPressureModule>();
        /// <summary>
        /// Every access goes through a lock on the list itself, and readers get an array copy.
        /// </summary>
        private readonly List<TelveriaPressureModule> _ControlableModules = new List<TelveriaPressureModule>();

        protected ControlBoard()
        {
            // Reads the placeholder module's selected item; this works because property
            // initializers run before the constructor body.
            ControllingFunctionItem = ControllingModule.Channel.SelectedPressureFunctionalItem;
        }

        public IReadOnlyList<TelveriaPressureModule> InternalModules => _InternalModules;
        public IReadOnlyList<TelveriaPressureModule> ExternalModules => _ExternalModules;
        public IReadOnlyList<TelveriaPressureModule> ControlableModules
        {
            get
            {
                lock (_ControlableModules)
                {
                    // A copy, so a caller can iterate it while modules are added or removed on
                    // another thread.
                    return _ControlableModules.ToArray();
                }
            }
        }
        /// <summary>
        /// An offline placeholder until a module is chosen.
        /// </summary>
        public TelveriaPressureModule ControllingModule { get; protected set; } = new TelveriaPressureModule("None", true);
        public PressureFunctionalItem ControllingFunctionItem { get; protected set; }
        public abstract TelveriaPressureModule? ATMRefModule { get; }

        /// <summary>
        /// The online internal or external module at that address, else null.
        /// </summary>
        public virtual TelveriaPressureModule? GetForwardModule(int address)
        {
            // Internal modules are searched first, so an internal module wins when both lists hold
            // an online module at the same address; offline modules never match.
            foreach (var modules in new[] { _InternalModules, _ExternalModules })
            {
                foreach (var pm in modules)
                {
                    if (pm.IsOnline && pm.PMCommParams.Address == address)
                        return pm;
                }
            }
            return null;
        }

        protected void AddControlableModule(TelveriaPressureModule pm)
        {
            lock (_ControlableModules)
            {
                // Adding a module twice leaves one entry.
                if (!_ControlableModules.Contains(pm))
                    _ControlableModules.Add(pm);
            }
        }

        protected void RemoveControlableModule(TelveriaPressureModule pm)
        {
            lock (_ControlableModules)
            {
                // Removing a module that is not there does nothing.
                _ControlableModules.Remove(pm);
            }
        }

        #endregion Modules

        #region Status

        /// <summary>
        /// Written from live data through Status_Original; Measuring until the first report.
        /// </summary>
        private ControllerRunningStatus _Status_Original = ControllerRunningStatus.Measuring;
        private ControllerRunningStatus _TaskStatus = ControllerRunningStatus.Measuring;
        private int _TaskProgress = 0;
        private bool _IsTaskStatusShown = false;

        /// <summary>
        /// The board's status from live data.
        /// </summary>
        protected ControllerRunningStatus Status_Original
        {
            get => _Status_Original;
            set
            {
                // A finished task's status stays shown until the board reports another status.
                if (value != _Status_Original && !IsControlTaskRunning)
                    _IsTaskStatusShown = false;
                // Stored even while a task runs, but a change seen then does not clear the flag.
                // Example: a task ends showing Venting while live data says Measuring, so Status
                // stays Venting. When the board next reports Controlling with no task running, the
                // flag clears and Status shows Controlling.
                _Status_Original = value;
            }
        }
        protected int ControlExecutingProgress_Original { get; set; }
        /// <summary>
        /// Example: after SetControlRunningStatus(Venting, 100), Status reads Venting and
        /// ControlExecutingProgress reads 100 whatever live data says. This holds until SetMeasure
        /// or a later status change clears the flag.
        /// </summary>
        public ControllerRunningStatus Status => _IsTaskStatusShown ? _TaskStatus : Status_Original;
        public int ControlExecutingProgress => _IsTaskStatusShown ? _TaskProgress : ControlExecutingProgress_Original;

        /// <summary>
        /// Makes the given status and progress the ones shown; the flag stays set after the task
        /// ends.
        /// </summary>
        protected void SetControlRunningStatus(ControllerRunningStatus status, int progress)
        {
            _TaskStatus = status;
            _TaskProgress = progress;
            _IsTaskStatusShown = true;
        }

        #endregion Status

        #region Control tasks

        private readonly object _ControlTaskLock = new object();
        /// <summary>
        /// Set and cleared under _ControlTaskLock; null means a new task may start.
        /// </summary>
        private ControlTaskData? _RunningControlTask = null;
        /// <summary>
        /// Ids start at 1 and grow by one for each started task, never for a refused one.
        /// </summary>
        private int _LastControlTaskId = 0;
        private Thread? _ControlTaskDaemonThread = null;
        private bool _IsExitControlTaskDaemonFlag = false;
        private readonly AutoResetEvent _ControlTaskDaemonEvent = new AutoResetEvent(false);

        public bool IsControlTaskRunning => _RunningControlTask != null;
        public ControlTaskResult? LastControlTaskResult { get; private set; }

        /// <summary>
        /// Runs the task on its own thread; null while another task runs.
        /// </summary>
        protected ControlTaskData? StartNewControlTask(Func<ControlTaskData, ControlTaskResult> task)
        {
            ControlTaskData taskData;
            lock (_ControlTaskLock)
            {
                // One task at a time: a call while another runs gets null and starts nothing.
                if (_RunningControlTask != null)
                    return null;
                // The id is taken and the slot is filled inside the same lock, so two callers
                // cannot both pass the check.
                taskData = new ControlTaskData(++_LastControlTaskId);
                _RunningControlTask = taskData;
            }

            var thread = new Thread(() =>
            {
                try
                {
                    // The finally clears the slot whether the task returns or throws, so a later
                    // task can start.
                    LastControlTaskResult = task(taskData);
                }
                finally
                {
                    lock (_ControlTaskLock)
                    {
                        _RunningControlTask = null;
                    }
                }
            });
            // A background thread, so a task still running does not keep the process alive at
            // exit.
            thread.IsBackground = true;
            thread.Start();
            return taskData;
        }

        private void CancelControlTask()
        {
            // Only signals; the task has to watch its WaitEvent to stop. The slot is cleared when
            // the task's thread returns, not here.
            _RunningControlTask?.WaitEvent.Set();
        }

        /// <summary>
        /// Called every 100 ms on the control-task daemon's thread.
        /// </summary>
        protected abstract void OnControlTaskDaemon();

        protected void StartControlTaskDaemon()
        {
            // The flag is cleared before the check; a second call while the loop thread exists
            // starts no new thread.
            _IsExitControlTaskDaemonFlag = false;
            if (_ControlTaskDaemonThread != null)
                return;
            _ControlTaskDaemonThread = new Thread(() =>
            {
                while (!_IsExitControlTaskDaemonFlag)
                {
                    OnControlTaskDaemon();
                    // Waits up to 100 ms between calls; the Set in StopControlTaskDaemon wakes it
                    // at once so it sees the exit flag.
                    _ControlTaskDaemonEvent.WaitOne(100);
                }
            });
            _ControlTaskDaemonThread.IsBackground = true;
            _ControlTaskDaemonThread.Start();
        }

        protected void StopControlTaskDaemon()
        {
            // Order matters: raise the flag, wake the loop, cancel any task, then wait up to one
            // second for the loop to end. The reference is dropped even if the thread has not
            // ended by then.
            _IsExitControlTaskDaemonFlag = true;
            _ControlTaskDaemonEvent.Set();
            CancelControlTask();
            _ControlTaskDaemonThread?.Join(1000);
            _ControlTaskDaemonThread = null;
        }

        #endregion Control tasks

        #region Pressures

        public double FilteredPressure_kPa { get; protected set; }
        public double TaredPressure_kPa { get; protected set; }
        public double HeightCorrectedPressure_kPa { get; protected set; }
        public double FinalPressure_kPa { get; protected set; }
        public double FilteredPressure_kPa_G { get; protected set; }
        /// <summary>
        /// Rate of change of FinalPressure_kPa, kPa/s, kept by the pressure change timer.
        /// </summary>
        public double PressureChangeRate_kPaPerSecond { get; private set; }

        /// <summary>
        /// Non-null only while the rate is being sampled; a second start is ignored.
        /// </summary>
        private Timer? _PressureChangeCalculatorTimer = null;
        private double _LastRatePressure_kPa = 0;
        private long _LastRateTickCount64 = 0;

        protected void StartPressureChangeCalculatorUpdateTimer()
        {
            if (_PressureChangeCalculatorTimer != null)
                return;
            // Seeds the baseline, so the first rate covers only the first 500 ms and not the
            // change since zero.
            _LastRatePressure_kPa = FinalPressure_kPa;
            _LastRateTickCount64 = Environment.TickCount64;
            // First tick after 500 ms, then every 500 ms, on a thread-pool thread.
            _PressureChangeCalculatorTimer = new Timer(_ => UpdatePressureChangeRate(), null, 500, 500);
        }

        protected void StopPressureChangeCalculatorUpdateTimer()
        {
            _PressureChangeCalculatorTimer?.Dispose();
            _PressureChangeCalculatorTimer = null;
        }

        private void UpdatePressureChangeRate()
        {
            long tickCount64 = Environment.TickCount64;
            double pressure_kPa = FinalPressure_kPa;
            // A tick count that has not moved keeps the previous rate and avoids dividing by zero.
            // Example: 100 kPa, then 101 kPa 500 ms later, gives (101 − 100) × 1000 / 500 = 2
            // kPa/s.
            if (tickCount64 > _LastRateTickCount64)
                PressureChangeRate_kPaPerSecond = (pressure_kPa - _LastRatePressure_kPa) * 1000 / (tickCount64 - _LastRateTickCount64);
            _LastRatePressure_kPa = pressure_kPa;
            _LastRateTickCount64 = tickCount64;
        }

        #endregion Pressures

        #region Stability, zero, front door

        /// <summary>
        /// Five samples within 0.5 kPa. Their flags change only when readings are pushed through
        /// SetValue or Execute.
        /// </summary>
        public PressureStability ControllingStability { get; } = new PressureStability(5, 0.5);
        public PressureStability VentingStability { get; } = new PressureStability(5, 0.5);
        public PressureStability ZeroSharedStability { get; } = new PressureStability(5, 0.5);
        /// <summary>
        /// Whether the pressure is stable for the current status (controlling or venting).
        /// </summary>
        public bool IsPressureStable { get; private set; }

        private bool _IsAutoZeroDone = false;

        protected void OnStabilizing()
        {
            // Reads Status, so a finished task's shown status decides which window counts;
            // Measuring, Exhausting and the other statuses give false.
            switch (Status)
            {
                case ControllerRunningStatus.Controlling:
                case ControllerRunningStatus.Stabilizing:
                    IsPressureStable = ControllingStability.IsStable;
                    break;
                case ControllerRunningStatus.Venting:
                    IsPressureStable = VentingStability.IsStable;
                    break;
                default:
                    IsPressureStable = false;
                    break;
            }
        }

        /// <summary>
        /// Zeroes the controlling gauge channel once each time venting has finished and is stable.
        /// </summary>
        protected void OnAutoZeroing()
        {
            // Leaving Venting rearms the zero, so the next venting zeroes again.
            if (Status != ControllerRunningStatus.Venting)
            {
                _IsAutoZeroDone = false;
                return;
            }
            // Needs all four: not yet zeroed this venting, progress at 100 or more,
            // ZeroSharedStability stable, and a gauge controlling item. The progress may be a
            // finished task's shown value.
            if (!_IsAutoZeroDone && ControlExecutingProgress >= 100 && ZeroSharedStability.IsStable
                && ControllingFunctionItem.PType == PressureType.Gauge)
            {
                ControllingModule.Channel.Zero();
                _IsAutoZeroDone = true;
            }
        }

        protected void OnFrontDoorDamping(bool isFrontDoorOpened)
        {
            // An open door while controlling stops the board like the user's stop and cancels any
            // task; other statuses are left as they are.
            if (isFrontDoorOpened && Status == ControllerRunningStatus.Controlling)
                SetMeasure();
        }

        #endregion Stability, zero, front door

        #region Switch test

        public bool SwitchStatus { get; private set; }
        public SwitchActionData? LastSwitchAction { get; private set; }

        /// <summary>
        /// True when the level changed.
        /// </summary>
        protected bool UpdateSwitchStatus(bool level)
        {
            // Same level as before: nothing changes and false comes back, so callers act only on a
            // change of level.
            if (level == SwitchStatus)
                return false;
            SwitchStatus = level;
            return true;
        }

        protected void UpdateSwitchActionData(PressureFunctionalItem item, bool status, byte valueType, double actionValue, PressureType pressureType)
        {
            // Replaces the previous action; only the newest is kept.
            LastSwitchAction = new SwitchActionData(item, status, valueType, actionValue, pressureType);
        }

        #endregion Switch test

        #region Events

        public event Action<bool>? OnControlModuleChangingEvent = null;
        public event Action<PressureFunctionalItem>? OnControllingFunctionItemChangedEvent = null;
        public event Action<ControllerRunningStatus>? OnControllingStatusChangedEvent = null;
        public event Action<TelveriaPressureModule, bool, bool>? OnPressureModuleStatusChangedEvent = null;
        public event Action<TelveriaPressureModule, bool>? OnATMModuleStatusChangedEvent = null;
        /// <summary>
        /// Called after each live-data sample is processed.
        /// </summary>
        public Action<ControlBoard>? OnLivedataUpdating = null;

        /// <summary>
        /// Each trigger raises its event on the caller's thread, and only when a handler is
        /// attached.
        /// </summary>
        protected void TriggerOnControlModuleChangingEvent(bool isChanged)
        {
            OnControlModuleChangingEvent?.Invoke(isChanged);
        }

        protected void TriggerOnControllingFunctionItemChangedEvent(PressureFunctionalItem item)
        {
            OnControllingFunctionItemChangedEvent?.Invoke(item);
        }

        protected void TriggerOnControllingStatusChangedEvent(ControllerRunningStatus status)
        {
            OnControllingStatusChangedEvent?.Invoke(status);
        }

        protected void TriggerOnPressureModuleStatusChangedEvent(TelveriaPressureModule pm, bool isInternal, bool isOnline)
        {
            OnPressureModuleStatusChangedEvent?.Invoke(pm, isInternal, isOnline);
        }

        protected void TriggerOnATMModuleStatusChangedEvent(TelveriaPressureModule pm, bool isOnline)
        {
            OnATMModuleStatusChangedEvent?.Invoke(pm, isOnline);
        }

        #endregion Events
    }
}
