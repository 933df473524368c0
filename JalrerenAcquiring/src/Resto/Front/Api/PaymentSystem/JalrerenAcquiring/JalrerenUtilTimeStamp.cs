using System;
using System.Diagnostics;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring
{
    /// <summary>
    /// A moment on the monotonic clock; the default value is the clock's origin.
    /// </summary>
    internal struct JalrerenUtilTimeStamp
    {
        private readonly long ticks;

        private JalrerenUtilTimeStamp(long ticks)
        {
            this.ticks = ticks;
        }

        public static JalrerenUtilTimeStamp Now()
        {
            return new JalrerenUtilTimeStamp(Stopwatch.GetTimestamp());
        }

        public static TimeSpan operator -(JalrerenUtilTimeStamp a, JalrerenUtilTimeStamp b)
        {
            return TimeSpan.FromTicks((long)((a.ticks - b.ticks) * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
        }
    }
}
