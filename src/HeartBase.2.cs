/*
 * Runs a heartbeat as a hosted service: on start it arms a local refresh timer, a remote check
 * timer, or both, depending on Config.HeartbeatType, and each timer tick calls an abstract hook
 * that a derived class implements. Lock-guarded flags stop StartAsync and StopAsync from
 * re-entering, and IsEnable records whether the heartbeat is running. Stopping halts both timers
 * and, if the remote was marked online, clears that state and raises RemoteOffLine. Dispose stops
 * the heartbeat before it disposes the timers.
 */
using Garretor.Comms.Communicators;
using Garretor.Comms.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Garretor.Comms.Heartbeats
{
    public abstract class HeartBase<TAddress, TEle> : IHeart, IHostedService, IDisposable
    {
        /// <summary>
        /// Lock object for the check-and-set of _starting, _stopping and IsEnable at the start of
        /// StartAsync and StopAsync.
        /// </summary>
        private readonly object _syncStatusChanged = new object();
        private bool _starting = false;
        private bool _stopping = false;

        protected readonly HeartbeatConfig<TAddress> Config;
        protected readonly INoInteractionCommunicator< TAddress, TEle> NoInteractionCommunicator;
        protected readonly ILogger Logger;

        #region 定时器
        /// <summary>
        /// 本地心跳刷新器
        /// </summary>
        private readonly ISingleExecutionTimer _localHeartbeatUpdateTimer;
        /// <summary>
        /// 远程心跳计时器
        /// </summary>
        private readonly ISingleExecutionTimer _remoteHeartbeatTimer;
        #endregion   

        #region 构造器

        public HeartBase(INoInteractionCommunicator<TAddress,TEle> noInteractionCommunicator,
            HeartbeatConfig<TAddress> config,
            ILogger<HeartBase<TAddress, TEle>> logger)
        {
            NoInteractionCommunicator = noInteractionCommunicator.CheckNotNull(nameof(noInteractionCommunicator));
            Config = config.CheckNotNull(nameof(config));
            Logger = logger.CheckNotNull(nameof(logger));

            // The interval is RefreshCycle * 1000, so a RefreshCycle of 10 gives 10000.
            _localHeartbeatUpdateTimer = new SingleExecutionTimer(Config.RefreshCycle * 1000);
            _localHeartbeatUpdateTimer.Elapsed += LocalHeartbeatTimer_Elapsed;

            // This is half the local interval: a RefreshCycle of 10 gives 5000, so the remote side
            // is checked twice per refresh cycle.
            _remoteHeartbeatTimer = new SingleExecutionTimer(Config.RefreshCycle * 1000 / 2f);
            _remoteHeartbeatTimer.Elapsed += RemoteHeartbeatTimer_Elapsed;

        }

        #endregion

        #region 对象属性 
        public bool IsEnable { get; private set; }
        /// <summary>
        /// 远程设备是否在线
        /// </summary>
        public bool RemoteIsOnline { get; protected set; }
        #endregion
        /// <summary>
        /// 订阅远程设备上线事件
        /// </summary>
        public event EventHandler RemoteOnLine;
        /// <summary>
        /// 订阅远程设备离线事件
        /// </summary>
        public event EventHandler RemoteOffLine;

        #region 对象方法

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            lock (_syncStatusChanged)
            {
                // A second StartAsync made while running or mid-start returns at once, so the
                // timers are started only once.
                if (IsEnable || _starting)
                {
                    return;
                }
                _starting = true;
            }



            // Mutual and SendOnly both send a local heartbeat.
            if (Config.HeartbeatType == HeartbeatType.Mutual || Config.HeartbeatType == HeartbeatType.SendOnly)
            {
                _localHeartbeatUpdateTimer.Start();
                if (Config.HeartbeatType == HeartbeatType.SendOnly)
                {
                    // SendOnly never checks the remote side, so the remote is treated as online
                    // from the start, and no RemoteOnLine event is raised for it.
                    RemoteIsOnline = true;
                }
            }
            // Mutual and ReceiveOnly both watch for the remote heartbeat.
            if (Config.HeartbeatType == HeartbeatType.Mutual || Config.HeartbeatType == HeartbeatType.ReceiveOnly)
            {
                _remoteHeartbeatTimer.Start();
            }
            IsEnable = true;
            _starting = false;
            Logger.LogInformation($"心跳开启,心跳器:{nameof(HeartBase<TAddress, TEle>)}.");
            await Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            lock (_syncStatusChanged)
            {
                // A StopAsync made while not running, or during another stop, does nothing.
                if (_stopping || !IsEnable)
                {
                    return;
                }
                _stopping = true;
            }
            Debug.WriteLine("开始关闭");
            // Both timers are stopped whatever the HeartbeatType; a timer that was never started
            // is stopped too.
            _localHeartbeatUpdateTimer.Stop();
            _remoteHeartbeatTimer.Stop();

            //停止时，同改动远程在线状态（如果在线的话）
            if (RemoteIsOnline)
            {
                // The state is cleared before the event is raised, so handlers see RemoteIsOnline
                // as false.
                RemoteIsOnline = false;
                RemoteOffLine?.Invoke(this, EventArgs.Empty);
            }

            IsEnable = false;
            _stopping = false;
            Debug.WriteLine("结束关闭");
            Logger.LogInformation($"心跳关闭,心跳器:{nameof(HeartBase<TAddress, TEle>)}.");
            await Task.CompletedTask;
        }



        private void LocalHeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            OnRefreshLocalHeartbeat();
        }
       
        /// <summary>
        /// Called on every local timer tick; the derived class sends or refreshes its own heartbeat
        /// here.
        /// </summary>
        protected abstract void OnRefreshLocalHeartbeat(); 



        private void RemoteHeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            OnCheckRemoteHeartbeat();
        }
        /// <summary>
        /// Called on every remote timer tick; the derived class decides here whether the remote is
        /// online or offline.
        /// </summary>
        protected abstract void OnCheckRemoteHeartbeat(); 



        /// <summary>
        /// These helpers only raise the events; a derived class must set RemoteIsOnline itself so
        /// that StopAsync can see the state.
        /// </summary>
        protected void OnRemoteOnLine()
        {
            RemoteOnLine?.Invoke(this, EventArgs.Empty);
        }
        protected void OnRemoteOffLine()
        {
            RemoteOffLine?.Invoke(this, EventArgs.Empty);
        }




        #endregion

        #region 释放资源
        private bool disposedValue;

        /// <summary>
        /// The heartbeat is stopped before the timers are disposed, so no tick fires on a disposed
        /// timer; disposedValue makes any repeat call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // 释放托管资源
                    StopAsync(default).Wait();
                    _localHeartbeatUpdateTimer.Dispose();
                    _remoteHeartbeatTimer.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入 Dispose(bool disposing) 中。
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
