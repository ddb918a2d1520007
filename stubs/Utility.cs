// Stand-in for the shared utilities (Utility) of the larger program, which can't be had.
using System;
using System.Threading;

namespace Utility
{
    /// <summary>
    /// A Pulse lets one Wait through, also a Wait that comes after it; Reset drops a pending pulse.
    /// </summary>
    public class WaitPulse
    {
        private readonly AutoResetEvent _event = new AutoResetEvent(false);

        public void Pulse()
        {
            _event.Set();
        }

        public void Wait()
        {
            _event.WaitOne();
        }

        public void Reset()
        {
            _event.Reset();
        }
    }

    public static class Conversion
    {
        public static string ParseByteArrayToHexString(byte[] data)
        {
            return Convert.ToHexString(data);
        }
    }

    public class StoppedException : Exception
    {
    }

    public class ConversionToBytesFromStringFailedException : Exception
    {
    }
}
