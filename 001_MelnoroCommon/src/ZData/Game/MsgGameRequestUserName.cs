namespace ZData
{
    // Id asks the name of user; the database fills name and sends the message back.
    public class MsgGameRequestUserName : MsgGame
    {
        public uint user;
        public string name;

        public MsgGameRequestUserName(uint id, uint mapId, uint user) : base(EMsgGame.requestUserName, id, mapId)
        {
            this.user = user;
        }
    }
}
