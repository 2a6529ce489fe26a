/*
 * Builds the moveUnit message for one receiving user. The constructor fills every field and then
 * serializes the whole object into json, which MsgNetServer.Write sends after the type. id and
 * json are JsonIgnore, so they stay out of that text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZData
{
    // A unit moves: its position, the road ahead (points with arrival time) and its look.
    public class MsgServerMoveUnit : MsgNetServer
    {
        public ulong unitId;
        public Vector2w pos;
        public List<Vector2wTime> road;
        public UnitViewInfo unitViewInfo;
        public bool isGrown;
        public int box;
        public uint user;
        public bool isPet;
        public double time;

        public MsgServerMoveUnit() { }

        public MsgServerMoveUnit(uint userId, ulong unitId, Vector2w pos, List<Vector2wTime> road, UnitViewInfo unitViewInfo,
            bool isGrown, int box, uint user, bool isPet, double time) : base(EMsgNetServer.moveUnit)
        {
            id = userId;
            this.unitId = unitId;
            this.pos = pos;
            this.road = road;
            this.unitViewInfo = unitViewInfo;
            this.isGrown = isGrown;
            this.box = box;
            this.user = user;
            this.isPet = isPet;
            this.time = time;
            // Serializing comes last because a field set after this line would be missing from the
            // sent json.
            json = JsonConvert.SerializeObject(this);
        }
    }
}
