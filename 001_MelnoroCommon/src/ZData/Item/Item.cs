/*
 * An item stack with type, count, durability, expiry time and extension data, written in one fixed
 * field order to a BinaryWriter for storage and to Lidgren messages for the network; each Read
 * mirrors its Write.
 */
using System.IO;
using Lidgren.Network;
using Newtonsoft.Json;

namespace ZData
{
    public class Item
    {
        public int type;
        public int count;
        public float durability;
        public double life; // server time when the item goes off
        public ulong extData;
        public ItemExtension ext;

        public Item() { }

        public Item(int type, int count, double life)
        {
            this.type = type;
            this.count = count;
            this.life = life;
            // Durability starts at the item type's full value from the design table, so the type
            // must exist there.
            durability = GameData.itemInfo[type].durability;
        }

        // the same item with another count (a part split off a stack)
        public Item Copy(int count)
        {
            // ext is shared, not copied, so both stacks refer to the same extension object.
            return new Item { type = type, count = count, durability = durability, life = life, extData = extData, ext = ext };
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(type);
            writer.Write(count);
            writer.Write(durability);
            writer.Write(life);
            writer.Write(extData);
            // A null ext is written as an empty string, and ReadExt turns that back into null.
            writer.Write(ext == null ? "" : JsonConvert.SerializeObject(ext));
        }

        public void Read(BinaryReader reader)
        {
            // Fields must be read with exactly the types and order of Write; changing one side
            // alone corrupts every later field.
            type = reader.ReadInt32();
            count = reader.ReadInt32();
            durability = reader.ReadSingle();
            life = reader.ReadDouble();
            extData = reader.ReadUInt64();
            ext = ReadExt(reader.ReadString());
        }

        public void Write(NetOutgoingMessage outMsg)
        {
            outMsg.Write(type);
            outMsg.Write(count);
            outMsg.Write(durability);
            outMsg.Write(life);
            outMsg.Write(extData);
            outMsg.Write(ext == null ? "" : JsonConvert.SerializeObject(ext));
        }

        public void Read(NetIncomingMessage inMsg)
        {
            type = inMsg.ReadInt32();
            count = inMsg.ReadInt32();
            durability = inMsg.ReadSingle();
            life = inMsg.ReadDouble();
            extData = inMsg.ReadUInt64();
            ext = ReadExt(inMsg.ReadString());
        }

        static ItemExtension ReadExt(string json)
        {
            return json == "" ? null : JsonConvert.DeserializeObject<ItemExtension>(json);
        }
    }
}
