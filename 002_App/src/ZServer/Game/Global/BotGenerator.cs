/*
 * Counts the map's free bots (no owner, no robot, not domesticated) split into land and water by
 * IsWater. It then tops up each group from the wild species of the same kind. Each new bot gets a
 * random position on the map, is added to the game data and is sent out through netUtil. Station
 * maps are skipped.
 */
using System.Collections.Generic;
using ZData;

namespace ZServer.Game.Global
{
    // Keeps a map's wild bot population: about one bot per 512 cells of land and per 512 cells of water,
    // of the wild species that live there (water species: habitat over 0.6).
    public class BotGenerator
    {
        const int squarePerBot = 512;
        const int maxBotsPerCall = 30;

        LandType landType;
        int landSquare;
        int waterSquare;
        ZBotManager botManager;
        ZGameData d;

        public BotGenerator(LandType landType, int landSquare, int waterSquare, ZBotManager botManager, ZGameData d)
        {
            this.landType = landType;
            this.landSquare = landSquare;
            this.waterSquare = waterSquare;
            this.botManager = botManager;
            this.d = d;
        }

        public void ActionBotGenerator()
        {
            if (landType == LandType.station) return;
            List<Species> wild = ZSpeciesManager.GetWildSpecies();
            int land = 0, water = 0;
            foreach (Unit unit in d.unitList)
            {
                // Player units, robots and domesticated animals do not count toward the quota, so
                // taming a bot lets a new wild one spawn.
                if (unit.userId != 0 || unit.robot != null || unit.isDomestication) continue;
                if (IsWater(unit.species)) water++;
                else land++;
            }
            // Target minus current count, for example 5000 land cells gives 5000 / 512 = 9 and
            // with 4 bots present 5 are added; a surplus gives a negative count and the loop adds
            // nothing.
            AddBots(wild.FindAll(s => !IsWater(s)), landSquare / squarePerBot - land);
            AddBots(wild.FindAll(IsWater), waterSquare / squarePerBot - water);
        }

        static bool IsWater(Species species)
        {
            // Flying and silicon species never count as water, whatever their habitat.
            return !species.isFly && !species.isSilicon && species.habitat > 0.6f;
        }

        void AddBots(List<Species> species, int count)
        {
            if (species.Count == 0) return;
            // At most 30 per group per call, so a large deficit is filled over several calls.
            for (int i = 0; i < count && i < maxBotsPerCall; i++)
            {
                Unit unit = botManager.CreateBot(species[d.Range(0, species.Count)], true);
                d.SetRandomUnitPos(unit);
                d.AddUnit(unit);
                d.netUtil.SendAllVisibleUnit(unit, true, false);
            }
        }
    }
}
