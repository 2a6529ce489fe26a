/*
 * Each user id has one UserRating, created on first use by Get under lockData. GetTop turns any of
 * the three values into a list of at most 50 RatingInfo. Month uses the same Top on the general
 * rating to pick the ten places it pays before zeroing everyone's rating.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZData;

namespace ZServer.Game.Global
{
    // The players' ratings (data/game/rating.json): general (experience won this month), level, and order
    // (points for the monthly top places). Month() rewards the month's top and starts a new month.
    public static class ZRating
    {
        public class UserRating
        {
            public long rating;
            public long level;
            public long order;
            public int reward;
        }

        const string dataPath = "data/game/rating.json";
        const int maxCount = 50;
        const int rewardPlaces = 10;
        static Dictionary<uint, UserRating> users = new Dictionary<uint, UserRating>();
        static readonly object lockData = new object();

        public static void Init()
        {
            if (File.Exists(dataPath))
                users = JsonConvert.DeserializeObject<Dictionary<uint, UserRating>>(File.ReadAllText(dataPath));
        }

        public static void Save()
        {
            lock (lockData)
            {
                File.WriteAllText(dataPath, JsonConvert.SerializeObject(users));
            }
        }

        /// <summary>
        /// Callers hold lockData; an unknown user gets a zeroed entry that stays in the file from
        /// then on.
        /// </summary>
        static UserRating Get(uint userId)
        {
            if (!users.TryGetValue(userId, out UserRating r))
                users.Add(userId, r = new UserRating());
            return r;
        }

        public static void AddRating(uint userId, long rating)
        {
            lock (lockData)
            {
                Get(userId).rating += rating;
            }
        }

        public static void SetLevel(uint userId, long level)
        {
            lock (lockData)
            {
                Get(userId).level = level;
            }
        }

        public static List<RatingInfo> GetRating()
        {
            return GetTop(RatingType.general, r => r.rating);
        }

        public static List<RatingInfo> GetRatingLevel()
        {
            return GetTop(RatingType.level, r => r.level);
        }

        public static List<RatingInfo> GetRatingOrder()
        {
            return GetTop(RatingType.order, r => r.order);
        }

        static List<RatingInfo> GetTop(RatingType type, System.Func<UserRating, long> value)
        {
            lock (lockData)
            {
                List<RatingInfo> list = new List<RatingInfo>();
                foreach (KeyValuePair<uint, UserRating> u in Top(value, maxCount))
                    list.Add(new RatingInfo { userId = u.Key, type = type, val = value(u.Value) });
                return list;
            }
        }

        // The count users of the highest values above 0, highest first; equal values in the users' order.
        static List<KeyValuePair<uint, UserRating>> Top(System.Func<UserRating, long> value, int count)
        {
            List<KeyValuePair<uint, UserRating>> top = new List<KeyValuePair<uint, UserRating>>();
            foreach (KeyValuePair<uint, UserRating> u in users)
            {
                long v = value(u.Value);
                // Zero and negative values never appear, so right after Month the general board
                // stays empty until someone earns experience.
                if (v <= 0) continue;
                int i = top.Count;
                while (i > 0 && value(top[i - 1].Value) < v) i--;
                // Example with count 3 and top [9, 5, 5]: a value 6 stops at i = 1, is inserted to
                // give [9, 6, 5, 5], and the last entry is dropped to give [9, 6, 5]. A value of 4
                // gets i = 3 and is skipped.
                if (i >= count) continue;
                top.Insert(i, u);
                if (top.Count > count) top.RemoveAt(count);
            }
            return top;
        }

        // The reward (count of item 224) won in the monthly rating, given once.
        public static int GetReward(uint userId)
        {
            lock (lockData)
            {
                if (!users.TryGetValue(userId, out UserRating r)) return 0;
                int reward = r.reward;
                // Reading clears the stored reward; an unknown user gets 0.
                r.reward = 0;
                return reward;
            }
        }

        // Place i of the month's top ten earns (10 - i) order points and 10 * (10 - i) reward; then general starts anew.
        public static void Month()
        {
            lock (lockData)
            {
                // With fewer than ten positive ratings only those users are paid.
                List<KeyValuePair<uint, UserRating>> top = Top(r => r.rating, rewardPlaces);
                for (int i = 0; i < top.Count; i++)
                {
                    top[i].Value.order += rewardPlaces - i;
                    // First place (i = 0) gets 10 order points and 100 reward, tenth place gets 1
                    // and 10. Both add to what is there, so unclaimed rewards pile up over months.
                    top[i].Value.reward += 10 * (rewardPlaces - i);
                }
                // Zeroing must come after Top, or no one would qualify.
                foreach (UserRating r in users.Values)
                    r.rating = 0;
            }
            // Save takes lockData itself.
            Save();
        }
    }
}
