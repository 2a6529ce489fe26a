/*
 * Holds the state of a flying object in a star system and writes and reads its saved part as
 * binary.
 */
using System.Collections.Generic;
using System.IO;

namespace ZData
{
    // Something flying in a star system: a rocket with its units, a meteorite, loot.
    public class SpaceUnit
    {
        public uint id;
        public uint userId;
        public uint starId;
        public Vector2d pos = new Vector2d();
        public Vector2d velocity = new Vector2d();
        public int rotate;
        public float speed;
        public bool isBoost;
        public float speedBoost;
        public float timeBoost;
        public SpaceAction action;
        public uint targetId;
        public float timeReload;
        /// <summary>
        /// Written and read with the unit, unlike the boost, action, target, reload and
        /// around-tracking fields; those are not in the stream and keep their defaults after Read.
        /// </summary>
        public double deadTime; // when a unit without a user goes
        public Block box;
        public Inventory inventory;
        public List<ulong> units = new List<ulong>();
        public List<uint> aroundUnits = new List<uint>();
        public Vector2d lastPosSpace = new Vector2d();
        public double timeUpdateAround;
        public float timeUpdateStar;

        public void Write(BinaryWriter writer)
        {
            writer.Write(id);
            writer.Write(userId);
            writer.Write(starId);
            writer.Write(pos.x);
            writer.Write(pos.y);
            writer.Write(velocity.x);
            writer.Write(velocity.y);
            writer.Write(rotate);
            writer.Write(speed);
            writer.Write(deadTime);
            // A presence flag precedes each optional part so that Read knows whether a Block or an
            // Inventory follows.
            writer.Write(box != null);
            if (box != null) box.Write(writer);
            writer.Write(inventory != null);
            if (inventory != null) inventory.Write(writer);
            // The count is written before the ids so that Read knows how many ulongs to take.
            writer.Write(units.Count);
            foreach (ulong unit in units) writer.Write(unit);
        }

        /// <summary>
        /// Must read every field in exactly the order Write wrote it; version is passed on to Block
        /// and Inventory. Read into a new SpaceUnit, because units is appended to and never
        /// cleared, so reading into a used object would keep the old ids.
        /// </summary>
        public void Read(BinaryReader reader, int version)
        {
            id = reader.ReadUInt32();
            userId = reader.ReadUInt32();
            starId = reader.ReadUInt32();
            pos = new Vector2d(reader.ReadDouble(), reader.ReadDouble());
            velocity = new Vector2d(reader.ReadDouble(), reader.ReadDouble());
            rotate = reader.ReadInt32();
            speed = reader.ReadSingle();
            deadTime = reader.ReadDouble();
            if (reader.ReadBoolean())
            {
                box = new Block();
                box.Read(reader, version);
            }
            if (reader.ReadBoolean())
            {
                inventory = new Inventory();
                inventory.Read(reader, version);
            }
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) units.Add(reader.ReadUInt64());
        }
    }
}
