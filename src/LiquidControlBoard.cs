/*
 * Drives a liquid pressure controller board as a lazily created singleton. It registers the
 * board's inner high and low range modules, one external module and an atmosphere reference
 * module, all reached through the board's proxy dispatcher, and keeps them in step with the
 * board's live data. StartDaemon launches a communicating thread that polls live data into a
 * locked snapshot and signals a running thread. The running thread copies that snapshot into
 * Livedata, handles modules going online or offline, pushes readings into module channels, derives
 * the filtered, tared, height-corrected and final pressures, and feeds the stability checks.
 * Initialize connects, reads full live data and brings up the online modules; longer jobs such as
 * the accumulator check, auxiliary liquid suction and piston reciprocation run as control tasks
 * that poll Livedata and stop when their wait event is signaled.
 */
using MPC.BLL.Controller.Board;
using MPC.BLL.Controller.Board.Calibration;
using MPC.BLL.Controller.ControlTask;
using MPC.BLL.Controller.Enums;
using MPC.BLL.ExtInterface;
using MPC.BLL.ExtInterface.Modes;
using MPC.Common;
using MPC.Common.Enum;
using MPC.DataCenter;
using MPC.Platform;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xmas12.Business;
using Xmas12.Business.Pressure;
using Xmas12.Business.PressureModule;
using Xmas12.Comm.Dispatcher;
using Xmas12.Core;
using Xmas12.Diagnosis;
using Xmas12.DotNetEx;
using Xmas12.Protocols.Ascii;

namespace MPC.BLL.Controller.Liquid.Board
{
    public class LiquidControlBoard : ControlBoard
    {
        #region 变量和属性

        #region 固件版本

        /// <summary>
        /// Function code that the proxy dispatchers use to reach the pressure modules behind the
        /// board; the constructor and each online transition build their dispatchers with it and
        /// board address 0x01.
        /// </summary>
        protected static ushort InnerPressureModuleProxyFunCode = 0x15;
        /// <summary>
        /// Created on first access to Commands, so the shared CommClient is read at that moment
        /// rather than when the type loads.
        /// </summary>
        private static Lazy<LiquidControlCommands> _LazyCommands = new Lazy<LiquidControlCommands>(() => new LiquidControlCommands(CommClient, 0x01));
        /// <summary>
        /// The constructor is private, so Instance is the only way to get a board, and Lazy builds
        /// it once even when several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<LiquidControlBoard> _Instance = new Lazy<LiquidControlBoard>(() => new LiquidControlBoard());


        /// <summary>
        /// Replaced by SetFeature once firmware and hardware versions are known; the accumulator
        /// limits read below and the Feature override both come from whichever instance is current.
        /// </summary>
        public LiquidControlBoardFeature LiquidFeature { get; private set; } = new LiquidControlBoardFeature();

        #endregion 固件版本

        #region accumulator

