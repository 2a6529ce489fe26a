namespace ZData
{
    // Asks the database for the bots of botsMapId; answered by MsgGameLoadUnits.
    public class MsgGameLoadAllBots : MsgGame
    {
        public uint botsMapId;

        public MsgGameLoadAllBots(uint id, uint mapId, uint botsMapId) : base(EMsgGame.loadAllBots, id, mapId)
        {
            this.botsMapId = botsMapId;
        }
    }
}
