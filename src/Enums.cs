/*
 * Numbered states the boards share: run statuses, task progress and end codes, test types, the
 * live-data record groups, and the stages of a reciprocation run. Several are sent or parsed as
 * their numbers, such as the status in SetControlStatus, the group in GetLiveData and enum fields
 * of live data. Changing a value therefore changes what goes over the wire.
 */
namespace MPC.BLL.Controller.Enums
{
    public enum ControllerRunningStatus
    {
        Measuring = 0,
        Controlling = 1,
        Venting = 2,
        Stabilizing = 3,
        Exhausting = 4,
        TestingLeakage = 5,
        CheckingAccumulator = 6
    }

    /// <summary>
    /// Progress codes of a control task: the steps below 100, then the end codes.
    /// </summary>
    public enum ControllerRunningSubStatus
    {
        StartExcuted = 1,
        PressureToStart = 2,
        PressurelnghtoIme = 3,
        PressureToUpperlimit = 4,
        PowerOnVISO = 5,
        PressurelowToStart = 12,
        PressurelowtoIME = 13,
        PowerOffVISO = 14,
        PressurelowToUpperlimit = 15,
        ExecutedOK = 100,
        UserCanceled = 104,
        StopByExecutedFailed = 105
    }

    public enum ControllerProcessTestType
    {
        LeakTestEx = 1
    }

    public enum LiquidBoardLiveDataType
    {
        /// <summary>
        /// Sent as its number to ask for that group of live-data fields.
        /// </summary>
        Normal = 0,
        BasicLightlevel = 1,
        SimplicityLightlevel = 2,
        ControlInfo = 3,
        SwitchInfo = 4,
        ModulesOnlineStatus = 5
    }

    public enum ReciprocationExecuteStage
    {
        Start,
        Running,
        Done
    }
}
