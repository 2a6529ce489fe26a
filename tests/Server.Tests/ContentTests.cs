using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZData;
using ZServer;
using ZServer.Game;
using ZServer.Game.Global;

namespace Server.Tests
{
    // The shipped content (002_App/data) loads as at the start, and holds what the code names.
    public class ContentTests
    {
        public ContentTests()
        {
            TestWorld.Enter();
        }

        // As the code names them: "<table> <id or name>". slot: a vehicle's equipment slot and an item that fits it;
        // robot: the same on a robot; machine: a machine block with its recipes.
        static readonly string[] named =
        {
            "block 33", "block meteorite", "block space_item", "block culinary_table", "block lab_table", "machine furnace",
            "item 155", "item 191", "item 224", "item 238", "item 239", "item 279", "item 418", "item 419", "item trade_scanner",
            "item tech_booster", "item station_module", "item planet_blocker", "item robot_control_panel",
            "craft iron_coal_powder", "craft powder",
            "slot engine", "slot fuel", "slot car_engine", "slot oxygen_generator", "slot item_collector", "slot ship_gun",
            "slot ship_ammo", "slot rocket_booster", "slot car_gun", "slot car_ammo",
            "robot processor", "robot module", "robot car_engine"
        };

        public static IEnumerable<object[]> Named() => named.Concat(Enumerable.Range(1, 30).Select(c => "ability cargo" + c))
            .Select(s => s.Split(' ')).Select(p => new object[] { p[0], p[1] });

        static bool Fits(string slot, List<TransportSlotInfo> slots) =>
            slots.Exists(s => s.type == slot && GameData.itemInfo.items.Exists(i => i.transportSlot != null && i.transportSlot.Exists(t => t.type == slot && t.size <= s.size)));

        [Theory]
        [MemberData(nameof(Named))]
        public void EntryNamedByTheCodeIsThere(string table, string key)
        {
            bool isId = int.TryParse(key, out int id);
            switch (table)
            {
                case "block": Assert.NotEmpty((isId ? GameData.blockInfo[id] : GameData.blockInfo[key]).levels); break;
                case "item": Assert.NotNull(isId ? GameData.itemInfo[id] : GameData.itemInfo[key]); break;
                case "craft": Assert.NotNull(GameData.craftInfo[key]); break;
                case "ability": Assert.NotNull(GameData.abilityInfo[key]); break;
                case "machine":
                    Assert.Contains(GameData.blockInfo.items, b => b.machine == key);
                    Assert.Contains(GameData.craftInfo.items, c => c.workbench == key && c.res.Count == 1);
                    break;
                case "slot": Assert.Contains(GameData.blockInfo.items, b => b.transport != null && Fits(key, b.transport.equipment)); break;
                case "robot": Assert.Contains(GameData.itemInfo.items, i => i.robot != null && Fits(key, i.robot.equipment)); break;
                default: Assert.Fail(table); break;
            }
        }

        // Program.Main's start from the shipped files; then the names and ids one entry gives for another are found
        [Fact]
        public void TablesLoadAsAtTheStartAndTheirReferencesAreFound()
        {
            Assert.NotNull(ZSpeciesManager.GetSpecies(new Unit().speciesId)); // a new player's

            foreach (ItemInfoItem item in GameData.itemInfo.items)
            {
                if (item.IsBuild() && item.robot == null) Assert.NotNull(GameData.blockInfo[item.build]); // a robot is no block
                if (!string.IsNullOrEmpty(item.plant)) Assert.NotNull(GameData.blockInfo[item.plant]);
            }
            foreach (BlockInfoItem block in GameData.blockInfo.items) Assert.NotEmpty(block.levels);
            string[] workbenches = GameData.blockInfo.items.SelectMany(b => new[] { b.workbench, b.machine, b.isMixer ? b.name : null }).ToArray();
            foreach (CraftInfoItem craft in GameData.craftInfo.items)
            {
                if (!string.IsNullOrEmpty(craft.tech)) Assert.NotNull(GameData.techInfo[craft.tech]);
                if (!string.IsNullOrEmpty(craft.workbench)) Assert.Contains(craft.workbench, workbenches);
            }
            foreach (TechInfoItem tech in GameData.techInfo.items.Where(t => !string.IsNullOrEmpty(t.parent))) Assert.NotNull(GameData.techInfo[tech.parent]);
            foreach (AbilityInfoItem a in GameData.abilityInfo.items.Where(a => !string.IsNullOrEmpty(a.parent))) Assert.NotNull(GameData.abilityInfo[a.parent]);

            List<Species> species = ZSpeciesManager.GetWildSpecies().Append(ZSpeciesManager.GetRobotSpecies(0)).Append(ZSpeciesManager.GetRobotSpecies(1)).ToList();
            Assert.Contains(species, s => s.domestication > 0); // one that can be tamed
            foreach (Species s in species)
            {
                foreach (SpeciesDrop drop in s.drops) Assert.NotNull(GameData.itemInfo[drop.itemId]);
                if (s.domestication > 0) Assert.NotNull(GameData.itemInfo[s.domesticationItem]);
            }
            Random rnd = new Random(1);
            for (int i = 0; i < 50; i++)
            {
                Mission m = MissionManager.GetRandomMission(rnd);
                if (m.type == MissionType.build) Assert.NotNull(GameData.blockInfo[m.itemType]);
                else if (m.type != MissionType.killBot) Assert.NotNull(GameData.itemInfo[m.itemType]);
            }
        }
    }
}
