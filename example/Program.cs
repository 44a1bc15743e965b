/*
 * Each node writes a counter under its own fixed key in the shared communicator and reads the
 * other node's key, so the two nodes see each other only through that dictionary. Main builds each
 * node inside a hosted-service factory that binds the node's configuration section and attaches
 * log handlers before returning it; the host then starts and stops both nodes. A remote is marked
 * online the first time its counter is seen to change, and neither node marks it offline.
 */
using Garretor.Comms.Communicators;
using Garretor.Comms.Heartbeats;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Garretor.Comms.Example
{
    /// <summary>
    /// Hosts two nodes over one in-memory communicator until Ctrl+C: A derives the current heart
    /// base, B the other one. Each counts its own signal up and watches the other's; the
    /// command line sets each node's config, e.g. --A:HeartbeatType=LocalOnly --B:RefreshCycle=2.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);
            // Both factories capture this one instance; with separate instances, each node would
            // read a key that nobody writes and its remote would never come online.
            var communicator = new MemoryCommunicator();
            builder.Services.AddHostedService(services =>
            {
                // Bind reads only section "A", so a switch such as --A:RefreshCycle=2 changes A
                // and leaves B alone.
                var node = new NodeA(communicator, Bind(builder.Configuration, "A"),
                    services.GetRequiredService<ILogger<HeartBase<string, int, int>>>());
                // The category logger returned here, "NodeA", is reused by the signal handlers
                // below, so all of A's messages share one category.
                var log = Subscribe(node, "A", services);
                // Only A wires signal handlers, because B's base has no signal events;
                // LocalSignalChanged carries CountUp's new value, 1, 2, 3 on successive refreshes.
                node.LocalSignalChanged += (sender, signal) => log.LogInformation("A: local signal {Signal}", signal);
                node.RemoteSignalChanged += (sender, signal) => log.LogInformation("A: remote signal {Signal}", signal);
                return node;
            });
            builder.Services.AddHostedService(services =>
            {
                var node = new NodeB(communicator, Bind(builder.Configuration, "B"),
                    services.GetRequiredService<ILogger<HeartBase<string, int>>>());
                // B's logger is discarded because it has no signal events to log.
                Subscribe(node, "B", services);
                return node;
            });
            builder.Build().Run();
        }

        static HeartbeatConfig<string> Bind(IConfiguration configuration, string node)
        {
            // RefreshCycle is preset to 1 so a section that omits it keeps one second;
            // HeartbeatType stays at its default, Both, unless the section sets it.
            var config = new HeartbeatConfig<string> { RefreshCycle = 1 };
            // A missing section binds nothing and leaves the defaults in place.
            configuration.GetSection(node).Bind(config);
            return config;
        }

        static ILogger Subscribe(IHeart node, string name, IServiceProvider services)
        {
            var log = services.GetRequiredService<ILoggerFactory>().CreateLogger("Node" + name);
            // These events belong to IHeart, so one helper serves nodes of either base.
            node.RemoteOnLine += (sender, e) => log.LogInformation("{Node}: remote online", name);
            node.RemoteOffLine += (sender, e) => log.LogInformation("{Node}: remote offline", name);
            return log;
        }
    }

    /// <summary>
    /// Holds each node's signal value in memory.
    /// </summary>
    public class MemoryCommunicator : INoInteractionCommunicator<string, int>
    {
        /// <summary>
        /// A concurrent dictionary lets one node count up while the other reads, on different
        /// threads, without a lock.
        /// </summary>
        readonly ConcurrentDictionary<string, int> _signals = new();

        /// <summary>
        /// Counts the node's signal up and returns the new value.
        /// </summary>
        public int CountUp(string node)
        {
            // Inserts 1 for a first count and otherwise adds one, so an absent key becomes 1 and
            // then 2 on the next call.
            return _signals.AddOrUpdate(node, 1, (key, signal) => signal + 1);
        }

        /// <summary>
        /// Reads the node's signal, 0 before its first count.
        /// </summary>
        public int Read(string node)
        {
            // A missing key yields 0, which matches the nodes' initial remote value, so no change
            // is seen before the other node's first count.
            return _signals.GetValueOrDefault(node);
        }
    }

    /// <summary>
    /// Node A, which also reports both signal values.
    /// </summary>
    public class NodeA : HeartBase<string, int, int>
    {
        /// <summary>
        /// Last value read from B's key; it starts at 0, the same as a read before B's first count.
        /// </summary>
        int _remoteSignal;

        public NodeA(MemoryCommunicator communicator, HeartbeatConfig<string> config,
            ILogger<HeartBase<string, int, int>> logger)
            : base(communicator, config, logger)
        {
        }

        /// <summary>
        /// The constructor accepts only a MemoryCommunicator and hands it to the base, which is why
        /// this cast is expected to hold.
        /// </summary>
        MemoryCommunicator Signals => (MemoryCommunicator)NoInteractionCommunicator;

        protected override void OnRefreshLocalHeartbeat()
        {
            OnLocalSignalChanged(Signals.CountUp("A"));
        }

        protected override void OnCheckRemoteHeartbeat()
        {
            var signal = Signals.Read("B");
            // An unchanged value raises nothing. For example, reads of 1, 1, 2 raise events on the
            // first and third reads only.
            if (signal == _remoteSignal) return;
            _remoteSignal = signal;
            // Online is raised only on the first change. Later changes raise only
            // RemoteSignalChanged, and subscribers see online before the first remote value.
            if (!RemoteIsOnline)
            {
                RemoteIsOnline = true;
                OnRemoteOnLine();
            }
            OnRemoteSignalChanged(signal);
        }
    }

    /// <summary>
    /// Node B, on the heart base without signal events.
    /// </summary>
    public class NodeB : HeartBase<string, int>
    {
        int _remoteSignal;

        public NodeB(MemoryCommunicator communicator, HeartbeatConfig<string> config,
            ILogger<HeartBase<string, int>> logger)
            : base(communicator, config, logger)
        {
        }

        MemoryCommunicator Signals => (MemoryCommunicator)NoInteractionCommunicator;

        protected override void OnRefreshLocalHeartbeat()
        {
            Signals.CountUp("B");
        }

        protected override void OnCheckRemoteHeartbeat()
        {
            var signal = Signals.Read("A");
            // B raises online on the first change but raises no signal event.
            if (signal != _remoteSignal && !RemoteIsOnline)
            {
                RemoteIsOnline = true;
                OnRemoteOnLine();
            }
            // Stored on every check, so the next check compares against the latest read.
            _remoteSignal = signal;
        }
    }
}
