/*
 * Holds world-wide counters and map ids in one JSON file and saves after every change. The id
 * methods pre-increment under lockData, so each returned value is one past the last one.
 * Update3Years and Update5Years change which map ids are held as start and update.
 */
using System.Collections.Generic;
using ZData;
using System.IO;
using Newtonsoft.Json;

namespace ZServer.Game.Global
{
    public class SpaceGameInfoData
    {
        public uint curObjectId = 0;
        public uint startMapId = 1;
        public uint updateMapId = 1;
        public uint curStarId = 1;
        public int countClusters = 1;
        public uint startClusterId = 1;
    }

    public class StarClusterData
    {
        public uint clusterId;
        public Vector2d starPos;
        public List<uint> starSystems = new List<uint>();
    }

    public static class SpaceGameInfo
    {
        static string dataPath = "data/world/space_game.json";
        
        static object lockData = new object();

        public static SpaceGameInfoData data = new SpaceGameInfoData();

        public static void Init()
        {
            if (File.Exists(dataPath))
            {
                StreamReader sr = new StreamReader(dataPath);
                string json = sr.ReadToEnd();
                sr.Close();
                data = JsonConvert.DeserializeObject<SpaceGameInfoData>(json);
            }
            else
            {
                Save();
            }
        }
        static void Save()
        {
            StreamWriter sw = new StreamWriter(dataPath, false);
            string json = JsonConvert.SerializeObject(data);
            sw.Write(json);
            sw.Close();
        }
        /// <summary>
        /// Moves the current start map into updateMapId before storing the new one; e.g. start 1
        /// with argument 5 leaves update 1 and start 5.
        /// </summary>
        public static void Update3Years(uint startMapId)
        {
            lock (lockData)
            {
                data.updateMapId = data.startMapId;
                data.startMapId = startMapId;
                Save();
            }
        }
        public static void Update5Years()
        {
            lock (lockData)
            {
                // Sets updateMapId to 0 and saves.
                data.updateMapId = 0;
                Save();
            }
        }

        /// <summary>
        /// The counter starts at 0, so the first object id issued is 1.
        /// </summary>
        public static uint GetCurObjectId()
        {
            lock (lockData)
            {
                data.curObjectId++;
                Save();
                return data.curObjectId;
            }
        }
        /// <summary>
        /// The counter starts at 1, so the first star id issued is 2.
        /// </summary>
        public static uint GetCurStarId()
        {
            lock (lockData)
            {
                data.curStarId++;
                Save();
                return data.curStarId;
            }
        }
        public static int GetClustersCount()
        {
            lock (lockData)
            {
                
                return data.countClusters;
            }
        }
        /// <summary>
        /// Uses the cluster count as the id source: with the default count of 1, the first new
        /// cluster gets id 2 and the count becomes 2.
        /// </summary>
        public static uint GetClusterId()
        {
            lock (lockData)
            {
                data.countClusters++;
                Save();
                return (uint)data.countClusters;
            }
        }
    }
}
