// Stand-in for Lidgren.Network: connection status carried by a StatusChanged message (first byte).
namespace Lidgren.Network
{
    public enum NetConnectionStatus : byte
    {
        Connected,
        Disconnected
    }
}
