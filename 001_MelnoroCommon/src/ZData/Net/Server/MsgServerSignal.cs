/*
 * Sends a bare signal of some kind to a user, with no payload beyond the signal type, serialized
 * into json by the constructor.
 */
using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение об некотором сигнале.
    /// </summary>
    public class MsgServerSignal : MsgNetServer
    {
        public ServerSignalType signalType;

        public MsgServerSignal() { }

        public MsgServerSignal(uint userId, ServerSignalType signalType) : base(EMsgNetServer.signal)
        {
            id = userId;
            this.signalType = signalType;
            json = JsonConvert.SerializeObject(this);
        }
    }
}
