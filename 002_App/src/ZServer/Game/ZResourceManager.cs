/*
 * Grows and spreads planet resources over time. A batch pass, started by StartUpdate and driven by
 * UpdateResourceManager every 0.1 seconds, walks snapshots of grass and block positions 256 at a
 * time. Unfinished plants gain resources, faster with hydroponics or compost, while mature ones
 * scatter seed items underground, and crowded mature blocks lose health. PreInitResources runs the
 * same per-cell steps in full passes up front. Separate routines grow mountains and ore around
 * existing blocks and place and recount oil; every map change is broadcast through d.netUtil.
 */
using System;
using System.Collections.Generic;
using ZData;

namespace ZServer.Game
{
    public class ZResourceManager: BaseGameManager
    {
        /// <summary>
        /// Countdown to the next batch. It starts at 0, so the first update after a pass begins
        /// processes a batch at once.
        /// </summary>
        private float time;

        /// <summary>
        /// Collects the ids of all block types flagged isOre; UpdateMountains later spreads each of
        /// these types.
        /// </summary>
        public ZResourceManager(ZGameData d): base(d)
        {
            for (int i = 0; i < GameData.blockInfo.items.Count; i++)
            {
                if (GameData.blockInfo.items[i].isOre)
                    oreList.Add(GameData.blockInfo.items[i].id);
            }
        }

        /// <summary>
        /// Runs one batch per 0.1 seconds of accumulated dt while a pass is active. Leftover dt
        /// beyond one period is dropped, because time is reset to 0.1 rather than increased by it.
        /// </summary>
        public void UpdateResourceManager(float dt)
        {
            if (isUpdate)
            {
                time -= dt;
                if (time <= 0)
                {
                    time = 0.1f;
                    UpdateResources();
                }
            }
        }

        /// <summary>
        /// Positions handled per list in one batch. Example: 1000 grass positions need 4 batches,
        /// about 0.4 seconds. PreInitOil also divides land area by this value.
        /// </summary>
        private const int countUpdateBlocks = 256;

        private double startUpdateTime;
        private bool isUpdate = false;

        /// <summary>
        /// Snapshots taken when a pass starts; positions added to the map later are not seen until
        /// the next pass.
        /// </summary>
        private List<Vector2w> updateListGrass = new List<Vector2w>();
        private List<Vector2w> updateListBlocks = new List<Vector2w>();

        private int indexGrass = 0;
        private int indexBlock = 0;

        private List<int> oreList = new List<int>();

        /// <summary>
        /// Returns false only when a pass is already running. Without oxygen it returns true
        /// without starting a pass, so the result alone does not show whether a pass began.
        /// </summary>
        public bool StartUpdate()
        {
            if (isUpdate)
            {
                return false;
            }

            if (!d.map.IsOxygen())
                return true;

            startUpdateTime = Data.serverTime;
            isUpdate = true;

            var map = d.map;
            updateListGrass = map.GetGrassList();
            updateListBlocks = map.GetBlockList();
            indexGrass = 0;
            indexBlock = 0;
            return true;
        }

        /// <summary>
        /// Runs 100 full passes over grass and blocks, or 200 on jungle land. Both lists are
        /// fetched again each pass, so blocks created or deleted by earlier passes are included.
        /// </summary>
        public void PreInitResources()
        {
            Console.WriteLine("Start preinit resources");
            startUpdateTime = Data.serverTime;

            var map = d.map;

            int count = 100;
            if (d.spaceObject.landType == LandType.jungle)
                count = 200;
            for (int i1 = 0; i1 < count; i1++)
            {
                updateListGrass = map.GetGrassList();
                updateListBlocks = map.GetBlockList();
                for (int i = 0; i < updateListGrass.Count; i++)
                {
                    UpdateCellGrass(map, updateListGrass, i);
                }
                for (int i = 0; i < updateListBlocks.Count; i++)
                {
                    UpdateCellBlock(map, updateListBlocks, i);
                }
            }

            var t = Data.serverTime - startUpdateTime;
            Console.WriteLine("Done preinit resources " + t);
        }

