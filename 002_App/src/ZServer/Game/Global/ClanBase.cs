/*
 * Keeps every clan in memory and in one JSON file. Init loads the file into data and indexes each
 * clan by id in dicClans. The changing methods then edit the shared Clan objects under lockData
 * and mostly rewrite the whole file through Save. data.clans and dicClans refer to the same Clan
 * instances, so a change made through either is seen by both. New clans and new members are
 * refused when the user already appears in any clan. Each clan carries a 5 by 5 slot grid built by
 * InitSlots, where a member claims one cell through SetSlotUser, and flag bytes are cached per
 * clan id in flags.
 */
using System.Collections.Generic;
using ZData;
using System.IO;
using Newtonsoft.Json;

namespace ZServer.Game.Global
{
    public static class ClanBase
    {
        /// <summary>
        /// Holds the clan list and the id counter; Init replaces it wholesale when the file exists,
        /// so Init must run before the other calls.
        /// </summary>
        static ClanData data = new ClanData();
        static string dataPath = "data/game/clans.json";

        /// <summary>
        /// Single lock over data, dicClans and flags. The private helpers Save, GetCurId, InitSlots
        /// and the one-argument IsUserInClan take no lock; they are called from inside it, except
        /// from Init at startup.
        /// </summary>
        static object lockData = new object();

        /// <summary>
        /// Id index over the same Clan objects as data.clans; only Init and AddClan add entries
        /// here.
        /// </summary>
        static Dictionary<uint, Clan> dicClans = new Dictionary<uint, Clan>();

        /// <summary>
        /// Flag bytes cached per clan id, filled by SetFlag or lazily by GetFlag from disk.
        /// </summary>
        static Dictionary<uint, byte[]> flags = new Dictionary<uint, byte[]>();

        public static void Init()
        {
            if (File.Exists(dataPath))
            {
                StreamReader sr = new StreamReader(dataPath);
                string json = sr.ReadToEnd();
                sr.Close();
                data = JsonConvert.DeserializeObject<ClanData>(json);
                for (int i = 0; i < data.clans.Count; i++)
                {
                    // If the JSON holds two clans with the same id, Dictionary.Add throws and Init
                    // stops.
                    dicClans.Add(data.clans[i].id, data.clans[i]);
                    // Rebuilds a loaded clan's grid whenever its stored slot count is not exactly
                    // 25.
                    InitSlots(data.clans[i]);
                }
            }
            else
            {
                // No file yet: writes the default empty data so the next start finds a file.
                Save();
            }
        }
        private static void Save()
        {
            // Overwrites the whole file (append false) with the full current state on every call.
            StreamWriter sw = new StreamWriter(dataPath, false);
            string json = JsonConvert.SerializeObject(data);
            sw.Write(json);
            sw.Close();
        }
        /// <summary>
        /// Flushes under the lock. AddRating, AddClanPoint, ResearchTech and SetTrading change data
        /// without saving, so their effects reach disk only through this or another saving call.
        /// </summary>
        public static void SaveLock()
        {
            lock (lockData)
            {
                Save();
            }
        }
        /// <summary>
        /// Returns null with no change when the creator is already in any clan. Otherwise the
        /// creator becomes leader of a new clan with rating 0 and room for two members, and the
        /// clan is indexed and saved.
        /// </summary>
        public static Clan AddClan(string name, uint userId)
        {
            lock (lockData)
            {
                if (IsUserInClan(userId))
                    return null;
                // GetCurId runs only after the membership check above, so a refused creator does
                // not use up an id.
                Clan clan = new Clan()
                {
                    id = GetCurId(),
                    name=name,
                    rating=0,
                    maxUserCount=2
                };

                ClanUser user = new ClanUser();
                user.userId = userId;
                user.rating = 0;
                user.role = ClanRole.leader;
                clan.users.Add(user);
                // Builds the 25 slots before the clan is stored, so the grid is in the saved file.
                InitSlots(clan);
                data.clans.Add(clan);
                dicClans.Add(clan.id, clan);
                Save();
                return clan;
            }
        }
        /// <summary>
        /// Grid index is p*5+n, where p is the positive type and n the negative type. Cells with p
        /// == n are blocked, giving 5 blocked diagonal cells and 20 open ones. Example: index 7 is
        /// p=1, n=2 and open; index 18 is p=3, n=3 and blocked.
        /// </summary>
        static void InitSlots(Clan clan)
        {
            if (clan.slots.Count != 25)
            {
                // Drops any slots of the wrong count so the rebuild yields exactly 25 in index
                // order.
                clan.slots.Clear();
                for (int p = 0; p < 5; p++)
                {
                    for (int n = 0; n < 5; n++)
                    {
                        ClanSlot slot = new ClanSlot();
                        slot.positive = (ClanSlotType)p;
                        slot.negative = (ClanSlotType)n;
                        slot.isBlock = (n == p);
                        clan.slots.Add(slot);
                    }
                }
            }
        }
        /// <summary>
        /// Pre-increments, so with the counter at 4 the next clan gets id 5 and 5 is stored; the
        /// counter reaches disk with the clan's save.
        /// </summary>
        private static uint GetCurId()
        {
            data.curId++;
            return data.curId;
        }

