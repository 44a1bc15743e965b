/*
 * Runs a 10 ms SingleExecutionTimer with a 50 ms handler and uses an interlocked counter to detect
 * two handler runs at once. At least two runs must still complete in half a second.
 */
using Garretor.Comms.Heartbeats;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Garretor.Comms.Tests
{
    public class SingleExecutionTimerTests
    {
        [Fact]
        public async Task HandlerSlowerThanTheIntervalNeverRunsTwiceAtOnce()
        {
            // Enough pool threads that overlapping ticks could run at once.
            ThreadPool.GetMinThreads(out var workers, out var ports);
            // Only raises the minimum; an existing higher setting is kept.
            ThreadPool.SetMinThreads(Math.Max(workers, 8), ports);
            using var timer = new SingleExecutionTimer(10);
            int running = 0, ticks = 0;
            var overlapped = false;
            timer.Elapsed += (sender, e) =>
            {
                // A count above 1 means another run had not yet left the handler.
                if (Interlocked.Increment(ref running) > 1) overlapped = true;
                Thread.Sleep(50);
                Interlocked.Decrement(ref running);
                Interlocked.Increment(ref ticks);
            };
            timer.Start();
            await Task.Delay(500);
            timer.Stop();

            Assert.True(ticks >= 2);
            Assert.False(overlapped);
        }
    }
}