        /// <summary>
        /// Both indexes advance together on every step, even past the end of their list, so the
        /// shorter list simply stops being processed. The pass ends once both have reached their
        /// counts. Example: 300 grass and 600 block positions take three batches, and the grass
        /// finishes during the second.
        /// </summary>
        private void UpdateResources()
        {
            var map = d.map;
            for (int i = 0; i < countUpdateBlocks; i++)
            {
                if (indexGrass < updateListGrass.Count)                    
                    UpdateCellGrass(map, updateListGrass, indexGrass);
                if (indexBlock < updateListBlocks.Count)
                    UpdateCellBlock(map, updateListBlocks, indexBlock);
                
                indexGrass++;
                indexBlock++;
            }

            if (indexGrass >= updateListGrass.Count && indexBlock>=updateListBlocks.Count)
            {
                isUpdate = false;
                var t = Data.serverTime - startUpdateTime;
                Console.WriteLine("Complete update resources " + t);
            }
        }

        /// <summary>
        /// A block at max level with max resources scatters seeds. It also loses one health if its
        /// type has a seed, GetUser for its cell returns 0, and at least three of its four
        /// neighbours hold blocks. At 0 health the deletion is broadcast before the map removal.
        /// Blocks that are not yet mature keep growing resources instead.
        /// </summary>
        private void UpdateCellBlock(Map map, List<Vector2w> updateList, int index)
        {
            if (map.Cells[updateList[index].x, updateList[index].y].Block != null)
            {
                var block = map.Cells[updateList[index].x, updateList[index].y].Block;
                var info = GameData.blockInfo[block.type];

                if (block.IsMaxLevel() && block.IsMaxRes())
                {
                    UpdateSeed(info, updateList[index], map);
                    if (info.seedId != -1 && d.map.GetUser(updateList[index]) == 0 && IsAroundBlocks(updateList[index]))
                    {
                        block.health--;
                        if (block.health <= 0)
                        {
                            d.netUtil.SendAllDeleteBlock(updateList[index], GameData.blockInfo[block.type].mapLevel);
                            d.map.DeleteBlock(updateList[index], GameData.blockInfo[block.type].mapLevel);
                        }
                        else
                        {
                            // Level 1 is sent here, while grass updates in GetManure send level 0.
                            d.netUtil.SendAllUpdateBlock(updateList[index], 1, block);
                        }
                    }
                }
                else
                {
                    UpdateBlockRes(info, map, block, updateList[index]);
                }
            }
        }

        /// <summary>
        /// Counts the orthogonal neighbours from Util.offset4 that are on the map and hold a Block;
        /// off-map neighbours count as empty. Returns true for three or four.
        /// </summary>
        private bool IsAroundBlocks(Vector2w pos)
        {
            int count = 0;
            for (int i = 0; i < 4; i++)
            {
                var p = pos + Util.offset4[i];
                if (d.map.IsMap(p) && d.map.Cells[p.x, p.y].Block!=null)
                {
                    count++;
                }
            }
            return count > 2;
        }

        /// <summary>
        /// Mature grass only scatters seeds; unlike blocks, it never loses health in this step.
        /// </summary>
        private void UpdateCellGrass(Map map, List<Vector2w> updateList, int index)
        {
            if (map.Cells[updateList[index].x, updateList[index].y].Grass != null)
            {
                var block = map.Cells[updateList[index].x, updateList[index].y].Grass;
                var info = GameData.blockInfo[block.type];

                if (block.IsMaxLevel() && block.IsMaxRes())
                {
                    UpdateSeed(info, updateList[index], map);
                }
                else
                {
                    UpdateBlockRes(info, map, block, updateList[index]);
                }
            }
        }

