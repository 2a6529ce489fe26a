namespace ZData
{
    // Asks the database for a saved unit; answered by MsgGameLoadUnit.
    public class MsgGameGetUnit : MsgGame
    {
        public ulong unitId;

        public MsgGameGetUnit(uint id, ulong unitId) : base(EMsgGame.getUnit, id, 0)
        {
            this.unitId = unitId;
        }
    }
}
