namespace Scheduler
{
    /// <summary>
    /// States of a schedule run
    /// </summary>
    public enum ScheduleExecutorState
    {
        Started,
        Paused,
        Stopped
    }
}
