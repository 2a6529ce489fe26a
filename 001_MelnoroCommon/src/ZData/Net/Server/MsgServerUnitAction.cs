/*
 * Reports that a unit does an action of some type at a position, with a float time value. The
 * constructor serializes all three, plus the user id, into json.
 */
using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение об действии юнита.
    /// </summary>
    public class MsgServerUnitAction : MsgNetServer
    {
        public UnitActionType actionType;
        public float time;
        public Vector2w pos;

        public MsgServerUnitAction() { }

        public MsgServerUnitAction(uint userId, UnitActionType actionType, float time, Vector2w pos) : base(EMsgNetServer.unitAction)
        {
            id = userId;
            this.actionType = actionType;
            this.time = time;
            this.pos = pos;
            json = JsonConvert.SerializeObject(this);
        }
    }
}
