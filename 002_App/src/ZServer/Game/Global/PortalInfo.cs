/*
 * Links pairs of map positions into two-way portals kept in one JSON file. A user builds a portal
 * in two AddPortal calls, the first setting the entry and the second the exit. GetExit then maps
 * either end of a finished portal to the other. Both public methods run under lockData.
 */
using ZData;
using System.IO;
using Newtonsoft.Json;

namespace ZServer.Game.Global
{
    public class PortalInfoDataPos
    {
        public uint mapId;
        public Vector2w pos;
    }
    /// <summary>
    /// One portal; enter or exit stays null while the portal is being built.
    /// </summary>
    public class PortalInfoDataItem
    {
        public uint userId;
        public PortalInfoDataPos enter;
        public PortalInfoDataPos exit;
    }

    public static class PortalInfo
    {
        static string dataPath = "data/game/portal.json";

        static object lockData = new object();

        static PortalInfoData data=new PortalInfoData();

        public static void Init()
        {
            if (File.Exists(dataPath))
            {
                StreamReader sr = new StreamReader(dataPath);
                string json = sr.ReadToEnd();
                sr.Close();
                data = JsonConvert.DeserializeObject<PortalInfoData>(json);
            }
            else
            {
                Save();
            }
        }
        private static void Save()
        {
            StreamWriter sw = new StreamWriter(dataPath, false);
            string json = JsonConvert.SerializeObject(data);
            sw.Write(json);
            sw.Close();
        }

        /// <summary>
        /// Continues the user's unfinished portal if there is one, else starts a new one, and
        /// saves. Example: calls at A then B complete portal A–B; a third call at C starts a new
        /// item with only an entry.
        /// </summary>
        public static void AddPortal(uint userId,uint mapId,Vector2w pos)
        {
            lock (lockData)
            {
                var item = data.items.Find(f => f.userId == userId && (f.enter == null || f.exit == null));
                if (item == null)
                {
                    item = new PortalInfoDataItem() { userId = userId };
                    data.items.Add(item);
                }
                if (item.enter == null)
                {
                    item.enter = new PortalInfoDataPos() { mapId = mapId,pos=new Vector2w(pos) };
                }
                else
                {
                    item.exit = new PortalInfoDataPos() { mapId = mapId, pos = new Vector2w(pos) };
                }
                Save();
            }
        }
        public static PortalInfoDataPos GetExit(uint mapId, Vector2w pos)
        {
            lock (lockData)
            {
                // Only finished portals match; if several share an end, the first in list order
                // wins.
                var item = data.items.Find(f => f.enter!=null && f.exit != null && 
                    ((f.enter.mapId==mapId && f.enter.pos==pos) || (f.exit.mapId==mapId && f.exit.pos==pos)));
                if (item != null)
                {
                    // Entry is checked first, so a portal whose two ends are the same spot returns
                    // its exit.
                    if (item.enter.mapId==mapId && item.enter.pos==pos)
                    {
                        return item.exit;
                    }
                    else if (item.exit.mapId==mapId && item.exit.pos==pos)
                    {
                        return item.enter;
                    }
                }
                return null;
            }
        }
    }
}
