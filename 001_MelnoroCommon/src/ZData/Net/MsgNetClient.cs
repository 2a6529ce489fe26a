/*
 * Extends MsgNet with an EMsgNetClient type and an INetUser reference.
 */
namespace ZData
{
    public class MsgNetClient : MsgNet
    {
        public EMsgNetClient type;
        public INetUser netUser;
    }
}