        /// <summary>
        /// 蓄能器压力(kPa)
        /// </summary>
        public double AccumulatorPressure_kPa
        {
            get => _AccumulatorPressure_kPa;
            private set
            {
                _AccumulatorPressure_kPa = value;
                AccumulatorPressure_UpdateDatetime = DateTime.Now;
                // Persisting and raising the event run on the thread pool. Subscribers are not
                // called on the setter's thread, and the event passes the value that was set.
                Task.Run(() =>
                {
                    DataManager.WriteAccumulatorData(value, AccumulatorPressure_UpdateDatetime);
                    OnAccumulatorPressureUpdatingEvent?.Invoke(value);
                });
            }
        }
        /// <summary>
        /// NaN means no accumulator reading has been set yet. Every range comparison with NaN is
        /// false, so both range properties report false and IsAccumulatorCheckRequired asks for a
        /// check.
        /// </summary>
        private double _AccumulatorPressure_kPa = double.NaN;
        /// <summary>
        /// 蓄能器压力是否在工作范围内
        /// </summary>
        public bool AccumulatorPressureInWorkRange
        {
            // Inclusive bounds: a reading equal to either working limit counts as in range.
            get { return AccumulatorPressure_kPa >= LiquidFeature.Accumulator_Working_LowLimitkPa
                                    && AccumulatorPressure_kPa <= LiquidFeature.Accumulator_Working_HighLimitkPa; }
        }
        /// <summary>
        /// 蓄能器压力是否在充气范围内
        /// </summary>
        public bool AccumulatorInInflationRange
        {
            get { return AccumulatorPressure_kPa >= LiquidFeature.Accumulator_Inflating_LowLimitkPa
                                    && AccumulatorPressure_kPa <= LiquidFeature.Accumulator_Inflating_HighLimitkPa; }
        }
        /// <summary>
        /// Only the lower working limit is tested; a NaN reading gives false.
        /// </summary>
        public bool Accumulator_Working_PressureIsTooLow
        {
            get { return AccumulatorPressure_kPa < LiquidFeature.Accumulator_Working_LowLimitkPa; }
        }
        /// <summary>
        /// 蓄能器压力最后更新时间
        /// </summary>
        public DateTime AccumulatorPressure_UpdateDatetime { get; private set; }
        /// <summary>
        /// 是否需要检查蓄能器
        /// Needs checking accumulator
        /// </summary>
        public bool IsAccumulatorCheckRequired
        {
            get
            {
                // No reading yet forces a check.
                if (double.IsNaN(AccumulatorPressure_kPa))
                    return true;
                else
                {
                    if (this.Feature != null)
                    {
                        // A known reading outside the working range returns false here, before the
                        // age test, so only an in-range reading becomes due once it is old enough.
                        if (AccumulatorPressure_kPa < LiquidFeature.Accumulator_Working_LowLimitkPa
                            || AccumulatorPressure_kPa > LiquidFeature.Accumulator_Working_HighLimitkPa)
                            return false;
                        // With an interval of 24 hours and a reading taken 30 hours ago, 30 >= 24
                        // and a check is required; at 10 hours it is not.
                        if ((DateTime.Now - AccumulatorPressure_UpdateDatetime).TotalHours >= LiquidFeature.Accumulator_Checking_TimeIntervalHours)
                            return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Raised from a thread-pool task by the AccumulatorPressure_kPa setter, after the value
        /// has been written through DataManager.
        /// </summary>
        public event Action<double>? OnAccumulatorPressureUpdatingEvent = null;
        #endregion accumulator

        public static LiquidControlCommands Commands => _LazyCommands.Value;
        /// <summary>
        /// Gets control board instance
        /// </summary>
        public static LiquidControlBoard Instance => _Instance.Value;
        /// <summary>
        /// Base-class calls go to the same static command set as Commands.
        /// </summary>
        public override IControlCommands? ControlCommands => Commands;
        public override ControlBoardFeature Feature => LiquidFeature;
        public override bool IsLiquidControl => true;

        #region LiveData

        /// <summary>
        /// Serializes SetControllingModuleRange. It is taken with a zero timeout, so a second
        /// caller gets false instead of waiting.
        /// </summary>
        private System.Threading.Mutex _ControllingModuleChangeMutex = new System.Threading.Mutex(false);
        /// <summary>
        /// Functional item requested by SetControllingModuleRange. It is held until the board
        /// reports the module change, and then InternalSetCurrentControllingModule uses it and
        /// clears it.
        /// </summary>
        private Xmas12.Business.Pressure.PressureFunctionalItem? _ChangeToThePressureFunctionalItem = null;
        /// <summary>
        /// Latest snapshot from the communicating thread, written and read only under
        /// _InternalLiveDataLock; the running thread copies it into Livedata.
        /// </summary>
        private LiquidBoardLiveData _InternalLiveData;
        private readonly object _InternalLiveDataLock = new object();
        /// <summary>
        /// Snapshot the running thread works from. The online-status handlers receive it by ref and
        /// read the field directly, without going through the Livedata setter.
        /// </summary>
        private LiquidBoardLiveData _Livedata = default;
        private LiquidBoardLiveDiagnosis _BoardLiveDiagnosis = new LiquidBoardLiveDiagnosis();

        /// <summary>
        /// Both follow the copy in Livedata, so they change only when the running thread or
        /// Initialize assigns it.
        /// </summary>
        public override ILiveData? BoardLiveData => Livedata;
        public override Xmas12.Core.PressureType PressureType => Livedata.CtrllingPressureType;

        #endregion LiveData

        #region Control Modules & ATMModule

        /// <summary>
        /// Atmosphere reference module. It is kept out of the internal and external lists and is
        /// reached through ATMRefModule and through GetForwardModule at address 0x85.
        /// </summary>
        private TelveriaPressureModule _ATMRefModule = new TelveriaPressureModule("ATM", true);

        #endregion Control Modules & ATMModule

        #region ControlSetting

        /// <summary>
        /// Holds the last parameters the board accepted; it stays Empty until
        /// SetControlSettingParameters succeeds.
        /// </summary>
        private LiquidControlSettingParameters _ControlSettingParams = LiquidControlSettingParameters.Empty;
        public override Xmas12.Core.PressureType PressureTypeFromControlSettingParams => ControlSettingParams.PressureType;

        #endregion ControlSetting

        #endregion 变量和属性

        #region 构造函数和初始化属性

        /// <summary>
        /// Modules are added in a fixed order. IPMH and IPML read _InternalModules[0] and [1], and
        /// the running loop pairs index 0 with the high range online flag, so the high range module
        /// goes in first.
        /// </summary>
        private LiquidControlBoard()
        {
            //内环表高量程
            var pmHigh = new TelveriaPressureModule("IPMH", true);
            // Each module gets its own proxy dispatcher and differs only in proxy address: 0x81
            // here, 0x82 for the low range module, 0x83 for the external module and 0x85 for the
            // atmosphere module.
            pmHigh.SetCommParams(new(new AsciiWithCppiProxyDispatcher(CommClient, 0x01, InnerPressureModuleProxyFunCode),
                    0x81, true));
            pmHigh.SetCommands(new Xmas12.Business.PressureModule.Commands.TelveriaPressureModuleCommands(pmHigh.Feature, pmHigh.PMCommParams));
            _InternalModules.Add(pmHigh);

            //内环表低量程
            var pmLow = new TelveriaPressureModule("IPML", true);
            pmLow.SetCommParams(new(new AsciiWithCppiProxyDispatcher(CommClient, 0x01, InnerPressureModuleProxyFunCode),
                    0x82, true));
            pmLow.SetCommands(new Xmas12.Business.PressureModule.Commands.TelveriaPressureModuleCommands(pmLow.Feature, pmLow.PMCommParams));
            _InternalModules.Add(pmLow);

            // Unlike the two above, the external module goes into _ExternalModules, which
            // InternalSetCurrentControllingModule indexes from 2 upward.
            var pm = new TelveriaPressureModule("EPM", false);
            pm.SetCommParams(new(new AsciiWithCppiProxyDispatcher(CommClient, 0x01, InnerPressureModuleProxyFunCode),
                    0x83, true));
            pm.SetCommands(new Xmas12.Business.PressureModule.Commands.TelveriaPressureModuleCommands(pm.Feature, pm.PMCommParams));

            _ExternalModules.Add(pm);

            this._ATMRefModule.SetCommParams(new(new AsciiWithCppiProxyDispatcher(CommClient, 0x01, InnerPressureModuleProxyFunCode),
                    0x85, true));
            this._ATMRefModule.SetCommands(new Xmas12.Business.PressureModule.Commands.TelveriaPressureModuleCommands(_ATMRefModule.Feature, _ATMRefModule.PMCommParams));
        }

        #endregion 构造函数和初始化属性

        #region 表数据（运行数据）

        /// <summary>
        /// Assigning a snapshot also pushes its control status, target and progress into the
        /// base-class state, so those stay in step with the board.
        /// </summary>
        public LiquidBoardLiveData Livedata
        {
            get => _Livedata;
            private set
            {
                _Livedata = value;
                Status_Original = _Livedata.CtrlStatus;
                TargetParams.InternalTargetPressure_kPa_FromLivedata = _Livedata.Target;
                
                ControlExecutingProgress_Original = _Livedata.CtrlExecutingProgress;
            }
        }
        internal LiquidBoardLiveDiagnosis BoardLiveDiagnosis => _BoardLiveDiagnosis;

        #endregion 表数据（运行数据）

        #region PressureModules

        /// <summary>
        /// Gets the high pressure Module of the inner pressure module
        /// </summary>
        public TelveriaPressureModule IPMH => _InternalModules[0];
        /// <summary>
        /// Gets the low pressure Module of the inner pressure module
        /// </summary>
        public TelveriaPressureModule IPML => _InternalModules[1];
        public override TelveriaPressureModule ATMRefModule => _ATMRefModule;
        internal LiquidControlSettingParameters ControlSettingParams
        {
            get => _ControlSettingParams;
            private set => _ControlSettingParams = value;
        }
        /// <summary>
        /// Base modules are tried first. Only when none matches does address 0x85 yield the
        /// atmosphere module, and then only while it is online; any other address returns null.
        /// </summary>
        public override TelveriaPressureModule? GetForwardModule(int address)
        {
            TelveriaPressureModule? fwdModule = base.GetForwardModule(address);
            if (fwdModule != null)
                return fwdModule;

            switch (address)
            {
                case 0x85:
                    {
                        if (_ATMRefModule.IsOnline)
                            fwdModule = _ATMRefModule;
                    }
                    break;
            }
            return fwdModule;
        }

        #endregion PressureModules

        #region 方法

        /// <summary>
        /// 控制模块(内部或外部)的切换
        /// </summary>
        /// <param name="isAutoRange"></param>
        private void InternalSetCurrentControllingModule(bool isAutoRange, byte ctrlModuleIndex)
        {
            // Uses the board's index scheme: 0 and 1 pick internal modules, and 2 and above pick
            // external ones at index minus 2. With one external module, index 2 picks it, and
            // index 5 is clamped to 2 and picks it too.
            TelveriaPressureModule? ctrlModule = null;
            if (ctrlModuleIndex < 0x02)
            {
                // An internal index past the end of the list leaves ctrlModule null, so the
                // current controlling module stays unchanged.
                if (ctrlModuleIndex < InternalModules.Count)
                {
                    ctrlModule = InternalModules[ctrlModuleIndex];
                }
            }
            else
            {
                if (ctrlModuleIndex >= ExternalModules.Count + 0x02)
                    ctrlModuleIndex = (byte)(ExternalModules.Count + 0x02 - 1);
                ctrlModule = ExternalModules[ctrlModuleIndex - 0x02];
            }

            if (ctrlModule != null)
            {
                ControllingModule = ctrlModule;
                // A pending request from SetControllingModuleRange takes precedence over the
                // module's own selection and is used up here.
                if (_ChangeToThePressureFunctionalItem != null)
                {
                    ControllingFunctionItem = _ChangeToThePressureFunctionalItem;
                    _ChangeToThePressureFunctionalItem = null;
                }
                else
                {
                    ControllingFunctionItem = ControllingModule.Channel.SelectedPressureFunctionalItem!;
                }
            }
        }
        /// <summary>
        /// 设置当前控制参数
        /// </summary>
        /// 
        /// <returns></returns>
        internal bool SetControlSettingParameters(LiquidControlSettingParameters ctrlSettingParams)
        {
            // The board must accept the parameters before they are stored, so ControlSettingParams
            // never holds values the board refused.
            if (Commands.SetControlParameters(ctrlSettingParams))
            {
                this.ControlSettingParams = ctrlSettingParams;
                return true;
            }
            return false;
        }

        #region DAEMON BACKGROUND THREAD

        /// <summary>
        /// Target period of one polling pass; OnCommunicating subtracts the time the request took
        /// and waits only for the rest.
        /// </summary>
        private int _CommunicationIntervalMilliseconds = 100;
        /// <summary>
        /// Gets or sets background thread communication interval milliseconds
        /// </summary>
        public int CommunicationIntervalMilliseconds { get => _CommunicationIntervalMilliseconds; set { _CommunicationIntervalMilliseconds = value; } }
        /// <summary>
        /// Set while running. SuspendDaemon resets it, which holds the communicating thread after
        /// its current pass until ResumeDaemon or StopDaemon sets it again.
        /// </summary>
        private ManualResetEvent _SuspendEvent = new ManualResetEvent(false);
        private AutoResetEvent _CommunicatingIntervalEvent = new AutoResetEvent(false);
        private Thread? _CommunicatingThread = null;
        /// <summary>
        /// The loops poll these plain bool exit flags; StopDaemon sets them and then signals the
        /// events so that a waiting thread reaches the check.
        /// </summary>
        private bool _IsExitCommunicatingThreadFlag = false;

        /// <summary>
        /// Auto-reset: several sets before the running thread wakes collapse into one pass, and
        /// that pass reads the latest snapshot.
        /// </summary>
        private AutoResetEvent _RunningWaitEvent = new AutoResetEvent(false);
        private Thread? _RunningThread = null;
        private bool _IsExitRunningThreadFlag = false;

        public override bool StartDaemon()
        {
            // Flags and the suspend event are reset on every call, but a thread is created only
            // when none exists, so a second call does not start a second pair.
            _IsExitCommunicatingThreadFlag = false;
            _SuspendEvent.Set();
            if (_CommunicatingThread == null)
            {
                _CommunicatingThread = new Thread(OnCommunicating);
                _CommunicatingThread.IsBackground = true;
                _CommunicatingThread.Priority = ThreadPriority.AboveNormal;
                _CommunicatingThread.Start();
            }

            _IsExitRunningThreadFlag = false;
            if (_RunningThread == null)
            {
                _RunningThread = new Thread(OnRunning);
                _RunningThread.IsBackground = true;
                _RunningThread.Start();
            }

            // Also starts the base-class control-task daemon; StopDaemon stops it before the
            // threads.
            StartControlTaskDaemon();

            ConnectionStatus = BoardConnectionStatus.Working;

            return true;
        }

        public override bool StopDaemon()
        {
            // Stops the pressure-change timer that OnRunning starts; the running thread starts it
            // again the next time it begins.
            StopPressureChangeCalculatorUpdateTimer();
            StopControlTaskDaemon();

            _IsExitCommunicatingThreadFlag = true;
            // Both wait events are set so blocked threads wake and see their exit flags. Each join
            // waits for its thread to end, so a later StartDaemon never runs beside an old thread.
            _SuspendEvent.Set();
            _IsExitRunningThreadFlag = true;
            _RunningWaitEvent.Set();
            _RunningThread?.Join();
            _RunningThread = null;
            _CommunicatingThread?.Join();
            _CommunicatingThread = null;

            return true;
        }

        public override bool SuspendDaemon()
        {
            // Only the communicating thread blocks on the suspend event. The running thread stays
            // waiting for new data, which no longer arrives.
            ConnectionStatus = BoardConnectionStatus.Suspend;

            _SuspendEvent.Reset();
            return true;
        }

        public override bool ResumeDaemon()
        {
            _SuspendEvent.Set();
            ConnectionStatus = BoardConnectionStatus.Working;
            return true;
        }

        private void OnCommunicating()
        {
            // Index into the rotation of live-data kinds; it keeps its value across passes so the
            // lighter requests cycle.
            int executeFuncID = 0;
            var shortLivedataType = LiquidBoardLiveDataType.Normal;
            while (!_IsExitCommunicatingThreadFlag)
            {
                var tickCount64 = Environment.TickCount64;

                // Mode 0 asks for full data on every pass. Any other mode steps through 1 to 5 and
                // wraps to 0, so one full request goes out every sixth pass and the passes between
                // fetch the lighter kinds in turn.
                if (LiveDataRunningMode == 0)
                    executeFuncID = 0;
                else
                {
                    ++executeFuncID;
                    if (executeFuncID > 5)
                        executeFuncID = 0;
                }

                switch (executeFuncID)
                {
                    case 0: //全量
                    default:
                        shortLivedataType = LiquidBoardLiveDataType.Normal;
                        break;
                    case 1: //基础轻量
                        shortLivedataType = LiquidBoardLiveDataType.BasicLightlevel;
                        break;
                    case 2: //简洁轻量
                        shortLivedataType = LiquidBoardLiveDataType.SimplicityLightlevel;
                        break;
                    case 3:
                        shortLivedataType = LiquidBoardLiveDataType.ControlInfo;
                        break;
                    case 4:
                        shortLivedataType = LiquidBoardLiveDataType.SwitchInfo;
                        break;
                    case 5:
                        shortLivedataType = LiquidBoardLiveDataType.ModulesOnlineStatus;
                        break;
                }
                // Only a successful read replaces the snapshot and wakes the running thread. A
                // failed read leaves both alone, and the loop just waits for the next pass.
                if (Commands.GetLiveData(shortLivedataType, out LiquidBoardLiveData f))
                {
                    lock (_InternalLiveDataLock)
                    {
                        _InternalLiveData = f;
                    }
                    _RunningWaitEvent.Set();
                }

                // With the 100 ms default and a request that took 30 ms, the wait is 70 ms. A
                // request slower than the interval gives a negative rest, which is clamped to 0,
                // so the next pass starts at once.
                var tickDelt = Environment.TickCount64 - tickCount64;
                var restInterval = CommunicationIntervalMilliseconds - (int)tickDelt;
                _CommunicatingIntervalEvent.WaitOne(restInterval < 0 ? 0 : restInterval);
                // Returns at once while running and blocks here while suspended.
                _SuspendEvent.WaitOne();
            }
        }

        #region test

        /// <summary>
        /// Reciprocation code: ReciprocationStep sets 1005 on start, 1000 on success, 1004 on
        /// cancel, and a 2000-range value on each failure branch.
        /// </summary>
        public int ReciprocationStateCode { get; set; } = 0;
        /// <summary>
        /// 往复动作执行阶段
        /// </summary>
        public ReciprocationExecuteStage ReciprocationStage = ReciprocationExecuteStage.Start;

        float Piso = 7000; //大气压 单位Pa
        float k = 60.1f / 1000000; // 每0.001秒向下走的行程 大概是0.0000601m
        float xe = 55; //液体活塞压缩极限
        int sv_delt = 1 * 1000; //入液阀与排液阀的压力差  单位pa
        /// <summary>
        /// Target and status saved by SaveLastInfo when a reciprocation triggers; restoreLastInfo
        /// and the watch loop in ReciprocationControl reuse and compare them.
        /// </summary>
        double lastTarget = 0;
        /// <summary>
        /// Until SaveLastInfo runs, this holds -1 cast to the enum.
        /// </summary>
        ControllerRunningStatus lastStatus = (ControllerRunningStatus)(-1);
        #endregion

        private void OnRunning()
        {
            // Pause after every pass, on top of the wait for new data, so this loop handles at
            // most about ten snapshots per second however fast the communicating thread runs.
            int defaultSleepMilliseconds = 100;

            ulong passCount = 0;
            // The pressure-change timer runs for the life of this thread; StopDaemon stops it.
            StartPressureChangeCalculatorUpdateTimer();
            // Last functional item announced, so the change event fires only when the controlling
            // channel's selection differs; starting at null makes the first online pass fire it.
            PressureFunctionalItem? lastPressureFunctionalItem = null;
            while (!_IsExitRunningThreadFlag)
            {
                // Blocks until the communicating thread stores a new snapshot.
                _RunningWaitEvent.WaitOne();
                LiquidBoardLiveData iv;
                lock (_InternalLiveDataLock)
                {
                    iv = _InternalLiveData;
                }
                bool isCtrlModuleChanged = false;
                bool isCtrlStatusChanged = false;

                // Changes are detected against the previous Livedata before it is replaced below;
                // doing the assignment first would make every comparison equal.
                if (Livedata.CtrlStatus != iv.CtrlStatus)
                    isCtrlStatusChanged = true;
                if (Livedata.IsCtrlModuleChanging != iv.IsCtrlModuleChanging ||
                    Livedata.CurrentCtrlModuleIndex != iv.CurrentCtrlModuleIndex)
                    isCtrlModuleChanged = true;

                Livedata = iv;

                #region UPDATE SWITCH STATUS

                //更新开关状态
                bool isUpdated = UpdateSwitchStatus(Livedata.SwitchTestSignalLevel);
                //如果开关状态改变则
                if (isUpdated)
                {
                    // Runs only when UpdateSwitchStatus reports a change, so the action data and
                    // the sound prompt fire once per switch transition.
                    this.UpdateSwitchActionData(ControllingFunctionItem, SwitchStatus,
                        Livedata.SwitchingValueType, Livedata.SwitchActionValue, Livedata.CtrllingPressureType);
                    SoundManager.SwitchActionPrompt();
                }

                #endregion

                #region Checking Control Module Changed

                // While the board reports that the change is in progress, the event fires with
                // false. Once the change settles, the new module is selected from the board's
                // index and the event fires with true.
                if (isCtrlModuleChanged)
                {
                    if (Livedata.IsCtrlModuleChanging)
                        TriggerOnControlModuleChangingEvent(false);
                    else
                    {
                        InternalSetCurrentControllingModule(Livedata.IsCtrlModuleAuto, Livedata.CurrentCtrlModuleIndex);
                        TriggerOnControlModuleChangingEvent(true);
                    }
                }

                #endregion

                #region ATMModule

                // A change in the online flag goes to the transition handler; otherwise the
                // reported atmosphere is pushed into the module's channel as absolute kPa.
                bool toOnline = Livedata.HighBarmometerOnline;

                if (toOnline != _ATMRefModule.IsOnline)
                {
                    OnATMModuleOnlineStatusChanging(_ATMRefModule, toOnline, ref _Livedata);
                }
                else
                {
                    _ATMRefModule.Channel.SetProcessValues(PressureType.Absolute, PressureUnit.kPa, Livedata.Atmosphere);
                }

                #endregion

                #region Internal PressureModules

                // Index 0 pairs with the high range flag and proxy 0x81, and index 1 with the low
                // range flag and 0x82, matching the constructor order.
                bool[] internalModuleOnlineStatuses = new bool[] { Livedata.IPMHOnline, Livedata.IPMLOnline };
                for (int i = 0; i < internalModuleOnlineStatuses.Length; ++i)
                {
                    TelveriaPressureModule pm = _InternalModules[i];

                    // A changed flag runs the transition, and an online module that is not
                    // controlling just gets its readings. The controlling module is skipped here
                    // and updated in the Controlling Module section.
                    if (internalModuleOnlineStatuses[i] != pm.IsOnline)
                        OnControlModuleOnlineStatusChanging(pm, true, internalModuleOnlineStatuses[i],
                            ref _Livedata, (byte)(i == 0 ? 0x81 : 0x82));
                    else if (pm.IsOnline && pm != ControllingModule)
                    {
                        var pc = pm.Channel;
                        // The atmosphere correction is applied only when the reference module is
                        // online and its reference value is a TPressureVar.
                        if (_ATMRefModule.IsOnline && _ATMRefModule.Channel.VarMgr.Ref.PV is TPressureVar atmVar)
                            pc.UpdateAtmosphere(atmVar.Value, atmVar.PUnit);
                        var pt = pc.SelectedPressureFunctionalItem;
                        // Keeps an idle module on the pressure type the board controls in, leaving
                        // its unit and digits as they are.
                        if (Livedata.CtrllingPressureType != pt.PType)
                        {
                            pc.SetParameters(Livedata.CtrllingPressureType, pt.PUnit, pt.Digits);
                        }

                        // The high range module gets both its inner-type value and its raw
                        // calibration value; the low range module gets only its raw value.
                        if (i == 0)
                            pm.Channel.SelectedPressureFunctionalItem!.SetProcessValues(pm.Channel.SelectedPressureFunctionalItem!.InnerRange.PType,
                            PressureUnit.kPa, Livedata.IPMH_kPa_InnerPType, Livedata.CalibrationData.IPMHRaw_kPa);
                        else
                            pm.Channel.SelectedPressureFunctionalItem!.SetProcessValues(pm.Channel.SelectedPressureFunctionalItem!.InnerRange.PType,
                            PressureUnit.kPa, Livedata.CalibrationData.IPMLRaw_kPa);
                    }
                }

                #endregion

                #region ExternalModule

                // Only a single external module is handled; with any other count this section does
                // nothing.
                if (_ExternalModules.Count == 1)
                {
                    TelveriaPressureModule pm = _ExternalModules[0];

                    if (Livedata.EPMAOnline != pm.IsOnline)
                        OnControlModuleOnlineStatusChanging(pm, false, Livedata.EPMAOnline,
                            ref _Livedata, 0x83);
                    else if (pm.IsOnline && pm != ControllingModule)
                    {
                        var pc = pm.Channel;
                        if (_ATMRefModule.IsOnline && _ATMRefModule.Channel.VarMgr.Ref.PV is TPressureVar atmVar)
                            pc.UpdateAtmosphere(atmVar.Value, atmVar.PUnit);
                        var pt = pc.SelectedPressureFunctionalItem;
                        if (Livedata.CtrllingPressureType != pt.PType)
                        {
                            pc.SetParameters(Livedata.CtrllingPressureType, pt.PUnit, pt.Digits);
                        }
                        pc.SetProcessValues(pm.Channel.SelectedPressureFunctionalItem!.InnerRange.PType,
                            PressureUnit.kPa, Livedata.ExtAPressure);
                    }
                }

                #endregion

                #region Controlling Module

                // Values go into the channel first, and the processed variables are then read
                // back, each stage falling back to the previous one when its variable is missing.
                // When the controlling module is offline, the filtered, tared and height-corrected
                // values all take the board's pressure, and the final and gauge values keep their
                // previous contents.
                if (ControllingModule.IsOnline)
                {
                    var cm = ControllingModule.Channel;
                    if (_ATMRefModule.IsOnline && _ATMRefModule.Channel.VarMgr.Ref.PV is TPressureVar atmVar)
                        cm.UpdateAtmosphere(atmVar.Value, atmVar.PUnit);
                    var pit = cm.SelectedPressureFunctionalItem;

                    if (Livedata.CtrllingPressureType != pit.PType)
                    {
                        cm.SetParameters(Livedata.CtrllingPressureType, pit.PUnit, pit.Digits);
                    }

                    // The board's pressure and raw value are written in the board's current
                    // pressure type, after the type was aligned above.
                    cm.SetProcessValues(Livedata.CtrllingPressureType, PressureUnit.kPa, Livedata.Pressure, Livedata.CurrentCtrlModulePressureRaw);

                    // Reference comparison: the event fires when the channel's selected item is a
                    // different object from the last one announced.
                    if (lastPressureFunctionalItem != cm.SelectedPressureFunctionalItem)
                    {
                        TriggerOnControllingFunctionItemChangedEvent(cm.SelectedPressureFunctionalItem);
                        lastPressureFunctionalItem = cm.SelectedPressureFunctionalItem;
                    }

                    //Filtered(滤波压力)和Tared（去皮压力）的转换
                    //滤波压力
                    if (cm.VarMgr["Filtered"] is TPressureVar varFiltered)
                       FilteredPressure_kPa = varFiltered.Value_kPa;
                    else
                        FilteredPressure_kPa = Livedata.Pressure;
                    //去皮压力
                    if (cm.VarMgr["Tared"] is TPressureVar varTared)
                        TaredPressure_kPa = varTared.Value_kPa;
                    else
                        TaredPressure_kPa = FilteredPressure_kPa;

                    // Height-corrected falls back to tared, which fell back to filtered, so a
                    // channel with none of these variables passes Livedata.Pressure straight
                    // through.
                    if (cm.VarMgr["HeightCorrect"] is TPressureVar varHeightCorrect)
                        HeightCorrectedPressure_kPa = varHeightCorrect.Value_kPa;
                    else
                        HeightCorrectedPressure_kPa = TaredPressure_kPa;

                    // Final uses the reference variable when present, else the height-corrected
                    // value. The gauge form below feeds the vent stability check: in absolute
                    // mode, 201.3 kPa filtered with 101.3 kPa atmosphere gives 100 kPa; in other
                    // modes the filtered value is used as is.
                    FinalPressure_kPa = cm.VarMgr.Ref.PV is TPressureVar varFinal ? varFinal.Value_kPa : HeightCorrectedPressure_kPa;

                    //gauge FilteredPressure --> G
                    FilteredPressure_kPa_G = Livedata.CtrllingPressureType == PressureType.Absolute ? FilteredPressure_kPa - Livedata.Atmosphere : FilteredPressure_kPa;

                }
                else
                    FilteredPressure_kPa = HeightCorrectedPressure_kPa = TaredPressure_kPa = Livedata.Pressure;

                #endregion

                

                #region UPDATE_STATUS

                // Raised after the module and pressure updates, so handlers see the new readings
                // together with the new status.
                if (isCtrlStatusChanged)
                {
                    this.TriggerOnControllingStatusChangedEvent(iv.CtrlStatus);
                }

                #endregion

                // Controlling stability works on the final pressure, venting stability on the
                // gauge value, and the shared zero stability on the filtered value.
                ControllingStability.Execute(FinalPressure_kPa);
                VentingStability.Execute(FilteredPressure_kPa_G);
                ZeroSharedStability.SetValue(FilteredPressure_kPa);
                
                OnStabilizing();
                OnAutoZeroing();
                OnFrontDoorDamping(this.Livedata.IsFrontDoorOpened);

                // Diagnosis runs on passes 0, 5, 10 and so on, one pass in five.
                if ((passCount % 5) == 0) this.BoardLiveDiagnosis.Execute(this);
                // Subscribers run on this thread, so a slow handler delays the next snapshot.
                OnLivedataUpdating?.Invoke(this);
                passCount++;
                Thread.Sleep(defaultSleepMilliseconds);
            }
        }

        /// <summary>
        /// When a module goes online it gets a new proxy dispatcher at proxyAddress and is
        /// initialized; on success it gets sounds and OK status. Only the internal module at 0x81
        /// becomes controllable, and an external module only when its software version passes the
        /// controller check. When it goes offline, control drops to measure if it was controlling,
        /// and it is marked offline, removed from the controllable set and uninitialized. The
        /// status event fires on every path, including a failed initialization.
        /// </summary>
        private void OnControlModuleOnlineStatusChanging(TelveriaPressureModule pm, bool isInternalModule, bool isToOnline, ref LiquidBoardLiveData liveData, byte proxyAddress)
        {
            if (isToOnline)
            {
                pm.SetCommParams(new(new AsciiWithCppiProxyDispatcher(CommClient, 0x01, InnerPressureModuleProxyFunCode),
                        proxyAddress, true));

                // Internal and external modules pass different arguments to
                // CppiCommands.ExecuteFunc, 3 and 100 versus 1 and 500, with pm.Initialize as the
                // action.
                if (isInternalModule)
                {
                    //内部压力控制表上线
                    if (CppiCommands.ExecuteFunc(3, 100, pm.Initialize))
                    {
                        SoundManager.OnlinePrompt();
                        pm.Sounds = new BusinessSounds(SoundManager.StartOverRangeAlarm, SoundManager.StopOverRangeAlarm, SoundManager.OnlinePrompt,
                           SoundManager.OfflinePrompt);
                        pm.SetModuleStatus(Xmas12.Business.ModuleStatus.OK);

                        if (pm.PMCommParams.Address == 0x81) //高量程表只有当上线成功时才设置为可控表
                            base.AddControlableModule(pm);
                    }
                }
                else
                {
                    //外部压力模块上线
                    if (CppiCommands.ExecuteFunc(1, 500, pm.Initialize))
                    {
                        SoundManager.OnlinePrompt();
                        pm.Sounds = new BusinessSounds(SoundManager.StartOverRangeAlarm, SoundManager.StopOverRangeAlarm, SoundManager.OnlinePrompt,
                           SoundManager.OfflinePrompt);
                        pm.SetModuleStatus(Xmas12.Business.ModuleStatus.OK);
                        // Seeds the external channel with the board's latest external reading as
                        // soon as it comes online.
                        pm.Channel.SetProcessValues(pm.Channel.SelectedPressureFunctionalItem!.InnerRange.PType,
                            PressureUnit.kPa, liveData.ExtAPressure);

                        if (BaseController.IsPressureModuleControlableByVersion(pm.SWVersion)) //if external pressure module and its version is adequate
                        {
                            base.AddControlableModule(pm);
                        }
                    }
                }
            }
            else
            {
                //压力模块离线时
                if (ControllingModule == pm && Status == ControllerRunningStatus.Controlling)
                {
                    // Drops to measure only when the lost module was the one being controlled
                    // during control; other states are left alone.
                    SetMeasure();
                }

                pm.SetModuleStatus(Xmas12.Business.ModuleStatus.Offline);
                base.RemoveControlableModule(pm);

                SoundManager.OfflinePrompt();

                pm.UnInitialize();
            }

            TriggerOnPressureModuleStatusChangedEvent(pm, isInternalModule, isToOnline);
        }

        /// <summary>
        /// Same flow as for the control modules, with the fixed proxy 0x85, but the atmosphere
        /// module is never made controllable. If it drops while the board is controlling in
        /// absolute mode, control returns to measure.
        /// </summary>
        private void OnATMModuleOnlineStatusChanging(TelveriaPressureModule pm, bool isToOnline, ref LiquidBoardLiveData liveData)
        {
            if (isToOnline)
            {
                //低压力环境表上线
                pm.SetCommParams(new(new AsciiWithCppiProxyDispatcher(CommClient, 0x01, InnerPressureModuleProxyFunCode),
                        0x85, true));
                if (CppiCommands.ExecuteFunc(3, 100, pm.Initialize))
                {
                    SoundManager.OnlinePrompt();
                    pm.Sounds = new BusinessSounds(SoundManager.StartOverRangeAlarm, SoundManager.StopOverRangeAlarm, SoundManager.OnlinePrompt,
                       SoundManager.OfflinePrompt);
                    pm.SetModuleStatus(Xmas12.Business.ModuleStatus.OK);
                }
            }
            else
            {
                //大气表离线时
                if (PressureType == PressureType.Absolute && Status == ControllerRunningStatus.Controlling)
                {
                    SetMeasure();
                }
                pm.SetModuleStatus(Xmas12.Business.ModuleStatus.Offline);

                SoundManager.OfflinePrompt();

                pm.UnInitialize();
            }
            TriggerOnATMModuleStatusChangedEvent(pm, isToOnline);
        }

        #endregion DAEMON BACKGROUND THREAD

        #region INIT AND UN-INIT MODULES

        /// <summary>
        /// Brings up only the modules the board reports online, walking the shorter of the flag
        /// array and the module list; returns true when at least one of them is online after
        /// initialization.
        /// </summary>
        private bool InitializeInternalModules()
        {
            bool isAtLeastOneModuleOnline = false;
            bool[] internalModuleOnlineStatuses = Livedata.IPMOnlineStatuses;
            for (int i = 0; i < internalModuleOnlineStatuses.Length && i < InternalModules.Count; ++i)
            {
                bool isToOnline = internalModuleOnlineStatuses[i];
                TelveriaPressureModule pm = InternalModules[i];

                if (isToOnline)
                {
                    // The module's own address is passed as the proxy address, so it keeps the one
                    // set in the constructor.
                    OnControlModuleOnlineStatusChanging(pm, true, isToOnline, ref _Livedata, pm.PMCommParams.Address);
                    if (pm.IsOnline)
                        isAtLeastOneModuleOnline = true;
                }
            }
            return isAtLeastOneModuleOnline;
        }

        private void InitializeATMModule()
        {
            bool isToOnline = Livedata.HighBarmometerOnline;

            if (isToOnline)
            {
                OnATMModuleOnlineStatusChanging(_ATMRefModule, isToOnline, ref _Livedata);
            }
        }

        /// <summary>
        /// Connects if needed, reads the serial number, and then needs one full live-data read;
        /// without it the result is false and ConnectionStatus is not changed. On success the
        /// snapshot goes through the Livedata setter and the online modules are initialized. The
        /// controlling module is taken from the board's index only when an internal module came up.
        /// The daemon threads are not started here.
        /// </summary>
        public override bool Initialize()
        {
            bool isOK = true;
            if (!CommClient.IsOpen)
            {
                isOK = CommClient.Connect();
            }

            if (isOK)
            {
                LiquidBoardLiveData liveData;
                // The serial number result is discarded; only the full live-data read decides
                // success.
                base.GetSerialNumber(out _);
                if (Commands.GetLiveData(LiquidBoardLiveDataType.Normal, out liveData))
                {
                    this.Livedata = liveData;

                    bool isAtLeastOneModuleOnline = InitializeInternalModules();

                    InitializeATMModule();

                    if (isAtLeastOneModuleOnline)
                    {
                        //Set Controlling PressureModule and Controlling Pressure Type 
                        InternalSetCurrentControllingModule(false, Livedata.CurrentCtrlModuleIndex);
                    }
                    isOK = true;
                }
                else
                {
                    isOK = false;
                }
            }

            if (isOK)
                ConnectionStatus = BoardConnectionStatus.Connected;

            return isOK;
        }

        /// <summary>
        /// Stops the threads, the pressure-change timer and the control-task daemon through
        /// StopDaemon, and always reports true.
        /// </summary>
        public override bool UnInitialize()
        {

            StopDaemon();

            return true;
        }

        #endregion INIT AND UN-INIT MODULES

        #region 配置，测试

        /// <summary>
        /// A new feature object replaces the old one, and the connection status drops to NoConnect.
        /// </summary>
        public override void SetFeature(XVersion firmwareVersion, XVersion hardwareVersion)
        {
            ConnectionStatus = BoardConnectionStatus.NoConnect;
            LiquidFeature = new LiquidControlBoardFeature(firmwareVersion, hardwareVersion);
        }

        /// <summary>
        /// Refused while a control task runs, when the item has no owning module, or when another
        /// call holds the mutex. A different module is requested from the board by index, its
        /// address minus 0x81: 0x81 gives 0, 0x82 gives 1 and 0x83 gives 2, matching
        /// InternalSetCurrentControllingModule. The switch itself happens later, when the running
        /// thread sees the board report it. A different item on the current module is applied at
        /// once.
        /// </summary>
        public override bool SetControllingModuleRange(bool isAuto, PressureFunctionalItem pFuncItem, VentSettings ventSettings)
        {
            if (IsControlTaskRunning || pFuncItem?.Channel?.Module == null)
                return false;

            if (!_ControllingModuleChangeMutex.WaitOne(0))
                return false;

            bool isOK = false;
            if (pFuncItem.Channel.Module != ControllingModule)
            {
                if (pFuncItem.Channel.Module is TelveriaPressureModule fmd)
                {
                    // Stored before the command so the running thread can use it as soon as the
                    // board reports the change; cleared again if the board refuses.
                    _ChangeToThePressureFunctionalItem = pFuncItem;
                    if (Commands.SetControlModuleRange(false, (byte)(fmd.PMCommParams.Address - 0x81)))
                    {
                        isOK = true;
                    }
                    else
                    {
                        _ChangeToThePressureFunctionalItem = null;
                    }
                }
            }
            else
            {
                ControllingFunctionItem = pFuncItem;
                isOK = true;
            }

            _ControllingModuleChangeMutex.ReleaseMutex();
            return isOK;
        }

        /// <summary>
        /// Casts the test type to its byte code and leaves the run to the board; the result is read
        /// later with GetProcessTestStatus.
        /// </summary>
        public bool StartProcessTest(ControllerProcessTestType processTestItem)
        {
            return Commands.SetProcessDiagnosticItem((byte)processTestItem);
        }

        /// <summary>
        /// Besides returning the board's message, a LeakTestEx message that carries an accumulator
        /// reading updates AccumulatorPressure_kPa, which stamps the time, persists the value and
        /// raises the update event.
        /// </summary>
        public bool GetProcessTestStatus(ControllerProcessTestType processTestItem, out string testResultMsg)
        {
            bool isOK = Commands.GetProcessDiagnosticMessages((byte)processTestItem, out testResultMsg);

            if (isOK && !string.IsNullOrEmpty(testResultMsg))
            {
                switch (processTestItem)
                {
                    case ControllerProcessTestType.LeakTestEx:
                        {
                            //从上次Test Eco or Leak Test (Eco)执行结果解析出蓄能器数据
                            int bidx = -1, eidx;
                            int errCode = 0;

                            //ERRcode=119:BAD Calibrate;value=0.01MPa gauge,time=38.6sec"
                            var flag = "ERRcode=";
                            bidx = testResultMsg.IndexOf(flag);
                            if (bidx != -1)
                            {
                                // Exactly three characters after the flag are parsed, which gives
                                // 119 for the sample above. A failed parse leaves errCode at 0,
                                // and the value step is skipped.
                                var es = testResultMsg.Substring(bidx + flag.Length, 3);
                                int.TryParse(es, out errCode);
                            }

                            // Only codes 100 and 119 carry an accumulator value, read from the
                            // text between ";value=" and the next comma.
                            if (errCode == 100 || errCode == 119)
                            {
                                flag = ";value=";
                                bidx = testResultMsg.IndexOf(flag);
                                if (bidx != -1)
                                {
                                    bidx += flag.Length;
                                    eidx = testResultMsg.IndexOf(',', bidx);
                                    if (eidx != -1)
                                    {
                                        // For the sample message the text passed on is "0.01MPa
                                        // gauge". The value is converted to kPa, and when the unit
                                        // table returns no pressure unit for the name, kPa is
                                        // used.
                                        if (XString.ParseValueWithUnitText(testResultMsg.Substring(bidx, eidx - bidx), out double v, out string unitText))
                                        {
                                            var pu = Units.GetUnitByName(unitText) as PressureUnit;
                                            if (pu == null) pu = PressureUnit.kPa;
                                            AccumulatorPressure_kPa = PressureUnit.ConverttoKPa(v, pu);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            return isOK;
        }

        public bool SetProcessTestState(ControllerProcessTestType processTestItem, byte state)
        {
            return Commands.SetProcessDiagnosticStepState((byte)processTestItem, state);
        }

        public bool SetSwitchTest(byte state, byte mode, float pressLower, float pressUpper, float maxSlewRate)
        {
            return Commands.SetSwichTestParameters(state, mode, pressLower, pressUpper, maxSlewRate);
        }


        #region Checking Accumulator

        /// <summary>
        /// 检查Accumulator的压力
        /// </summary>
        /// <param name="setProgress">设置进度条，范围min～max</param>
        /// <param name="min">进度条显示最小进度值</param>
        /// <param name="max">进度条显示最大进度值</param>
        /// <param name="waitEvents">中断事件列表</param>
        /// <param name="isNeedExhaust">检查前是否需要先排弃</param>
        /// <param name="isForceChecking">是否强制检查</param>
        /// <returns></returns>
        internal bool CheckingAccumulator(Func<int, int> setProgress, int min, int max,
            EventWaitHandle[] waitEvents, bool isNeedExhaust, bool isForceChecking = false)
        {
            // With no wait events it returns false at once and reports no progress.
            if (waitEvents == null || waitEvents.Length == 0)
                return false;

            // When the check is neither forced nor due, progress jumps to max and the result is
            // success.
            if (!isForceChecking && !IsAccumulatorCheckRequired)
            {
                setProgress(max);//100%
                return true;
            }

            int waitEventIndex;
            // setProgress returns the progress actually recorded, and that value later becomes the
            // floor for the leak test's share of the bar.
            int p = setProgress(min + 5);

            // The exhaust and recirculation steps run only when exhaust is requested and
            // SetExhaust succeeds; when SetExhaust returns false the leak test still runs.
            if (isNeedExhaust)
            {
                //Exhaust First
                if (SetExhaust())
                {
                    // Waits up to 20 times 500 ms, about 10 s, for the board to enter Exhausting;
                    // any signaled wait event ends the check with false.
                    for (int i = 0; i < 20 && Livedata.CtrlStatus != ControllerRunningStatus.Exhausting; i++)
                    {
                        waitEventIndex = WaitHandle.WaitAny(waitEvents, 500);
                        if (waitEventIndex != WaitHandle.WaitTimeout)
                            return false;
                    }

                    //Wait Exhaust work Finished ...
                    int ventProgress = Livedata.CtrlExecutingProgress;
                    // Ends when progress reaches 100 or the board leaves Exhausting, polled every
                    // 500 ms.
                    while (Livedata.CtrlStatus == ControllerRunningStatus.Exhausting && ventProgress < 100)
                    {
                        waitEventIndex = WaitHandle.WaitAny(waitEvents, 500);
                        if (waitEventIndex != WaitHandle.WaitTimeout)
                            return false;
                        ventProgress = Livedata.CtrlExecutingProgress;
                    }

                    p = setProgress(min + 10);
                    //Pump recirculate (6 times)
                    for (int i = 0; i < 6; ++i)
                    {
                        // Six cycles of the two valve settings, each with a 1 s wait that can be
                        // cancelled, about 6 s in all.
                        Commands.SetValvesStatus(1, 1f, 1f, 1f, 1f, 0, 0);

                        waitEventIndex = WaitHandle.WaitAny(waitEvents, 1000);
                        if (waitEventIndex != WaitHandle.WaitTimeout)
                            return false;

                        Commands.SetValvesStatus(1, 0f, 0f, 1f, 1f, 0, 0);
                    }

                    // After recirculation the pump source pressure must be at or below 500, or 600
                    // in absolute mode; above that the check fails.
                    float pumpRecirculateCheckPressure = 500;
                    if (Instance.Livedata.CtrllingPressureType == PressureType.Absolute)
                        pumpRecirculateCheckPressure += 100;
                    if (Instance.Livedata.PumpSourcePressure > pumpRecirculateCheckPressure)
                    {
                        return false;
                    }

                    Commands.SetValvesStatus(1, 1f, 1f, 1f, 1f, 0, 0);
                }
            }

            // From here, progress starts at the value recorded after the exhaust phase.
            min = p;
            bool isLeakTestStarted = false;
            int repeatTimes = 2;
            // Up to two attempts. An attempt that started and ends at progress 100, or the second
            // attempt, reads the result and ends the loop; a failed start goes on to the next
            // attempt.
            for (int repeatCount = 1; repeatCount <= repeatTimes; ++repeatCount)
            {
                if (StartProcessTest(ControllerProcessTestType.LeakTestEx))
                {
                    isLeakTestStarted = true;
                    int j = 0;
                    // Waits up to 10 times 200 ms, about 2 s, for the board to be in
                    // TestingLeakage below 100; the counter ends the wait even if that never
                    // happens.
                    while (!(Livedata.CtrlStatus == ControllerRunningStatus.TestingLeakage && Livedata.CtrlExecutingProgress < 100)
                        && j++ < 10)
                    {
                        waitEventIndex = WaitHandle.WaitAny(waitEvents, 200);
                        if (waitEventIndex != WaitHandle.WaitTimeout)
                            return false;
                    }
                    //Pump TestingLeakage
                    int lastProgress = Livedata.CtrlExecutingProgress;
                    while (Livedata.CtrlStatus == ControllerRunningStatus.TestingLeakage && lastProgress < 100)
                    {
                        waitEventIndex = WaitHandle.WaitAny(waitEvents, 500);
                        if (waitEventIndex != WaitHandle.WaitTimeout)
                            return false;
                        lastProgress = Livedata.CtrlExecutingProgress;

                        // Each attempt gets half of the bar that remains. With min 10, max 100 and
                        // board progress 50, the result is 10 + 90 × 50 / 200 = 10 + 22 with
                        // integer division, which gives 32.
                        p = min + (max - min) * lastProgress / (100 * repeatTimes);
                        setProgress(p);
                    }
                    // The next attempt continues from where this one stopped instead of from the
                    // original min.
                    min = p;

                    if (lastProgress == 100 || repeatCount == repeatTimes)
                    {
                        // Reading the status parses the accumulator value from the board's message
                        // and stores it; the message itself is discarded.
                        GetProcessTestStatus(ControllerProcessTestType.LeakTestEx, out string _);
                        break;
                    }
                }
            }
            // The check fails when the board started no leak test.
            if (!isLeakTestStarted)
                return false;
            setProgress(max);
            return true;
        }

        /// <summary>
        /// 更新蓄能器信息
        /// </summary>
        /// <param name="accumulatorPressure_kPa"></param>
        /// <param name="updateDatetime"></param>
        internal void UpdateAccumulatorInfo(double accumulatorPressure_kPa, DateTime updateDatetime)
        {
            this.AccumulatorPressure_kPa = accumulatorPressure_kPa;
            // The setter above stamps the current time and starts persisting; this line then
            // replaces that stamp with updateDatetime, so the age check uses the supplied time.
            AccumulatorPressure_UpdateDatetime = updateDatetime;
        }

        /// <summary>
        /// Runs a forced check with exhaust first, mapped onto progress 0 to 100 under the
        /// CheckingAccumulator status. The return value only tells whether the control task was
        /// created. The outcome goes into the task result, and a failure also sets the
        /// StopByExecutedFailed sub-status.
        /// </summary>
        public bool StartCheckingAccumulatorTask()
        {
            var cd = StartNewControlTask((ctrlTaskData) =>
            {
                XResult r = XResult.Abort;
                SetControlRunningStatus(ControllerRunningStatus.CheckingAccumulator, 0);
                bool isOk = CheckingAccumulator(progress =>
                {
                    SetControlRunningStatus(ControllerRunningStatus.CheckingAccumulator, progress);
                    // Returns the base-class progress, so CheckingAccumulator continues from the
                    // value the status update recorded.
                    return ControlExecutingProgress;
                }, 0, 100, new EventWaitHandle[] { ctrlTaskData.WaitEvent }, true, true);

                if (isOk)
                {
                    r = XResult.Success;
                }
                else
                {
                    SetControlRunningStatus(ControllerRunningStatus.CheckingAccumulator, (int)ControllerRunningSubStatus.StopByExecutedFailed);
                    r = XResult.Failed_By_Execute;
                }

                return new ControlTaskResult(ctrlTaskData.TaskId, r);
            });
            if (cd != null)
                return true;

            return false;
        }
        #endregion Checking Accumulator

        #region AuxiliaryliquidsuctionTask

        /// <summary>
        /// Runs DoAuxiliaryliquidsuction as a control task and reports its progress under the
        /// CheckingAccumulator status, as the accumulator task does; true means only that the task
        /// was created.
        /// </summary>
        public bool StartAuxiliaryliquidsuctionTask()
        {
            var cd = StartNewControlTask((ctrlTaskData) =>
            {
                XResult r = XResult.Abort;
                SetControlRunningStatus(ControllerRunningStatus.CheckingAccumulator, 0);
                bool isOk = DoAuxiliaryliquidsuction(progress =>
                {
                    SetControlRunningStatus(ControllerRunningStatus.CheckingAccumulator, progress);
                    return ControlExecutingProgress;
                }, new EventWaitHandle[] { ctrlTaskData.WaitEvent });

                if (isOk)
                {
                    r = XResult.Success;
                }
                else
                {
                    SetControlRunningStatus(ControllerRunningStatus.CheckingAccumulator, (int)ControllerRunningSubStatus.StopByExecutedFailed);
                    r = XResult.Failed_By_Execute;
                }

                return new ControlTaskResult(ctrlTaskData.TaskId, r);
            });
            if (cd != null)
                return true;

            return false;
        }

        /// <summary>
        /// Exhausts first and waits for that to finish, then tries up to three suction cycles. Each
        /// cycle holds one valve pattern for a 15 s wait that can be cancelled, then a second
        /// pattern while polling every 500 ms, for a little over 5 s, until the pump source
        /// pressure reaches 2000, or 2100 in absolute mode. Success or a signaled wait event ends
        /// the cycles. The board is returned to Measuring at the end.
        /// </summary>
        private bool DoAuxiliaryliquidsuction(Func<int, int> setProgress, EventWaitHandle[] waitEvents)
        {
            bool isSuccess = false;//上一步执行结果
            bool isOk = false;//执行结果
            setProgress(0);


            if (SetExhaust())
            {
                setProgress(5);
                isSuccess = WaitExhaustToFinish(waitEvents);
            }
            else
            {
                isSuccess = false;
            }
            // Reported even when the exhaust failed; progress then goes from 20 straight to the
            // failure code.
            setProgress(20);

            if (isSuccess)
            {
                bool isWaitingSignal = false;
                int cycleCount = 0;
                while (cycleCount++ < 3)
                {
                    // A refused first valve command skips the rest of this cycle and moves on to
                    // the next; three refusals end without success.
                    if (Commands.SetValvesStatus(0, 1f, 1, 0, 0, 1, 0))
                    {
                        var waitEventIndex = WaitHandle.WaitAny(waitEvents, 15 * 1000);
                        if (waitEventIndex != WaitHandle.WaitTimeout)
                        {
                            isWaitingSignal = true;
                            break;
                        }
                        // Progress marks each completed 15 s wait: 60, 70 and 80 for cycles one to
                        // three.
                        if (cycleCount == 1)
                            setProgress(60);
                        else if (cycleCount == 2)
                            setProgress(70);
                        else if (cycleCount == 3)
                            setProgress(80);

                        if (Commands.SetValvesStatus(0, 0, 0, 0, 0, 1, 0))
                        {
                            int tickCount = Environment.TickCount;
                            while (true)
                            {
                                waitEventIndex = WaitHandle.WaitAny(waitEvents, 500);
                                if (waitEventIndex != WaitHandle.WaitTimeout)
                                {
                                    isWaitingSignal = true;
                                    break;
                                }
                                float pumpRecirculateCheckPressure = 2000;
                                if (Livedata.CtrllingPressureType == PressureType.Absolute)
                                    pumpRecirculateCheckPressure += 100;
                                if (Livedata.PumpSourcePressure >= pumpRecirculateCheckPressure)
                                {
                                    setProgress(90);
                                    isOk = true;
                                    break;
                                }

                                // Environment.TickCount counts milliseconds, so polling gives up
                                // after a little over 5 s and the next cycle starts.
                                if (Environment.TickCount - tickCount > 5 * 1000)
                                {
                                    break;
                                }
                            }

                            // A timeout without reaching the pressure falls through to another
                            // cycle, while success or cancellation ends all cycles.
                            if (isOk|| isWaitingSignal)
                            {
                                break;//完成，退出循环
                            }
                        }
                    }
                }
            }
            // Sent on every path out of the suction, including cancellation and failure.
            Commands.SetControlStatus(ControllerRunningStatus.Measuring);

            if (isOk)
                setProgress(100);
            else
                setProgress((int)ControllerRunningSubStatus.StopByExecutedFailed);

            return isOk;
        }
        #endregion

        /// <summary>
        /// 等待排弃完成
        /// </summary>
        /// <param name="waitEvents"></param>
        /// <returns></returns>
        private bool WaitExhaustToFinish(EventWaitHandle[] waitEvents)
        {
            // Two-phase wait, as in CheckingAccumulator: up to 10 s for Exhausting to begin, then
            // until progress reaches 100 or the status changes. The result is true only when the
            // last progress read is exactly 100; a signaled wait event or an exhaust that ends
            // early gives false.
            int waitEventIndex;

            for (int i = 0; i < 20 && Livedata.CtrlStatus != ControllerRunningStatus.Exhausting; i++)
            {
                waitEventIndex = WaitHandle.WaitAny(waitEvents, 500);
                if (waitEventIndex != WaitHandle.WaitTimeout)
                    return false;
            }

            //Wait Exhaust work Finished ...
            int ventProgress = Livedata.CtrlExecutingProgress;
            while (Livedata.CtrlStatus == ControllerRunningStatus.Exhausting && ventProgress < 100)
            {
                waitEventIndex = WaitHandle.WaitAny(waitEvents, 500);
                if (waitEventIndex != WaitHandle.WaitTimeout)
                    return false;
                ventProgress = Livedata.CtrlExecutingProgress;
            }

            bool isOk = ventProgress == 100;

            return isOk;
        }

        #endregion 配置，测试

        // Runs on the control-task daemon's thread: the reciprocation blocks while it runs.
        protected override void OnControlTaskDaemon()
        {
            ReciprocationControl();
        }

        /// <summary>
        /// Called on each control-task daemon pass. Outside Controlling, Venting and Stabilizing it
        /// only switches the external valve output on. Otherwise it decides from the current
        /// snapshot whether the piston needs a reciprocation, starts ReciprocationStep as a control
        /// task, and then blocks, polling every 300 ms, until the step ends or the status moves
        /// away from the saved one.
        /// </summary>
        internal void ReciprocationControl()
        {

            if (Status != ControllerRunningStatus.Controlling && Status != ControllerRunningStatus.Venting &&
    Status != ControllerRunningStatus.Stabilizing)
            {
                ExtValveTurnOn();
            }
            else
            {
                LiquidBoardLiveData liveData = Livedata;
                double p_out = liveData.IPMH_kPa_InnerPType;
                // Piston threshold from the outlet pressure: with p_out 107000, (107000 - 7000) ×
                // 0.0000601 + 5 = 11.01, and a piston position below that can trigger the second
                // case.
                double PistonLowlevel = (p_out - Piso) * k + 5; //压缩行程

                int step = -1;
                bool isPosMax = true;
                // First case: controlling toward a target above the outlet pressure with the
                // valve-closed flag set and the piston past xe, 55; it starts at step 0 and heads
                // for the step 1 branch.
                if (Status == ControllerRunningStatus.Controlling && liveData.CtrlInformationData.VisoClose && liveData.Target > p_out && liveData.PistonPosition > xe)
                {
                    SaveLastInfo(liveData);
                    step = 0;
                    isPosMax = true;
                }
                else if (liveData.PistonPosition < PistonLowlevel && p_out > Piso && liveData.CtrlInformationData.VisoClose)
                {
                    // Second case needs either control toward a target more than sv_delt, 1000,
                    // below the outlet pressure, or venting. In Stabilizing neither case sets
                    // step, so nothing happens.
                    if ((Status == ControllerRunningStatus.Controlling && liveData.Target < p_out - sv_delt) || Status == ControllerRunningStatus.Venting)
                    {
                        SaveLastInfo(liveData);
                        step = 0;
                        isPosMax = false;
                    }
                }

                if (step < 0)
                {
                    return; //没有触发往复动作
                }

                //开始执行往复动作
                ReciprocationStage = ReciprocationExecuteStage.Start;
                // Returns true once the task is created, not when it ends; the loop below watches
                // status and progress for the outcome.
                if (ReciprocationStep(step, isPosMax))
                {
                    XEnvironment.SystemStatus = SystemStatus.ReciprocationControl;
                    while (true)
                    {
                        XEnvironment.SystemStatus = SystemStatus.ReciprocationControl;
                        Thread.Sleep(300);

                        // Leaving the saved status ends the watch with the valve on and the board
                        // set to measure through the base class.
                        if (Status != lastStatus)
                        {
                            ExtValveTurnOn();
                            base.SetMeasure();
                            break;
                        }

                        // Progress equal to ExecutedOK means success: the valve goes back on and
                        // the saved target or vent is resumed. Any progress above ExecutedOK drops
                        // to measure instead.
                        if (Status == lastStatus && ControlExecutingProgress == (int)ControllerRunningSubStatus.ExecutedOK)
                        {
                            ExtValveTurnOn();
                            restoreLastInfo();
                            break;
                        }

                        if (Status == lastStatus && ControlExecutingProgress > ((int)ControllerRunningSubStatus.ExecutedOK))
                        {
                            ExtValveTurnOn();
                            base.SetMeasure();
                            break; //重新获取状态
                        }
                    }


                    // Restores the system status that was in place before the reciprocation set
                    // it.
                    XEnvironment.SystemStatus = XEnvironment.LastSystemStatus;
                    ReciprocationStage = ReciprocationExecuteStage.Done;
                }
            }
        }

        /// <summary>
        /// 执行往复动作步骤
        /// </summary>
        /// <returns></returns>
        internal bool ReciprocationStep(int step, bool isPosMax)
        {
            // State machine run inside a control task, one step per 100 ms poll of the task's wait
            // event; a signal cancels it with UserCanceled. Step 0 closes the external valve, sets
            // the valves and goes to 1 when isPosMax is true, else to 12. Steps 1 to 4 and 12 to
            // 15 advance on outlet pressure, piston position and the valve-closed flag. Step 100
            // reports ExecutedOK and success, and 105 or any unknown step reports failure. Each
            // step publishes its sub-status under lastStatus, and the bool tells only whether the
            // task was created.
            bool isOk = false;
            var cd = StartNewControlTask((ctrlTaskData) =>
            {
                ReciprocationStateCode = 1005;

                ReciprocationStage = ReciprocationExecuteStage.Running;
                double tempExecutePressure = 0;
                while (true)
                {
                    LiquidBoardLiveData liveData = Livedata;
                    double p_out = liveData.IPMH_kPa_InnerPType;
                    double p_piston = liveData.PistonPosition;
                    double p_supercharge = liveData.SuperchargeFrontPressure;//增压源前端压力
                    // Discharge threshold: with tempExecutePressure 100000, 55 - 100000 ×
                    // 0.0000601 - 5 = 43.99. Before step 0 captures a pressure it is 55 - 0 - 5 =
                    // 50, but only step 13 reads it.
                    double dischargePistonLevel = xe - (tempExecutePressure) * k - 5; //排液行程
                    switch (step)
                    {
                        case 0:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.StartExcuted);
                            // The outlet pressure at the start is kept, and step 15 finishes once
                            // the outlet climbs back to within 1000 of it.
                            tempExecutePressure = liveData.IPMH_kPa_InnerPType;
                            ExtValveTurnOff();
                            if (isPosMax)
                            {
                                if (Commands.SetValvesStatus(0, 0f, 0, 0, 1f, 0, 0.8f))
                                    step = 1;
                            }
                            else
                            {
                                if (Commands.SetValvesStatus(0, 0f, 0, 0, 1f, 0, 0.8f))
                                    step = 12;
                            }
                            break;
                        case 1:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.PressureToStart);
                            // Step 1 moves on once the outlet falls below Piso. If instead the
                            // supercharge front pressure is under 20 and the piston is under 0.1,
                            // the step fails with 2006; otherwise it waits.
                            if (p_out < Piso)
                            {
                                if (Commands.SetValvesStatus(1, 1, 0, 0, 1f, 1f, 0.8f))
                                    step = 2;
                            }
                            else if (p_supercharge < 20 && p_piston < 0.1)
                            {
                                ReciprocationStateCode = 2006;
                                step = 105;
                            }

                            break;
                        case 2:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.PressurelnghtoIme);
                            // Once the outlet is above Piso - 2000, that is 5000, the piston must
                            // drop below 0.1 before step 3; until then the valve pattern is sent
                            // again on each pass.
                            if (p_out > Piso - 2000)
                            {
                                if (p_piston < 0.1)
                                {
                                    if (Commands.SetValvesStatus(0, 0, 0, 0, 0, 0, 0.8f))
                                        step = 3;
                                    
                                }
                                else
                                {
                                    Commands.SetValvesStatus(1, 1, 0, 0, 1f, 0.5f, 0.8f);

                                }
                            }

                            break;
                        case 3:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.PressureToUpperlimit);
                            if (liveData.CtrlInformationData.VisoClose)
                            {
                                // Within 5000 of the saved target counts as close enough, and the
                                // reciprocation is done without another stroke.
                                if (p_out >= lastTarget - 5000)
                                {
                                    ExtValveTurnOn();
                                    step = 100;
                                    ReciprocationStateCode = 1000;

                                }
                                else
                                {
                                    ExtValveTurnOn();
                                    if (Commands.SetValvesStatus(0, 0f, 0, 1f, 0f, 1f, 0.8f))
                                        step = 4;

                                }
                            }
                            break;
                        case 4:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.PowerOnVISO);
                            if (p_out >= lastTarget - 5000)
                            {
                                ExtValveTurnOn();
                                step = 100;
                                ReciprocationStateCode = 1000;
                            }
                            else if (p_piston > xe)
                            {
                                // When the piston passes xe again, the current outlet pressure
                                // becomes the new reference and the cycle restarts from step 1.
                                tempExecutePressure = p_out;
                                ExtValveTurnOff();
                                if (Commands.SetValvesStatus(0, 0f, 0, 0, 1f, 0f, 0.8f))
                                    step = 1;
                            }
                            else if (liveData.CtrlStatus == ControllerRunningStatus.Venting)
                            {
                                ReciprocationStateCode = 2007;
                                step = 105;
                            }
                            break;
                        case 12:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.PressurelowToStart);
                            // The low-side branch starts once the outlet is under 1.1 × Piso,
                            // 7700; a piston under 0.05 before that fails with 2009.
                            if (p_out < (Piso * 1.1f))
                            {
                                if (Commands.SetValvesStatus(1, 0, 1, 1, 0, 1f, 0.8f))
                                    step = 13;
                            }
                            else if (p_piston < 0.05)
                            {
                                ReciprocationStateCode = 2009;
                                step = 105;
                            }

                            break;
                        case 13:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.PressurelowtoIME);
                            // Discharge continues until the piston passes the threshold computed
                            // from tempExecutePressure above.
                            if (p_piston > dischargePistonLevel)
                            {
                                if (Commands.SetValvesStatus(0, 0, 0, 0, 0, 1f, 0.8f))
                                    step = 14;
                            }
                            break;
                        case 14:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.PowerOffVISO);
                            if (liveData.CtrlInformationData.VisoClose)
                            {
                                if (Commands.SetValvesStatus(0, 0f, 0, 1f, 0f, 1f, 0.8f))
                                    step = 15;

                            }
                            break;
                        case 15:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.PressurelowToUpperlimit);
                            // Succeeds when the outlet is above tempExecutePressure - 1000; a
                            // piston at 58 or more before that fails with 2010.
                            if (p_out > (tempExecutePressure - 1000))
                            {
                                ExtValveTurnOn();
                                step = 100;
                                ReciprocationStateCode = 1000;
                            }
                            else if (p_piston >= 58)
                            {
                                ReciprocationStateCode = 2010;
                                step = 105;
                            }
                            break;
                        case 100:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.ExecutedOK);
                            return new ControlTaskResult(ctrlTaskData.TaskId, XResult.Success);
                        case 105:
                        default:
                            SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.StopByExecutedFailed);
                            return new ControlTaskResult(ctrlTaskData.TaskId, XResult.Failed_By_Execute);
                    }
                    // Checked after every step, including the waiting ones, so a cancellation is
                    // noticed within about 100 ms.
                    if (ctrlTaskData.WaitEvent.WaitOne(100))
                    {
                        ReciprocationStateCode = 1004;
                        SetControlRunningStatus(lastStatus, (int)ControllerRunningSubStatus.UserCanceled);
                        return new ControlTaskResult(ctrlTaskData.TaskId, XResult.Abort);
                    }
                }
            });
            if (cd != null)
            {
                isOk = true;
            }
            return isOk;
        }

