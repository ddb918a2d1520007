using ActivitiesInterface;
using CommLayerInterface;
using DeviceLayerInterface;
using NetworkLayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Traceability;
using Utility;

namespace Scheduler.Activity
{
    /// <summary>
    /// Runs the schedules loaded by the load step against the root of the current network layout,
    /// logging each query result and finishing the step once the last schedule in the dictionary
    /// has stopped.
    /// </summary>
    public class ExecuteScheduleActivity : ActivitiesInterface.Activity
    {
        private const string COMMAND_TYPE_NAME = "Query";
        private readonly IExecuteScheduleActivityContent _activityContent;
        private ScheduleExecutor _runningExecutor;
        private Dictionary<ScheduleFileTypes, ScheduleExecutor> _schedulersExecutor;
        private readonly WaitPulse _waitPulse = new WaitPulse();
        private int _finished;
        private volatile bool _scheduleFailed;

        public ExecuteScheduleActivity(IExecuteScheduleActivityContent activityContent, bool waitForUserInput)
            : base(activityContent, waitForUserInput)
        {
            _activityContent = activityContent;
        }

        public override string Name => SchedulerResources.Executing;

        #region Overrided methods

        /// <summary>
        /// Assumes ResetActivity has run; before that the executor dictionary is null.
        /// </summary>
        protected override void HandleTermination()
        {
            foreach (var item in _schedulersExecutor.Values)
            {
                item.Stop();
            }
        }

        protected override void ResetActivity()
        {
            // Rebuilds one executor per loaded schedule each time the step is reset, so a rerun
            // never reuses event subscriptions from an earlier run.
            _activityContent.SetCurrentStep(Enum.GetName(typeof(SchedulerActivityStep), SchedulerActivityStep.ExecutingSchedulerFile));
            _schedulersExecutor = new Dictionary<ScheduleFileTypes, ScheduleExecutor>();
            _finished = 0;
            _scheduleFailed = false;

            foreach (KeyValuePair<ScheduleFileTypes, Schedule> item in _activityContent.Schedules)
            {
                var schedulerExecutor = new ScheduleExecutor(_activityContent.CommunicationManager, _activityContent.DevLayer, new NullTraceabilityController())
                {
                    Schedule = item.Value
                };
                _schedulersExecutor.Add(item.Key, schedulerExecutor);
            }
        }

        protected override void RunActivity()
        {
            // With no schedules at all, none handed on or an empty dictionary, the step finishes
            // as unsuccessful.
            if (_activityContent.Schedules?.Count > 0)
            {
                foreach (KeyValuePair<ScheduleFileTypes, ScheduleExecutor> item in _schedulersExecutor)
                {
                    // A schedule that failed to start has finished the step; none after it starts.
                    if (_finished == 1) break;

                    // The pulse is reset before each schedule so a pulse from an earlier schedule
                    // cannot release the wait below.
                    _waitPulse.Reset();

                    switch (item.Key)
                    {
                        // A one-shot schedule is started and the loop moves on without waiting.
                        // All executors share one command catalogue, so either one's query ids
                        // filter the logged results.
                        case ScheduleFileTypes.SingleShot:
                            _runningExecutor = item.Value;
                            RunSchedule(item.Value);
                            break;

                        case ScheduleFileTypes.Schedule:
                            _runningExecutor = item.Value;
                            RunSchedule(item.Value);
                            // Blocks until the state-changed handler pulses for the last executor
                            // in the dictionary.
                            _waitPulse.Wait();
                            break;
                    }
                }
            }
            else
            {
                Finish(false);
            }
        }

        #endregion Overrided methods

        #region Private methods

        /// <summary>
        /// Subscribes the handlers before starting so no early event is missed; they are removed
        /// only when the step finishes.
        /// </summary>
        private void RunSchedule(ScheduleExecutor executor)
        {
            executor.ScheduleStateChanged += OnScheduleStateChanged;
            executor.ScheduleItemExecuted += OnScheduleExecuted;
            executor.ScheduleErrorMessage += OnScheduleErrorMessage;

            try
            {
                executor.Start(_activityContent.CommunicationManager.GetNetworkLayout(_activityContent.CommunicationManager.CurrentCommType).Root);
                _activityContent.SetCurrentStep(Enum.GetName(typeof(SchedulerActivityStep), SchedulerActivityStep.WaitForSchedulerFilesExecutionToFinish));
            }
            catch (Exception ex)
            {
                InvokeLoggableEvent(string.Format(SchedulerResources.LogSchedulerFileHasFailed, ex.Message), LoggableEventArgs.Levels.Error);
                switch (ex)
                {
                    // A stopped executor marks the step aborted.
                    case StoppedException _:
                        _activityContent.LastExitCode = ExitCode.Aborted;
                        break;

                    // An unconvertible command value in the file reports an invalid schedule file.
                    case ConversionToBytesFromStringFailedException _:
                        _activityContent.StepAndGuiMessage = new Tuple<string, string>(Enum.GetName(typeof(SchedulerActivityStep), SchedulerActivityStep.ExecutingSchedulerFile), Languages.Languages.PrefixWithErrorNumber(Languages.Resources.ComponentStrings.Scheduler_Activity_ExecuteScheduleActivity_InvalidSchedulerFile));
                        break;

                    default:
                        break;
                }

                // Any failed start finishes the step as failed and releases the wait in RunActivity.
                FinishOnce(false);
            }
        }

