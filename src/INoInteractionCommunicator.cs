namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// The communicator that a caller hands in to a heart, over which its derived class exchanges
    /// the heartbeat signal with the remote node.
    /// </summary>
    public interface INoInteractionCommunicator<TAddress, TEle>
    {
    }
}
