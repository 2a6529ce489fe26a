/*
 * Holds one map cell's contents: ground, three block layers, three inventories, a machine, gas and
 * energy. It saves and loads them in binary. Each optional part is written behind a bool presence
 * flag and read back only when that flag is true. Blocks and inventories use the static helpers,
 * while the machine and the gas are handled inline. Read must consume fields in exactly the order
 * Write produces them, so a new field has to be added at the same position in both.
 */
using System.IO;

namespace ZData
{
    public class MapCell
    {
        public byte Ground; // 0 water, 1 land
        public Block Grass;
        public Block Block;
        public Block Box;
        public Inventory groundInventory;
        public Inventory underground;
        public Inventory containerInventory;
        public Machine machine;
        /// <summary>
        /// Saved inline as type then time, with no method of its own.
        /// </summary>
        public Gas gas;
        public float energy;

        public void Write(BinaryWriter writer)
        {
            writer.Write(Ground);
            Write(writer, Grass);
            Write(writer, Block);
            Write(writer, Box);
            Write(writer, groundInventory);
            Write(writer, underground);
            Write(writer, containerInventory);
            writer.Write(machine != null);
            if (machine != null) machine.Write(writer);
            writer.Write(gas != null);
            if (gas != null)
            {
                writer.Write(gas.type);
                writer.Write(gas.time);
            }
            writer.Write(energy);
        }

        /// <summary>
        /// Blocks and inventories become null when their flag is false, but machine and gas are
        /// only assigned when their flag is true.
        /// </summary>
        public void Read(BinaryReader reader, int version)
        {
            Ground = reader.ReadByte();
            Grass = ReadBlock(reader, version);
            Block = ReadBlock(reader, version);
            Box = ReadBlock(reader, version);
            groundInventory = ReadInventory(reader, version);
            underground = ReadInventory(reader, version);
            containerInventory = ReadInventory(reader, version);
            if (reader.ReadBoolean())
            {
                machine = new Machine();
                machine.Read(reader, version);
            }
            if (reader.ReadBoolean())
                gas = new Gas { type = reader.ReadInt32(), time = reader.ReadDouble() };
            energy = reader.ReadSingle();
        }

        /// <summary>
        /// Writes a presence flag, then the block's save form; pairs with ReadBlock.
        /// </summary>
        static void Write(BinaryWriter writer, Block block)
        {
            writer.Write(block != null);
            if (block != null) block.Write(writer);
        }

        static void Write(BinaryWriter writer, Inventory inventory)
        {
            writer.Write(inventory != null);
            if (inventory != null) inventory.Write(writer);
        }

        /// <summary>
        /// Returns null on a false flag, otherwise a new block filled from the reader.
        /// </summary>
        static Block ReadBlock(BinaryReader reader, int version)
        {
            if (!reader.ReadBoolean()) return null;
            Block block = new Block();
            block.Read(reader, version);
            return block;
        }

        /// <summary>
        /// Same flag-then-content pattern as ReadBlock, for inventories.
        /// </summary>
        static Inventory ReadInventory(BinaryReader reader, int version)
        {
            if (!reader.ReadBoolean()) return null;
            Inventory inventory = new Inventory();
            inventory.Read(reader, version);
            return inventory;
        }
    }
}
