using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Cообщение отдающее данные игроку с данным id на клиенте.
    /// </summary>
    public class MsgServerUser : MsgNetServer
    {
        public UserData user;

        public MsgServerUser() { }

        public MsgServerUser(uint userId, UserData userData) : base(EMsgNetServer.user)
        {
            id = userId;
            user = userData;
            // The whole UserData object is serialized into the payload at construction.
            json = JsonConvert.SerializeObject(this);
        }
    }
}
