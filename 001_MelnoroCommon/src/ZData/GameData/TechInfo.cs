/*
 * Technology table read from JSON, indexed by string id in Init for the indexer; unlike the other
 * tables it has no numeric key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZData
{
    public class TechInfo
    {
        public List<TechInfoItem> items = new List<TechInfoItem>();

        [JsonIgnore]
        public Dictionary<string, TechInfoItem> dicItemsStr = new Dictionary<string, TechInfoItem>();

        public TechInfoItem this[string id]
        {
            get
            {
                return dicItemsStr[id];
            }
        }

        public void Init()
        {
            // A repeated id throws.
            foreach (TechInfoItem item in items)
                dicItemsStr.Add(item.id, item);
        }
    }
}
