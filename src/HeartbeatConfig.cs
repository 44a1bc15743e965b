namespace Garretor.Comms.Heartbeats
{
    /// <summary>
    /// The settings of a heart.
    /// </summary>
    public class HeartbeatConfig<TAddress>
    {
        /// <summary>
        /// The local refresh cycle in seconds; the remote heartbeat is checked every half cycle.
        /// </summary>
        public int RefreshCycle { get; set; }

        /// <summary>
        /// Which sides the heart beats for.
        /// </summary>
        public HeartbeatType HeartbeatType { get; set; }
    }
}