        /// <summary>
        /// Half the time, for types that have a seed, picks a cell offset by Range(0, 7) - 3 on
        /// each axis. If that cell's ground equals the seed item's biom, it adds one seed item
        /// underground that expires at the server time plus the item's Life().
        /// </summary>
        private void UpdateSeed(BlockInfoItem info, Vector2w pos, Map map)
        {
            if (info.seedId != -1 && d.Range(0, 1f) < 0.5f)
            {
                var p = new Vector2w(pos.x + d.Range(0, 7) - 3, 
                    pos.y + d.Range(0, 7) - 3);
                if (map.IsMap(p) && map.Cells[p.x, p.y].Ground == GameData.itemInfo[info.seedId].biom)
                {
                    map.AddUndergroundItem(p, info.seedId, 1, Data.serverTime + GameData.itemInfo[info.seedId].Life());
                }
            }
        }

        /// <summary>
        /// A growthRnd of 0 or less disables growth. Manure above 1 forces the roll to succeed and
        /// repeats AddResources that many times, broadcasting the cell after each success. Example:
        /// compost gives 2, so a plant with growthRnd 0.1 grows on every call with two AddResources
        /// attempts.
        /// </summary>
        private void UpdateBlockRes(BlockInfoItem info, Map map, Block block, Vector2w pos)
        {
            if (info.growthRnd > 0)
            {
                var manure = GetManure(map, pos);
                var chance = manure > 1 ? 1f : info.growthRnd;

                if (d.Range(0, 1f) < chance)
                {
                    for (int i = 0; i < manure; i++)
                    {
                        if (map.AddResources(block, d.statistics))
                        {
                            d.netUtil.SendAllUpdateCell(pos, map.Cells[pos.x, pos.y]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the growth multiplier for a cell. Hydroponic cells return GetHydroponics, and
        /// with a 1% chance per call their grass loses one health and is deleted at 0. Otherwise
        /// one compost item is consumed and the result is 2; with no compost it is 1. The compost
        /// is used up on every call, before the growth roll in UpdateBlockRes.
        /// </summary>
        private int GetManure(Map map, Vector2w pos)
        {
            if (map.IsHydroponics(pos))
            {
                if (d.Range(0, 1f) <  0.01f)
                {
                    Block grass = map.GetGrass(pos);
                    if (grass!=null)
                    {
                        grass.health--;
                        if (grass.health <= 0)
                        {
                            d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[grass.type].mapLevel);
                            d.map.DeleteBlock(pos, GameData.blockInfo[grass.type].mapLevel);
                        }
                        else
                        {
                            d.netUtil.SendAllUpdateBlock(pos, 0, grass);
                        }
                            
                    }
                }
                return map.GetHydroponics(pos);
            }
            else
            {
                if (map.Cells[pos.x, pos.y].underground != null)
                {
                    var item = map.Cells[pos.x, pos.y].underground.FindFirstItem(253); // компост
                    if (item != null)
                    {
                        item.count--;
                        if (item.count <= 0)
                        {
                            map.Cells[pos.x, pos.y].underground.Remove(item);
                        }
                        return 2;
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// Fifty rounds of UpdateMountains build up mountains before play.
        /// </summary>
        public void PreInitMountains()
        {
            for (int i = 0; i < 50; i++)
            {
                UpdateMountains();
            }
        }

        /// <summary>
        /// Acts only while map.IsAddMountains allows it. For each stonePos entry it tries one
        /// random cell offset by Range(-4, 5) on each axis. That cell must be on the map, have no
        /// block, have ground 1 and have no floor. Level 0 is cleared and the deletion broadcast
        /// before the stone block is added, counted with ChangeMountains and filled with resources.
        /// </summary>
        private void UpdateMountainsPos()
        {
            var map = d.map;
            if (map.IsAddMountains())
            {
                for (int i = 0; i < map.stonePos.Count; i++)
                {
                    var p = new Vector2w(d.Range(-4, 5), d.Range(-4, 5)) + map.stonePos[i].pos;
                    if (map.IsMap(p) && !map.IsBlock(p) && map.Cells[p.x, p.y].Ground == 1 && !map.IsFloor(p))
                    {
                        map.DeleteBlock(p, 0);
                        d.netUtil.SendAllDeleteBlock(p, 0);
                        var b = map.AddBlock(p, map.stonePos[i].type, d.statistics, true);
                        map.ChangeMountains(1);
                        SetMountainBlockRes(b);
                        d.netUtil.SendAllUpdateCell(p, map.Cells[p.x, p.y]);
                    }
                }
            }
        }

        /// <summary>
        /// Gives each level-0 resource an amount of Range(count / 2, count + 1), multiplied by 5 on
        /// desert or tundra. Example: count 10 draws from Range(5, 11), and a draw of 8 becomes 40
        /// on desert.
        /// </summary>
        private void SetMountainBlockRes(Block block)
        {
            int mul = 1;
            if (d.spaceObject.landType == LandType.desert || d.spaceObject.landType == LandType.tundra)
                mul = 5;
            for (int r = 0; r < GameData.blockInfo[block.type].levels[0].res.Count; r++)
            {
                var count = GameData.blockInfo[block.type].levels[0].res[r].count;
                var rndCount = d.Range(count / 2, count + 1)*mul;
                block.AddRes(GameData.blockInfo[block.type].levels[0].res[r].id, 
                    rndCount, d.statistics);
            }
        }

        /// <summary>
        /// Order matters here: stone spreads first and the mountain list is read afterwards, so new
        /// stones already count. Each mountain cell has a 20% chance to grow a base block onto a
        /// neighbour. A base block has a 5 in 1000 chance to become an ore chosen by oreResources,
        /// where -1 means no ore was picked. Finally, every ore block has a 10% chance to spread
        /// its type onto a neighbouring base block.
        /// </summary>
        public void UpdateMountains()
        {
            UpdateMountainsPos();

            var map = d.map;
            List<Vector2w> list = GetMountainsList();
            for (int i = 0; i < list.Count; i++)
            {
                if (map.IsAddMountains() && d.Range(0, 100) < 20)
                {
                    AddRandomAroundMountains(list[i]);                    
                }

                Block b = map.GetBlock(list[i]);
                if (b!= null && b.type == GetBaseBlock() && d.Range(0, 1000) < 5)
                {
                    var t = d.oreResources.GetRandomOre(d.rnd.NextDouble());
                    if (t != -1)
                    {
                        var block = map.AddBlock(list[i], t, d.statistics, true);
                        SetMountainBlockRes(block);
                        d.netUtil.SendAllUpdateCell(list[i], map.Cells[list[i].x, list[i].y]);
                    }
                }
            }
            for (int k = 0; k < oreList.Count; k++)
            {
                list = GetBlockList(oreList[k]);
                for (int i = 0; i < list.Count; i++)
                {
                    if (d.Range(0, 1000) < 100)
                    {
                        AddRandomAroundOre(oreList[k], list[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Picks one neighbour through Util.GetRandom4 and turns it into the ore only if it
        /// currently holds the base block. ChangeMountains is not called here.
        /// </summary>
        private void AddRandomAroundOre(int oreType, Vector2w pos)
        {
            var p = Util.GetRandom4(pos);
            var map = d.map;
            if (map.IsMap(p) && map.IsBlockType(p, GetBaseBlock()))
            {
                var block = map.AddBlock(p, oreType, d.statistics, true);
                SetMountainBlockRes(block);
                d.netUtil.SendAllUpdateCell(p, map.Cells[p.x, p.y]);
            }
        }

        /// <summary>
        /// Filters GetBlockList positions by block type. It reads Block.type without a null check,
        /// so every listed position is expected to hold a Block.
        /// </summary>
        List<Vector2w> GetBlockList(int t)
        {
            var map = d.map;
            var list = new List<Vector2w>();
            var blockList = map.GetBlockList();
            foreach (var b in blockList)
            {
                if (map.Cells[b.x, b.y].Block.type == t)
                {
                    list.Add(b);
                }
            }
            return list;
        }

        /// <summary>
        /// A mountain cell is one whose block is the land's base block or any ore type.
        /// </summary>
        List<Vector2w> GetMountainsList()
        {
            var map = d.map;
            var list = new List<Vector2w>();
            var blockList = map.GetBlockList();
            foreach (var b in blockList)
            {               
                if (map.Cells[b.x, b.y].Block.type == GetBaseBlock() || GameData.blockInfo[map.Cells[b.x, b.y].Block.type].isOre)
                {
                    list.Add(b);
                }
            }
            return list;
        }

        /// <summary>
        /// The base mountain block type depends on land type: desert and tundra each have their
        /// own, and all other land types share one.
        /// </summary>
        private int GetBaseBlock()
        {
            if (d.spaceObject.landType == LandType.desert)
                return 12;
            else if (d.spaceObject.landType == LandType.tundra)
                return 68;
            return 10;
        }

        /// <summary>
        /// Uses the same placement test as UpdateMountainsPos, but targets a random orthogonal
        /// neighbour and always places the base block.
        /// </summary>
        private void AddRandomAroundMountains(Vector2w pos)
        {
            var p = Util.GetRandom4(pos);
            var map = d.map;
            if (map.IsMap(p) && !map.IsBlock(p) && map.Cells[p.x, p.y].Ground == 1 && !map.IsFloor(p))
            {
                map.DeleteBlock(p, 0);
                d.netUtil.SendAllDeleteBlock(p, 0);
                var block = map.AddBlock(p, GetBaseBlock(), 
                    d.statistics, true );
                map.ChangeMountains(1);
                SetMountainBlockRes(block);
                d.netUtil.SendAllUpdateCell(p, map.Cells[p.x, p.y]);
            }
        }

        /// <summary>
        /// Skipped on river, ocean, mountains, desert and tundra land. It places land area /
        /// countUpdateBlocks oil blocks using integer division; for example, 10000 land cells give
        /// 39.
        /// </summary>
        public void PreInitOil()
        {
            if (d.spaceObject.landType == LandType.river 
                || d.spaceObject.landType == LandType.ocean 
                || d.spaceObject.landType == LandType.mountains 
                || d.spaceObject.landType == LandType.desert
                || d.spaceObject.landType == LandType.tundra)
                return;

            var map = d.map;
            var square = map.GetLandSquare();
            var count = square / countUpdateBlocks;

            for (int i = 0; i < count; i++)
            {
                AddRandomPosOil(map);
            }
        }

        /// <summary>
        /// Draws random in-map cells until one has no block, ground 1 and no floor. It then places
        /// one oil block there and fills it with resources the same way as mountain blocks.
        /// </summary>
        private void AddRandomPosOil(Map map)
        {
            while (true)
            {
                var pos = new Vector2w(d.Range(0, map.Size.x),
                    d.Range(0, map.Size.y));
                if (!map.IsBlock(pos) && map.Cells[pos.x, pos.y].Ground == 1 && !map.IsFloor(pos))
                {
                    var block = map.AddBlock(pos, 28, d.statistics, true); // oil
                    SetMountainBlockRes(block);
                    d.netUtil.SendAllUpdateCell(pos, map.Cells[pos.x, pos.y]);
                    return;
                }
            }
        }

        /// <summary>
        /// Uses the same land filter as PreInitOil and leaves the recount to map.CalcBlocks.
        /// </summary>
        public void UpdateOil()
        {
            if (d.spaceObject.landType == LandType.river
                || d.spaceObject.landType == LandType.ocean
                || d.spaceObject.landType == LandType.mountains
                || d.spaceObject.landType == LandType.desert
                || d.spaceObject.landType == LandType.tundra)
                return;

            d.map.CalcBlocks(28);
        }
    }
}
