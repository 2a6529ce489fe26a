/*
 * Keeps a map's cells, gas, oxygen, pollution growth and user territory up to date, mostly by
 * spreading full-map scans across many calls. StartUpdate and StartUpdateFast each arm a row-major
 * cursor that UpdateMapManager advances 64 cells per step: the slow scan at most once per 0.1 of
 * dt, the fast scan on every call. A running scan ignores further start requests.
 * StartUpdateOxygen and UpdOxygen recompute oxygen through a five-phase state machine over two
 * scratch buffers. UpdatePollution, UpdateMap and UpdateUserMap each do their whole work in one
 * call and broadcast cell changes as they make them.
 */
using System.Collections.Generic;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game
{
    public class ZMapManager : BaseGameManager
	{
        public ZMapManager(ZGameData d) : base(d) { }

        /// <summary>
        /// This countdown drives only the slow scan; the fast scan has no timer.
        /// </summary>
        float time = 0f;

        /// <summary>
        /// Row-major cursors: x advances first and wraps to the next row at Size.x, and a scan ends
        /// when y passes Size.y.
        /// </summary>
        Vector2w curPos;
        Vector2w curPosFast;

        /// <summary>
        /// Cells visited per step by either scan. On a 256x256 map (65536 cells), a full slow pass
        /// takes 1024 steps, about 102 seconds at one step per 0.1 of dt.
        /// </summary>
        private const int countUpdate = 64;

        bool isUpdate = false;
        bool isUpdateFast = false;
        bool isUpdateOxygen = false;

        /// <summary>
        /// Current phase of the oxygen recompute, from 0 to 4; UpdOxygen switches on it.
        /// </summary>
        int stepOxygenUpdate = 0;

        /// <summary>
        /// Scratch buffers, allocated once at the map size seen by the first StartUpdateOxygen.
        /// oxygenMapTemp2 holds the input snapshot and oxygenMapTemp holds the averaged result.
        /// </summary>
        float[,] oxygenMapTemp = null;
        float[,] oxygenMapTemp2 = null;
        Vector2w oxygenPos = new Vector2w();
        /// <summary>
        /// Cells processed per UpdOxygen call in the cell-by-cell phases; a 256x256 map needs 16
        /// calls per phase.
        /// </summary>
        int oxygenCountCellUpdate = 4096;

        public void StartUpdate()
        {
            if (isUpdate) {
                Tools.Log("logs/game_error" + d.spaceObject.id.ToString() + ".txt", "update map not complete");
                //do nothing - not complite
            } else {
                // Resetting the cursor here is what lets a finished scan restart, because the scan
                // itself never rewinds.
                curPos = new Vector2w(0, 0);
                isUpdate = true;
            }
        }

        public void StartUpdateFast()
        {
            if (isUpdateFast) {
                //do nothing - not complite
            } else {
                curPosFast = new Vector2w(0, 0);
                isUpdateFast = true;
            }
        }

        public void UpdateMapManager(float dt)
        {
            if (isUpdate) {
                time -= dt;
                if (time <= 0f) {
                    time = 0.1f; //10 tik per sec
                    UpdateMapCell();
                }
            }
            if (isUpdateFast) {
                UpdateMapCellFast();
            }
        }

        private void UpdateMapCell()
        {
            // Visits up to 64 cells. Passing the end of the last row stops the scan mid-batch and
            // clears isUpdate, so StartUpdate can begin the next pass.
            for (int i = 0; i < countUpdate; i++) {
                UpdateCell(curPos);
                curPos.x++;
                if (curPos.x >= d.map.Size.x) {
                    curPos.x = 0;
                    curPos.y++;
                    if (curPos.y >= d.map.Size.y) {
                        isUpdate = false;
                        return;
                    }
                }
            }
        }

        private void UpdateCell(Vector2w pos)
        {
            MapCell cell = d.map.Cells[pos.x, pos.y];
            if (cell.underground != null) {
                cell.underground.DeleteOldItems(Data.serverTime);
                // Expired items are dropped first. Only one excess item is then removed per visit,
                // so a cell holding 20 items needs several passes to get down to 16.
                if (cell.underground.items.Count > 16) {   //limited items from roll (count max = 16 items)
                    cell.underground.items.RemoveAt(0);
                }
            }
            if (cell.containerInventory != null) cell.containerInventory.DeleteOldItems(Data.serverTime);
            if (cell.groundInventory != null) {
                bool isUpdateInventory = false;
                // Ground inventory is broadcast only when trimming or expiry actually changed it.
                if (cell.groundInventory.items.Count > 16) {   //limited items from roll (count max = 16 items)
                    cell.groundInventory.items.RemoveAt(0);
                    isUpdateInventory = true;
                }
                if(cell.groundInventory.DeleteOldItems(Data.serverTime)) {
                    isUpdateInventory = true;
                }
                if (isUpdateInventory) d.netUtil.SendAllUpdateCell(pos, cell);
            }
            if (cell.machine != null) {
                bool isUpdItems = false;
                // Expired fuel, material and product slots are cleared. The connected user is sent
                // the machine only if something was cleared and they are still connected to this
                // position.
                if (cell.machine.itemFuel != null) {
                    if (cell.machine.itemFuel.life < Data.serverTime) {
                        cell.machine.itemFuel = null;
                        isUpdItems = true;
                    }
                }
                if (cell.machine.itemMaterial != null) {
                    if (cell.machine.itemMaterial.life < Data.serverTime) {
                        cell.machine.itemMaterial = null;
                        isUpdItems = true;
                    }
                }
                if (cell.machine.itemProduct != null) {
                    if (cell.machine.itemProduct.life < Data.serverTime) {
                        cell.machine.itemProduct = null;
                        isUpdItems = true;
                    }
                }
                if (isUpdItems && cell.machine.connectUserId != 0 && d.UserConnectMachine(cell.machine.connectUserId, pos))
                    d.SendMsg(cell.machine.connectUserId, new MsgServerMachine(cell.machine.connectUserId, cell.machine, pos));
            }
            // Box transport and shop storage only lose expired items; nothing is broadcast for
            // them.
            if (cell.Box != null && cell.Box.transport != null && cell.Box.transport.Inventory != null) {
                cell.Box.transport.Inventory.DeleteOldItems(Data.serverTime);
            }
            if (cell.Box != null && cell.Box.shop != null && cell.Box.shop.storage != null) {
                cell.Box.shop.storage.DeleteOldItems(Data.serverTime);
            }
            // An arable cell that is not hydroponics loses its level-0 block when d.Range(0, 100)
            // returns below 10.
            if (d.map.IsArable(pos) && !d.map.IsHydroponics(pos)) {
                if (d.Range(0, 100) < 10) {
                    d.map.DeleteBlock(pos, 0);
                    d.netUtil.SendAllDeleteBlock(pos, 0);
                }
            }
            // On cells with no owning user, a type-7 block at level 1 is removed when the roll is
            // below 5.
            if (d.map.GetUser(pos) == 0) {
                if (cell.Block != null && cell.Block.type == 7) {   //Tree
                    if (d.Range(0, 100) < 5) {
                        d.map.DeleteBlock(pos, 1);
                        d.netUtil.SendAllDeleteBlock(pos, 1);
                    }
                }
            }
        }

        private void UpdateMapCellFast()
        {
            // Uses the same cursor walk as UpdateMapCell, but runs on every UpdateMapManager call.
            for (int i = 0; i < countUpdate; i++) {
                UpdateCellFast(curPosFast);
                curPosFast.x++;
                if (curPosFast.x >= d.map.Size.x) {
                    curPosFast.x = 0;
                    curPosFast.y++;
                    if (curPosFast.y >= d.map.Size.y) {
                        isUpdateFast = false;
                        return;
                    }
                }
            }
        }

        private void UpdateCellFast(Vector2w pos)
        {
            MapCell cell = d.map.Cells[pos.x, pos.y];
            if (cell.Block != null && cell.containerInventory != null) {
                // An engine block burns one fuel item per visit, and only if that item's whole
                // energy fits in the reserve. With a reserve of 1000 and 900 stored, an item worth
                // 200 is left in place.
                if (GameData.blockInfo[cell.Block.type].isEngine) {        //use fuel
                    Item item = cell.containerInventory.GetFirstItem();
                    if (item != null) {
                        ItemInfoItem info = GameData.itemInfo[GameData.blockInfo[cell.Block.type].name];
                        if (info.engineFuel.IsFuel(item.type)) {
                            float maxE = info.rocketEngine.energyReserve;
                            float curE = GameData.itemInfo[item.type].energy;
                            if (cell.energy + curE <= maxE) {
                                cell.energy += curE;
                                cell.containerInventory.DeleteItem(item.type, 1);
                            }
                        }
                    }
                } else if (cell.Block.type == 163) {    //collider
                    Item item = cell.containerInventory.GetFirstItem();
                    if (item != null && GameData.itemInfo[item.type].energy > 0 
                        && GameData.itemInfo[item.type].energy + cell.energy < 800000f) {
                        int count = (int)((800000f - cell.energy) / GameData.itemInfo[item.type].energy);
                        if (item.count < count) count = item.count;
                        float energy = GameData.itemInfo[item.type].energy * count;
                        cell.energy += energy;
                        cell.containerInventory.DeleteItem(item.type, count);
                        d.netUtil.SendAllUpdateCell(pos, cell);
                    }
                }
            }
        }

        public void UpdateUserMap()
        {
            foreach (var v in d.users)
            {
                Unit u = d.GetUnit(v.Value);
                bool updateUser = false;
                // Territory 0 never expires. The others are removed once their time has passed,
                // and i steps back after RemoveAt so the entry that slid into slot i is still
                // checked.
                for (int i = 0; i < v.Value.userTerritories.Count; i++) {
                    if (i == 0)
                    {
                        continue;
                    } else {
                        if (v.Value.userTerritories[i].time < Data.serverTime) {
                            v.Value.userTerritories.RemoveAt(i);
                            i--;
                            updateUser = true;
                        }
                    }
                }
                // A user is resent only when a territory was dropped, but the global record is
                // updated for every user on every call.
                if (updateUser) v.Value.SendMsg(new MsgServerUser(v.Key, new UserData(v.Value)));
                ZGlobalUser.UpdateInfo(v.Key, Data.serverTime, d.GetUserLevel(u), v.Value.userTerritories);
                
            }

            List<Vector2w> posList = d.map.GetUserList();
            for(int i = 0; i < posList.Count; i++) {
                // GetUserList positions are multiplied by 8 to get the cell whose owner is read.
                Vector2w p = new Vector2w(posList[i].x * 8, posList[i].y * 8);
                uint userId = d.map.GetUser(p);
                // Land that the global record reports as dead is cleared from the map and from all
                // clients. If its owner is in d.users, their territory list is trimmed and resent
                // too.
                if (ZGlobalUser.CheckDeadUserLand(userId, d.GetMapId(), posList[i], Data.serverTime)) {
                    Tools.LogData("logs/delete_land" + d.spaceObject.id.ToString() + ".txt", "user=" + userId.ToString() + " map=" + d.GetMapId().ToString() + " p=" + posList[i]);
                    d.map.DeleteUserMap(posList[i]);
                    d.netUtil.SendAllUpdateUserTerritoryDel(posList[i], p);
                    if(d.users.ContainsKey(userId)) {
                        d.users[userId].DelTerritoryes(d.spaceObject.id, posList[i]);
                        d.users[userId].SendMsg(new MsgServerUser(userId, new UserData(d.users[userId])));
                    }
                }
            }
        }

        public void StartUpdateOxygen()
        {
            // No recompute starts when d.IsOxygenMap() is true or when one is already in progress.
            if (d.IsOxygenMap()) return;
            if (isUpdateOxygen) return;
            isUpdateOxygen = true;
            stepOxygenUpdate = 0;
            oxygenPos = new Vector2w(0, 0);

            if(oxygenMapTemp == null) oxygenMapTemp = new float[d.map.Size.x, d.map.Size.y];
            if (oxygenMapTemp2 == null) oxygenMapTemp2 = new float[d.map.Size.x, d.map.Size.y];
        }

        public void UpdOxygen()
        {
            if (!isUpdateOxygen) return;
            // Phase 0 copies the live oxygen of every cell into oxygenMapTemp2. Phase 1 is tested
            // with a separate if, so when phase 0 finishes mid-call, phase 1 starts in the same
            // call from the reset cursor.
            if (stepOxygenUpdate == 0) {
                //copy current oxygen
                for (int i = 0; i < oxygenCountCellUpdate; i++) {
                    oxygenMapTemp2[oxygenPos.x, oxygenPos.y] = d.map.GetOxygen(oxygenPos);
                    oxygenPos.x++;
                    if (oxygenPos.x >= d.map.Size.x) {
                        oxygenPos.x = 0;
                        oxygenPos.y++;
                        if (oxygenPos.y >= d.map.Size.y) {
                            stepOxygenUpdate++;
                            oxygenPos.Set(0, 0);
                            break;
                        }
                    }
                }
            }
            if (stepOxygenUpdate == 1) {
                //copy part one
                for (int i = 0; i < oxygenCountCellUpdate; i++) {
                    Block block = d.map.GetBlock(oxygenPos);
                    // Every cell in the 3x3 around a block whose info has isOxygen is set to 1 in
                    // the snapshot, except cells where IsOxygenBlock holds.
                    if(block != null && GameData.blockInfo[block.type].isOxygen) {
                        for(int y = 0; y < 3; y++) {
                            for(int x = 0; x < 3; x++) {
                                Vector2w p = new Vector2w(oxygenPos.x + x - 1, oxygenPos.y + y - 1);
                                if (d.map.IsMap(p)) {
                                    if(!d.map.IsOxygenBlock(p)) oxygenMapTemp2[p.x, p.y] = 1f;
                                }
                            }
                        }
                    }
                    oxygenPos.x++;
                    if (oxygenPos.x >= d.map.Size.x) {
                        oxygenPos.x = 0;
                        oxygenPos.y++;
                        if (oxygenPos.y >= d.map.Size.y) {
                            stepOxygenUpdate++;
                            oxygenPos.Set(0, 0);
                            break;
                        }
                    }
                }
            } else if (stepOxygenUpdate == 2) {
                //copy part two
                for (int x = 0; x < d.map.Size.x; x++) {
                    // Phase 2 runs in a single call and sets every edge cell of the snapshot to
                    // -10, which lowers the averages of the cells next to it.
                    oxygenMapTemp2[x, 0] = -10f;
                    oxygenMapTemp2[x, d.map.Size.y - 1] = -10f;
                }
                for (int y = 0; y < d.map.Size.y; y++) {
                    oxygenMapTemp2[0, y] = -10f;
                    oxygenMapTemp2[d.map.Size.x - 1, y] = -10f;
                }
                stepOxygenUpdate++;
            } else if (stepOxygenUpdate == 3) {
                //calculate
                for (int i = 0; i < oxygenCountCellUpdate; i++) {
                    // Each non-oxygen-block cell becomes the mean of the snapshot over its 3x3
                    // neighbours that are on the map and not oxygen blocks. The cell itself always
                    // qualifies, so count is at least 1. Example: eight cells at 1 and one edge
                    // cell at -10 give (8 - 10) / 9, about -0.22. Reading one buffer while writing
                    // the other keeps this pass's results out of its own averages.
                    if (!d.map.IsOxygenBlock(oxygenPos)) {
                        int count = 0;
                        float val = 0f;
                        for (int x = 0; x < 3; x++) {
                            for (int y = 0; y < 3; y++) {
                                Vector2w p = new Vector2w(oxygenPos.x + x - 1, oxygenPos.y + y - 1);
                                if (d.map.IsMap(p)) {
                                    if (!d.map.IsOxygenBlock(p)) {
                                        val += oxygenMapTemp2[p.x, p.y];
                                        count++;
                                    }
                                }
                            }
                        }
                        oxygenMapTemp[oxygenPos.x, oxygenPos.y] = val / count;
                    }
                    oxygenPos.x++;
                    if (oxygenPos.x >= d.map.Size.x) {
                        oxygenPos.x = 0;
                        oxygenPos.y++;
                        if (oxygenPos.y >= d.map.Size.y) {
                            stepOxygenUpdate++;
                            oxygenPos.Set(0, 0);
                            break;
                        }
                    }
                }
            } else if (stepOxygenUpdate == 4) {
                //copy part two
                for (int i = 0; i < oxygenCountCellUpdate; i++) {
                    // Phase 4 writes the averages back to the map, skipping oxygen-block cells.
                    // The cursor is left where it stopped, and StartUpdateOxygen resets it.
                    if (!d.map.IsOxygenBlock(oxygenPos)) {
                        d.map.SetOxygen(oxygenPos, oxygenMapTemp[oxygenPos.x, oxygenPos.y]);
                    }
                    oxygenPos.x++;
                    if (oxygenPos.x >= d.map.Size.x) {
                        oxygenPos.x = 0;
                        oxygenPos.y++;
                        if (oxygenPos.y >= d.map.Size.y) {
                            isUpdateOxygen = false;
                            break;
                        }
                    }
                }
            }
        }

        public void UpdatePollution()
        {
            // Acid and fire planets top up their gas before pollution is updated.
            if(d.spaceObject.landType == LandType.acid || d.spaceObject.landType == LandType.fire) UpdateInfectedPlanet();
            float pollution = d.map.UpdatePollution(d.unitList.Count);
            float infectionPercent = d.map.GetInfectionPercent();
            // Above 0.9 infection the method returns here, which skips moss, block 148, grass
            // spread and the type-149 decay below.
            if (infectionPercent > 0.9f) return;
            // Pollution of at least 5 places one block 147 at a random non-private position; at
            // least 20 also places one block 148.
            if (pollution >= 5f) {
                int p = 1;
                for (int i = 0; i < p; i++) {
                    Vector2w pos = d.GetRandomPosNoPrivate();
                    CreateMoss(pos);
                }
            }
            if (pollution >= 20f) {
                Vector2w pos = d.GetRandomPosNoPrivate();
                CreateAcid(pos);
            }
            //update grass
            float landscapingPercent = d.map.GetLandscapingPercent();
            if (landscapingPercent < 2f) {
                List<Vector2w> list = d.map.GetGrassList(147);
                if (list.Count > 0) {
                    // Spread chance per 147 block, in percent: 5, rising to 10 above 5 pollution,
                    // 25 above 50 and 50 above 100; pollution 60 gives 25. A block that spreads
                    // takes one position from Util.GetRandom4 and places block 147 there if it is
                    // on the map, not a wall and not already block 148.
                    float needTestProc = 5f;
                    if (pollution > 100) needTestProc = 50;
                    else if (pollution > 50) needTestProc = 25;
                    else if (pollution > 5) needTestProc = 10;
                    for (int i = 0; i < list.Count; i++) {
                        if ( d.Range(0, 100) < needTestProc) {
                            Vector2w pos = Util.GetRandom4(list[i]);
                            if (d.map.IsMap(pos) && !d.map.IsWall(pos) && !d.map.IsBlockType(pos, 148)) {
                                CreateMoss(pos);
                            }
                        }
                    }
                }
                // Each block 148 seeds gas around itself on every call, and only while landscaping
                // stays below 2.
                List<Vector2w> listAcid = d.map.GetGrassList(148);
                if (listAcid.Count > 0) {
                    for (int i = 0; i < listAcid.Count; i++) {
                        AddAreaGas(listAcid[i]);
                    }
                }
            }
            // While any pollution remains, each type-149 block loses one health per call and is
            // removed at zero.
            if (pollution > 0) {
                List<Vector2w> list = d.map.GetBlockList(149);
                for (int i = 0; i < list.Count; i++) {
                    Block block = d.map.GetBlock(list[i]);
                    block.health--;
                    if (block.health <= 0) {
                        d.netUtil.SendAllDeleteBlock(list[i], GameData.blockInfo[block.type].mapLevel);
                        d.map.DeleteBlock(list[i], GameData.blockInfo[block.type].mapLevel);
                    }
                }
            }
        }

        private void UpdateInfectedPlanet()
        {
            // Gas is capped at one eighth of the cells, e.g. 2048 on a 128x128 map. Up to 128
            // random cells are tried per call, and occupied cells are skipped, so fewer may be
            // added. Fire planets get gas type 1, all others type 2.
            int maxCountGas = (d.map.Size.x * d.map.Size.y) / 8;
            int curCountGas = d.map.GetGasCount();
            if (curCountGas >= maxCountGas) return;
            int testGas = maxCountGas - curCountGas;
            if (testGas > 128) testGas = 128;
            int typeGas = d.spaceObject.landType == LandType.fire ? 1 : 2;
            for (int i = 0; i < testGas; i++) {
                Vector2w p = new Vector2w(d.Range(0, d.map.Size.x), d.Range(0, d.map.Size.y));
                if (d.map.IsMap(p) && d.map.Cells[p.x, p.y].gas == null) {
                    this.CreateGas(p, typeGas);
                    d.netUtil.SendAllUpdateCell(p, d.map.Cells[p.x, p.y]);
                }
            }
        }

        private void AddAreaGas(Vector2w pos) {
            // Each empty cell of the 3x3 square around pos gets type-0 gas when d.Range(0, 100)
            // returns below 50.
            for (int y = 0; y < 3; y++) {
                for (int x = 0; x < 3; x++) {
                    Vector2w p = pos + new Vector2w(y - 1, x - 1);
                    if (d.map.IsMap(p) && d.map.Cells[p.x, p.y].gas == null) {
                        if (d.Range(0, 100) < 50) {
                            this.CreateGas(p, 0);
                            d.netUtil.SendAllUpdateCell(p, d.map.Cells[p.x, p.y]);
                        }
                    }
                }
            }
        }

        private void CreateGas(Vector2w pos, int gasType) {
            // Gas expires 864000 server-time units after creation. gasCount rises here and falls
            // where UpdateMap removes gas. Callers broadcast the cell themselves.
            d.map.Cells[pos.x, pos.y].gas = new Gas() {
                type = gasType,
                time = Data.serverTime + 864000d,
            };
            d.map.gasCount++;
        }

        private void CreateMoss(Vector2w pos) {
            this.CreateSpecialBlock(pos, 147);
        }
        
        private void CreateAcid(Vector2w pos) {
            this.CreateSpecialBlock(pos, 148);
        }

        private void CreateSpecialBlock(Vector2w pos, int blockType) {
            // Whatever occupies level 0 is deleted first. The new block then gets the resources
            // listed for its first level before the cell is broadcast.
            d.map.DeleteBlock(pos, 0);
            d.netUtil.SendAllDeleteBlock(pos, 0);
            Block block = d.map.AddBlock(pos, blockType, d.statistics, false);
            for (int i = 0; i < GameData.blockInfo[block.type].levels[0].res.Count; i++) {
                block.AddRes(GameData.blockInfo[block.type].levels[0].res[i].id, GameData.blockInfo[block.type].levels[0].res[i].count, d.statistics);
            }
            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
        }

        public void UpdateMap()
        {
            // dt is the server time elapsed since the previous UpdateMap, whose time is stored at
            // the end of this method.
            double dt = Data.serverTime - d.map.LastTimeUpdateMap;
            for (int x = 0; x < d.map.Size.x; x++) {
                for (int y = 0; y < d.map.Size.y; y++) {
                    MapCell cell = d.map.Cells[x, y];
                    // Items in a freezing block's container have their life extended by dt, so
                    // they get no closer to expiry while stored there.
                    if(cell.Block != null && GameData.blockInfo[cell.Block.type].isFreezing && cell.containerInventory != null) {
                        for(int i = 0; i < cell.containerInventory.items.Count; i++) {
                            cell.containerInventory.items[i].life += dt;
                        }
                    }
                    // Expired gas is removed and gasCount lowered before any gas moves.
                    if (cell.gas != null) {
                        if (cell.gas.time < Data.serverTime) {
                            cell.gas = null;
                            --d.map.gasCount;
                            d.netUtil.SendAllUpdateCell(new Vector2w(x,y), cell);
                        }
                    }
                }
            }
            //move gas
            //direction 0 - 8
            int direction = d.Range(0, 8);
            // All gas shifts one step along the offset GameUtil.GetTarget returns for a random
            // direction. The scan starts from a corner chosen per pair of directions, moves across
            // columns by addx and along each column by addy, and otstY returns to sy at each new
            // column.
            Vector2w dirItem = GameUtil.GetTarget(new Vector2w(0, 0), (byte)direction);
            int sx = 0, sy = 0;
            int addx = 0, addy = 0;
            int otstY = 0, otstX = 0;
            if (direction == 0 || direction == 7) {
                sx = 0;
                sy = d.map.Size.y - 1;
                addx = 1;
                addy = -1;
            } else if (direction == 1 || direction == 2) {
                sx = d.map.Size.x - 1;
                sy = d.map.Size.y - 1;
                addx = -1;
                addy = -1;
            } else if (direction == 3 || direction == 4) {
                sx = d.map.Size.x - 1;
                sy = 0;
                addx = -1;
                addy = 1;
            } else if (direction == 5 || direction == 6) {
                sx = 0;
                sy = 0;
                addx = 1;
                addy = 1;
            }
            otstX = sx;
            otstY = sy;
            for (int x = 0; x < d.map.Size.x; x++) {
                for (int y = 0; y < d.map.Size.y; y++) {
                    Vector2w vPos = new Vector2w(otstX, otstY);
                    MapCell cell = d.map.Cells[vPos.x, vPos.y];
                    if (cell.gas != null) {
                        Vector2w vTarget = vPos + dirItem;
                        // Gas moves only into an on-map cell that holds no gas and is no wall,
                        // which leaves gasCount unchanged. Gas whose target lies off the map is
                        // removed and counted down, and blocked gas stays put.
                        if (d.map.IsMap(vTarget) && !d.map.IsGas(vTarget) && !d.map.IsWall(vTarget)) {
                            d.map.Cells[vTarget.x, vTarget.y].gas = cell.gas;
                            cell.gas = null;
                            d.netUtil.SendAllUpdateCell(vPos, cell);
                            d.netUtil.SendAllUpdateCell(vTarget, d.map.Cells[vTarget.x, vTarget.y]);
                        } else if(!d.map.IsMap(vTarget)) {
                            cell.gas = null;
                            --d.map.gasCount;
                            d.netUtil.SendAllUpdateCell(vPos, cell);
                        }
                    }
                    otstY = otstY + addy;
                }
                otstX = otstX + addx;
                otstY = sy;
            }
            // end move gas
            d.map.LastTimeUpdateMap = Data.serverTime;
        }

        public void TestMoss() {
            // Places block 148 through CreateAcid at one random non-private position per 256
            // cells, e.g. 64 on a 128x128 map.
            int count = (d.map.Size.x * d.map.Size.y) / 256;
            for(int i = 0; i < count; i++) {
                Vector2w pos = d.GetRandomPosNoPrivate();
                CreateAcid(pos);
            }
        }

        public void SetUserZone(uint userId, WRect rect)
        {
            // Unknown users are ignored; after the change the user receives their complete zone
            // list.
            User user = d.GetUser(userId);
            if (user == null) return;
            d.map.CreateZone(userId, rect);
            user.SendMsg(new MsgServerUserZones(userId, d.map.GetUserZone(userId)));
        }

        public void RemoveUserZone(uint userId, int zoneId)
        {
            // Same rule as SetUserZone: unknown users are ignored, and the full remaining zone
            // list is sent afterwards.
            User user = d.GetUser(userId);
            if (user == null) return;
            d.map.RemoveUserZone(userId, zoneId);
            user.SendMsg(new MsgServerUserZones(userId, d.map.GetUserZone(userId)));
        }

        /// <summary>
        /// Caches a failed search, so IsStabilizer returns false without scanning until
        /// ResetCheckStabilizer clears the flag.
        /// </summary>
        bool isStabilizerNot = false;

        public bool IsStabilizer()
        {
            if (isStabilizerNot) return false;
            // Scans x outer and y inner for the first type-151 block. It loses one health per
            // call, is logged, and is deleted at zero health or broadcast otherwise; finding one
            // makes the call return true.
            for (int x = 0; x < d.map.Size.x; x++) {
                for (int y = 0; y < d.map.Size.y; y++) {
                    Vector2w p = new Vector2w(x, y);
                    Block block = d.map.GetBlock(p);
                    if (block != null && block.type == 151) {
                        block.health--;
                        Util.LogDate("logs/stab_" + d.GetMapId().ToString() + ".txt", "activate " + p.ToString());
                        if (block.health <= 0) {
                            d.netUtil.SendAllDeleteBlock(p, GameData.blockInfo[block.type].mapLevel);
                            d.map.DeleteBlock(p, GameData.blockInfo[block.type].mapLevel);
                        } else {
                            d.netUtil.SendAllUpdateBlock(p, 1, block);
                        }
                        return true;
                    }
                }
            }
            isStabilizerNot = true;
            return false;
        }

        public void ResetCheckStabilizer()
        {
            isStabilizerNot = false;
        }
    }
}
