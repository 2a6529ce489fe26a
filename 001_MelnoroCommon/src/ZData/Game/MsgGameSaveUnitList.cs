using System.Collections.Generic;

namespace ZData
{
    // All bots of map MapId, serialised here, on the game's thread.
    public class MsgGameSaveUnitList : MsgGame
    {
        public List<ulong> unitIds = new List<ulong>();
        public List<byte[]> data = new List<byte[]>();

        public MsgGameSaveUnitList(uint id, uint mapId, List<Unit> units) : base(EMsgGame.saveUnitList, id, mapId)
        {
            foreach (Unit unit in units)
            {
                unitIds.Add(unit.id);
                data.Add(ToBytes(unit.Write));
            }
        }
    }
}
