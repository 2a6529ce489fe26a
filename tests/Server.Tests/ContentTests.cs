using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
            // Every test in this class reads GameData and ZSpeciesManager, so the constructor
            // prepares them before each test.
            TestWorld.Enter();
        }

        // As the code names them: "<table> <id or name>". slot: a vehicle's equipment slot and an item that fits it;
        // robot: the same on a robot; machine: a machine block with its recipes; flag, value: a block's, an item's field
        // set away from its default; module: a robot module's progModule; wild: a wild species' flag; ore: an ore
        // of a planet's land type; ability cargo: cargo1..cargo30; ability uids: the uids Unit reads.
        static readonly string[] named =
        {
            "block 14", "block 33", "block 115", "block 141", "block 144", "block 149", "block 151", "block 163", "block 164",
            "block 176", "block 177", "block 178", "block 179", "block meteorite", "block space_item", "block culinary_table",
            "block lab_table", "machine furnace",
            "item 8", "item 9", "item 144", "item 155", "item 191", "item 192", "item 193", "item 224", "item 238", "item 239",
            "item 253", "item 279", "item 281", "item 391", "item 392", "item 400", "item 401", "item 402", "item 403",
            "item 404", "item 418", "item 419", "item trade_scanner", "item tech_booster", "item station_module",
            "item planet_blocker", "item planetary_scanner", "item robot_control_panel",
            "craft iron_coal_powder", "craft powder",
            "slot engine", "slot fuel", "slot car_engine", "slot oxygen_generator", "slot item_collector", "slot ship_gun",
            "slot ship_ammo", "slot rocket_booster", "slot car_gun", "slot car_ammo",
            "robot processor", "robot module", "robot car_engine",
            "flag isFloor", "flag isOxygen", "flag isOxygenBlock", "flag isFreezing", "flag isCollector", "flag isAnnihilator",
            "flag isWaterMove", "value buildPlace", "value health", "value energyUnit", "value itemFuel",
            "module mining", "module refueling", "module farm", "module transfer", "module recycling", "module collector",
            "module robot_refuel", "wild isSilicon", "wild isFly", "ore fire", "ore acid", "ability cargo", "ability uids"
        };

        // Unit.IsAuto* and Unit.Get* (crit, mining, craft, durability, regeneration, attack, exp, double item, survival,
        // tech boost, hand mining)
        static readonly int[] abilityUids = Enumerable.Range(0, 4).Concat(Enumerable.Range(14, 32)).Concat(Enumerable.Range(56, 7)).ToArray();

        /// <summary>
        /// Each entry splits on a space into table and key. A key must never contain a space, or
        /// its second word is dropped.
        /// </summary>
        public static IEnumerable<object[]> Named() => named.Select(s => s.Split(' ')).Select(p => new object[] { p[0], p[1] });

        /// <summary>
        /// A field counts as set when its value differs from the one on a freshly constructed
        /// entry. A missing field gives false, so a misspelled name fails the test. The entry type
        /// needs a public parameterless constructor for Activator.CreateInstance.
        /// </summary>
        static bool IsSet(object entry, string field)
        {
            FieldInfo f = entry.GetType().GetField(field);
            return f != null && !Equals(f.GetValue(entry), f.GetValue(Activator.CreateInstance(entry.GetType())));
        }

        /// <summary>
        /// A slot fits when the holder has a slot of that type and some item claims that type with
        /// a size no larger than the slot's.
        /// </summary>
        static bool Fits(string slot, List<TransportSlotInfo> slots) =>
            slots.Exists(s => s.type == slot && GameData.itemInfo.items.Exists(i => i.transportSlot != null && i.transportSlot.Exists(t => t.type == slot && t.size <= s.size)));

        [Theory]
        [MemberData(nameof(Named))]
        public void EntryNamedByTheCodeIsThere(string table, string key)
        {
            bool isId = int.TryParse(key, out int id);
            switch (table)
            {
                // A block with no levels counts as missing, the same as an absent one.
                case "block": Assert.NotEmpty((isId ? GameData.blockInfo[id] : GameData.blockInfo[key]).levels); break;
                case "item": Assert.NotNull(isId ? GameData.itemInfo[id] : GameData.itemInfo[key]); break;
                case "craft": Assert.NotNull(GameData.craftInfo[key]); break;
                case "ability":
                    // The cargo abilities are looked up as cargo1..cargo30. None of their uids may
                    // fall in abilityUids.
                    if (key == "cargo") // looked up by name, on uids that Unit reads for nothing else
                        for (int c = 1; c <= 30; c++) Assert.DoesNotContain(GameData.abilityInfo[key + c].uid, abilityUids);
                    else foreach (int uid in abilityUids) Assert.NotNull(GameData.abilityInfo[uid]);
                    break;
                case "flag": Assert.Contains(GameData.blockInfo.items, b => IsSet(b, key)); break;
                case "value": Assert.Contains(GameData.itemInfo.items, i => IsSet(i, key)); break;
                case "module": Assert.Contains(GameData.itemInfo.items, i => i.progModule == key && i.transportSlot.Exists(t => t.type == "module")); break;
                case "wild": Assert.Contains(ZSpeciesManager.GetWildSpecies(), s => IsSet(s, key)); break;
                case "ore": Assert.Contains(GameData.blockInfo.items, b => b.isOre && b.IsLandType(Util.StringToLandType(key))); break;
                case "machine":
                    Assert.Contains(GameData.blockInfo.items, b => b.machine == key);
                    // A machine also needs at least one recipe at it with a single result.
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
                // A robot item's build names no block, so it is skipped here.
                if (item.IsBuild() && item.robot == null) Assert.NotNull(GameData.blockInfo[item.build]); // a robot is no block
                if (!string.IsNullOrEmpty(item.plant)) Assert.NotNull(GameData.blockInfo[item.plant]);
            }
            foreach (BlockInfoItem block in GameData.blockInfo.items) Assert.NotEmpty(block.levels);
            // Valid workbench names are a block's workbench, its machine, and a mixer's own name.
            // Null entries in the array never match, because only non-empty names are looked up.
            string[] workbenches = GameData.blockInfo.items.SelectMany(b => new[] { b.workbench, b.machine, b.isMixer ? b.name : null }).ToArray();
            foreach (CraftInfoItem craft in GameData.craftInfo.items)
            {
                if (!string.IsNullOrEmpty(craft.tech)) Assert.NotNull(GameData.techInfo[craft.tech]);
                if (!string.IsNullOrEmpty(craft.workbench)) Assert.Contains(craft.workbench, workbenches);
            }
            foreach (TechInfoItem tech in GameData.techInfo.items.Where(t => !string.IsNullOrEmpty(t.parent))) Assert.NotNull(GameData.techInfo[tech.parent]);
            foreach (AbilityInfoItem a in GameData.abilityInfo.items.Where(a => !string.IsNullOrEmpty(a.parent))) Assert.NotNull(GameData.abilityInfo[a.parent]);

            // Both robot species are checked alongside the wild ones. The domestication check
            // needs at least one tameable species among them.
            List<Species> species = ZSpeciesManager.GetWildSpecies().Append(ZSpeciesManager.GetRobotSpecies(0)).Append(ZSpeciesManager.GetRobotSpecies(1)).ToList();
            Assert.Contains(species, s => s.domestication > 0); // one that can be tamed
            foreach (Species s in species)
            {
                foreach (SpeciesDrop drop in s.drops) Assert.NotNull(GameData.itemInfo[drop.itemId]);
                if (s.domestication > 0) Assert.NotNull(GameData.itemInfo[s.domesticationItem]);
            }
            // A fixed seed makes the same 50 missions every run, so a failure reproduces. killBot
            // missions name neither a block nor an item.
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