        /// <summary>
        /// Checks membership of one given clan by a linear search of data.clans; false for an
        /// unknown clan id.
        /// </summary>
        public static bool IsUserInClan(uint userId,uint clanId)
        {
            lock (lockData)
            {
                Clan clan = data.clans.Find(f => f.id == clanId);
                if (clan != null)
                {
                    ClanUser user = clan.users.Find(f => f.userId == userId);
                    if (user != null)
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Lock-free scan of every clan's members, used only by callers that already hold lockData;
        /// true as soon as any clan lists the user.
        /// </summary>
        static bool IsUserInClan(uint userId)
        {
            for (int i = 0; i < data.clans.Count; i++)
            {
                ClanUser user = data.clans[i].users.Find(f => f.userId == userId);
                if (user != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Silently ignores a user already in any clan, an unknown clan id, or a full clan (member
        /// count at or above maxUserCount). A new member joins with role user and rating 0.
        /// </summary>
        public static void AddUserToClan(uint clanId, uint userId)
        {
            lock (lockData)
            {
                if (IsUserInClan(userId))
                    return;
                Clan clan = data.clans.Find(f => f.id == clanId);
                if (clan != null)
                {
                    if (clan.users.Count >= clan.maxUserCount)
                        return;
                    ClanUser user = new ClanUser()
                    {
                        userId = userId,
                        rating = 0,
                        role = ClanRole.user
                    };
                    clan.users.Add(user);
                    Save();
                }
            }
        }
        public static Clan GetClan(uint clanId)
        {
            lock (lockData)
            {
                // Returns the shared Clan instance itself, so edits to it are seen by every other
                // method.
                if (!dicClans.ContainsKey(clanId))
                    return null;
                return dicClans[clanId];
            }
        }
        /// <summary>
        /// Raises member capacity by one per call and returns the updated clan, or null for an
        /// unknown id.
        /// </summary>
        public static Clan UpgradeClan(uint clanId)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return null;
                dicClans[clanId].maxUserCount++;

                Save();
                return dicClans[clanId];
            }
        }
        /// <summary>
        /// Adds the same amount to the clan total and, when the user is a member, to that member; a
        /// negative amount lowers both. Not saved here.
        /// </summary>
        public static void AddRating(uint clanId,uint userId, long rating)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                dicClans[clanId].rating += rating;
                ClanUser user = dicClans[clanId].users.Find(f => f.userId == userId);
                if (user != null)
                    user.rating += rating;
            }
        }
        /// <summary>
        /// Saves only when the user was found and removed.
        /// </summary>
        public static void DeleteUser(uint clanId, uint userId)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                ClanUser user = dicClans[clanId].users.Find(f => f.userId == userId);
                if (user != null)
                {
                    dicClans[clanId].users.Remove(user);
                    Save();
                }
            }
        }
        public static void SetRoleUser(uint clanId, uint userId,ClanRole role)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                ClanUser user = dicClans[clanId].users.Find(f => f.userId == userId);
                if (user != null)
                {
                    user.role = role;
                    Save();
                }
            }
        }

        /// <summary>
        /// Sorts data.clans in place by descending rating and returns at most the first 50 as
        /// RatingInfo, with the clan id placed in userId. dicClans is keyed by id, so the sort
        /// leaves it unchanged. Example: with 3 clans the result has 3 entries.
        /// </summary>
        public static List<RatingInfo> GetRating()
        {
            lock (lockData)
            {
                List<RatingInfo> ratings = new List<RatingInfo>();
                // The sort reorders the stored list, so the next Save writes clans in rating
                // order.
                data.clans.Sort(RatingCompare);
                for(int i=0;i<50;i++)
                {
                    if(data.clans.Count>i)
                    {
                        ratings.Add(new RatingInfo() { type = RatingType.clan, userId = data.clans[i].id, val = data.clans[i].rating });
                    }
                }
                return ratings;
            }
        }

