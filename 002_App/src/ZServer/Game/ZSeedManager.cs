/*
 * Turns seed items buried in map cells into plants. On a planet with oxygen, UpdateSeeds scans
 * every cell's underground inventory and rolls each unit of each plantable item. The most often
 * rolled type is planted when the cell's layers allow it. The changed cell is then broadcast
 * through d.netUtil, and the number of plants grown is logged.
 */
using System;
using System.Collections.Generic;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game
{
    public class ZSeedManager: BaseGameManager
    {
        public ZSeedManager(ZGameData d): base(d)
        {
        }

        /// <summary>
        /// Counts every call, including those that return early, for the log line.
        /// </summary>
        private int periodCount = 0;
        public void UpdateSeeds()
        {
            periodCount++;
            var map = d.map;
            if (!d.map.IsOxygen())
                return;

            bool isBirthAnimalPlanet = false;
            // On the start map there is a 10 in 240 chance per call to go on even when
            // map.IsAddPlant reports no room.
            if (d.GetMapId() == SpaceGameInfo.data.startMapId)
                isBirthAnimalPlanet = d.Range(0, 240) < 10;
            // если нет новых позвоночных и нет пкустого места - выход
            if (!isBirthAnimalPlanet && !map.IsAddPlant())
                return;

            int count = 0;
            for (int x = 0; x < map.Size.x; x++)
            {
                for (int y = 0; y < map.Size.y; y++)
                {
                    if (map.Cells[x, y].underground != null)
                    {
                        Inventory inventory = map.Cells[x, y].underground;
                        Vector2w pos = new Vector2w(x, y);

                        // On mountains land, only hydroponic cells can grow plants.
                        if (d.spaceObject.landType == LandType.mountains
                            && !map.IsHydroponics(pos) )
                        {
                            continue;
                        }

                        // Each unit of a plantable item enters the candidate list with seedChance
                        // percent: 50 on arable cells and 10 elsewhere. Example: 4 units of one
                        // seed on arable ground add about 2 entries.
                        List<int> items = new List<int>();
                        int seedChance = 10;
                        if (map.IsArable(pos))
                            seedChance = 50;
                        for (int i = 0; i < inventory.items.Count; i++)
                        {
                            if (!string.IsNullOrEmpty(GameData.itemInfo[inventory.items[i].type].plant))
                            {
                                for (int r = 0; r < inventory.items[i].count; r++)
                                {
                                    if (d.Range(0, 100) < seedChance)
                                        items.Add(inventory.items[i].type);
                                }
                            }
                        }

                        // если есть предметы из семян
                        if (items.Count > 0)
                        {                            
                            // самый распространенный тип будет выращен
                            Dictionary<int, int> seeds = new Dictionary<int, int>();
                            for (int i = 0; i < items.Count; i++)
                            {
                                if (!seeds.ContainsKey(items[i]))
                                    seeds.Add(items[i], 0);
                                seeds[items[i]]++;
                            }
                            int seedType = 0;
                            int countSeeds = 0;
                            // The strictly-greater test keeps the first type seen when counts tie.
                            // Because items.Count is above 0, some type has a count of at least 1,
                            // so seedType is always set from the dictionary.
                            foreach (var s in seeds)
                            {
                                if (s.Value > countSeeds)
                                {
                                    countSeeds = s.Value;
                                    seedType = s.Key;
                                }
                            }

                            var info = GameData.blockInfo[GameData.itemInfo[seedType].plant];

                            // A level 0 plant needs a cell with no grass and no lockDown block. A
                            // level 1 plant needs no block and either no floor or a hydroponic
                            // one. Moss prevents planting at either level.
                            bool isUpdate = true;
                            if (info.mapLevel == 0  )
                            {
                                if (map.IsGrass(pos))
                                    isUpdate = false;
                                else if (map.IsBlock(pos))
                                {
                                    if (GameData.blockInfo[map.Cells[x, y].Block.type].lockDown)
                                        isUpdate = false;
                                }
                            }
                            if (info.mapLevel == 1 && (map.IsBlock(pos) || (map.IsFloor(pos) && !map.IsHydroponics(pos))))
                                isUpdate = false;
                            if (map.IsMoss(pos))
                                isUpdate = false;

                            if (isUpdate)
                            {
                                count++;
                                // All plantable items in the cell are removed, not only the
                                // winning type.
                                inventory.items.RemoveAll(f => !string.IsNullOrEmpty(GameData.itemInfo[f.type].plant));
                                map.AddBlock(pos, info.id, d.statistics, false);
                                // On arable cells that are not hydroponic, level 0 is cleared
                                // after planting.
                                if (map.IsArable(pos) && !map.IsHydroponics(pos))
                                    map.DeleteBlock(pos, 0);
                                d.netUtil.SendAllUpdateCell(pos, map.Cells[pos.x, pos.y]);
                            }
                        }
                    }
                }
            }
            Console.WriteLine(periodCount + ". Grown plants " + count);
        }
    }
}
