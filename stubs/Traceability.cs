// Stand-in for traceability (Traceability) of the larger program, which can't be had: it records
// who programmed what on a device. The stand-in records nothing.
using System;
using NetworkLayout;

namespace Traceability
{
    public enum TraceabilityProgrammerType
    {
        Scheduler
    }

    public interface ITraceabilityController
    {
        event EventHandler SessionStarted;
        void StartSession(NetworkNode device, TraceabilityProgrammerType programmerType, bool resume);
    }

    /// <summary>
    /// Records nothing and starts every session at once.
    /// </summary>
    public class NullTraceabilityController : ITraceabilityController
    {
        public event EventHandler SessionStarted;

        public void StartSession(NetworkNode device, TraceabilityProgrammerType programmerType, bool resume)
        {
            SessionStarted?.Invoke(this, EventArgs.Empty);
        }
    }
}
