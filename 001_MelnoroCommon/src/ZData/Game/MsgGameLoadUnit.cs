/*
 * Carries one Unit under kind loadUnit, answering MsgGameGetUnit.
 */
namespace ZData
{
    public class MsgGameLoadUnit : MsgGame
    {
        public Unit unit;

        public MsgGameLoadUnit(uint id, uint mapId, Unit unit) : base(EMsgGame.loadUnit, id, mapId)
        {
            this.unit = unit;
        }
    }
}
