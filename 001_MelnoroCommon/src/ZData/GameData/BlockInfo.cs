/*
 * Block table read from JSON; Init needs the already initialised item table, indexes blocks by
 * numeric id and by name, and turns their text references into item ids and enum values.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZData
{
    public class BlockInfo
    {
        public List<BlockInfoItem> items = new List<BlockInfoItem>();

        [JsonIgnore]
        public Dictionary<int, BlockInfoItem> dicItems = new Dictionary<int, BlockInfoItem>();

        [JsonIgnore]
        public Dictionary<string, BlockInfoItem> dicItemsStr = new Dictionary<string, BlockInfoItem>();

        public BlockInfoItem this[int id]
        {
            get
            {
                return dicItems[id];
            }
        }
        public BlockInfoItem this[string id]
        {
            get
            {
                return dicItemsStr[id];
            }
        }

        public void Init(ItemInfo itemInfo)
        {
            foreach (BlockInfoItem item in items)
            {
                dicItems.Add(item.id, item);
                dicItemsStr.Add(item.name, item);
                item.seedId = itemInfo.GetSeed(item.name);
                if (!string.IsNullOrEmpty(item.machine))
                    item.machineType = Enum.Parse<MachineType>(item.machine, true);
                foreach (string landType in item.landTypes)
                    item.landTypesId.Add(Util.StringToLandType(landType));
                foreach (BlockInfoLevel level in item.levels)
                {
                    foreach (BlockInfoRes res in level.res)
                        res.id = itemInfo[res.item].id;
                }
            }
        }
    }
}
