/*
 * Game message of kind unloadUser naming, by id, the user to unload.
 */
namespace ZData
{
    public class MsgGameUnloadUser : MsgGame
    {
        public uint userId;

        public MsgGameUnloadUser(uint id, uint mapId, uint userId) : base(EMsgGame.unloadUser, id, mapId)
        {
            this.userId = userId;
        }
    }
}
