/*
 * Tells a client that a unit, picked by its 64-bit id, has stopped at a given position. The user
 * id and the unit id are separate fields.
 */
using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение об остановке движения юнита в данной позиции.
    /// </summary>
    public class MsgServerStopMove : MsgNetServer
    {
        public ulong unitId;
        public Vector2w pos;

        public MsgServerStopMove() { }

        public MsgServerStopMove(uint userId, ulong unitId, Vector2w pos) : base(EMsgNetServer.stopMove)
        {
            id = userId;
            this.unitId = unitId;
            this.pos = pos;
            json = JsonConvert.SerializeObject(this);
        }
    }
}