        /// <summary>
        /// Only Controlling and Venting are resumed; any other saved status sends nothing.
        /// </summary>
        internal void restoreLastInfo()
        {
            if (lastStatus == ControllerRunningStatus.Controlling)
            {
                // The saved target is narrowed to float for the control command.
                ControlCommands.SetToControl((float)lastTarget, 0);
            }
            else if (lastStatus == ControllerRunningStatus.Venting)
            {
                ControlCommands.SetToVent(VentSetting);
            }
        }

        /// <summary>
        /// Called just before a reciprocation starts, so lastStatus is the status that the watch
        /// loop and each step's status report refer to.
        /// </summary>
        internal void SaveLastInfo(LiquidBoardLiveData liveData)
        {
            lastTarget = liveData.Target;
            lastStatus = Status;
        }


        internal bool ExtValveTurnOff()
        {
            bool isOK = false;
            // The output is driven only when DRV1 is a digital output whose running mode is
            // SPLight; in any other setup nothing is sent and the result is false.
            if (ExtendInterfaceService.Instance?.DRV1 is DOInterface o
                && o.RunningMode is BaseRunningMode bm
                && bm.Mode == ExtendInterfaceRunningMode.SPLight)
            {
                isOK = o.SetStatus(false);
            }
            return isOK;
        }

        internal bool ExtValveTurnOn()
        {
            bool isOK = false;
            // Same guard as ExtValveTurnOff; without a DRV1 digital output in SPLight mode the
            // result is false and nothing is sent.
            if (ExtendInterfaceService.Instance?.DRV1 is DOInterface o
                && o.RunningMode is BaseRunningMode bm
                && bm.Mode == ExtendInterfaceRunningMode.SPLight)
            {
                isOK = o.SetStatus(true);
            }
            return isOK;
        }
        #endregion 方法
    }
}
