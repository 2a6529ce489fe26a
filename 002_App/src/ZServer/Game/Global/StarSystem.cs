/*
 * Builds a star and its space objects entirely from a Random seeded by the star id, so rebuilding
 * a star gives the same names, positions, sizes and resources. Stars sit on a 4 by 2 grid within
 * their cluster. Object ids come from GetObjectId, which ZWorld inverts to find a star from a map
 * id. The second Random, passed in, drives only station names and view types, which are not
 * reproducible.
 */
using System;
using System.Collections.Generic;
using ZData;

namespace ZServer.Game.Global
{
    // A star system generated from its id: the same id always gives the same star and planets.
    public class StarSystem
    {
        public const int maxObjects = 16;
        public const int starsPerCluster = 8;
        // star map units (Util.StarPosToSpace scales them to space)
        public const double starStep = 1;
        public const double clusterStep = 10;

        static readonly string[] syllables = { "ka", "ri", "to", "mel", "no", "ra", "zu", "vel", "an", "tis", "or", "be", "qua", "sen", "do", "lyr" };
        static readonly string[] planetLetters = { "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q" };
        static readonly LandType[] planetLands = { LandType.moderate, LandType.jungle, LandType.desert, LandType.fire, LandType.acid };
        static readonly int[] sizes = { 96, 128, 160 };

        public StarSystemData data;
        /// <summary>
        /// This is the shared, non-reproducible Random, used only by GetName and GetTypeView.
        /// </summary>
        readonly Random rnd;
        int stationCount;

        public StarSystem(uint id, Random rnd, uint clusterId)
        {
            this.rnd = rnd;
            // Every draw from r below happens in a fixed order. Adding, removing or reordering a
            // draw, or changing the ore list, changes every existing star built from this seed.
            // Example: id 1 gives seed 7932.
            Random r = new Random((int)(id * 7919 + 13));
            data = new StarSystemData { id = id, name = CreateName(r) };

            // This is the star's slot in the cluster: column index % 4 and row index / 4, each
            // with up to 0.4 of jitter. Example: star 6 in cluster 1 has index 5, so x and y both
            // lie in [1, 1.4); star 9 starts cluster 2 near x 10.
            int index = (int)((id - 1) % starsPerCluster);
            data.pos = new Vector2d((clusterId - 1) * clusterStep + (index % 4 + r.NextDouble() * 0.4) * starStep,
                (index / 4 + r.NextDouble() * 0.4) * starStep);

            // This gives 3 to 6 objects, because the upper bound of Next is exclusive. With
            // maxObjects 16 their ids stay inside this star's range, and planetLetters covers
            // every index.
            int count = r.Next(3, 7);
            for (int i = 0; i < count; i++)
            {
                // the first planet is always a moderate one: a star can hold the start map
                bool isAsteroid = i == count - 1 && r.Next(0, 2) == 0;
                // The asteroid coin is drawn only for the last object. The land draw happens only
                // for objects that are neither the first nor an asteroid, so these branches decide
                // how many values are taken from r.
                LandType land = i == 0 ? LandType.moderate : isAsteroid ? LandType.asteroid : planetLands[r.Next(0, planetLands.Length)];
                // Asteroids are 64 cells square and draw no size; planets are 96, 128 or 160.
                int size = isAsteroid ? 64 : sizes[r.Next(0, sizes.Length)];
                double angle = r.NextDouble() * Math.PI * 2;
                // Object i lies 1000 + 1500 i to 1499 + 1500 i out, along a random angle. For
                // example, object 2 is at 4000 to 4499, so the distance bands of two objects never
                // overlap.
                double distance = 1000 + i * 1500 + r.Next(0, 500);
                data.spaceObjects.Add(new SpaceObject
                {
                    id = GetObjectId(id, i),
                    name = data.name + " " + planetLetters[i],
                    type = isAsteroid ? SpaceObjectType.asteroid : SpaceObjectType.planet,
                    landType = land,
                    size = new Vector2w(size, size),
                    waterPercent = GetWaterPercent(land),
                    color = r.Next(0, 100),
                    typeView = r.Next(0, 4),
                    position = new Vector2d(Math.Cos(angle) * distance, Math.Sin(angle) * distance),
                    resources = CreateResources(r),
                    starId = id
                });
            }
        }

        // planet ids of star s: (s - 1) * maxObjects + 1 ...; station ids come from SpaceGameInfo.GetCurObjectId (above them)
        public static uint GetObjectId(uint starId, int index)
        {
            // Example: star 2, index 3 gives 16 + 3 + 1 = 20; ZWorld.FindSpaceObject maps 20 back
            // to (20 - 1) / 16 + 1 = 2.
            return (starId - 1) * maxObjects + (uint)index + 1;
        }

        public int GetCountLandType(LandType landType)
        {
            return data.spaceObjects.FindAll(f => f.landType == landType).Count;
        }

        // name for a new station of this star
        public string GetName()
        {
            stationCount++;
            // stationCount lives only in this instance and starts at 0 with it. The number only
            // separates the names this instance hands out, and the letter is random.
            return data.name + " " + (char)('A' + rnd.Next(0, 26)) + stationCount;
        }

        public int GetTypeView(LandType landType)
        {
            // Returns one of the views 0 to 3 from the shared Random.
            return rnd.Next(0, 4);
        }

        static string CreateName(Random r)
        {
            string name = string.Empty;
            // Uses two or three syllables, then upper-cases the first letter: ka + mel gives
            // Kamel.
            int count = r.Next(2, 4);
            for (int i = 0; i < count; i++) name += syllables[r.Next(0, syllables.Length)];
            return char.ToUpper(name[0]) + name.Substring(1);
        }

        static float GetWaterPercent(LandType landType)
        {
            // Fire, asteroid and any other land type get no water.
            switch (landType)
            {
                case LandType.moderate: return 0.3f;
                case LandType.jungle: return 0.4f;
                case LandType.desert: return 0.05f;
                case LandType.acid: return 0.2f;
                default: return 0f;
            }
        }

        // every ore gets an entry (OreResources looks each one up)
        static List<SpaceObjectResource> CreateResources(Random r)
        {
            List<SpaceObjectResource> list = new List<SpaceObjectResource>();
            foreach (BlockInfoItem item in GameData.blockInfo.items)
            {
                // Richness lies in [0.2, 1.0). There is one entry per ore in blockInfo order, and
                // each one takes a draw from r.
                if (item.isOre) list.Add(new SpaceObjectResource { type = item.id, val = 0.2f + (float)r.NextDouble() * 0.8f });
            }
            return list;
        }
    }
}
