using System;

namespace Garretor.Comms.Heartbeats
{
    /// <summary>
    /// A heartbeat between the local and a remote node.
    /// </summary>
    public interface IHeart
    {
        /// <summary>
        /// Whether the heart is started.
        /// </summary>
        bool IsEnable { get; }

        /// <summary>
        /// Whether the remote node is online.
        /// </summary>
        bool RemoteIsOnline { get; }

        /// <summary>
        /// Raised when the remote node comes online.
        /// </summary>
        event EventHandler? RemoteOnLine;

        /// <summary>
        /// Raised when the remote node goes offline.
        /// </summary>
        event EventHandler? RemoteOffLine;
    }

    /// <summary>
    /// A heartbeat that also reports the signal values of both sides.
    /// </summary>
    public interface IHeart<TAddress, TSignalValue> : IHeart
    {
        /// <summary>
        /// The settings of the heart.
        /// </summary>
        HeartbeatConfig<TAddress> Config { get; }

        /// <summary>
        /// Raised with the new value when the local signal changes.
        /// </summary>
        event EventHandler<TSignalValue>? LocalSignalChanged;

        /// <summary>
        /// Raised with the new value when the remote signal changes.
        /// </summary>
        event EventHandler<TSignalValue>? RemoteSignalChanged;
    }
}
