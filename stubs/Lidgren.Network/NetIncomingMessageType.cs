// Stand-in for Lidgren.Network: kind of a received message.
namespace Lidgren.Network
{
    public enum NetIncomingMessageType
    {
        Data,
        StatusChanged
    }
}
