using System.Collections.Generic;
using ActivitiesInterface;

namespace Scheduler.Activity
{
    /// <summary>
    /// What the check step reads from its host.
    /// </summary>
    public interface ICheckScheduleFileActivityContent : IActivityContent
    {
        Dictionary<ScheduleFileTypes, Schedule> Schedules { get; }
    }
}
