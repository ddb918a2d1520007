// Stand-in for the station's activity framework (ActivitiesInterface), which is part of the larger
// program and can't be had. It keeps only what the schedule activities call and what a host needs
// to drive them: reset, run, terminate, the log lines and the end of a step.
using System;

namespace ActivitiesInterface
{
    public enum ExitCode
    {
        Success,
        Aborted,
        FormatError
    }

    /// <summary>
    /// Tells why a step finished successfully.
    /// </summary>
    public class SuccessPurpose
    {
    }

    public class LoggableEventArgs : EventArgs
    {
        public enum Levels
        {
            Info,
            Error
        }

        public LoggableEventArgs(string message, Levels level)
        {
            Message = message;
            Level = level;
        }

        public string Message { get; }
        public Levels Level { get; }
    }

    public class ActivityFinishedEventArgs : EventArgs
    {
        public ActivityFinishedEventArgs(bool succeeded)
        {
            Succeeded = succeeded;
        }

        public bool Succeeded { get; }
    }

    /// <summary>
    /// What the host shares with every step it runs.
    /// </summary>
    public interface IActivityContent
    {
        void SetCurrentStep(string step);
        ExitCode LastExitCode { get; set; }
        Tuple<string, string> StepAndGuiMessage { get; set; }
    }

    /// <summary>
    /// One step of the station's sequence. The host calls Reset and then Run, and learns the end of
    /// the step from Finished, which may be raised on another thread after Run has returned. The
    /// stand-in keeps neither the content, which the steps hold themselves, nor the wait for user
    /// input, which only the station's screens use.
    /// </summary>
    public abstract class Activity
    {
        protected Activity(IActivityContent content, bool waitForUserInput)
        {
        }

        public abstract string Name { get; }

        public event EventHandler<LoggableEventArgs> Loggable;

        public event EventHandler<ActivityFinishedEventArgs> Finished;

        public void Reset()
        {
            ResetActivity();
        }

        public void Run()
        {
            RunActivity();
        }

        public void Terminate()
        {
            HandleTermination();
        }

        protected abstract void ResetActivity();

        protected abstract void RunActivity();

        protected virtual void HandleTermination()
        {
        }

        protected void InvokeLoggableEvent(string message, LoggableEventArgs.Levels level = LoggableEventArgs.Levels.Info)
        {
            Loggable?.Invoke(this, new LoggableEventArgs(message, level));
        }

        protected void InvokeDone(SuccessPurpose purpose)
        {
            Finished?.Invoke(this, new ActivityFinishedEventArgs(true));
        }

        protected void FinishAsUnsuccessful()
        {
            Finished?.Invoke(this, new ActivityFinishedEventArgs(false));
        }
    }
}
