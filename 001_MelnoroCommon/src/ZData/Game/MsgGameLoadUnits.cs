/*
 * Carries a list of Units under kind loadUnits, the answer to MsgGameLoadAllBots.
 */
using System.Collections.Generic;

namespace ZData
{
    public class MsgGameLoadUnits : MsgGame
    {
        public List<Unit> units;

        public MsgGameLoadUnits(uint id, uint mapId, List<Unit> units) : base(EMsgGame.loadUnits, id, mapId)
        {
            this.units = units;
        }
    }
}
