/*
 * Loads all static design tables from JSON files in a data/game/ folder relative to the working
 * directory: first every file is deserialised, then the tables are initialised in dependency
 * order.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZData
{
    // Static game-design tables, read from data/game/*.json by Load().
    public static class GameData
    {
        const string path = "data/game/";

        public static ItemInfo itemInfo = new ItemInfo();
        public static BlockInfo blockInfo = new BlockInfo();
        public static CraftInfo craftInfo = new CraftInfo();
        public static TechInfo techInfo = new TechInfo();
        public static AbilityInfo abilityInfo = new AbilityInfo();

        public static void Load()
        {
            itemInfo = Read<ItemInfo>("items.json");
            blockInfo = Read<BlockInfo>("blocks.json");
            craftInfo = Read<CraftInfo>("crafts.json");
            techInfo = Read<TechInfo>("techs.json");
            abilityInfo = Read<AbilityInfo>("abilities.json");

            // itemInfo is initialised first because BlockInfo and CraftInfo resolve item names
            // through it.
            itemInfo.Init();
            blockInfo.Init(itemInfo);
            craftInfo.Init(itemInfo);
            techInfo.Init();
            abilityInfo.Init();
        }

        static T Read<T>(string fileName)
        {
            // A missing file throws, leaving the tables read before it replaced but not yet
            // initialised.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path + fileName));
        }
    }
}
