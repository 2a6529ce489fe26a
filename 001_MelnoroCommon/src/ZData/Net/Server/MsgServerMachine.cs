/*
 * Syncs one machine's data at a map position to a user. The constructor serializes the whole
 * object, machine included, into json once all fields are set.
 */
using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение синхронизации данных машины.
    /// </summary>
    public class MsgServerMachine : MsgNetServer
    {
        public Machine machine;
        public Vector2w pos;

        public MsgServerMachine() { }

        public MsgServerMachine(uint userId, Machine machine, Vector2w pos) : base(EMsgNetServer.machine)
        {
            id = userId;
            this.machine = machine;
            this.pos = pos;
            json = JsonConvert.SerializeObject(this);
        }
    }
}
