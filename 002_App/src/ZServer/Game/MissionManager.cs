using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZData;

namespace ZServer.Game
{
    // The missions: a fixed chain, each done once in order (User.currentMission), then each month five missions
    // drawn from the monthly ones of data/game/missions.json (mine, craft, build or kill count of itemType).
    public static class MissionManager
    {
        public static List<Mission> missions = new List<Mission>();
        static List<Mission> monthly = new List<Mission>();

        static readonly MissionType[] chain =
        {
            MissionType.setTech, MissionType.getTree, MissionType.setPrivate, MissionType.setBed, MissionType.setResp,
            MissionType.setFurnace, MissionType.buildBoat, MissionType.createCulinary, MissionType.createMixture, MissionType.createCar
        };

        public static void Init()
        {
            missions = new List<Mission>();
            // The chain missions follow the order of chain, and each needs count 1 and gives
            // reward 1.
            foreach (MissionType t in chain)
                missions.Add(new Mission { type = t, count = 1, reward = 1 });
            // Throws if the file is missing.
            monthly = JsonConvert.DeserializeObject<List<Mission>>(File.ReadAllText("data/game/missions.json"));
        }

        public static Mission GetRandomMission(Random rnd)
        {
            // Throws on an empty monthly list. Each call draws independently, so repeated draws
            // may return the same mission.
            Mission m = monthly[rnd.Next(monthly.Count)];
            // Returns a new Mission, so the caller can change it without touching the template.
            return new Mission { type = m.type, itemType = m.itemType, count = m.count, reward = m.reward };
        }
    }
}
