using System;
using System.Timers;

namespace Garretor.Comms.Heartbeats
{
    /// <summary>
    /// A repeating timer that runs one execution at a time.
    /// </summary>
    public interface ISingleExecutionTimer : IDisposable
    {
        /// <summary>
        /// Raised every interval while the timer runs.
        /// </summary>
        event ElapsedEventHandler? Elapsed;

        /// <summary>
        /// Starts raising <see cref="Elapsed"/>.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops raising <see cref="Elapsed"/>: no new execution starts once this returns.
        /// </summary>
        void Stop();
    }
}
