namespace Garretor.Comms.Heartbeats
{
    /// <summary>
    /// Which sides a heart beats for.
    /// </summary>
    public enum HeartbeatType
    {
        /// <summary>
        /// Refreshes the local heartbeat and checks the remote one.
        /// </summary>
        Both,
        /// <summary>
        /// Only refreshes the local heartbeat; the remote node is held online.
        /// </summary>
        LocalOnly,
        /// <summary>
        /// Only checks the remote heartbeat.
        /// </summary>
        RemoteOnly,
        /// <summary>
        /// <see cref="Both"/> under its other name.
        /// </summary>
        Mutual = Both,
        /// <summary>
        /// <see cref="LocalOnly"/> under its other name.
        /// </summary>
        SendOnly = LocalOnly,
        /// <summary>
        /// <see cref="RemoteOnly"/> under its other name.
        /// </summary>
        ReceiveOnly = RemoteOnly,
    }
}
