namespace ZData
{
    // The unit is serialised here, on the game's thread.
    public class MsgGameSaveUnit : MsgGame
    {
        public ulong unitId;
        public byte[] data;

        public MsgGameSaveUnit(uint id, uint mapId, Unit unit) : base(EMsgGame.saveUnit, id, mapId)
        {
            unitId = unit.id;
            data = ToBytes(unit.Write);
        }
    }
}
