/*
 * Saves a vehicle's state as binary. It writes the owner, health, energy and free time, then an
 * optional cargo inventory, then counted lists of equipment inventories, carried blocks, units and
 * unit species. Carried vehicles are Block objects, so a carried block with a transport nests
 * another Transport through Block.Write. Read appends to the lists created at construction, so it
 * is meant for a new Transport like the one Block.Read makes.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ZData
{
    // A vehicle block's state: cargo, equipment slots (one inventory each, as in TransportInfo.equipment),
    // carried vehicles and units.
    public class Transport
    {
        public uint userId;
        public float health;
        public float energy;
        public double timeFree; // until then only userId may take it
        public Inventory Inventory;
        public List<Inventory> Equipment = new List<Inventory>();
        public List<Block> transport = new List<Block>();
        /// <summary>
        /// Skipped by JSON, so units survive only through the binary Write and Read.
        /// </summary>
        [JsonIgnore] public List<Unit> units = new List<Unit>();
        public List<uint> unitSpecies = new List<uint>();

        public void Write(BinaryWriter writer)
        {
            writer.Write(userId);
            writer.Write(health);
            writer.Write(energy);
            writer.Write(timeFree);
            writer.Write(Inventory != null);
            if (Inventory != null) Inventory.Write(writer);
            writer.Write(Equipment.Count);
            // Equipment inventories have no presence flag, so none of them may be null when
            // written.
            foreach (Inventory inventory in Equipment) inventory.Write(writer);
            writer.Write(transport.Count);
            foreach (Block block in transport) block.Write(writer);
            // Units are written through Unit.Write, whose layout Read expects at the fixed bot
            // version 4.
            writer.Write(units.Count);
            foreach (Unit unit in units) unit.Write(writer);
            writer.Write(unitSpecies.Count);
            foreach (uint species in unitSpecies) writer.Write(species);
        }

        public void Read(BinaryReader reader, int version)
        {
            userId = reader.ReadUInt32();
            health = reader.ReadSingle();
            energy = reader.ReadSingle();
            timeFree = reader.ReadDouble();
            if (reader.ReadBoolean())
            {
                Inventory = new Inventory();
                Inventory.Read(reader, version);
            }
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Inventory inventory = new Inventory();
                inventory.Read(reader, version);
                Equipment.Add(inventory);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Block block = new Block();
                block.Read(reader, version);
                transport.Add(block);
            }
            // Ignores the version argument for units and always reads them as bot version 4.
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Unit unit = new Unit();
                unit.Read(reader, version, 4); // Unit.Write writes all parts of bot version 4
                units.Add(unit);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) unitSpecies.Add(reader.ReadUInt32());
        }
    }
}
