namespace Scheduler.Activity
{
    /// <summary>
    /// Steps of the check step
    /// </summary>
    public enum CheckScheduleFileActivityStep
    {
        Step1,
        Warning,
        Failure
    }

    /// <summary>
    /// Steps of the execute step
    /// </summary>
    public enum SchedulerActivityStep
    {
        ExecutingSchedulerFile,
        WaitForSchedulerFilesExecutionToFinish
    }

    /// <summary>
    /// Steps of the load step
    /// </summary>
    public enum LoadScheduleFileActivityStep
    {
        LoadingSchedulerFile,
        LoadingSingleShotFile
    }
}
