using System.Collections.Generic;
using ActivitiesInterface;
using CommLayerInterface;
using DeviceLayerInterface;

namespace Scheduler.Activity
{
    /// <summary>
    /// What the execute step reads from its host.
    /// </summary>
    public interface IExecuteScheduleActivityContent : IActivityContent
    {
        Dictionary<ScheduleFileTypes, Schedule> Schedules { get; }
        ICommunicationManager CommunicationManager { get; }
        IDeviceLayer DevLayer { get; }
        bool ScheduleOutputEnabled { get; }
    }
}
