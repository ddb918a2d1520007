/*
 * One object serves as the content of all three steps, so the Schedules dictionary that the load
 * step assigns is the same one that the check and execute steps read. A host builds it once with
 * the link, the device layer and the two paths, and passes it to every step in order. The steps
 * write LastExitCode, StepAndGuiMessage and the current step back into it for the host to report.
 * ScheduleOutputEnabled can be switched from another thread while a step is running.
 */
using System;
using System.Collections.Generic;
using ActivitiesInterface;
using CommLayerInterface;
using DeviceLayerInterface;
using Scheduler;
using Scheduler.Activity;

namespace ScheduleExample
{
    /// <summary>
    /// The host's side of the three schedule steps: the link, the device, the two file paths and
    /// what the steps hand on to each other.
    /// </summary>
    public class ScheduleContent : ILoadScheduleFileActivityContent, ICheckScheduleFileActivityContent, IExecuteScheduleActivityContent
    {
        /// <summary>
        /// Volatile because the flag can be written on one thread while a running schedule reads it
        /// on another, as the termination test does. Each read sees the latest write. It starts
        /// true.
        /// </summary>
        private volatile bool _scheduleOutputEnabled = true;

        public ScheduleContent(ICommunicationManager communicationManager, IDeviceLayer devLayer, string schedulerFileLocation, string singleShotSchedulerFileLocation)
        {
            CommunicationManager = communicationManager;
            DevLayer = devLayer;
            SchedulerFileLocation = schedulerFileLocation;
            SingleShotSchedulerFileLocation = singleShotSchedulerFileLocation;
        }

        /// <summary>
        /// Null until the load step assigns it; after a failed load the tests find it empty, not
        /// null. Check and execute need it set first, by the load step or by the host directly, as
        /// the tests do.
        /// </summary>
        public Dictionary<ScheduleFileTypes, Schedule> Schedules { get; set; }
        public ICommunicationManager CommunicationManager { get; }
        public IDeviceLayer DevLayer { get; }
        public string SchedulerFileLocation { get; }
        public string SingleShotSchedulerFileLocation { get; }
        public bool ScheduleOutputEnabled { get => _scheduleOutputEnabled; set => _scheduleOutputEnabled = value; }
        public ExitCode LastExitCode { get; set; }
        public Tuple<string, string> StepAndGuiMessage { get; set; }
        /// <summary>
        /// Private setter: it changes only through SetCurrentStep, which IActivityContent requires.
        /// </summary>
        public string CurrentStep { get; private set; }

        public void SetCurrentStep(string step)
        {
            CurrentStep = step;
        }
    }
}
