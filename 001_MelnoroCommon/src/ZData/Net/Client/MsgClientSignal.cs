/*
 * Payload carrying only a single ClientSignal value from the client.
 */
namespace ZData
{
    public class MsgClientSignal
    {
        public ClientSignal signal;
    }
}