        /// <summary>
        /// Maps a command result to its log text; any value not listed falls back to the enum name.
        /// </summary>
        private string ConvertResultToStringMessage(Result result)
        {
            string stringResult = result.ToString();

            switch (result)
            {
                case Result.Fail:
                    stringResult = SchedulerResources.LogScheduleResultFailedString;
                    break;

                case Result.Nack:
                    stringResult = SchedulerResources.LogScheduleResultNackString;
                    break;

                case Result.NotImplemented:
                    stringResult = SchedulerResources.LogScheduleResultNotImplementedString;
                    break;

                case Result.InvalidAttribute:
                    stringResult = SchedulerResources.LogScheduleResultNotInvalidAttributeString;
                    break;

                case Result.TimeoutError:
                    stringResult = SchedulerResources.LogScheduleResultNotTimeoutErrorString;
                    break;

                case Result.Ok:
                    stringResult = SchedulerResources.LogScheduleResultNotOKString;
                    break;

                case Result.None:
                    stringResult = SchedulerResources.LogScheduleResultNotNoneString;
                    break;

                case Result.Busy:
                    stringResult = SchedulerResources.LogScheduleResultNotBusyString;
                    break;
            }
            return stringResult;
        }

        /// <summary>
        /// Busy-waits while schedule output is disabled, so the event thread is held until it is
        /// enabled again.
        /// </summary>
        private void OnScheduleStateChanged(object sender, EventArgs eventArgs)
        {
            // A run also reports its start, pause and resume; only its stop matters here.
            if (((ScheduleExecutor)sender).State != ScheduleExecutorState.Stopped) return;

            while (!_activityContent.ScheduleOutputEnabled) { }

            // Only the last executor in the dictionary releases the wait in RunActivity and
            // finishes the step, as failed if any schedule stopped on an error.
            if (sender == _schedulersExecutor.Last().Value) FinishOnce(!_scheduleFailed);
        }

        /// <summary>
        /// Marks the step as failed. An executor reports its error, a failed verify or copy or a
        /// link that is not serial, before its stop, so the finish sees the mark.
        /// </summary>
        private void OnScheduleErrorMessage(object sender, ScheduleStoppedEventArgs e)
        {
            _scheduleFailed = true;
        }

        /// <summary>
        /// A result is logged only when its command id is among the running executor's query
        /// commands.
        /// </summary>
        private bool IsQuery(int cmdId)
        {
            return _runningExecutor.GetCommandIds(COMMAND_TYPE_NAME).Contains(cmdId);
        }

        private void OnScheduleExecuted(object sender, ScheduleItemExecutedEventArgs e)
        {
            bool isQuery = IsQuery(e.CmdId);
            while (!_activityContent.ScheduleOutputEnabled) { }

            if (isQuery)
            {
                if (e.Result == Result.Ok)
                {
                    // A successful query with no data is logged with an empty data field.
                    string data = e.Data == null ? string.Empty : Conversion.ParseByteArrayToHexString(e.Data);
                    InvokeLoggableEvent(string.Format(SchedulerResources.LogScheduleResultOKMessage, e.CmdName, ConvertResultToStringMessage(e.Result), data));
                }
                else
                {
                    InvokeLoggableEvent(string.Format(SchedulerResources.LogScheduleResultErrorMessage, e.CmdName, ConvertResultToStringMessage(e.Result)));
                }
            }
        }

        /// <summary>
        /// Only the first call, after a failed start or the last executor's stop, releases the
        /// wait in RunActivity and finishes the step.
        /// </summary>
        private void FinishOnce(bool success)
        {
            if (Interlocked.Exchange(ref _finished, 1) == 0)
            {
                _waitPulse.Pulse();
                Finish(success);
            }
        }

        /// <summary>
        /// Detaches the handlers from every executor before finishing, so late events cannot finish
        /// the step twice.
        /// </summary>
        private void Finish(bool success)
        {
            foreach (KeyValuePair<ScheduleFileTypes, ScheduleExecutor> item in _schedulersExecutor)
            {
                item.Value.ScheduleStateChanged -= OnScheduleStateChanged;
                item.Value.ScheduleItemExecuted -= OnScheduleExecuted;
                item.Value.ScheduleErrorMessage -= OnScheduleErrorMessage;
            }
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
