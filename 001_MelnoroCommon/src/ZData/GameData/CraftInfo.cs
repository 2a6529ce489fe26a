/*
 * Craft recipe table read from JSON; Init looks up each recipe's item name in the item table to
 * get its numeric uid, then indexes recipes by that uid and by name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZData
{
    public class CraftInfo
    {
        public List<CraftInfoItem> items = new List<CraftInfoItem>();

        [JsonIgnore]
        public Dictionary<int, CraftInfoItem> dicItems = new Dictionary<int, CraftInfoItem>();

        [JsonIgnore]
        public Dictionary<string, CraftInfoItem> dicItemsStr = new Dictionary<string, CraftInfoItem>();

        public CraftInfoItem this[int id]
        {
            get
            {
                return dicItems[id];
            }
        }
        public CraftInfoItem this[string id]
        {
            get
            {
                return dicItemsStr[id];
            }
        }

        public void Init(ItemInfo itemInfo)
        {
            foreach (CraftInfoItem item in items)
            {
                // Has to come before the Add calls because uid is the dicItems key; a repeated
                // item name throws on Add.
                item.uid = itemInfo[item.id].id;
                dicItems.Add(item.uid, item);
                dicItemsStr.Add(item.id, item);
            }
        }
    }
}
