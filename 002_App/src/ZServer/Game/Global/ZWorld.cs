/*
 * Owns the view of the galaxy that the game threads share. At start, clusters and their star ids
 * are rebuilt from SpaceGameInfo's star counter, and stations and planet landing-block times are
 * read from world.json. Planets are found from map ids by id arithmetic, stations by linear
 * search. The order of startup matters: the constructor only lists ids, StarSystem objects are
 * then added to the clusters, and CheckComplete runs last. Public methods take lockWorld, which is
 * reentrant, so they can call each other while holding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZData;

namespace ZServer.Game.Global
{
    // The stars (clusters from SpaceGameInfo's star count) and the stations built by users (data/world/world.json).
    // Shared by all game threads: every access goes through the lock.
    public class ZWorld
    {
        const string dataPath = "data/world/world.json";

        class WorldData
        {
            public List<SpaceObject> stations = new List<SpaceObject>();
            /// <summary>
            /// Maps a planet id to the time until which landing stays blocked. Planets themselves
            /// are not saved, so this is how their block survives a restart.
            /// </summary>
            public Dictionary<uint, double> blockTimes = new Dictionary<uint, double>();
        }

        public List<StarCluster> clusters = new List<StarCluster>();
        readonly object lockWorld = new object();
        WorldData data = new WorldData();

        public ZWorld()
        {
            // There is at least one star even when the counter is zero. A counter of 10, for
            // example, gives cluster 1 with stars 1 to 8 and cluster 2 with stars 9 and 10.
            uint starCount = Math.Max(1, SpaceGameInfo.data.curStarId);
            for (uint starId = 1; starId <= starCount; starId++)
            {
                uint clusterId = GetClusterId(starId);
                StarCluster cluster = clusters.Find(f => f.data.clusterId == clusterId);
                if (cluster == null)
                {
                    cluster = new StarCluster(CreateClusterData(clusterId));
                    clusters.Add(cluster);
                }
                // Only the id is listed here; GetStar returns null for it until
                // StarCluster.AddStar supplies the object.
                cluster.data.starSystems.Add(starId);
            }
            // The file is read after the clusters are built. With no file, the world starts with
            // no stations and no block times.
            if (File.Exists(dataPath)) data = JsonConvert.DeserializeObject<WorldData>(File.ReadAllText(dataPath));
        }

        static uint GetClusterId(uint starId)
        {
            // Example: stars 1 to 8 give cluster 1, and star 9 gives cluster 2.
            return (starId - 1) / StarSystem.starsPerCluster + 1;
        }

        static StarClusterData CreateClusterData(uint clusterId)
        {
            // The centre uses the midpoints of the star grid, 1.5 across columns 0 to 3 and 0.5
            // across rows 0 to 1, shifted by clusterStep per cluster. Cluster 2 is therefore
            // centred at (11.5, 0.5).
            return new StarClusterData { clusterId = clusterId, starPos = new Vector2d((clusterId - 1) * StarSystem.clusterStep + 1.5 * StarSystem.starStep, 0.5 * StarSystem.starStep) };
        }

        // after the stars are added: saved planet states, and a check of the start map
        public void CheckComplete()
        {
            lock (lockWorld)
            {
                // This needs the StarSystem objects in place, because FindSpaceObject resolves
                // planet ids through GetStar. Entries whose object is not found are skipped.
                foreach (KeyValuePair<uint, double> blockTime in data.blockTimes)
                {
                    SpaceObject so = FindSpaceObject(blockTime.Key);
                    if (so != null) so.blockTime = blockTime.Value;
                }
                // A missing start map is only logged here, not created.
                if (FindSpaceObject(SpaceGameInfo.data.startMapId) == null)
                    Tools.Log("logs/world_error.txt", "start map " + SpaceGameInfo.data.startMapId + " not found");
            }
        }

        // a new star for new players: returns the id of its start map
        public uint CreateStartStar()
        {
            lock (lockWorld)
            {
                // The new star takes the next id from SpaceGameInfo. When that id opens a new
                // cluster, SpaceGameInfo.GetClusterId is also called, and the cluster is built and
                // added.
                uint starId = SpaceGameInfo.GetCurStarId();
                uint clusterId = GetClusterId(starId);
                StarCluster cluster = clusters.Find(f => f.data.clusterId == clusterId);
                if (cluster == null)
                {
                    SpaceGameInfo.GetClusterId();
                    cluster = new StarCluster(CreateClusterData(clusterId));
                    clusters.Add(cluster);
                }
                // The star gets its own new Random for station names and views; its layout still
                // comes only from the id.
                cluster.AddStar(starId, new StarSystem(starId, new Random(), clusterId));
                // Index 0 is always a moderate planet, and its id is what the caller gets as the
                // start map.
                return StarSystem.GetObjectId(starId, 0);
            }
        }

        public StarCluster GetCluster(uint starId)
        {
            lock (lockWorld)
            {
                // Matching on the id list finds the cluster even when the star has no StarSystem
                // object yet.
                return clusters.Find(f => f.GetStarsSystemList().Contains(starId));
            }
        }

        public List<ClusterInfo> GetClustersInfo()
        {
            lock (lockWorld)
            {
                List<ClusterInfo> list = new List<ClusterInfo>();
                foreach (StarCluster cluster in clusters)
                    list.Add(new ClusterInfo { id = cluster.data.clusterId, pos = Util.StarPosToSpace(cluster.data.starPos) });
                return list;
            }
        }

        public StarSystem GetStar(uint starId)
        {
            lock (lockWorld)
            {
                // Each cluster takes its own lock inside lockWorld. StarCluster never takes
                // lockWorld, so the order is always world, then cluster.
                foreach (StarCluster cluster in clusters)
                {
                    StarSystem star = cluster.GetStar(starId);
                    if (star != null) return star;
                }
                return null;
            }
        }

        // the star whose centre is nearest to a position in space coordinates
        public uint FindNearStar(Vector2d pos)
        {
            lock (lockWorld)
            {
                // The result stays 0 when no StarSystem object exists.
                uint starId = 0;
                double best = double.MaxValue;
                foreach (StarCluster cluster in clusters)
                {
                    foreach (StarSystem star in cluster.GetStars())
                    {
                        Vector2d p = Util.StarPosToSpace(star.data.pos);
                        double dx = p.x - pos.x;
                        double dy = p.y - pos.y;
                        // Squared distances compare the same way as distances, so no square root
                        // is needed. On a tie, the first star found wins.
                        double r = dx * dx + dy * dy;
                        if (r < best)
                        {
                            best = r;
                            starId = star.data.id;
                        }
                    }
                }
                return starId;
            }
        }

        // a planet or a station
        public SpaceObject FindSpaceObject(uint id)
        {
            lock (lockWorld)
            {
                // Stations are checked first, by linear search.
                SpaceObject station = data.stations.Find(f => f.id == id);
                if (station != null) return station;
                // This guard comes before the arithmetic, because 0 - 1 would wrap to
                // uint.MaxValue.
                if (id == 0) return null;
                // This inverts StarSystem.GetObjectId: id 20 gives 19 / 16 + 1 = 2. An id that
                // falls in no planet range finds no star or no object and returns null.
                StarSystem star = GetStar((id - 1) / StarSystem.maxObjects + 1);
                if (star == null) return null;
                return star.data.spaceObjects.Find(f => f.id == id);
            }
        }

        public uint FindStarSystemId(uint mapId)
        {
            SpaceObject so = FindSpaceObject(mapId);
            return so == null ? 0 : so.starId;
        }

        public StarSystem FindStarSystem(uint mapId)
        {
            SpaceObject so = FindSpaceObject(mapId);
            return so == null ? null : GetStar(so.starId);
        }

        public void AddStation(SpaceObject station)
        {
            lock (lockWorld)
            {
                data.stations.Add(station);
                // Every change rewrites the whole file while the lock is still held.
                Save();
            }
        }

        // a station of the star close enough to pos to land on it
        public SpaceObject FindStation(uint starId, Vector2d pos)
        {
            lock (lockWorld)
            {
                // The radius is the station's larger side, at least 32, divided by 100: a 64-cell
                // station gives 0.64 and a 16-cell one 0.32. The first station passing IsDistance
                // is returned.
                return data.stations.Find(f => f.starId == starId && f.position.IsDistance(pos, Math.Max(f.GetSize(), 32) / 100d));
            }
        }

        // all stations, or those of one star
        public List<SpaceObject> GetStations(uint starId = 0)
        {
            lock (lockWorld)
            {
                // starId 0 selects every station. The returned list is new, but it holds the same
                // station objects.
                return data.stations.FindAll(f => starId == 0 || f.starId == starId);
            }
        }

        public void SetStationClan(uint id, uint clanId)
        {
            lock (lockWorld)
            {
                SpaceObject station = data.stations.Find(f => f.id == id);
                if (station == null) return;
                station.clanId = clanId;
                Save();
            }
        }

        public void SetStationName(uint id, string name)
        {
            lock (lockWorld)
            {
                SpaceObject station = data.stations.Find(f => f.id == id);
                if (station == null) return;
                station.name = name;
                Save();
            }
        }

        public void SetStationPos(uint id, Vector2d pos)
        {
            lock (lockWorld)
            {
                SpaceObject station = data.stations.Find(f => f.id == id);
                // A copy of pos is stored. The move stays in memory and reaches the file with the
                // next Save.
                if (station != null) station.position = new Vector2d(pos);
            }
        }

        public void ResizeMap(uint mapId, Vector2w size)
        {
            lock (lockWorld)
            {
                // This works for planets and stations alike, through FindSpaceObject, and stores a
                // copy of size.
                SpaceObject so = FindSpaceObject(mapId);
                if (so == null) return;
                so.size = new Vector2w(size);
                Save();
            }
        }

        // stations and the planets' block times (planet blocker)
        public void Save()
        {
            lock (lockWorld)
            {
                // Block times are rebuilt from the planets on each save, keeping only times still
                // in the future, so expired blocks drop out of the file.
                data.blockTimes.Clear();
                foreach (StarCluster cluster in clusters)
                {
                    foreach (StarSystem star in cluster.GetStars())
                    {
                        foreach (SpaceObject so in star.data.spaceObjects)
                            if (so.blockTime > Data.serverTime) data.blockTimes[so.id] = so.blockTime;
                    }
                }
                // Writes the stations and block times. Planets are not written; they are rebuilt
                // from their ids.
                File.WriteAllText(dataPath, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
        }
    }
}
