using Garretor.Comms.Communicators;
using Garretor.Comms.Heartbeats;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace Garretor.Comms.Tests
{
    /// <summary>
    /// The communicator handed in to the test hearts, which exchange nothing over it.
    /// </summary>
    public class TestCommunicator : INoInteractionCommunicator<string, int>
    {
    }

    /// <summary>
    /// What the tests read of a heart of either base.
    /// </summary>
    public interface ITestHeart : IHeart, IHostedService, IDisposable
    {
        int Refreshes { get; }
        int Checks { get; }
    }

    /// <summary>
    /// A heart over the current base, as a caller derives it: each refresh raises the local signal
    /// with the refresh count; the first check brings the remote node online, and each check
    /// raises the remote signal with the check count.
    /// </summary>
    public class SignalHeart : HeartBase<string, int, int>, ITestHeart
    {
        int _refreshes;
        int _checks;

        public SignalHeart(INoInteractionCommunicator<string, int> communicator, HeartbeatConfig<string> config,
            ILogger<HeartBase<string, int, int>> logger)
            : base(communicator, config, logger)
        {
        }

        public int Refreshes => _refreshes;
        public int Checks => _checks;

        protected override void OnRefreshLocalHeartbeat()
        {
            OnLocalSignalChanged(Interlocked.Increment(ref _refreshes));
        }

        protected override void OnCheckRemoteHeartbeat()
        {
            var checks = Interlocked.Increment(ref _checks);
            if (checks == 1)
            {
                RemoteIsOnline = true;
                OnRemoteOnLine();
            }
            OnRemoteSignalChanged(checks);
        }

        public void GoOffline()
        {
            RemoteIsOnline = false;
            OnRemoteOffLine();
        }
    }

    /// <summary>
    /// The same heart over the other base, which has no signal events.
    /// </summary>
    public class PlainHeart : HeartBase<string, int>, ITestHeart
    {
        int _refreshes;
        int _checks;

        public PlainHeart(INoInteractionCommunicator<string, int> communicator, HeartbeatConfig<string> config,
            ILogger<HeartBase<string, int>> logger)
            : base(communicator, config, logger)
        {
        }

        public int Refreshes => _refreshes;
        public int Checks => _checks;

        protected override void OnRefreshLocalHeartbeat()
        {
            Interlocked.Increment(ref _refreshes);
        }

        protected override void OnCheckRemoteHeartbeat()
        {
            if (Interlocked.Increment(ref _checks) == 1)
            {
                RemoteIsOnline = true;
                OnRemoteOnLine();
            }
        }
    }
}
