/*
 * Holds a block's type, level, health and mineable resources, and converts them to and from two
 * binary forms: a save form that also carries an optional shop and transport, and a network form
 * where the resource list is optional. AddRes merges into an existing entry of the same item type,
 * and DeleteRes removes an entry once its count drops to zero or below. Level checks and tool
 * lookups index GameData.blockInfo[type], so type and level must be valid indexes there first. The
 * BinaryWriter Write and the BinaryReader Read must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lidgren.Network;

namespace ZData
{
    // A block, grass or box on a cell. res: what can be mined from it now, each with the tool that gets it
    // (taken from its level's resources in GameData.blockInfo).
    public class Block
    {
        /// <summary>
        /// Index into GameData.blockInfo; every level and tool lookup below depends on it.
        /// </summary>
        public int type;
        /// <summary>
        /// Index into that block info's levels list.
        /// </summary>
        public int level;
        public float health;
        public List<BlockRes> res = new List<BlockRes>();
        /// <summary>
        /// Null when the block has no shop; saved behind a presence flag.
        /// </summary>
        public Shop shop;
        public Transport transport;

        /// <summary>
        /// Sums the counts of all entries: entries of 3 and 5 give 8.
        /// </summary>
        public int GetResCount()
        {
            int count = 0;
            foreach (BlockRes r in res) count += r.count;
            return count;
        }

        public int GetResCount(int itemType)
        {
            // Uses the first entry of that type and gives 0 when there is none.
            BlockRes r = res.Find(f => f.type == itemType);
            return r == null ? 0 : r.count;
        }

        public bool IsEmpty()
        {
            // Looks only at whether entries exist, not at their counts.
            return res.Count == 0;
        }

        public bool IsMaxLevel()
        {
            // With 3 levels the last index is 2, so a level of 2 or more counts as max.
            return level >= GameData.blockInfo[type].levels.Count - 1;
        }

        // all resources of the current level have grown
        public bool IsMaxRes()
        {
            // True when every resource of the current level's definition has reached its count;
            // also true when that level lists none.
            foreach (var r in GameData.blockInfo[type].levels[level].res)
                if (GetResCount(r.id) < r.count) return false;
            return true;
        }

        public List<BlockRes> GetAvailableRes(Tool tool)
        {
            // Returns a new list of exact tool matches, empty when none match.
            return res.FindAll(f => f.tool == tool);
        }

        public Tool GetFirstResTool()
        {
            // Falls back to the hand when nothing is left to mine.
            return res.Count > 0 ? res[0].tool : Tool.hand;
        }

        // Takes up to count of the first resource the tool gets (any resource when none is for the tool:
        // robots mine with tool 0). Returns its item type, -1 when the block is empty.
        public int DeleteRes(Tool tool, int count, out int outRes)
        {
            outRes = 0;
            if (res.Count == 0) return -1;
            // FindIndex gives -1 when no entry matches the tool; Math.Max turns that into 0, so
            // tool 0 on [axe x2, shovel x4] still takes from the axe entry.
            int index = Math.Max(0, res.FindIndex(f => f.tool == tool));
            int itemType = res[index].type;
            // Clamps to what is there: asking 10 from an entry of 4 takes 4 and removes the entry.
            outRes = Math.Min(count, res[index].count);
            DeleteRes(index, outRes);
            return itemType;
        }

        /// <summary>
        /// Does no bounds check, so index must be valid; a count larger than the entry's leaves it
        /// negative just before removal.
        /// </summary>
        public void DeleteRes(int index, int count)
        {
            res[index].count -= count;
            if (res[index].count <= 0) res.RemoveAt(index);
        }

        public void AddRes(int itemType, int count, ZStatistics statistics = null)
        {
            BlockRes r = res.Find(f => f.type == itemType);
            if (r == null)
            {
                // A new entry gets its tool from the level definitions.
                r = new BlockRes { type = itemType, tool = GetResTool(itemType) };
                res.Add(r);
            }
            r.count += count;
            // The statistics key is "res_" plus the item's name from GameData.itemInfo.
            if (statistics != null) statistics.AddInfo("res_" + GameData.itemInfo[itemType].name, count);
        }

        Tool GetResTool(int itemType)
        {
            // Searches all levels, not just the current one, so a resource defined on another
            // level still gets its tool.
            foreach (var l in GameData.blockInfo[type].levels)
                foreach (var r in l.res)
                    if (r.id == itemType) return r.tool;
            return Tool.hand;
        }

        /// <summary>
        /// Order: type, level, health, resource count, then type, count and tool for each resource,
        /// then shop flag and shop, then transport flag and transport.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(type);
            writer.Write(level);
            writer.Write(health);
            writer.Write(res.Count);
            foreach (BlockRes r in res)
            {
                writer.Write(r.type);
                writer.Write(r.count);
                writer.Write((int)r.tool);
            }
            writer.Write(shop != null);
            if (shop != null) shop.Write(writer);
            writer.Write(transport != null);
            if (transport != null) transport.Write(writer);
        }

        /// <summary>
        /// version is only passed on to Shop and Transport; a false flag leaves shop or transport
        /// as they were.
        /// </summary>
        public void Read(BinaryReader reader, int version)
        {
            type = reader.ReadInt32();
            level = reader.ReadInt32();
            health = reader.ReadSingle();
            res = new List<BlockRes>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                res.Add(new BlockRes { type = reader.ReadInt32(), count = reader.ReadInt32(), tool = (Tool)reader.ReadInt32() });
            if (reader.ReadBoolean())
            {
                shop = new Shop();
                shop.Read(reader, version);
            }
            if (reader.ReadBoolean())
            {
                transport = new Transport();
                transport.Read(reader, version);
            }
        }

        // for the client's map: the block and, with isRes, its resources
        public void Write(NetOutgoingMessage outMsg, bool isRes)
        {
            // The isRes flag tells Read whether a resource list follows.
            outMsg.Write(type);
            outMsg.Write(level);
            outMsg.Write(health);
            outMsg.Write(isRes);
            if (!isRes) return;
            outMsg.Write(res.Count);
            foreach (BlockRes r in res)
            {
                outMsg.Write(r.type);
                outMsg.Write(r.count);
                outMsg.Write((int)r.tool);
            }
        }

        public void Read(NetIncomingMessage inMsg)
        {
            type = inMsg.ReadInt32();
            level = inMsg.ReadInt32();
            health = inMsg.ReadSingle();
            // Resources are reset even when none are sent; shop and transport are not part of this
            // form.
            res = new List<BlockRes>();
            if (!inMsg.ReadBoolean()) return;
            int count = inMsg.ReadInt32();
            for (int i = 0; i < count; i++)
                res.Add(new BlockRes { type = inMsg.ReadInt32(), count = inMsg.ReadInt32(), tool = (Tool)inMsg.ReadInt32() });
        }
    }

    // count items of type, mined with tool
    public class BlockRes
    {
        public int type;
        public int count;
        public Tool tool;
    }
}
