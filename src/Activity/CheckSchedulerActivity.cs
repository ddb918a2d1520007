/*
 * Checks loaded schedules by rejecting any that holds a loop-start item with a maximum count of
 * zero. RunActivity resets the content to the first step, walks the schedules in order and stops
 * at the first offending one. ReportInfiniteLoop describes that schedule to the GUI and the log,
 * and the activity then finishes as unsuccessful. A null or empty schedule collection goes
 * straight to success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActivitiesInterface;
using Languages.Resources;
using Languages;

namespace Scheduler.Activity
{
    public class CheckSchedulerActivity : ActivitiesInterface.Activity
    {
        /// <summary>
        /// The same object is passed to the base class; it supplies the schedules and receives the
        /// step and message that the GUI shows.
        /// </summary>
        private readonly ICheckScheduleFileActivityContent _activityContent;

        public CheckSchedulerActivity(ICheckScheduleFileActivityContent activityContent, bool waitForUserInput) :
            base(activityContent, waitForUserInput)
        {
            _activityContent = activityContent;
        }


        public override string Name
        {
            get { return SchedulerResources.ActivityCheckSchedulerFileActivity_SchedulerSWFile; }
        }

        protected override void ResetActivity()
        {
            _activityContent.SetCurrentStep(nameof(CheckScheduleFileActivityStep.Step1));
        }

        protected override void RunActivity()
        {
            _activityContent.SetCurrentStep(nameof(CheckScheduleFileActivityStep.Step1));
            if (_activityContent.Schedules != null)
            {
                if (_activityContent.Schedules.Any())
                {
                    foreach (var typeSchedule in _activityContent.Schedules)
                    {
                        // Only the first schedule with a zero-count loop is reported, and the ones
                        // after it are not checked.
                        if (HasInfiniteLoop(typeSchedule.Value))
                        {
                            ReportInfiniteLoop(typeSchedule);
                            Finish(false);
                            return;
                        }
                    }
                }
            }
            Finish(true);
        }

        private void ReportInfiniteLoop(KeyValuePair<ScheduleFileTypes, Schedule> typeSchedule)
        {
            // A schedule keyed as Sw is shown as a warning step and any other type as a failure,
            // but both paths end the activity unsuccessfully.
            CheckScheduleFileActivityStep step = typeSchedule.Key == ScheduleFileTypes.Sw
                ? CheckScheduleFileActivityStep.Warning
                : CheckScheduleFileActivityStep.Failure;

            _activityContent.LastExitCode = ExitCode.Success;
            _activityContent.StepAndGuiMessage = new System.Tuple<string, string>(
                Enum.GetName(typeof(CheckScheduleFileActivityStep), step),
                Languages.Languages.PrefixWithErrorNumber(ComponentStrings
                .Scheduler_Activity_CheckSchedulerFileActivity_InfiniteLoop));
            base.InvokeLoggableEvent(Languages.Languages.PrefixWithErrorNumber(
                ComponentStrings.Scheduler_Activity_CheckSchedulerFileActivity_InfiniteLoop),
                LoggableEventArgs.Levels.Error);
        }

        private void Finish(bool success)
        {
            if (success)
            {
                base.InvokeDone(new SuccessPurpose());
            }
            else
            {
                base.FinishAsUnsuccessful();
            }
        }

        private bool HasInfiniteLoop(Schedule schedule)
        {
            // A MaxCount of 0 is treated as an infinite loop. For example, a BeginForItem with
            // MaxCount 5 passes, while one with MaxCount 0 fails the whole schedule.
            if (schedule.ScheduleItems.Any(x => x is BeginForItem beginForItem && beginForItem.MaxCount == 0))
            {
                return true;
            }
            return false;
        }

    }
}
