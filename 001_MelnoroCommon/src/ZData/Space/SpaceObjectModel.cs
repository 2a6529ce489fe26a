/*
 * Copies the fields a client needs to draw a planet or station from a SpaceObject. Server-side
 * fields such as resources, water share, star id and landing-block state are left out.
 */
namespace ZData
{
    // What a client draws of a planet or station.
    public class SpaceObjectModel
    {
        public uint id;
        public string name;
        public SpaceObjectType type;
        public LandType landType;
        public int typeView;
        public int color;
        public Vector2d position;
        public Vector2d velocity;
        public Vector2w size;
        public uint userId;
        public uint clanId;

        public SpaceObjectModel() { }

        public SpaceObjectModel(SpaceObject obj)
        {
            id = obj.id;
            name = obj.name;
            type = obj.type;
            landType = obj.landType;
            typeView = obj.typeView;
            color = obj.color;
            position = obj.position;
            velocity = obj.velocity;
            size = obj.size;
            userId = obj.userId;
            clanId = obj.clanId;
        }
    }
}
