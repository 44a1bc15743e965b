using System.Timers;

namespace Garretor.Comms.Heartbeats
{
    /// <summary>
    /// A <see cref="ISingleExecutionTimer"/> over <see cref="Timer"/>: the next interval starts
    /// when the previous handler has returned, so executions never overlap.
    /// </summary>
    public class SingleExecutionTimer : ISingleExecutionTimer
    {
        readonly object _sync = new();
        readonly Timer _timer;
        bool _running;
        bool _executing;

        /// <inheritdoc/>
        public event ElapsedEventHandler? Elapsed;

        /// <summary>
        /// Creates a stopped timer.
        /// </summary>
        /// <param name="interval">The interval in milliseconds.</param>
        public SingleExecutionTimer(double interval)
        {
            _timer = new Timer(interval) { AutoReset = false };
            _timer.Elapsed += Timer_Elapsed;
        }

        /// <inheritdoc/>
        public void Start()
        {
            lock (_sync)
            {
                _running = true;
                _timer.Start();
            }
        }

        /// <inheritdoc/>
        public void Stop()
        {
            lock (_sync)
            {
                _running = false;
                _timer.Stop();
            }
        }

        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            lock (_sync)
            {
                // A tick queued before Stop, or one that would overlap a running handler, is dropped.
                if (!_running || _executing) return;
                _executing = true;
            }
            try
            {
                Elapsed?.Invoke(this, e);
            }
            finally
            {
                lock (_sync)
                {
                    _executing = false;
                    if (_running) _timer.Start();
                }
            }
        }

        /// <summary>
        /// Stops the timer and frees it.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _timer.Dispose();
        }
    }
}
