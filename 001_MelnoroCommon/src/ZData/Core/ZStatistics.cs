/*
 * Keeps named counters for one map: integer and float totals build up by name in separate
 * dictionaries, integer counters can also be overwritten or cleared, and per-user text goes to a
 * log path built from the user id.
 */
using System.Collections.Generic;

namespace ZData
{
    public class ZStatistics
    {
        private uint mapId = 0;
        private Dictionary<string, int> items = new Dictionary<string, int>();
        private Dictionary<string, float> itemsFloat = new Dictionary<string, float>();

        private Dictionary<uint, string> userStats = new Dictionary<uint, string>();

        public ZStatistics(uint mapId)
        {
            this.mapId = mapId;
        }
        /// <summary>
        /// The first call for a name stores val and later calls add to it, so 3 then 2 gives 5;
        /// float names are counted separately.
        /// </summary>
        public void AddInfo(string name, int val)
        {
            if (!items.ContainsKey(name))
                items.Add(name, val);
            else
                items[name] += val;
        }

        public void AddInfo(string name, float val)
        {
            if (!itemsFloat.ContainsKey(name))
                itemsFloat.Add(name, val);
            else
                itemsFloat[name] += val;
        }

        public void SetInfo(string name, int val)
        {
            if (!items.ContainsKey(name))
                items.Add(name, val);
            else
                items[name] = val;
        }

        /// <summary>
        /// Only the integer counters are cleared; float totals stay.
        /// </summary>
        public void SaveAndResetInfo(double serverTime, Dictionary<string, int> additionStat)
        {
            items.Clear();
        }

        public void AddUserStats(uint userId, string info)
        {
            Util.Log("logs/userStats/" + userId + ".txt", info);
        }
    }
}
