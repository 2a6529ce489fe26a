using System.Collections.Generic;
using System.IO;
using System.Linq;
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
                File.WriteAllText(dataPath, JsonConvert.SerializeObject(users));
        }

        static UserRating Get(uint userId)
        {
            if (!users.TryGetValue(userId, out UserRating r))
                users.Add(userId, r = new UserRating());
            return r;
        }

        public static void AddRating(uint userId, long rating)
        {
            lock (lockData)
                Get(userId).rating += rating;
        }

        public static void SetLevel(uint userId, long level)
        {
            lock (lockData)
                Get(userId).level = level;
        }

        public static List<RatingInfo> GetRating() => GetTop(RatingType.general, r => r.rating);
        public static List<RatingInfo> GetRatingLevel() => GetTop(RatingType.level, r => r.level);
        public static List<RatingInfo> GetRatingOrder() => GetTop(RatingType.order, r => r.order);

        static List<RatingInfo> GetTop(RatingType type, System.Func<UserRating, long> value)
        {
            lock (lockData)
            {
                return users.Where(u => value(u.Value) > 0).OrderByDescending(u => value(u.Value)).Take(maxCount)
                    .Select(u => new RatingInfo { userId = u.Key, type = type, val = value(u.Value) }).ToList();
            }
        }

        // The reward (count of item 224) won in the monthly rating, given once.
        public static int GetReward(uint userId)
        {
            lock (lockData)
            {
                if (!users.TryGetValue(userId, out UserRating r)) return 0;
                int reward = r.reward;
                r.reward = 0;
                return reward;
            }
        }

        // Place i of the month's top ten earns (10 - i) order points and 10 * (10 - i) reward; then general starts anew.
        public static void Month()
        {
            lock (lockData)
            {
                List<UserRating> top = users.Values.Where(r => r.rating > 0).OrderByDescending(r => r.rating).Take(rewardPlaces).ToList();
                for (int i = 0; i < top.Count; i++)
                {
                    top[i].order += rewardPlaces - i;
                    top[i].reward += 10 * (rewardPlaces - i);
                }
                foreach (UserRating r in users.Values)
                    r.rating = 0;
            }
            Save();
        }
    }
}
