/*
 * Groups the stars of one cluster. data.starSystems lists the star ids, and the stars dictionary
 * holds only the StarSystem objects built so far, so an id can be listed without an object.
 * lockStars guards both. The getters return copies, so callers iterate without holding the lock.
 */
using System.Collections.Generic;
using ZData;

namespace ZServer.Game.Global
{
    // A cluster of stars (data.starSystems: the ids; the StarSystem objects are added by AddStar).
    public class StarCluster
    {
        public StarClusterData data;
        readonly object lockStars = new object();
        readonly Dictionary<uint, StarSystem> stars = new Dictionary<uint, StarSystem>();

        public StarCluster(StarClusterData data)
        {
            this.data = data;
        }

        public void AddStar(uint starId, StarSystem star)
        {
            lock (lockStars)
            {
                stars[starId] = star;
                // A repeated AddStar replaces the object but keeps the id list free of duplicates.
                if (!data.starSystems.Contains(starId)) data.starSystems.Add(starId);
            }
        }

        public StarSystem GetStar(uint starId)
        {
            lock (lockStars)
            {
                StarSystem star;
                // Returns null for an unknown id, and also for an id that is listed but has no
                // object yet.
                stars.TryGetValue(starId, out star);
                return star;
            }
        }

        public List<uint> GetStarsSystemList()
        {
            lock (lockStars)
            {
                return new List<uint>(data.starSystems);
            }
        }

        public List<StarSystem> GetStars()
        {
            lock (lockStars)
            {
                return new List<StarSystem>(stars.Values);
            }
        }

        /// <summary>
        /// Works on the copy from GetStars, so the lock is not held while positions are converted.
        /// </summary>
        public List<StarInfo> GetStarsPos()
        {
            List<StarInfo> list = new List<StarInfo>();
            foreach (StarSystem star in GetStars())
            {
                list.Add(new StarInfo { id = star.data.id, name = star.data.name, pos = Util.StarPosToSpace(star.data.pos) });
            }
            return list;
        }
    }
}
