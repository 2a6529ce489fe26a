/*
 * Shared helpers: log appends under one lock, enum parsing, random numbers from the shared
 * generator, star-to-space scaling, and lookups of equipment items and rocket engine data through
 * the static design tables.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZData
{
    public static class Util
    {
        /// <summary>
        /// One lock for all threads, so lines from concurrent callers do not interleave in a file.
        /// </summary>
        static readonly object lockLog = new object();

        /// <summary>
        /// One step along each axis in each direction, x steps first.
        /// </summary>
        public static readonly Vector2w[] offset4 =
        {
            new Vector2w(1, 0), new Vector2w(0, 1), new Vector2w(-1, 0), new Vector2w(0, -1)
        };

        // 1 star-map unit = this many space units
        const double starSpaceScale = 100000;

        public static void Log(string path, string text)
        {
            Write(path, DateTime.Now.ToString("HH:mm:ss") + " " + text);
        }

        public static void LogDate(string path, string text)
        {
            Write(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text);
        }

        /// <summary>
        /// Appends one line and creates the file if it is absent; the lock is global, so writes to
        /// different files also wait on each other.
        /// </summary>
        public static void Write(string path, string line)
        {
            lock (lockLog)
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        public static Tool StringToTool(string tool)
        {
            // An unknown or null name falls back to Tool.hand instead of throwing.
            return Enum.TryParse(tool, true, out Tool t) ? t : Tool.hand;
        }

        public static LandType StringToLandType(string landType)
        {
            // Throws on an unknown name, unlike StringToTool.
            return Enum.Parse<LandType>(landType, true);
        }

        public static int Range(int min, int max)
        {
            // max is exclusive, so Range(0, 4) gives 0..3.
            return Random.Shared.Next(min, max);
        }

        public static double Range()
        {
            return Random.Shared.NextDouble();
        }

        public static Vector2w GetRandom4(Vector2w pos)
        {
            // Picks one of the four neighbours with equal chance.
            return pos + offset4[Range(0, 4)];
        }

        public static Vector2d StarPosToSpace(Vector2d starPos)
        {
            // e.g. (0.5, 2) becomes (50000, 200000).
            return starPos * starSpaceScale;
        }

        // the item in a transport's equipment slot of the given type (slots as in blockInfo[blockType].transport.equipment)
        public static Item GetItemEquipment(int blockType, Transport transport, string slotType)
        {
            if (transport == null) return null;
            TransportInfo info = GameData.blockInfo[blockType].transport;
            if (info == null) return null;
            // The position of the slot in the design data is used as the index into the
            // transport's equipment list, and only the first item of that inventory is returned.
            return FirstItem(info.equipment.FindIndex(f => f.type == slotType), transport.Equipment);
        }

        // the item in a robot's equipment slot of the given type (slots as in itemInfo[robotType].robot.equipment)
        public static Item GetItemEquipmentRobot(int robotType, Robot robot, string slotType)
        {
            if (robot == null) return null;
            TransportInfo info = GameData.itemInfo[robotType].robot;
            if (info == null) return null;
            return FirstItem(info.equipment.FindIndex(f => f.type == slotType), robot.Equipment);
        }

        static Item FirstItem(int index, List<Inventory> equipment)
        {
            // A slot type that is not found (-1) or lies beyond the list gives null, as does an
            // empty inventory.
            if (index < 0 || equipment == null || index >= equipment.Count) return null;
            Inventory inv = equipment[index];
            return inv.items.Count > 0 ? inv.items[0] : null;
        }

        public static RocketEngineInfo GetRocketEngineInfo(Block box)
        {
            Item engine = GetItemEquipment(box.type, box.transport, "engine");
            return engine == null ? null : GameData.itemInfo[engine.type].rocketEngine;
        }

        public static bool IsEngine(Block box)
        {
            return GetRocketEngineInfo(box) != null;
        }

        // no engine: more than any tank holds
        public static float GetEnergyLaunch(Block box, int mapSize)
        {
            RocketEngineInfo info = GetRocketEngineInfo(box);
            // Energy grows linearly with map size: kEnergyLaunching 2 on a map of size 100 needs
            // 200.
            return info == null ? float.MaxValue : info.kEnergyLaunching * mapSize;
        }

        public static float GetEnergyLanding(Block box, int mapSize)
        {
            RocketEngineInfo info = GetRocketEngineInfo(box);
            return info == null ? float.MaxValue : info.kEnergyLanding * mapSize;
        }

        public static float GetEnergySpeed(Block box, float deltaSpeed)
        {
            RocketEngineInfo info = GetRocketEngineInfo(box);
            // Cost grows with the square of the speed change: deltaSpeed 2, kMoveSpeed 3,
            // kEnergyBoost 0.5 gives 2*3*(1+1) = 12.
            return deltaSpeed * info.kMoveSpeed * (1f + info.kEnergyBoost * deltaSpeed);
        }
    }
}
