/*
 * Init reads the save file if it exists, else the content file, and indexes every species by id in
 * dic. Every lookup and list goes through dic under lockData. CreateNewSpecies clones a parent,
 * gives it the next id, scales its traits and rewrites the whole data to the save file. From then
 * on Init reads that file, wild and robot lists included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZData;

namespace ZServer.Game.Global
{
    // The species of players (id 1, Unit's default), bots and robots. Content: data/game/species.json (wild: the
    // species the bot generator spawns; robots: species id per robot type);
    // with the species born in play it is kept in data/game/species_save.json, read instead when present.
    public static class ZSpeciesManager
    {
        class SpeciesData
        {
            public List<uint> wild = new List<uint>();
            public List<uint> robots = new List<uint>();
            public List<Species> species = new List<Species>();
        }

        const string contentPath = "data/game/species.json";
        const string savePath = "data/game/species_save.json";
        static SpeciesData data = new SpeciesData();
        static Dictionary<uint, Species> dic = new Dictionary<uint, Species>();
        static readonly Random rnd = new Random();
        static readonly object lockData = new object();

        public static void Init()
        {
            data = JsonConvert.DeserializeObject<SpeciesData>(File.ReadAllText(File.Exists(savePath) ? savePath : contentPath));
            // Dictionary.Add throws on a repeated species id in the file.
            dic = new Dictionary<uint, Species>();
            foreach (Species s in data.species)
                dic.Add(s.id, s);
        }

        public static Species GetSpecies(uint id)
        {
            lock (lockData)
            {
                return dic.TryGetValue(id, out Species s) ? s : null;
            }
        }

        public static int GetSpeciesCount()
        {
            lock (lockData)
            {
                return dic.Count;
            }
        }

        public static Species GetRobotSpecies(int robotType)
        {
            lock (lockData)
            {
                // The type is clamped to the list, so with three robot entries type 7 uses the
                // third and type -1 the first.
                return dic[data.robots[Math.Clamp(robotType, 0, data.robots.Count - 1)]];
            }
        }

        public static List<Species> GetWildSpecies()
        {
            lock (lockData)
            {
                // Every wild id must name a loaded species, since dic[id] throws on a missing key.
                return data.wild.ConvertAll(id => dic[id]);
            }
        }

        public static List<uint> GetChildSpecies(uint id)
        {
            lock (lockData)
            {
                List<uint> list = new List<uint>();
                foreach (Species s in data.species)
                {
                    if (s.parent == id) list.Add(s.id);
                }
                return list;
            }
        }

        // A child species of parent: its traits changed by up to 20%.
        public static uint CreateNewSpecies(Species parent)
        {
            lock (lockData)
            {
                // The JSON round trip gives a deep copy, so mutating s leaves the parent as it
                // was.
                Species s = JsonConvert.DeserializeObject<Species>(JsonConvert.SerializeObject(parent));
                uint maxId = 0;
                // The new id is the highest id plus one, for example 41 after ids 1 to 40.
                foreach (uint key in dic.Keys)
                {
                    if (key > maxId) maxId = key;
                }
                s.id = maxId + 1;
                s.parent = parent.id;
                s.generation = parent.generation + 1;
                s.health *= Mutation();
                s.energy *= Mutation();
                s.satiety *= Mutation();
                s.damage *= Mutation();
                s.speedMove *= Mutation();
                // Aggression, habitat and nutrition stay within 0 to 1, for example habitat 0.9 ×
                // 1.15 = 1.035 becomes 1. Health, energy, satiety, damage and speed can drift
                // without bound over generations.
                s.aggression = Math.Clamp(s.aggression * Mutation(), 0f, 1f);
                s.habitat = Math.Clamp(s.habitat * Mutation(), 0f, 1f);
                s.nutrition = Math.Clamp(s.nutrition * Mutation(), 0f, 1f);
                data.species.Add(s);
                dic.Add(s.id, s);
                File.WriteAllText(savePath, JsonConvert.SerializeObject(data));
                return s.id;
            }
        }

        static float Mutation()
        {
            // A factor in [0.8, 1.2).
            return 0.8f + (float)rnd.NextDouble() * 0.4f;
        }
    }
}
