/*
 * Sends the server time to one user, addressed through id, with json built in the constructor.
 */
using Newtonsoft.Json;

namespace ZData
{
    // Server time (seconds) for the client's clock.
    public class MsgServerTime : MsgNetServer
    {
        public double time;

        public MsgServerTime() { }

        public MsgServerTime(uint userId, double time) : base(EMsgNetServer.time)
        {
            id = userId;
            this.time = time;
            json = JsonConvert.SerializeObject(this);
        }
    }
}
