/*
 * Exercises both heart bases through the SignalHeart and PlainHeart test hearts. NewHeart picks
 * the base and exposes a log collector for counting entries. Tests poll with WaitUntil rather than
 * sleeping a fixed time, then compare refresh and check counters, online state, raised events and
 * log counts against the heartbeat mode. Every heart gets the same stateless TestCommunicator, so
 * no heart can observe another.
 */
using Garretor.Comms.Heartbeats;
using Microsoft.Extensions.Logging.Testing;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Garretor.Comms.Tests
{
    /// <summary>
    /// Both heart bases, each through a heart derived as a caller would, with RefreshCycle 1:
    /// a refresh every second and a check every half second.
    /// </summary>
    public class HeartBaseTests
    {
        /// <summary>
        /// It holds no state, so sharing it across tests and hearts couples nothing.
        /// </summary>
        static readonly TestCommunicator Communicator = new();

        /// <summary>
        /// When olderBase is true, this returns a PlainHeart on the two-argument base; otherwise it
        /// returns a SignalHeart. The log output belongs to the logger passed to whichever heart is
        /// built.
        /// </summary>
        static ITestHeart NewHeart(bool olderBase, HeartbeatType type, out FakeLogCollector log)
        {
            var config = new HeartbeatConfig<string> { RefreshCycle = 1, HeartbeatType = type };
            if (olderBase)
            {
                var olderLogger = new FakeLogger<HeartBase<string, int>>();
                log = olderLogger.Collector;
                return new PlainHeart(Communicator, config, olderLogger);
            }
            var logger = new FakeLogger<HeartBase<string, int, int>>();
            log = logger.Collector;
            return new SignalHeart(Communicator, config, logger);
        }

        static async Task WaitUntil(Func<bool> condition)
        {
            // Polls at most 200 times, 50 ms apart, for about ten seconds. It then asserts once
            // more, so a timeout fails instead of passing silently.
            for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
            Assert.True(condition());
        }

        // HeartbeatType.Mutual, SendOnly and ReceiveOnly are Both, LocalOnly and RemoteOnly under other names.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task StartRunsTheTimersOfTheMode(bool olderBase)
        {
            var both = NewHeart(olderBase, HeartbeatType.Mutual, out var log);
            var local = NewHeart(olderBase, HeartbeatType.SendOnly, out _);
            var remote = NewHeart(olderBase, HeartbeatType.ReceiveOnly, out _);
            var hearts = new[] { both, local, remote };
            foreach (var heart in hearts) await heart.StartAsync(default);
            // This start is on an already running heart; the final log count of 2 shows it is
            // expected to log nothing.
            await both.StartAsync(default);
            // LocalOnly is expected to hold the remote online immediately, without any check
            // running.
            Assert.True(local.RemoteIsOnline);

            // Three refreshes at a one-second cycle take about three seconds.
            await WaitUntil(() => both.Refreshes >= 3 && local.Refreshes >= 1 && remote.Checks >= 1);
            foreach (var heart in hearts) await heart.StopAsync(default);

            // The check runs at half the refresh cycle, so about twice as often.
            Assert.InRange(both.Checks, both.Refreshes + 1, 3 * both.Refreshes);
            Assert.Equal(0, local.Checks);
            Assert.Equal(0, remote.Refreshes);
            // The second start logs nothing: one start, one stop.
            Assert.Equal(2, log.Count);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task StopEndsTheTicksAndTakesTheRemoteOffline(bool olderBase)
        {
            var heart = NewHeart(olderBase, HeartbeatType.Both, out var log);
            var offline = 0;
            heart.RemoteOffLine += (sender, e) => offline++;
            // A stop before any start is expected to do nothing: no offline event and no log
            // entry.
            await heart.StopAsync(default);
            await heart.StartAsync(default);
            await WaitUntil(() => heart.RemoteIsOnline && heart.Refreshes >= 1);
            await heart.StopAsync(default);
            await heart.StopAsync(default);

            // The first delay lets any tick in flight finish. The counters must then stay fixed
            // for 1.5 seconds, longer than a full refresh cycle.
            await Task.Delay(200);
            var ticks = (heart.Refreshes, heart.Checks);
            await Task.Delay(1500);
            Assert.Equal(ticks, (heart.Refreshes, heart.Checks));
            // Offline is raised once, from the first stop, because the remote was online then; the
            // second stop raises nothing.
            Assert.Equal(1, offline);
            Assert.False(heart.RemoteIsOnline);
            // The stops while not running log nothing: one start, one stop.
            Assert.Equal(2, log.Count);

            var disposed = NewHeart(olderBase, HeartbeatType.LocalOnly, out _);
            await disposed.StartAsync(default);
            // Dispose on a running heart is expected to end it as StopAsync does.
            disposed.Dispose();
            Assert.False(disposed.IsEnable);
            Assert.False(disposed.RemoteIsOnline);
        }

        [Fact]
        public async Task EventsReachSubscribersWithTheSignal()
        {
            // With olderBase false, NewHeart always builds a SignalHeart, so the cast holds.
            var heart = (SignalHeart)NewHeart(false, HeartbeatType.Both, out _);
            // Handlers are added through the interface to show that events raised by the base
            // reach interface subscribers.
            IHeart<string, int> subscribed = heart;
            var seen = new ConcurrentQueue<string>();
            subscribed.RemoteOnLine += (sender, e) => seen.Enqueue("online");
            subscribed.RemoteOffLine += (sender, e) => seen.Enqueue("offline");
            subscribed.LocalSignalChanged += (sender, value) => seen.Enqueue($"local {value}");
            subscribed.RemoteSignalChanged += (sender, value) => seen.Enqueue($"remote {value}");
            await heart.StartAsync(default);
            await WaitUntil(() => heart.Refreshes >= 1);
            // GoOffline clears the online state first, so the stop that follows is expected not to
            // raise offline a second time.
            heart.GoOffline();
            await heart.StopAsync(default);

            // The first check raises online and then remote 1, so these two lead the queue.
            // Because the refresh's timing relative to the checks varies, local 1 is only checked
            // for presence.
            Assert.Equal(new[] { "online", "remote 1" }, seen.Take(2));
            Assert.Contains("local 1", seen);
            Assert.Single(seen, "offline");
        }

        [Fact]
        public void BothBasesRefuseNullArguments()
        {
            var config = new HeartbeatConfig<string> { RefreshCycle = 1 };
            var logger = new FakeLogger<HeartBase<string, int, int>>();
            var olderLogger = new FakeLogger<HeartBase<string, int>>();
            // Each constructor must reject every null argument and report that argument's name.
            AssertRefused("noInteractionCommunicator", () => new SignalHeart(null!, config, logger));
            AssertRefused("config", () => new SignalHeart(Communicator, null!, logger));
            AssertRefused("logger", () => new SignalHeart(Communicator, config, null!));
            AssertRefused("noInteractionCommunicator", () => new PlainHeart(null!, config, olderLogger));
            AssertRefused("config", () => new PlainHeart(Communicator, null!, olderLogger));
            AssertRefused("logger", () => new PlainHeart(Communicator, config, null!));
        }

        static void AssertRefused(string parameterName, Func<object> create)
        {
            // Assert.Throws requires exactly ArgumentNullException, not a derived type.
            Assert.Equal(parameterName, Assert.Throws<ArgumentNullException>(create).ParamName);
        }
    }
}
