using System.Collections.Generic;
using ActivitiesInterface;
using CommLayerInterface;
using DeviceLayerInterface;

namespace Scheduler.Activity
{
    /// <summary>
    /// What the load step reads from its host, and the schedules it hands on.
    /// </summary>
    public interface ILoadScheduleFileActivityContent : IActivityContent
    {
        Dictionary<ScheduleFileTypes, Schedule> Schedules { get; set; }
        ICommunicationManager CommunicationManager { get; }
        IDeviceLayer DevLayer { get; }
        string SingleShotSchedulerFileLocation { get; }
        string SchedulerFileLocation { get; }
    }
}
