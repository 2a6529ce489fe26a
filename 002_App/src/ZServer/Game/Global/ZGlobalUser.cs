using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZData;

namespace ZServer.Game.Global
{
    // The players' last-seen state and land over all maps (data/game/global_users.json), for the maps
    // to drop the land of players that lost it while away.
    public static class ZGlobalUser
    {
        public class UserInfo
        {
            public double time;
            public long level;
            public List<UserTerritory> territories = new List<UserTerritory>();
        }

        const string dataPath = "data/game/global_users.json";
        static Dictionary<uint, UserInfo> users = new Dictionary<uint, UserInfo>();
        static readonly object lockData = new object();

        public static void Init()
        {
            // With no file there are no users, and CheckDeadUserLand returns false for everyone.
            if (File.Exists(dataPath))
                users = JsonConvert.DeserializeObject<Dictionary<uint, UserInfo>>(File.ReadAllText(dataPath));
        }

        /// <summary>
        /// UpdateInfo changes memory only. Nothing reaches the file until Save.
        /// </summary>
        public static void Save()
        {
            lock (lockData)
            {
                File.WriteAllText(dataPath, JsonConvert.SerializeObject(users));
            }
        }

        public static void UpdateInfo(uint userId, double time, long level, List<UserTerritory> territories)
        {
            lock (lockData)
            {
                // Replaces the whole entry. The territories are rebuilt as new objects, so later
                // edits to the caller's list do not reach the store.
                users[userId] = new UserInfo
                {
                    time = time,
                    level = level,
                    territories = territories.ConvertAll(t => new UserTerritory { mapId = t.mapId, pos = t.pos, time = t.time })
                };
            }
        }

        // pos: the land cell (map cell / 8). Dead: the user no longer holds it, its days ran out, or, for the
        // main land (the first one), the user has been away longer than a month per level (at least one).
        public static bool CheckDeadUserLand(uint userId, uint mapId, Vector2w pos, double time)
        {
            lock (lockData)
            {
                // A user who was never recorded is not judged: false.
                if (!users.TryGetValue(userId, out UserInfo info)) return false;
                int index = info.territories.FindIndex(f => f.mapId == mapId && f.pos.x == pos.x && f.pos.y == pos.y);
                if (index == -1) return true;
                // For example, level 3 allows three months away, and level 0 still gets one month.
                if (index == 0) return info.time + GameConst.month * System.Math.Max(1, info.level) < time;
                return info.territories[index].time < time;
            }
        }
    }
}
