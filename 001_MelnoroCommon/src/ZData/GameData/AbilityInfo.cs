/*
 * Ability table read from JSON; Init indexes items by uid and by id for the two indexers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZData
{
    public class AbilityInfo
    {
        public List<AbilityInfoItem> items = new List<AbilityInfoItem>();

        /// <summary>
        /// Empty until Init runs, so the indexers throw KeyNotFoundException before it.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, AbilityInfoItem> dicItems = new Dictionary<int, AbilityInfoItem>();

        [JsonIgnore]
        public Dictionary<string, AbilityInfoItem> dicItemsStr = new Dictionary<string, AbilityInfoItem>();

        public AbilityInfoItem this[int id]
        {
            get
            {
                return dicItems[id];
            }
        }
        public AbilityInfoItem this[string id]
        {
            get
            {
                return dicItemsStr[id];
            }
        }

        public void Init()
        {
            foreach (AbilityInfoItem item in items)
            {
                // Add throws on a repeated uid or id, and on a second Init call.
                dicItems.Add(item.uid, item);
                dicItemsStr.Add(item.id, item);
            }
        }
    }
}
