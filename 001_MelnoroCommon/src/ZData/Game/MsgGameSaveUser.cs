namespace ZData
{
    // The user is serialised here, on the game's thread.
    public class MsgGameSaveUser : MsgGame
    {
        public uint userId;
        public string name;
        public string code;
        public byte[] data;

        public MsgGameSaveUser(uint id, uint mapId, User user) : base(EMsgGame.saveUser, id, mapId)
        {
            userId = user.id;
            name = user.name;
            code = user.code;
            data = ToBytes(user.Write);
        }
    }
}
