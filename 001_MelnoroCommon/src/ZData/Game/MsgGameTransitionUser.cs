/*
 * Moves a user and its unit from the source map to targetMapId between server threads. The base
 * MapId is set to the source map. User and unit go as live objects rather than serialised bytes,
 * together with pos, mapPos and isTeleport as given.
 */
namespace ZData
{
    public class MsgGameTransitionUser : MsgGame
    {
        public uint sourceMapId;
        public uint targetMapId;
        public User user;
        public Unit unit;
        public Vector2d pos;
        public Vector2w mapPos;
        public bool isTeleport;

        public MsgGameTransitionUser(uint id, uint sourceMapId, User user, uint targetMapId, Unit unit, Vector2d pos,
            Vector2w mapPos, bool isTeleport) : base(EMsgGame.transitionUser, id, sourceMapId)
        {
            this.sourceMapId = sourceMapId;
            this.targetMapId = targetMapId;
            this.user = user;
            this.unit = unit;
            this.pos = pos;
            this.mapPos = mapPos;
            this.isTeleport = isTeleport;
        }
    }
}
