namespace Scheduler.Activity
{
    /// <summary>
    /// Kinds of schedule file a station loads
    /// </summary>
    public enum ScheduleFileTypes
    {
        SingleShot,
        Schedule,
        Sw
    }
}
