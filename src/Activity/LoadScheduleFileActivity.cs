/*
 * Loads up to two schedule files, an optional single-shot file and then an optional regular file,
 * into a dictionary on the shared activity content, keyed by file type, for a later step to run. A
 * freshly built executor supplies only the command id-to-name table used to parse each file. The
 * first file that fails to load ends the step as unsuccessful, and any file not yet read is
 * skipped. If both file locations are empty, the step succeeds with an empty dictionary.
 */
using ActivitiesInterface;
using DeviceLayerInterface;
using System;
using System.Collections.Generic;
using Traceability;

namespace Scheduler.Activity
{
    public class LoadScheduleFileActivity : ActivitiesInterface.Activity
    {
        private readonly ILoadScheduleFileActivityContent _activityContent;
        /// <summary>
        /// Rebuilt in ResetActivity, so it must run before RunActivity; here it is used only for
        /// its command dictionary.
        /// </summary>
        private ScheduleExecutor _scheduleExecutor;

        public LoadScheduleFileActivity(ILoadScheduleFileActivityContent activityContent, bool waitForUserInput)
            : base(activityContent, waitForUserInput)
        {
            _activityContent = activityContent;
        }

        public override string Name
        {
            get { return SchedulerResources.Loading; }
        }

        protected override void ResetActivity()
        {
            _activityContent.SetCurrentStep(Enum.GetName(typeof(LoadScheduleFileActivityStep), LoadScheduleFileActivityStep.LoadingSchedulerFile));
            _scheduleExecutor = new ScheduleExecutor(_activityContent.CommunicationManager, _activityContent.DevLayer, new NullTraceabilityController());
        }

        protected override void RunActivity()
        {
            Schedule singleShotSchedule;
            // A new dictionary on every run, so schedules from an earlier run never carry over.
            _activityContent.Schedules = new Dictionary<ScheduleFileTypes, Schedule>();

            // The single-shot file is read first, so if it fails, the regular file is never
            // attempted.
            if (!string.IsNullOrEmpty(_activityContent.SingleShotSchedulerFileLocation))
            {
                singleShotSchedule = LoadSchedule(_activityContent.SingleShotSchedulerFileLocation, ScheduleFileTypes.SingleShot);

                // A null here means LoadSchedule caught a cryptographic or invalid-operation
                // exception and has already logged it and recorded the failure.
                if (singleShotSchedule != null)
                {
                    _activityContent.Schedules.Add(ScheduleFileTypes.SingleShot, singleShotSchedule);
                }
                else
                {
                    Finish(false);
                    return;
                }
            }

            if (!string.IsNullOrEmpty(_activityContent.SchedulerFileLocation))
            {
                Schedule schedule = LoadSchedule(_activityContent.SchedulerFileLocation, ScheduleFileTypes.Schedule);

                if (schedule != null)
                {
                    _activityContent.Schedules.Add(ScheduleFileTypes.Schedule, schedule);
                }
                else
                {
                    Finish(false);
                    return;
                }
            }

            // Reached when every given location loaded, including when neither location was set.
            Finish(true);
        }

        #region Private methods

        private Dictionary<int, string> ReadableCommandsId()
        {
            return _scheduleExecutor.CommandsDictionary();
        }

        private Schedule LoadSchedule(string location, ScheduleFileTypes typeSchedule)
        {
            Schedule schedule = null;

            try
            {
                ScheduleFileHandler scheduleFileHandler = new ScheduleFileHandler(new FileHandler.NonStaticFileAccessor());

                // A null command dictionary from the executor is replaced with an empty one, so
                // Load always receives a table.
                schedule = scheduleFileHandler.Load(location, false, ReadableCommandsId() ?? new Dictionary<int, string>());
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                InvokeLoggableEvent(string.Format(SchedulerResources.LogLoadSchedulerFileHasFailed, ex.Message), LoggableEventArgs.Levels.Error);
                HandleLoadScheduleFailedException(typeSchedule);
            }
            catch (InvalidOperationException ex)
            {
                InvokeLoggableEvent(string.Format(SchedulerResources.LogLoadSchedulerFileHasFailed, ex.Message), LoggableEventArgs.Levels.Error);
                HandleLoadScheduleFailedException(typeSchedule);
            }

            // Stays null whenever either caught exception occurs; exceptions of any other type are
            // not caught here.
            return schedule;
        }

        /// <summary>
        /// Each file type records its failure differently: a single-shot failure sets the step name
        /// and an error-numbered GUI message, while a regular-file failure sets the FormatError
        /// exit code.
        /// </summary>
        private void HandleLoadScheduleFailedException(ScheduleFileTypes typeSchedule)
        {
            switch (typeSchedule)
            {
                case ScheduleFileTypes.SingleShot:
                    _activityContent.StepAndGuiMessage = new Tuple<string, string>(Enum.GetName(typeof(LoadScheduleFileActivityStep), LoadScheduleFileActivityStep.LoadingSingleShotFile), Languages.Languages.PrefixWithErrorNumber(Languages.Resources.ComponentStrings.Scheduler_Activity_LoadScheduleActivity_InvalidSchedulerFile));
                    break;

                case ScheduleFileTypes.Schedule:
                    _activityContent.LastExitCode = ExitCode.FormatError;
                    break;
            }
        }

        private void Finish(bool success)
        {
            if (success)
            {
                InvokeDone(new SuccessPurpose());
            }
            else
            {
                FinishAsUnsuccessful();
            }
        }

        #endregion Private methods
    }
}
