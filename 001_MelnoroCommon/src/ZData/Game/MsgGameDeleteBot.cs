/*
 * Game message of kind deleteBot carrying the bot's unit id.
 */
namespace ZData
{
    public class MsgGameDeleteBot : MsgGame
    {
        public ulong unitId;

        public MsgGameDeleteBot(uint id, uint mapId, ulong unitId) : base(EMsgGame.deleteBot, id, mapId)
        {
            this.unitId = unitId;
        }
    }
}
