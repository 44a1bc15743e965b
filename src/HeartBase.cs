/*
 * Abstract heartbeat host that runs two periodic callbacks, each on its own ISingleExecutionTimer:
 * one refreshes the local heartbeat and one checks the remote peer. StartAsync starts only the
 * timers that the configured HeartbeatType calls for. Derived classes implement the two abstract
 * callbacks and report results through the protected raisers, which fire the public events.
 * StopAsync halts both timers and, if the remote was marked online, clears that flag and raises
 * RemoteOffLine. Dispose(true) runs StopAsync before disposing the timers.
 */
using Garretor.Comms.Communicators;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Garretor.Comms.Heartbeats
{
    public abstract class HeartBase<TAddress, TEle, TSignalValue> :
        IHeart<TAddress, TSignalValue>, IHostedService, IDisposable
    {
        readonly object _syncStatusChanged = new();
        protected readonly INoInteractionCommunicator<TAddress, TEle> NoInteractionCommunicator;
        protected readonly ILogger Logger;

        

        /// <summary>
        /// These flags are set inside the lock so that a concurrent second call returns early, and
        /// they are cleared outside it once the transition finishes.
        /// </summary>
        bool _starting = false;
        bool _stopping = false;
        readonly ISingleExecutionTimer _localHeartbeatUpdateTimer;
        readonly ISingleExecutionTimer _remoteHeartbeatTimer;
        /// <inheritdoc/>
        public HeartbeatConfig<TAddress> Config { get; private set; }

        /// <inheritdoc/>
        public event EventHandler? RemoteOnLine;
        /// <inheritdoc/>
        public event EventHandler? RemoteOffLine;
        /// <inheritdoc/>
        public event EventHandler<TSignalValue>? LocalSignalChanged;
        /// <inheritdoc/>
        public event EventHandler<TSignalValue>? RemoteSignalChanged;

        /// <inheritdoc/>
        public bool IsEnable { get; private set; }
        /// <inheritdoc/>
        public bool RemoteIsOnline { get; protected set; }

        public HeartBase(INoInteractionCommunicator<TAddress, TEle> noInteractionCommunicator,
            HeartbeatConfig<TAddress> config,
            ILogger<HeartBase<TAddress, TEle, TSignalValue>> logger)
        {
            Check.NotNull(noInteractionCommunicator, nameof(noInteractionCommunicator));
            Check.NotNull(config, nameof(config));
            Check.NotNull(logger, nameof(logger));

            NoInteractionCommunicator = noInteractionCommunicator ;
            Config = config;
            Logger = logger;

            // The local period is RefreshCycle times 1000 and the remote check period is half of
            // that, so a RefreshCycle of 4 gives 4000 and 2000.
            _localHeartbeatUpdateTimer = new SingleExecutionTimer(Config.RefreshCycle * 1000);
            _localHeartbeatUpdateTimer.Elapsed += LocalHeartbeatTimer_Elapsed;

            _remoteHeartbeatTimer = new SingleExecutionTimer(Config.RefreshCycle*1000.0f/2);
            _remoteHeartbeatTimer.Elapsed += RemoteHeartbeatTimer_Elapsed;
            
        }

        /// <inheritdoc/>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            lock (_syncStatusChanged)
            {
                // A call made while already enabled or still starting returns without starting the
                // timers again.
                if (IsEnable || _starting) return;
                _starting = true;
            }
            if (Config.HeartbeatType == HeartbeatType.Both || Config.HeartbeatType == HeartbeatType.LocalOnly)
            {
                _localHeartbeatUpdateTimer.Start();
                if (Config.HeartbeatType == HeartbeatType.LocalOnly)
                {
                    // No remote timer runs for LocalOnly, so no check clears this flag and no
                    // RemoteOnLine event is raised for it; StopAsync is what sets it back to
                    // false.
                    RemoteIsOnline = true; //在此心跳类型中，节点始终在线
                }
            }
                
            if (Config.HeartbeatType == HeartbeatType.Both || Config.HeartbeatType == HeartbeatType.RemoteOnly)
                _remoteHeartbeatTimer.Start();

            // IsEnable is written before _starting is cleared, and both writes happen outside the
            // lock.
            IsEnable = true;
            _starting = false;
            Logger.LogInformation("心跳开启,心跳器:HeartBase.");
            await Task.CompletedTask;
        }
        /// <inheritdoc/>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            lock (_syncStatusChanged)
            {
                // This mirrors StartAsync, so stopping a heartbeat that is not enabled, or is
                // already stopping, returns at once.
                if (_stopping || !IsEnable) return;
                _stopping = true;
            }
            Debug.WriteLine("开始关闭");
            _localHeartbeatUpdateTimer.Stop();
            _remoteHeartbeatTimer.Stop();
            // RemoteOffLine fires here only if the remote was marked online, so one stop gives at
            // most one offline notification.
            if (RemoteIsOnline)
            {
                RemoteIsOnline = false;
                RemoteOffLine?.Invoke(this, EventArgs.Empty);
            }
            IsEnable = false;
            _stopping = false;
            Debug.WriteLine("结束关闭");
            Logger.LogInformation("心跳关闭,心跳器:HeartBase.");
            await Task.CompletedTask;
        }

        private void LocalHeartbeatTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            OnRefreshLocalHeartbeat();
        }

        /// <summary>
        /// This is called on every elapse of the local timer and only while that timer runs, which
        /// means in Both or LocalOnly mode.
        /// </summary>
        protected abstract void OnRefreshLocalHeartbeat();

        private void RemoteHeartbeatTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            OnCheckRemoteHeartbeat();
        }

        /// <summary>
        /// This is called on every elapse of the remote timer. The base class never updates
        /// RemoteIsOnline outside StartAsync and StopAsync, so implementations must set it and
        /// raise OnRemoteOnLine or OnRemoteOffLine themselves.
        /// </summary>
        protected abstract void OnCheckRemoteHeartbeat();

        /// <summary>
        /// These raisers only invoke the events and leave RemoteIsOnline unchanged, so callers keep
        /// the flag and the events consistent.
        /// </summary>
        protected void OnRemoteOnLine()
        {
            RemoteOnLine?.Invoke(this, EventArgs.Empty);
        }
        protected void OnRemoteOffLine()
        {
            RemoteOffLine?.Invoke(this, EventArgs.Empty);
        }
        protected void OnLocalSignalChanged(TSignalValue signalValue)
        {
            LocalSignalChanged?.Invoke(this,signalValue);
        }
        protected void OnRemoteSignalChanged(TSignalValue signalValue)
        {
            RemoteSignalChanged?.Invoke(this, signalValue);
        }

        #region IDisposable

        // 要检测冗余调用
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // StopAsync completes synchronously, so waiting on it stops the timers and
                    // raises any RemoteOffLine before the timers are disposed.
                    StopAsync(CancellationToken.None).Wait();
                    _localHeartbeatUpdateTimer.Dispose();
                    _remoteHeartbeatTimer.Dispose();
                }

                // Setting the flag here makes every later Dispose call a no-op.
                disposedValue = true;
            }
        }


        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入以上 Dispose(bool disposing) 中。
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

}