        /// <summary>
        /// Descending order: returning 1 when x is below y puts higher ratings first.
        /// </summary>
        static int RatingCompare(Clan x, Clan y)
        {
            if (x.rating < y.rating)
                return 1;
            else
            if (x.rating > y.rating)
                return -1;
            else
                return 0;
        }

        /// <summary>
        /// Calls ResetSlots on every clan, then saves once.
        /// </summary>
        public static void NewYear()
        {
            lock (lockData)
            {
                foreach (var clan in data.clans)
                {
                    clan.ResetSlots();
                }
                Save();
            }
        }
        /// <summary>
        /// Each member holds at most one cell. The call does nothing if the user is not a member,
        /// already holds a cell, pos is outside 0..4 on either axis, the cell is blocked or another
        /// user holds it. Row y picks the positive type and column x the negative, so pos (x=2,
        /// y=1) maps to index 7.
        /// </summary>
        public static void SetSlotUser(uint clanId, uint userId, Vector2w pos)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                Clan clan = dicClans[clanId];

                ClanUser user = clan.users.Find(f => f.userId == userId);
                if (user != null)
                {
                    ClanSlot slot = clan.slots.Find(f => f.userId == userId);
                    if (slot != null)
                        return;
                    if (pos.x < 0 || pos.x >= 5 || pos.y < 0 || pos.y >= 5)
                        return;
                    int p = pos.y * 5 + pos.x;
                    // Also guards a grid shorter than 25, which the axis check alone does not
                    // cover.
                    if (p < 0 || p >= clan.slots.Count)
                        return;
                    if (clan.slots[p].isBlock)
                        return;
                    // A userId of 0 marks a free cell.
                    if (clan.slots[p].userId != 0)
                        return;
                    clan.slots[p].userId = userId;
                    Save();
                }
            }
        }
        /// <summary>
        /// Cuts every clan's rating by a tenth of itself, e.g. 100 becomes 90, then saves once.
        /// </summary>
        public static void NewMonth()
        {
            lock (lockData)
            {
                for (int i = 0; i < data.clans.Count; i++)
                {
                    data.clans[i].rating -= (data.clans[i].rating / 10);
                }
                Save();
            }
        }
        /// <summary>
        /// Same shape as AddRating but for clanPoint with int points; not saved here.
        /// </summary>
        public static void AddClanPoint(uint clanId, uint userId, int points)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                dicClans[clanId].clanPoint += points;
                ClanUser user = dicClans[clanId].users.Find(f => f.userId == userId);
                if (user != null)
                    user.clanPoint += points;
            }
        }
        public static void RenameClan(uint clanId, string name)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                dicClans[clanId].name = name;
                Save();
            }
        }
        /// <summary>
        /// Deducts cost from clanPoint and appends tech to the clan's list; not saved here.
        /// </summary>
        public static void ResearchTech(uint clanId, string tech,int cost)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                dicClans[clanId].clanPoint -= cost;
                dicClans[clanId].tech.Add(tech);
            }
        }
        /// <summary>
        /// Charges a fixed 500 clanPoint and sets isTrading; not saved here.
        /// </summary>
        public static void SetTrading(uint clanId)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                dicClans[clanId].clanPoint -= 500;
                dicClans[clanId].isTrading = true;
            }
        }
        /// <summary>
        /// Replaces the cached flag of an existing clan; this method writes no file.
        /// </summary>
        public static void SetFlag(uint clanId, byte[] flag)
        {
            lock (lockData)
            {
                if (!dicClans.ContainsKey(clanId))
                    return;
                if (flags.ContainsKey(clanId))
                    flags.Remove(clanId);
                flags.Add(clanId, flag);
            }
        }
        /// <summary>
        /// Serves the cache first. Otherwise it reads data/flags/flag&lt;id&gt;.png as a 32-bit
        /// length followed by that many bytes, then caches and returns them. Returns null when
        /// neither exists; null is not cached, so the file is checked again on every later call.
        /// </summary>
        public static byte[] GetFlag(uint clanId)
        {
            lock (lockData)
            {
                if (flags.ContainsKey(clanId))
                    return flags[clanId];
                string path = "data/flags/flag" + clanId + ".png";
                if (File.Exists(path))
                {
                    BinaryReader sr = new BinaryReader(File.Open(path, FileMode.Open));
                    int count = sr.ReadInt32();
                    var flag = sr.ReadBytes(count);
                    sr.Close();
                    flags.Add(clanId, flag);
                    return flag;
                }
                return null;
            }
        }
        public static int GetClanCount()
        {
            lock (lockData)
            {
                return dicClans.Count;
            }
        }
    }
}
