/*
 * Copies the fields a client needs to draw a space unit, including its position, motion and
 * rotation, plus the block type and health of its box when it has one.
 */
namespace ZData
{
    // What a client draws of a space unit.
    public class SpaceModel
    {
        public uint id;
        public uint userId;
        public Vector2d pos;
        public Vector2d velocity;
        public int rotate;
        public int type = -1; // its block type
        public float health;

        public SpaceModel() { }

        public SpaceModel(SpaceUnit unit)
        {
            id = unit.id;
            userId = unit.userId;
            pos = unit.pos;
            velocity = unit.velocity;
            rotate = unit.rotate;
            // Without a box the model keeps type -1 and health 0, which marks a unit with no
            // block.
            if (unit.box == null) return;
            type = unit.box.type;
            health = unit.box.health;
        }
    }
}
