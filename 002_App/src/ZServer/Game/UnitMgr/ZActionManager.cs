/*
 * Runs the timed actions a player's unit performs on one map, plus related one-shot requests.
 * RButtonClick tests action checks in a fixed priority and calls the first matching start method.
 * That method charges energy, records the action on the unit and tells the client its duration.
 * UpdateUnitManager later scans units in batches, and EndAction hands each finished action to its
 * Complete method, which re-checks the map and applies items, blocks, experience and pollution.
 * Mining, crafting, culinary, mixture and recycling restart themselves after each cycle. Other
 * public handlers cover shops, trading terminals, stations, drawing tables, taming, robots and
 * portals.
 */
using System;
using System.Collections.Generic;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game.UnitMgr
{
    /// <summary>
    /// Gets the shared game state through the base class constructor. Its own state is the batch
    /// cursor, the batch size and the drawing table results below.
    /// </summary>
    public class ZActionManager : BaseGameManager
    {
        //список юнитов для обновления
        int curUnitUpdate = 0;
        /// <summary>
        /// Most units checked per UpdateUnitManager call. With 1000 units, successive calls cover
        /// 0-399, then 400-799, then 800-999 wrapping on to 0-199. With fewer than 400 units, one
        /// call walks the list more than once.
        /// </summary>
        int maxUnitUpdate = 400;

        /// <summary>
        /// Research state per drawing table position. -1 means no drawing, 0 to 5 is the drawing
        /// level reached, and taking the drawing yields item id 361 plus that level. An entry is
        /// added on the first DrawingTable request for a position, and CompleteResearch reads it
        /// without checking, so research must be started through DrawingTable.
        /// </summary>
        Dictionary<Vector2w, int> drawingTables = new Dictionary<Vector2w, int>();

        public ZActionManager(ZGameData d)
            : base(d)
        {

        }

        /// <summary>
        /// Handles a right click on a map cell. Nothing happens unless the target is on the map,
        /// the user has a unit that is not moving, and the target is at GetR distance 1. The checks
        /// run in this order and only the first that passes starts an action, so an equipped shovel
        /// or hoe wins over building, mining and breaking. Several checks send a no-access
        /// notification before returning false, so one click can produce more than one notification
        /// as the chain moves on.
        /// </summary>
        public void RButtonClick(uint userId, Vector2w pos, bool isShift)
        {
            if (!d.map.IsMap(pos)) return;

            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            // GetR of 1 is an adjacent cell. The unit's own cell (0) and anything farther fall
            // through with no action.
            int r = unit.pos.GetR(pos);
            if (r == 1)
            {
                if (IsShovel(unit, pos))
                {
                    UseShovel(unit, pos);
                }
                else if (IsArable(unit, pos))
                {
                    Arable(unit, pos);
                }
                else if (IsPlant(unit, pos))
                {
                    Plant(unit, pos);
                }
                else if (IsExitBox(unit, pos))
                {
                    ExitBox(unit, pos);
                }
                else if (IsBuild(unit, pos))
                {
                    Build(unit, pos);
                }
                else if (IsMining(unit, pos, isShift))
                {
                    Mining(unit, pos, isShift);
                }
                else if (IsBreakRobot(unit, pos))
                {
                    BreakRobot(unit, pos);
                }
                else if (IsBreak(unit, pos))
                {
                    Break(unit, pos);
                }
                else if (IsTerraforming(unit, pos))
                {
                    Terraforming(unit, pos);
                }
            }
        }

        /// <summary>
        /// Starts terraforming. unit.Terraforming records the action and returns its duration v,
        /// energy costs v times energyBuild, and the same v is sent to the client as the action
        /// time. Example: v = 4 with energyBuild = 0.5 costs 2 energy.
        /// </summary>
        void Terraforming(Unit unit, Vector2w pos)
        {
            if (unit.pos.GetR(pos) != 1) return;

            float v = unit.Terraforming(pos, Data.serverTime);
            float energy = v * Data.config.energyBuild;
            // The action was already recorded by unit.Terraforming, so a failed energy check must
            // StopAction it. Otherwise UpdateUnitManager would later complete work that was never
            // paid for.
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }
            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.terraforming, v, pos));
        }

        /// <summary>
        /// Finishes terraforming at unit.actionPos. Each condition from IsTerraforming is tested
        /// again because the cell may have changed while the action ran, and no item is used if one
        /// fails. On success one item from the equipped stack is spent, experience is granted,
        /// ChangeGround is applied and the cell is broadcast to all clients.
        /// </summary>
        void CompleteTerraforming(Unit unit)
        {
            if (!d.IsOxygenMap()) return;

            unit.StopAction();

            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return;

            Vector2w pos = unit.actionPos;

            // Only equipped item types 206 and 207 can terraform; any other item ends the action
            // with no effect.
            bool isTallow = item.type == 206;
            bool isDirt = item.type == 207;
            if (!isTallow && !isDirt) return;

            if (!IsActionMap(pos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            // Item 206 is refused on Ground 1 and item 207 on Ground 0. ChangeGround below
            // receives isTallow for the change.
            if (isTallow && d.map.Cells[pos.x, pos.y].Ground == 1) return;
            if (isDirt && d.map.Cells[pos.x, pos.y].Ground == 0) return;

            if (d.map.IsBlock(pos)) return;
            if (d.map.IsGrass(pos)) return;
            if (d.map.IsBox(pos)) return;

            item.count--;
            if (item.count <= 0) unit.Inventory.Remove(item);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

            // Experience is lastTimeAction × 2 × GetActionExp, truncated to a whole number.
            // Example: 3 s at factor 1.5 gives 9, and at 1.2 gives 7.2, truncated to 7. Every
            // experience grant in this class uses this same formula.
            long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
            d.paramManager.UnitAddExp(unit, exp);

            d.map.ChangeGround(pos, isTallow);
            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);

            d.map.AddPollution(GameConst.pollutionBuild);
        }

        /// <summary>
        /// Decides whether a click terraforms. The map must be an oxygen map and not a station, and
        /// the unit must not stand on a bed. The target must allow building for the user, be free
        /// of block, grass and box, and have a ground the equipped item accepts. Besides answering,
        /// it sends the no-access notification when build access fails.
        /// </summary>
        bool IsTerraforming(Unit unit, Vector2w pos)
        {
            if (!d.IsOxygenMap()) return false;
            if (d.spaceObject.landType==LandType.station) return false;
            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return false;

            if (IsBed(unit.pos)) return false;

            bool isTallow = item.type == 206;
            bool isDirt = item.type == 207;
            if (!isTallow && !isDirt) return false;

            if (!IsActionMap(pos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return false;
            }

            if (isTallow && d.map.Cells[pos.x, pos.y].Ground == 1) return false;
            if (isDirt && d.map.Cells[pos.x, pos.y].Ground == 0) return false;

            if (d.map.IsBlock(pos)) return false;
            if (d.map.IsGrass(pos)) return false;
            if (d.map.IsBox(pos)) return false;

            return true;
        }

        /// <summary>
        /// Starts planting on an adjacent cell. The duration comes from unit.Plant, and energy is
        /// duration × energyPlant × GetMapEnergy, which is 1.
        /// </summary>
        void Plant(Unit unit, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return;
            if (unit.pos.GetR(pos) != 1) return;

            float v = unit.Plant(pos, Data.serverTime);
            float solarPanel = GetMapEnergy(unit);
            float energy = v * Data.config.energyPlant * solarPanel;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }
            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.plant, v, pos));
        }

        /// <summary>
        /// Finishes planting. The clan point roll (under 10 out of 2000) happens before any check,
        /// so it can be granted even when planting then fails. With the positive farm clan factor,
        /// each plantable cell of the 3×3 square around the target gets one seed; otherwise only
        /// the target does. Under the negative farm factor, half the seeds are spent without
        /// planting.
        /// </summary>
        void CompletePlant(Unit unit)
        {
            if (d.Range(0, 2000) < 10)
            {
                AddClanPoint(unit.userId, 1);
            }


            unit.StopAction();

            Vector2w pos = unit.actionPos;

            //есть ли почва здесь
            if (d.map.IsBlock(pos)) return;
            if (!d.map.IsArable(pos)) return;
            if (d.map.Cells[pos.x, pos.y].Ground != 1) return;

            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return;
            if (string.IsNullOrEmpty(GameData.itemInfo[item.type].plant)) return;

            

            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.farm))
            {
                // Offsets x and y run 0..2 shifted by -1, so a target at (10,5) covers (9..11,
                // 4..6). IsPlant re-checks bounds, soil and farm access for each cell and may send
                // one notification per refused cell.
                for(int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {
                        Vector2w tPos = new Vector2w(pos.x + x - 1, pos.y + y - 1);
                        if (IsPlant(unit, tPos))
                        {
                            SetPlant(unit, item, tPos);
                            // Each planted cell spends one seed. When the stack runs out, the
                            // inventory is sent and the method returns, leaving the remaining
                            // cells unplanted.
                            item.count--;
                            if (item.count <= 0)
                            {
                                unit.Inventory.Remove(item);
                                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                                return;
                            }
                        }
                    }
                }
            }
            else
            {
                // The seed is spent before the negative farm roll, so on a roll under 50 it is
                // lost and only the inventory is refreshed.
                item.count--;
                if (item.count <= 0) unit.Inventory.Remove(item);

                if (d.GetClanFactorNegative(unit.userId, ClanSlotType.farm) && d.Range(0, 100) < 50)
                {
                    d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                    return;
                }

                SetPlant(unit, item, pos);
            }
            // Reached after the area loop when seeds remain, or after a single planting; both
            // paths need the inventory refresh.
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// Grants experience, places the block named by the seed item's plant field at pos, and
        /// broadcasts the cell. Callers have already checked the cell, so nothing is tested here.
        /// </summary>
        private void SetPlant(Unit unit, Item item, Vector2w pos)
        {
            long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
            d.paramManager.UnitAddExp(unit, exp);

            BlockInfoItem bi = GameData.blockInfo[GameData.itemInfo[item.type].plant];
            d.map.AddBlock(pos, bi.id, d.statistics, false);

            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
        }

        /// <summary>
        /// Plantable-cell test used by RButtonClick and for each cell of the farm-bonus area. The
        /// cell must be on an oxygen map with no block, arable, with Ground 1, and the equipped
        /// item must name a plant. Farm access is checked last, so the notification is sent only
        /// for cells that would otherwise be plantable.
        /// </summary>
        private bool IsPlant(Unit unit, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return false;
            if (!d.IsOxygenMap()) return false;

            //есть ли почва здесь
            if (d.map.IsBlock(pos)) return false;
            if (!d.map.IsArable(pos)) return false;
            if (d.map.Cells[pos.x, pos.y].Ground != 1) return false;
            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return false;
            if (string.IsNullOrEmpty(GameData.itemInfo[item.type].plant)) return false;

            //есть ли доступ
            if (!IsActionMap(pos, unit.userId, FriendAccessType.farm))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts tilling, following the same pattern as Plant but with energyArable and no
        /// GetMapEnergy factor.
        /// </summary>
        void Arable(Unit unit, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return;
            if (unit.pos.GetR(pos) != 1) return;

            float v = unit.Arable(pos, Data.serverTime);
            float energy = v * Data.config.energyArable;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }
            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.arable, v, pos));
        }

        /// <summary>
        /// Finishes tilling; the equipped item must still be a hoe. Tool wear is rolled before any
        /// cell changes: against 50 out of 100 normally, and against 100 under the negative farm
        /// factor. The positive farm factor tills each valid cell of the 3×3 square; otherwise only
        /// the target is tilled, where SetArable applies its own grass and ground checks.
        /// </summary>
        void CompleteArable(Unit unit)
        {
            unit.StopAction();

            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return;
            if (GameData.itemInfo[item.type].ToolType != Tool.hoe) return;

            int prDecDurab = d.GetClanFactorNegative(unit.userId, ClanSlotType.farm)? 100:50;
            if (d.Range(0, 100) < prDecDurab && unit.DecDurabilityTool())
            {
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
            
            Vector2w pos = unit.actionPos;

            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.farm))
            {
                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {
                        Vector2w tPos = new Vector2w(pos.x + x - 1, pos.y + y - 1);
                        if (IsArable(unit, tPos))
                        {                            
                            SetArable(unit, tPos);                            
                        }
                    }
                }
            }
            else
            {
                SetArable(unit, pos);
            }
        }

        /// <summary>
        /// Turns one cell into the block of block info entry 33 if it has no grass and Ground 1.
        /// Experience and pollution are added for each cell turned.
        /// </summary>
        private void SetArable(Unit unit, Vector2w pos)
        {
            BlockInfoItem bi = GameData.blockInfo[33];

            if (d.map.IsGrass(pos)) return;
            if (d.map.Cells[pos.x, pos.y].Ground != 1) return;

            long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
            d.paramManager.UnitAddExp(unit, exp);

            d.map.AddBlock(pos, bi.id, d.statistics, false);

            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);

            d.map.AddPollution(GameConst.pollutionBuild);
        }

        /// <summary>
        /// Tillable-cell test: an oxygen, non-station map, no block or grass, Ground 1, a hoe
        /// equipped and farm access. A notification is sent when access fails.
        /// </summary>
        private bool IsArable(Unit unit, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return false;
            if (!d.IsOxygenMap()) return false;
            if (d.spaceObject.landType == LandType.station) return false;

            if (d.map.IsBlock(pos)) return false;
            if (d.map.IsGrass(pos)) return false;
            if (d.map.Cells[pos.x, pos.y].Ground != 1) return false;
            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return false;
            if (GameData.itemInfo[item.type].ToolType != Tool.hoe) return false;

            //есть ли доступ
            if (!d.actionManager.IsActionMap(pos, unit.userId, FriendAccessType.farm))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Using a shovel is immediate, not a timed action. It may wear the tool, then sends the
        /// target cell's underground inventory to the client as InventoryType.underground. The wear
        /// roll comes before the map check.
        /// </summary>
        void UseShovel(Unit unit, Vector2w pos)
        {
            if (d.Range(0, 100) < 50 && unit.DecDurabilityTool())
            {
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
            
            if (!d.map.IsMap(pos)) return;
                        
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, d.map.Cells[pos.x, pos.y].underground, InventoryType.underground, pos));
        }

        /// <summary>
        /// Shovel test: the target is on the map with no block, a shovel is equipped, and the user
        /// has container access on that cell.
        /// </summary>
        bool IsShovel(Unit unit, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return false;
            if (d.map.IsBlock(pos)) return false;
            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return false;
            if (GameData.itemInfo[item.type].ToolType != Tool.shovel) return false;

            //есть ли доступ
            if (!d.actionManager.IsActionMap(pos, unit.userId, FriendAccessType.container))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Leaves the carried box. The running action is cancelled first, the box is detached, then
        /// a one-step path to pos is given to the move manager.
        /// </summary>
        void ExitBox(Unit unit, Vector2w pos)
        {
            List<Vector2w> way = new List<Vector2w>();

            BreakAction(unit);
            d.moveManager.DettachBox(unit);

            way.Add(pos);
            d.moveManager.SetUnitMove(unit, way);
        }

        /// <summary>
        /// Cancels an action without completing it. actionType is set to not directly, so
        /// UpdateUnitManager no longer finishes it, and the client gets a breakAction signal.
        /// </summary>
        public void BreakAction(Unit unit)
        {
            unit.actionType = UnitActionType.not;
            d.SendMsg(unit.userId, new MsgServerSignal(unit.userId, ServerSignalType.breakAction));
        }

        /// <summary>
        /// True when the unit is in a box and the adjacent target is on the map and passes IsMove
        /// with the given flags.
        /// </summary>
        bool IsExitBox(Unit unit, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return false;
            if (unit.pos.GetR(pos) != 1) return false;
            if (unit.box == null) return false;
            if (!d.map.IsMove(pos, GameData.blockInfo, true, false, true)) return false;

            return true;
        }
        /// <summary>
        /// Access rule for a cell. An unowned cell (owner 0) is open; on a map whose space object
        /// has a clan, members of that clan pass; the owner passes. Anyone else needs an entry for
        /// the owner in their own friends list, holding an access of the requested type with
        /// isAccess set. Example: on a cell owned by user 42, user 7 whose friends[42] grants build
        /// passes build checks, but fails mining unless a mining access also exists.
        /// </summary>
        public bool IsActionMap(Vector2w pos, uint userId, FriendAccessType accessType)
        {
            uint uId = d.map.GetUser(pos);

            if (uId == 0) return true;

            if (d.spaceObject.clanId!=0)
            {
                if (ClanBase.IsUserInClan(userId, d.spaceObject.clanId)) return true;
            }

            if (uId != userId)
            {
                //проверим есть ли право у юзера на этой станции
                User user = d.GetUser(userId);
                // An acting user that cannot be found falls through to false.
                if (user != null)
                {
                    if (user.friends.ContainsKey(uId))
                    {
                        FriendAccess fa = user.friends[uId].accesses.Find(f => f.type == accessType);
                        if (fa != null && fa.isAccess) return true;
                    }

                }
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// True only when pos is owned by userId. Unowned cells have owner 0, so they match only a
        /// userId of 0.
        /// </summary>
        public bool IsYouLand(Vector2w pos, uint userId)
        {
            uint uId = d.map.GetUser(pos);
            if (uId == userId) return true;
            return false;
        }
        /// <summary>
        /// Starts breaking a block or box. The base 5 s is divided by the unit's action speed,
        /// halved by the positive and doubled by the negative production factor (both together
        /// cancel out). Energy is time × energyBreak. Example: speed 2 with the positive factor
        /// gives 5 / 2 / 2 = 1.25 s.
        /// </summary>
        void Break(Unit unit, Vector2w pos)
        {
            float time = 5;

            float speed = unit.GetSpeedAction();
            time /= speed;

            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.production)) time /= 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.production)) time *= 2;

            float solarPanel = GetMapEnergy(unit);
            float energy = time*Data.config.energyBreak * solarPanel;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }
            if (!IsActionMap(pos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;            
            }
            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            unit.Break(pos, Data.serverTime, time);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.breakBlock, time, pos));
        }

        /// <summary>
        /// Break test. A box on the cell is targeted before a block on the same cell, and the
        /// equipped item must be marked isBreak. Blocks with info id 28, portals, plants and
        /// mountains cannot be broken. A box can be broken only when IsAttachBox allows it, and
        /// build access is needed.
        /// </summary>
        bool IsBreak(Unit unit, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return false;
            
            if (IsBed(unit.pos)) return false;

            bool boxFlag = false;
            Block block = d.map.GetBox(pos);
            if (block == null)
            {
                block = d.map.GetBlock(pos);
                if (block == null) return false;
            }
            else
            {
                boxFlag = true;
            }
            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return false;
            if (!GameData.itemInfo[item.type].isBreak) return false;

            if (GameData.blockInfo[block.type].id == 28) return false;
            if (GameData.blockInfo[block.type].id == BlockType.Portal) return false;

            if (GameData.blockInfo[block.type].isPlant) return false;
            if (GameData.blockInfo[block.type].isMountain) return false;

            if (boxFlag)
            {
                if (!d.moveManager.IsAttachBox(unit, pos)) return false;
            }

            if (!IsActionMap(pos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts mining an adjacent cell. isShift selects the grass layer instead of the block
        /// layer, and it is passed to unit.Mining so EndAction can complete on the same layer.
        /// Mining is refused while the unit's box has a transport.
        /// </summary>
        void Mining(Unit unit, Vector2w pos, bool isShift)
        {
            if (unit.pos.GetR(pos) != 1) return;
            if (unit.box != null && unit.box.transport != null)
            {
                return;
            }

            Block block = !isShift ? d.map.GetBlock(pos) : d.map.GetGrass(pos);
            if (block == null) return;

            BlockInfoItem blockInfo = GameData.blockInfo[block.type];

            // The duration starts from the block's miningTime and is divided by the tool's
            // accelerationMining, the action speed and the production factors. Example: miningTime
            // 12 with acceleration 2 and speed 1.5 gives 4 s.
            float time = blockInfo.miningTime;


            Tool tool = unit.GetTool();
            if (tool != Tool.hand && unit.Inventory.equipItem != -1)
            {
                ItemInfoItem item = GameData.itemInfo[unit.Inventory.GetEquipItem().type];
                time /= item.accelerationMining;

                // Fuel tools keep their remaining fuel in the tool item's extData. When it is 0,
                // one unit of the first fuel item found, in itemFuel.itemsId order, is used up and
                // its energy is added. Each start then removes 1, so a fuel item with energy 10
                // pays for 10 starts and the 11th needs new fuel. With no fuel in the inventory,
                // the action stops with not_enough_fuel.
                if (item.itemFuel != null && item.itemFuel.itemsId.Count > 0)
                {
                    Item tItem = unit.Inventory.GetEquipItem();
                    if (tItem.extData == 0)
                    {
                        for (int i = 0; i < item.itemFuel.itemsId.Count; i++)
                        {
                            Item eItem = unit.Inventory.FindFirstItem(item.itemFuel.itemsId[i]);
                            if (eItem != null)
                            {
                                eItem.count--;
                                if (eItem.count <= 0) unit.Inventory.Remove(eItem);
                                tItem.extData += (ulong)GameData.itemInfo[eItem.type].energy;
                                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                                break;
                            }
                        }
                    }
                    if (tItem.extData != 0) tItem.extData--;
                    else
                    {
                        unit.StopAction();
                        d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_fuel"));
                        return;
                    }
                }
            }

            float speed = unit.GetSpeedAction();
            time /= speed;
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.production)) time /= 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.production)) time *= 2;

            // Energy is charged on the duration before the luck roll below, so a halved duration
            // still costs the full amount.
            float solarPanel = GetMapEnergy(unit);
            float energy = time * Data.config.energyMining * solarPanel;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }

            // шанс для удачи, которая помогает майнить в два раза быстрее
            int i_speed = unit.GetSpeedMining();
            // With i_speed 25, a roll under 25 out of 100 turns a 4 s action into 2 s.
            if (i_speed > 0)
            {
                int r = d.Range(0, 100);
                if (r < i_speed)
                {
                    time /= 2;
                }
            }

            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            // Records the action on the unit. EndAction later reads the layer back through
            // unit.isShiftMining.
            unit.Mining(pos, Data.serverTime, time, isShift);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.mining, time, pos));
        }

        /// <summary>
        /// Returns 1, so the solarPanel factor in the energy formulas leaves costs unchanged.
        /// </summary>
        private float GetMapEnergy(Unit unit)
        {
            return 1;
        }

        /// <summary>
        /// Mining test with a side effect. When the current tool can extract none of the block's
        /// resources, AutoChangeTool may equip a suitable tool and send the inventory. A missing
        /// block, a block with no resources, or missing mining access refuses the action; the
        /// access case sends its own no_mining_enemy_land notification.
        /// </summary>
        bool IsMining(Unit unit, Vector2w pos, bool isShift)
        {
            if (!d.map.IsMap(pos)) return false;
            
            if (IsBed(unit.pos)) return false;

            Block block = !isShift ? d.map.GetBlock(pos) : d.map.GetGrass(pos);
            if (block == null) return false;
            if (block.res.Count == 0) return false;

            if (!IsActionMap(pos, unit.userId, FriendAccessType.mining))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_mining_enemy_land"));
                return false;
            }

            Tool tool = unit.GetTool();
            if (block.GetAvailableRes(tool).Count == 0)
            {
                if (!AutoChangeTool(unit, block))
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_tool"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Equips the tool the block reports for its first resource. Returns false when
        /// unit.AutoEquipTool cannot do so, after which IsMining sends not_tool.
        /// </summary>
        bool AutoChangeTool(Unit unit, Block block)
        {
            Tool tool = block.GetFirstResTool();

            if (!unit.AutoEquipTool(tool)) return false;

            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

            return true;
        }
        /// <summary>
        /// Build test. Items with a robot entry only need a cell without a unit. For blocks,
        /// mapLevel picks the layer that must be free: 1 needs no block, 0 needs no grass and no
        /// mountain or plant block, and 2 needs no box. Ground must equal the item's buildPlace,
        /// portals are refused on stations, and build access is required.
        /// </summary>
        bool IsBuild(Unit unit, Vector2w pos)
        {
            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return false;
            if (d.spaceObject.landType == LandType.sky
                || d.spaceObject.landType == LandType.solarSystem)
                return false;

            if (IsBed(unit.pos)) return false;

            if (!GameData.itemInfo[item.type].IsBuild()) return false;

            //создаем робота
            if (GameData.itemInfo[item.type].robot != null)
            {
                if (d.map.IsUnitPos(pos)) return false;
                return true;
            }

            //строим  
            BlockInfoItem bi = GameData.blockInfo[GameData.itemInfo[item.type].build];
            if (bi.id == BlockType.Portal && d.spaceObject.landType == LandType.station)
                return false;

            if (bi.mapLevel == 1 && d.map.IsBlock(pos)) return false;
            if (bi.mapLevel == 0 && d.map.IsGrass(pos)) return false;
            if (bi.mapLevel == 0 && d.map.IsBlock(pos)) {
                Block existingBlock = d.map.GetBlock(pos);
                if (GameData.blockInfo[existingBlock.type].isMountain || GameData.blockInfo[existingBlock.type].isPlant) return false;
            }
            if (bi.mapLevel == 2 && d.map.IsBox(pos)) return false;
            if (d.map.Cells[pos.x, pos.y].Ground != GameData.itemInfo[item.type].buildPlace) return false;
            if (!IsActionMap(pos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_build_enemy_land"));
                return false;
            }

            // Items not marked isFreeBuild follow a stricter rule than IsActionMap. On a cell the
            // user does not own, only a build access in the user's friends entry for the cell
            // owner counts, so unowned cells and clan membership are not enough and
            // can_build_private is sent.
            if (!GameData.itemInfo[item.type].isFreeBuild)
            {
                if (d.map.GetUser(pos) != unit.userId)
                {
                    User user = d.GetUser(unit.userId);
                    uint uId = d.map.GetUser(pos);

                    bool hasAccess = false;

                    if (user.friends.ContainsKey(uId))
                    {
                        FriendAccess fa = user.friends[uId].accesses.Find(f => f.type == FriendAccessType.build);
                        if (fa != null && fa.isAccess) hasAccess = true;
                    }
                    if (!hasAccess)
                    {
                        d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "can_build_private"));
                        return false;
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Starts building. unit.Build returns the duration, energy is duration × energyBuild, and
        /// the duration is sent to the client.
        /// </summary>
        void Build(Unit unit, Vector2w pos)
        {
            float time = unit.Build(pos, Data.serverTime);
            float energy = time * Data.config.energyBuild;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }

            if (unit.pos.GetR(pos) != 1) return;

            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.build, time, pos));
        }
        /// <summary>
        /// Walks d.unitList from curUnitUpdate and finishes each action in the batch whose
        /// timeEndAction is at or before serverTime. An empty list returns at once. A cursor left
        /// past the end after the list shrank restarts at 0.
        /// </summary>
        public void UpdateUnitManager(float dt)
        {
            if (d.unitList.Count == 0) return;
            if (curUnitUpdate >= d.unitList.Count) curUnitUpdate = 0;
            
            for (int cnt = 0; cnt < maxUnitUpdate; cnt++)
            {
                // Guards against the list shrinking during EndAction; the batch ends and the next
                // call starts from 0.
                if (curUnitUpdate >= d.unitList.Count)
                {
                    curUnitUpdate = 0;
                    return;
                }
                Unit unit = d.unitList[curUnitUpdate];
                if (unit.actionType != UnitActionType.not)
                {
                    if (unit.timeEndAction <= Data.serverTime)
                    {
                        EndAction(unit);
                    }
                }
                curUnitUpdate++;
                if (curUnitUpdate >= d.unitList.Count) curUnitUpdate = 0;
            }
        }

        /// <summary>
        /// True when the cell's block is marked isBed. Actions that check this refuse to start
        /// while the unit stands on a bed cell, and off-map positions count as no bed.
        /// </summary>
        public bool IsBed(Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return false;
            return d.map.Cells[pos.x, pos.y].Block != null && GameData.blockInfo[d.map.Cells[pos.x, pos.y].Block.type].isBed;
        }

        /// <summary>
        /// Dispatches a finished action by type. Mining is called directly with the stored shift
        /// flag; the others go through Tools.CallFuncUnit with the map id. A type not listed throws
        /// ArgumentOutOfRangeException, so a new UnitActionType needs a case here.
        /// </summary>
        void EndAction(Unit unit)
        {
            switch (unit.actionType)
            {
                case UnitActionType.not:
                    break;
                case UnitActionType.build:
                    Tools.CallFuncUnit(CompleteBuild, unit, d.GetMapId());
                    break;
                case UnitActionType.mining:
                    CompleteMining(unit, unit.isShiftMining);
                    break;
                case UnitActionType.craft:
                    Tools.CallFuncUnit(CompleteCraft, unit, d.GetMapId());
                    break;
                case UnitActionType.breakBlock:
                    Tools.CallFuncUnit(CompleteBreak, unit, d.GetMapId());
                    break;
                case UnitActionType.arable:
                    Tools.CallFuncUnit(CompleteArable, unit, d.GetMapId());
                    break;
                case UnitActionType.plant:
                    Tools.CallFuncUnit(CompletePlant, unit, d.GetMapId());
                    break;
                case UnitActionType.culinary:
                    Tools.CallFuncUnit(CompleteCulinary, unit, d.GetMapId());
                    break;
                case UnitActionType.terraforming:
                    Tools.CallFuncUnit(CompleteTerraforming, unit, d.GetMapId());
                    break;
                case UnitActionType.mixture:
                    Tools.CallFuncUnit(CompleteMixture, unit, d.GetMapId());
                    break;
                case UnitActionType.research:
                    Tools.CallFuncUnit(CompleteResearch, unit, d.GetMapId());
                    break;
                case UnitActionType.recyclingItem:
                    Tools.CallFuncUnit(CompleteRecyclingItem, unit, d.GetMapId());
                    break;
                case UnitActionType.breakRobot:
                    Tools.CallFuncUnit(CompleteBreakRobot, unit, d.GetMapId());
                    break;
                case UnitActionType.teleport:
                    Tools.CallFuncUnit(CompleteTeleport, unit, d.GetMapId());
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Finishes breaking at unit.actionPos, taking a box before a block. The tool may wear and
        /// access is checked again. On an owned cell, part of the block's recipe is dropped on the
        /// ground. Then all clients are told of the deletion, a box goes through DropBox, the block
        /// is removed and pollution is added.
        /// </summary>
        void CompleteBreak(Unit unit)
        {
            unit.StopAction();

            Block block = d.map.GetBox(unit.actionPos);
            bool boxFlag = false;
            if (block == null)
            {
                block = d.map.GetBlock(unit.actionPos);
                if (block == null) return;
            }
            else boxFlag = true;
            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return;
            if (!GameData.itemInfo[item.type].isBreak) return;
            if (d.Range(0, 100) < 50 && unit.DecDurabilityTool())
            {
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
            if (!IsActionMap(unit.actionPos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
            d.paramManager.UnitAddExp(unit, exp);

            // Refund on owned cells: each recipe resource × 0.8 × current health share, truncated.
            // Example: health 50 of 100 gives 0.4, so 10 of a resource drops 4 and 2 drops none.
            // Blocks with no item or recipe that builds them drop nothing, and unowned cells get
            // no refund.
            if (d.map.GetUser(unit.actionPos) != 0)
            {
                float health = block.health / GameData.blockInfo[block.type].levels[0].health;
                health *= 0.8f;
                ItemInfoItem itemInfo =
                    GameData.itemInfo.items.Find(f => f.build == GameData.blockInfo[block.type].name);
                if (itemInfo != null)
                {
                    CraftInfoItem craftInfo = GameData.craftInfo.items.Find(f => f.id == itemInfo.name);
                    if (craftInfo != null)
                    {
                        bool isDropped = false;
                        for (int i = 0; i < craftInfo.res.Count; i++)
                        {
                            int c = (int)(craftInfo.res[i].count * health);
                            if (c > 0)
                            {
                                d.map.AddGroundItem(unit.actionPos,
                                    new Item(GameData.itemInfo[craftInfo.res[i].id].id,
                                        c,
                                        GameData.itemInfo[craftInfo.res[i].id].Life() + Data.serverTime));
                                isDropped = true;
                            }
                        }
                        if (isDropped)
                        {
                            d.netUtil.SendAllUpdateCell(unit.actionPos, d.map.Cells[unit.actionPos.x, unit.actionPos.y]);
                        }
                    }
                }
            }
            d.netUtil.SendAllDeleteBlock(unit.actionPos, GameData.blockInfo[block.type].mapLevel);
            if (boxFlag) d.map.DropBox(unit.actionPos);
            d.map.DeleteBlock(unit.actionPos, GameData.blockInfo[block.type].mapLevel);
            d.map.AddPollution(GameConst.pollutionBuild);
        }

        /// <summary>
        /// Finishes one crafted unit. A rare roll (under 10 out of 15000) replaces the result with
        /// one item 224 and restarts without lowering craftItemCount. Otherwise one unit of the
        /// queue is used up, and the result is added once, or twice on the GetDoubleItem roll,
        /// while ingredients are removed once. A full inventory stops the queue. Missing
        /// ingredients set the count to 0 but still grant experience, mission progress and
        /// pollution.
        /// </summary>
        void CompleteCraft(Unit unit)
        {
            unit.StopAction();

            if (d.Range(0, 15000) < 10)
            {
                Item item;
                int index = unit.AddItem(224, 1, Data.serverTime + GameData.itemInfo[224].Life(), out item);
                if (index != -1)
                {
                    d.SendMsg(unit.userId, new MsgServerInventoryAddItem(unit.userId, index, item, InventoryType.unit, unit.pos));
                }
                if (unit.craftItemCount > 0)
                {
                    Craft(unit.userId, unit.craftItemId, unit.craftItemCount, unit.actionPos);
                }
            }
            else
            {
                if (d.Range(0, 2000) < 10)
                {
                    AddClanPoint(unit.userId, 1);
                }
                unit.craftItemCount--;

                int count = 1;
                int dbl = unit.GetDoubleItem();
                if(dbl> 0 && d.Range(0, 100) < dbl)
                {
                    count = 2;
                }

                // resCount is the recipe's output per craft, and space is checked for resCount ×
                // count. Example: 4 per craft, doubled, needs room for 8.
                int resCount = GameData.craftInfo[unit.craftItemId].count;


                if (!unit.Inventory.IsAddItem(GameData.itemInfo[unit.craftItemId].id, resCount* count, 0))
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                }
                else
                {
                    // Lifetime multiplier for the crafted item: 2 with the positive production
                    // factor, 0.5 with the negative. The negative wins when both apply, because it
                    // is assigned last.
                    float timeKLife = 1;
                    if (d.GetClanFactorPositive(unit.userId, ClanSlotType.production)) timeKLife = 2;
                    if (d.GetClanFactorNegative(unit.userId, ClanSlotType.production)) timeKLife = 0.5f;

                    if (unit.Inventory.DeleteItemsCraft(GameData.craftInfo[unit.craftItemId]))
                    {
                        for (int i = 0; i < count; i++)
                        {
                            Item item;
                            int index = unit.AddItem(GameData.itemInfo[unit.craftItemId].id, GameData.craftInfo[unit.craftItemId].count,
                                Data.serverTime + GameData.itemInfo[unit.craftItemId].Life()* timeKLife, out item);
                            // DURABILITY DOUBLE
                            if (GameData.itemInfo[unit.craftItemId].stack == 1 && !GameData.itemInfo[unit.craftItemId].isNotStrong)
                            {
                                int durLvlItem = unit.GetDurabilityItem();
                                if (durLvlItem > 0 && d.Range(0, 100) < durLvlItem)
                                {
                                    item.durability *= d.Range(2, 11);
                                }
                            }

                            d.SendMsg(unit.userId, new MsgServerInventoryAddItem(unit.userId, index, item, InventoryType.unit, unit.pos));
                        }
                        d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                    }
                    else
                    {
                        unit.craftItemCount = 0;
                    }

                    long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
                    d.paramManager.UnitAddExp(unit, exp);

                    d.CheckDayMissing(unit.userId, MissionType.craft, unit.craftItemId);

                    d.map.AddPollution(GameConst.pollutionCraft);

                    // Continues the queue by calling Craft again at the same position, which
                    // repeats every check and charges energy again.
                    if (unit.craftItemCount > 0)
                    {
                        Craft(unit.userId, unit.craftItemId, unit.craftItemCount, unit.actionPos);
                    }
                }
            }
        }

        /// <summary>
        /// Adds clan points for a clan member, doubled for premium users, and notifies them. Users
        /// without a clan get nothing.
        /// </summary>
        public void AddClanPoint(uint userId, int count)
        {
            User user = d.GetUser(userId);
            if (user != null)
            {
                if (user.clanId != 0)
                {
                    if(user.isPremium) count *= 2;
                    ClanBase.AddClanPoint(user.clanId, userId, count);
                    user.SendMsg(new MsgServerNotification(userId, "add_clan_point"));
                }
            }
        }

        /// <summary>
        /// Finishes one mining cycle on the layer chosen at start. The rare 10-in-15000 branch
        /// gives one item 224 instead of a resource and restarts while the block still has
        /// resources. Otherwise DeleteRes takes up to iCount of a resource the tool can extract. If
        /// the inventory cannot take it, the resource is put back and the cycle ends. An emptied
        /// block is removed; otherwise it is updated and mining restarts unless the block has
        /// miningDamage.
        /// </summary>
        void CompleteMining(Unit unit, bool isShift)
        {
            unit.StopAction();

            Block block = !isShift ? d.map.GetBlock(unit.actionPos) : d.map.GetGrass(unit.actionPos);
            if (block == null) return;

            if (d.Range(0, 15000) < 10)
            {
                Item item;
                int index = unit.AddItem(224, 1, Data.serverTime + GameData.itemInfo[224].Life(), out item);
                if(index != -1)
                {
                    d.SendMsg(unit.userId, new MsgServerInventoryAddItem(unit.userId, index, item, InventoryType.unit, unit.pos));
                }
                if (!block.IsEmpty())
                {
                    if (IsMining(unit, unit.actionPos, isShift))
                        Mining(unit, unit.actionPos, isShift);
                }


            }
            else
            {
                if (d.Range(0, 2000) < 10)
                {
                    AddClanPoint(unit.userId, 1);
                }

                Tool tool = unit.GetTool();

                int mapLevel = GameData.blockInfo[block.type].mapLevel;

                // Per-cycle amount: the equipped tool's countMining, or GetHandMining for bare
                // hands. A non-hand tool with nothing equipped ends the cycle with no result.
                int iCount = 1;
                if (tool != Tool.hand)
                {
                    Item item = unit.Inventory.GetEquipItem();
                    if (item == null) return;
                    iCount = GameData.itemInfo[item.type].countMining;
                }
                else
                {
                    iCount = unit.GetHandMining();
                }

                int outRes;
                // A result of -1 ends the cycle with no reward. Otherwise resItemId and outRes are
                // the item and amount given to the unit.
                int resItemId = block.DeleteRes(tool, iCount, out outRes);
                if (resItemId != -1)
                {
                    Item item;
                    int index = unit.AddItem(resItemId, outRes, Data.serverTime + GameData.itemInfo[resItemId].Life(), out item);
                    if (index != -1)
                    {
                        d.SendMsg(unit.userId, new MsgServerInventoryAddItem(unit.userId, index, item, InventoryType.unit, unit.pos));
                        // Tool wear after a successful pick-up uses the farm clan factor: the roll
                        // is against 100 under the negative factor, otherwise against 50.
                        int prDecDurab = d.GetClanFactorNegative(unit.userId, ClanSlotType.farm) ? 100 : 50;
                        if (d.Range(0, 100) < prDecDurab && unit.DecDurabilityTool())
                        {
                            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                        }
                    }
                    else
                    {
                        //отменяем добычу
                        block.AddRes(resItemId, outRes, d.statistics);

                        d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                        if (block.IsEmpty())
                        {
                            d.netUtil.SendAllDeleteBlock(unit.actionPos,
                                GameData.blockInfo[block.type].mapLevel);
                            d.map.DeleteBlock(unit.actionPos, GameData.blockInfo[block.type].mapLevel);
                        }

                        return;
                    }
                }
                else
                {
                    return;
                }

                long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
                d.paramManager.UnitAddExp(unit, exp);

                // Blocks with miningDamage above 0 hurt the miner after every cycle and never
                // restart automatically, so each cycle needs a new click.
                bool flagDamage = GameData.blockInfo[block.type].miningDamage > 0;

                if (block.IsEmpty())
                {
                    d.netUtil.SendAllDeleteBlock(unit.actionPos, GameData.blockInfo[block.type].mapLevel);
                    d.map.DeleteBlock(unit.actionPos, GameData.blockInfo[block.type].mapLevel);
                }
                else
                {
                    d.netUtil.SendAllUpdateBlock(unit.actionPos, mapLevel, block);
                    if (!flagDamage)
                    {
                        if (IsMining(unit, unit.actionPos, isShift))
                            Mining(unit, unit.actionPos, isShift);
                    }
                }

                if (flagDamage)
                {
                    DamageUnitMoss(unit, GameData.blockInfo[block.type].miningDamage);
                }
                // Resource id 4 counts toward the getTree mission.
                if (resItemId == 4)
                {
                    User user = d.GetUser(unit.userId);
                    if (user != null) d.CheckMission(user, MissionType.getTree);
                }

                d.CheckDayMissing(unit.userId, MissionType.mining, resItemId);

                d.map.AddPollution(GameConst.pollutionMining);
            }
        }

        /// <summary>
        /// Applies damage and debuffs from a damaging block. The positive farm factor makes the
        /// unit immune, and the negative one doubles the maximum damage. Damage is a Range between
        /// 1 and maxDmg. Two separate rolls under 20 out of 100 add speedMove and snotty buffs,
        /// each with a value of 0.3-0.6 lasting 60-300 s. The buff list is sent even when no buff
        /// was added.
        /// </summary>
        public void DamageUnitMoss(Unit unit, float maxDmg)
        {
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.farm)) return;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.farm)) maxDmg *= 2;
            d.battleManager.DamageUnit(unit, d.Range(1f, maxDmg), "moss");
            if (d.Range(0, 100) < 20)
            {
                double v = d.Range(60, 300);
                unit.AddForceBuff(new Buff() { state = BuffType.speedMove, val = d.Range(0.3f, 0.6f), time = Data.serverTime + v }, v);
            }
            if (d.Range(0, 100) < 20)
            {
                double v = d.Range(60, 300);
                unit.AddForceBuff(new Buff() { state = BuffType.snotty, val = d.Range(0.3f, 0.6f), time = Data.serverTime + v }, v);
            }
            d.SendMsg(unit.userId, new MsgServerBuffs(unit.userId, unit.buffs));
        }

        /// <summary>
        /// Finishes building; the clan point roll comes before any check. A robot item spawns a
        /// robot. A block item re-checks layer and ground, places the block, gives a transport its
        /// owner and free-use time, registers portals, and advances missions. Any early return
        /// keeps the item; otherwise one item from the stack is used in both cases.
        /// </summary>
        void CompleteBuild(Unit unit)
        {
            if (d.Range(0, 2000) < 10)
            {
                AddClanPoint(unit.userId, 1);
            }
            unit.StopAction();
            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return;
            if (!GameData.itemInfo[item.type].IsBuild()) return;

            Vector2w pos = unit.actionPos;

            if (GameData.itemInfo[item.type].robot != null)
            {
                CreateRobot(unit, item.type);
            }
            else
            {
                BlockInfoItem bi = GameData.blockInfo[GameData.itemInfo[item.type].build];
                if (bi.mapLevel == 1 && d.map.IsBlock(pos)) return;
                if (bi.mapLevel == 0 && d.map.IsGrass(pos)) return;
                if (bi.mapLevel == 2 && d.map.IsBox(pos)) return;
                if (d.map.Cells[pos.x, pos.y].Ground != GameData.itemInfo[item.type].buildPlace) return;

                long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
                d.paramManager.UnitAddExp(unit, exp);

                // AddBlock returns the placed block. If it has a transport, the transport is
                // assigned to the builder until serverTime + timeTransportFree.
                Block block = d.map.AddBlock(pos, bi.id, d.statistics, false);
                if (block.transport != null)
                {
                    block.transport.userId = unit.userId;
                    block.transport.timeFree = Data.serverTime + GameConst.timeTransportFree;
                }

                if (bi.id == BlockType.Portal)
                {
                    PortalInfo.AddPortal(unit.userId, d.GetMapId(), pos);
                }

                if (GameData.blockInfo[bi.id].isBed)
                {
                    User user = d.GetUser(unit.userId);
                    if (user != null) d.CheckMission(user, MissionType.setBed);
                }
                else if (GameData.blockInfo[bi.id].machine == "furnace")
                {
                    User user = d.GetUser(unit.userId);
                    if (user != null) d.CheckMission(user, MissionType.setFurnace);
                }
                else if (GameData.blockInfo[bi.id].isCar)
                {
                    User user = d.GetUser(unit.userId);
                    if (user != null) d.CheckMission(user, MissionType.createCar);
                }
                else if (bi.id == 14)
                {
                    User user = d.GetUser(unit.userId);
                    if (user != null) d.CheckMission(user, MissionType.buildBoat);
                }

                d.CheckDayMissing(unit.userId, MissionType.build, bi.id);

                d.map.AddPollution(GameConst.pollutionBuild);
                d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
            }

            item.count--;
            if (item.count <= 0) unit.Inventory.Remove(item);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// Spawns a robot at the action cell from the item's robot data, which sets the species,
        /// owner, cargo inventory size and health. Each equipment entry gets its own one-slot
        /// inventory. The cell is marked as occupied before the unit is added and shown to all, and
        /// the builder's unit info is sent again.
        /// </summary>
        void CreateRobot(Unit unit, int itemType)
        {
            Species sp = ZSpeciesManager.GetRobotSpecies(GameData.itemInfo[itemType].robotType);

            Unit robotUnit = d.botManager.CreateBot(sp, false);
            robotUnit.gender = 0;
            robotUnit.pos = new Vector2w(unit.actionPos);
            robotUnit.isGrown = true;
            robotUnit.robot = new Robot();
            robotUnit.robot.robotType = itemType;
            robotUnit.robot.userId = unit.userId;

            robotUnit.Inventory = new Inventory();
            robotUnit.Inventory.isLimit = true;
            robotUnit.Inventory.isLimitStack = true;
            robotUnit.Inventory.size = GameData.itemInfo[itemType].robot.cargoSize;

            UnitParam parHealth = robotUnit.GetParam(UnitParamType.health);
            parHealth.val = GameData.itemInfo[itemType].robot.health;
            parHealth.valMax = GameData.itemInfo[itemType].robot.health;

            for (int i=0;i< GameData.itemInfo[itemType].robot.equipment.Count; i++)
            {
                Inventory equipRobot = new Inventory();
                equipRobot.isLimit = true;
                equipRobot.isLimitStack = true;
                equipRobot.size = 1;
                robotUnit.robot.Equipment.Add(equipRobot);
            }

            d.map.SetUnitPos(robotUnit.pos);
            d.AddUnit(robotUnit);
            d.netUtil.SendAllVisibleUnit(robotUnit, true, false);

            d.netUtil.SendAllUnitInfo(unit);

            long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
            d.paramManager.UnitAddExp(unit, exp);
        }

        /// <summary>
        /// Starts one craft of itemId with count queued. The unit must be idle, out of a box, off a
        /// bed and within one cell, its own cell included. Clan techs need the user's clan to own
        /// the tech; other techs need the user to own it. Recipes with a workbench need a matching
        /// block with craft access, and each start has a 50-out-of-100 chance of wearing that block
        /// by damageRateWorkbench, removing it at 0 health.
        /// </summary>
        public void Craft(uint userId, int itemId, int count, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return;

            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            if (unit.box != null) return;
            
            if (IsBed(unit.pos)) return;

            if (unit.pos.GetR(pos) > 1) return;

            User user = d.GetUser(userId);

            if (!string.IsNullOrEmpty(GameData.craftInfo[itemId].tech) && GameData.techInfo[GameData.craftInfo[itemId].tech].isClan)
            {
                if (user.clanId == 0) return;
                Clan clan = ClanBase.GetClan(user.clanId);
                if (clan == null) return;
                if (!clan.IsTech(GameData.craftInfo[itemId].tech)) return;
            }
            else
            {
                if (!user.IsTech(GameData.craftInfo[itemId].tech)) return;
            }



            if (!string.IsNullOrEmpty(GameData.craftInfo[itemId].workbench))
            {
                Block block = d.map.GetBlock(pos);
                if (block == null) return;
                if (GameData.blockInfo[block.type].workbench != GameData.craftInfo[itemId].workbench) return;
                if (!IsActionMap(pos, userId, FriendAccessType.craft))
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_craft_enemy_workbench"));
                    return;
                }
                int r = d.Range(0, 100);
                if (r < 50)
                {
                    block.health -= GameConst.damageRateWorkbench;
                    if (block.health <= 0)
                    {
                        d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                        d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                    }
                    else
                    {
                        d.netUtil.SendAllUpdateBlock(pos, 1, block);
                    }
                }
            }

            // The duration is the recipe time divided by action speed and production factors, but
            // energy uses the raw recipe time. Example: a 10 s recipe at speed 2 lasts 5 s and
            // still costs 10 × energyCraft.
            double time = GameData.craftInfo[itemId].time;

            float speed = unit.GetSpeedAction();
            time /= speed;
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.production)) time /= 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.production)) time *= 2;

            float energy = GameData.craftInfo[itemId].time * Data.config.energyCraft;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }

            // шанс для удачи, которая помогает крафтить в два раза быстрее
            int i_speed = unit.GetSpeedCraft();
            // Applied after the energy check, so a lucky halving does not reduce the cost.
            if (i_speed > 0)
            {
                int r = d.Range(0, 100);
                if (r < i_speed)
                {
                    time /= 2;
                }
            }

            d.paramManager.ChangeUnitEnergy(unit, -energy, true);


            // Records item id, count and timing on the unit. CompleteCraft reads them back from
            // craftItemId, craftItemCount and actionPos.
            unit.Craft(pos, Data.serverTime, time, itemId, count);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.craft, (float)time, pos));
        }

        /// <summary>
        /// Flips an adjacent switchable block between level 0 and 1, given doors access. It is
        /// refused while a unit stands on the cell, and no timed action is used.
        /// </summary>
        public void SwitchBlock(uint userId, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return;

            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            if (pos.GetR(unit.pos) != 1) return;

            if (d.map.IsUnitPos(pos)) return;
            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (!GameData.blockInfo[block.type].isSwitch) return;

            if (!IsActionMap(pos, userId, FriendAccessType.doors))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            block.level = block.level == 0 ? 1 : 0;

            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
        }

        /// <summary>
        /// First stage of launching from a box. Box type 178 needs no energy. Any other box needs a
        /// transport whose energy covers Util.GetEnergyLaunch; this energy is only checked here and
        /// is deducted in PostLaunch. Both paths send the fly animation and schedule PostLaunch 2 s
        /// later through unit.AddAction.
        /// </summary>
        public void Launch(uint userId, ulong unitId)
        {
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.box == null) return;
            if (unit.box.type == 178)
            {
                d.netUtil.SendAllUnitFly(unit, true);
                unit.AddAction(new UnitAction() { time = 2, action = PostLaunch });
                return;
            }
            if (unit.box.transport == null) return;

            // The launch cost depends on the box and the larger map side; a 64×32 map passes 64.
            int mapSize = Math.Max(d.map.Size.x, d.map.Size.y);
            float energyForLaunch = Util.GetEnergyLaunch(unit.box, mapSize);
            if (unit.box.transport.energy < energyForLaunch)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }
            d.RocketEngineUse(unit, 0.1f);
            d.netUtil.SendAllUnitFly(unit, true);
            unit.AddAction(new UnitAction() { time = 2, action = PostLaunch });
        }

        /// <summary>
        /// Second stage of launching. Everything is checked again because state can change during
        /// the 2 s delay. It then clears the user's rect, subtracts the launch energy for
        /// transports, adds pollution, and moves the user to map 0 at the default position.
        /// </summary>
        public void PostLaunch(uint userId)
        {
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.box == null) return;

            if (unit.box.type == 178)
            {
                user.rect = new WRect(0, 0, 0, 0);
                d.map.AddPollution(GameConst.pollutionRocket);
                d.TransitionUser(user, 0, new Vector2w(), false);
                return;
            }
            if (unit.box.transport == null) return;

            int mapSize = Math.Max(d.map.Size.x, d.map.Size.y);
            float energyForLaunch = Util.GetEnergyLaunch(unit.box,mapSize);
            if (unit.box.transport.energy < energyForLaunch)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }

            user.rect = new WRect(0, 0, 0, 0);
            unit.box.transport.energy -= energyForLaunch;
            d.map.AddPollution(GameConst.pollutionRocket);
            d.TransitionUser(user, 0, new Vector2w(), false);
        }

        /// <summary>
        /// Starts cooking at an adjacent culinary_table. The first four ids of itemId must all
        /// differ, so the array needs at least four entries. Energy is timeCulinary × energyCraft
        /// on the raw time, and it is checked before speed and production factors shorten the
        /// duration. The client is told UnitActionType.craft.
        /// </summary>
        public void Culinary(uint userId, int[] itemId, int count, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return;

            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            if (unit.box != null) return;
            
            if (IsBed(unit.pos)) return;
            if (unit.pos.GetR(pos) != 1) return;

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (GameData.blockInfo[block.type].name != "culinary_table") return;

            for (int i = 0; i < 4; i++)
            {
                for (int j = i + 1; j < 4; j++)
                {
                    if (itemId[i] == itemId[j]) return;
                }
            }

            if (!IsActionMap(pos, userId, FriendAccessType.craft))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_craft_enemy_workbench"));
                return;
            }

            int r = d.Range(0, 100);
            if (r < 50)
            {
                block.health -= GameConst.damageRateWorkbench;
                if (block.health <= 0)
                {
                    d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                    d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                }
                else
                {
                    d.netUtil.SendAllUpdateBlock(pos, 1, block);
                }
            }

            double time = GameConst.timeCulinary;

            float energy = GameConst.timeCulinary * Data.config.energyCraft;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }

            float speed = unit.GetSpeedAction();
            time /= speed;
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.production)) time /= 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.production)) time *= 2;
            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            unit.Culinary(pos, Data.serverTime, time, itemId, count);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.craft, (float)time, pos));
        }

        /// <summary>
        /// Finishes one dish. The queue count is lowered first, so the early returns below still
        /// use up one unit. If any ingredient is missing, nothing else happens. An unknown recipe
        /// consumes one of each ingredient with an error_recipe notice. A full inventory keeps the
        /// ingredients and ends the queue; otherwise the ingredients become the dish and the queue
        /// continues.
        /// </summary>
        void CompleteCulinary(Unit unit)
        {
            unit.StopAction();
            unit.craftItemCount--;

            if (d.Range(0, 2000) < 10)
            {
                AddClanPoint(unit.userId, 1);
            }

            for (int i = 0; i < unit.culinaryItemId.Length; i++)
            {
                if (unit.Inventory.GetItemCount(unit.culinaryItemId[i]) < 1) return;
            }

            int count = 1;
            int dbl = unit.GetDoubleItem();
            // Under the positive farm factor the double chance is 20 times larger: GetDoubleItem 3
            // becomes a roll under 60 out of 100.
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.farm)) dbl *= 20;
            if (dbl > 0 && d.Range(0, 100) < dbl)
            {
                count = 2;
            }

            float timeKLife = 1;
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.farm)) timeKLife = 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.farm)) timeKLife = 0.5f;
            Item item = CreateCulinaryItem(unit.culinaryItemId, timeKLife, count);

            if (item == null)
            {
                for (int i = 0; i < unit.culinaryItemId.Length; i++)
                {
                    unit.Inventory.DeleteItem(unit.culinaryItemId[i], 1);
                }
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "error_recipe"));
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                d.SendMsg(unit.userId, new MsgServerCulinaryResult(unit.userId, 0, new GroupGenes(), unit.culinaryItemId));
                return;
            }

            if (!unit.Inventory.IsAddItem(item.type, count, item.ext.id))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
            }
            else
            {
                d.SendMsg(unit.userId, new MsgServerCulinaryResult(unit.userId, item.ext.dish.eat, item.ext.dish.genes, unit.culinaryItemId));

                for (int i = 0; i < unit.culinaryItemId.Length; i++)
                {
                    unit.Inventory.DeleteItem(unit.culinaryItemId[i], 1);
                }

                Item itemAdd=new Item();
                int index = unit.Inventory.AddItem(item, out itemAdd);
                d.SendMsg(unit.userId, new MsgServerInventoryAddItem(unit.userId, index, itemAdd, InventoryType.unit, unit.pos));
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

                long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
                d.paramManager.UnitAddExp(unit, exp);

                if (unit.craftItemCount > 0)
                {
                    Culinary(unit.userId, unit.culinaryItemId, unit.craftItemCount, unit.actionPos);
                }

                d.map.AddPollution(GameConst.pollutionCraft);
                User user = d.GetUser(unit.userId);
                if (user != null) d.CheckMission(user, MissionType.createCulinary);
            }
        }

        /// <summary>
        /// Builds a dish of item type 155 whose lifetime is the item's Life × kLife from now. The
        /// recipe found for the ingredient ids decides the result: eat above 0 gives a dish
        /// carrying the recipe id, eat and genes; otherwise null.
        /// </summary>
        private Item CreateCulinaryItem(int[] culinaryItemId, float kLife, int count)
        {
            Item item = new Item(155, count, GameData.itemInfo[155].Life() * kLife + Data.serverTime);
            item.ext = new ItemExtension();

            ProductLibItem recipeEat = ProductLib.GetProductLibItem(culinaryItemId);
            if (recipeEat.eat>0)
            {
                item.ext.id = recipeEat.id;
                item.ext.dish = new ItemExtensionDish()
                {
                    eat = recipeEat.eat,
                    genes = recipeEat.genes
                };
                return item;
            }
            return null;
        }

        /// <summary>
        /// Lists an inventory stack for sale in an adjacent shop block, given trade access.
        /// priceType is the item id asked and priceCount its amount, at least 1. countUse rises
        /// with each listing, and at 100 the shop refuses more; it holds at most 20 listings at a
        /// time. The whole stack moves into shop.inventory, and its price is appended to shop.price
        /// at the same index.
        /// </summary>
        public void ShopSetItem(uint userId, Vector2w pos, int itemIndex, int priceType, int priceCount)
        {
            if (priceCount < 1) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;
            if (pos.GetR(unit.pos) != 1) return;

            if (!IsActionMap(pos, unit.userId, FriendAccessType.trade))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (block.shop == null) return;
            Shop shop = block.shop;

            if (shop.countUse >= 100)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "trade_center_dead"));
                return;
            }

            if (shop.inventory.Count >= 20)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "trade_center_limit"));
                return;
            }

            Item item = unit.Inventory.GetItem(itemIndex);
            if (item == null) return;

            shop.countUse++;

            unit.Inventory.Remove(item);
            shop.inventory.Add(item);
            shop.price.Add(new ShopCost() { itemId = priceType, count = priceCount });

            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// Takes a listing back into the seller's inventory. The listing is removed from both
        /// parallel lists only after AddItem succeeds.
        /// </summary>
        public void ShopRemoveItem(uint userId, Vector2w pos, int itemIndex)
        {
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;
            if (pos.GetR(unit.pos) != 1) return;

            if (!IsActionMap(pos, unit.userId, FriendAccessType.trade))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (block.shop == null) return;
            Shop shop = block.shop;

            if (shop.inventory.Count <= itemIndex) return;
            Item item = shop.inventory[itemIndex];
            if (item == null) return;
            if (!unit.Inventory.AddItem(item)) return;
            shop.inventory.RemoveAt(itemIndex);
            shop.price.RemoveAt(itemIndex);

            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// Buys a listing from an adjacent shop the buyer does not own. The buyer needs at least
        /// cost.count of the price item, counted by GetItemCountQualitative. The goods are added
        /// first and payment then moves into shop.storage, so a full inventory ends the purchase
        /// without payment.
        /// </summary>
        public void ShopBuyItem(uint userId, Vector2w pos, int itemIndex)
        {
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;
            if (pos.GetR(unit.pos) != 1) return;
            if (d.map.GetUser(pos) == userId) return;

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (block.shop == null) return;
            Shop shop = block.shop;

            if (shop.price.Count <= itemIndex) return;
            ShopCost cost = shop.price[itemIndex];

            if (unit.Inventory.GetItemCountQualitative(cost.itemId) < cost.count) return;
            if (!unit.Inventory.AddItem(shop.inventory[itemIndex]))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                return;
            }

            unit.Inventory.MoveItemsQualitative(shop.storage, cost.itemId, cost.count);

            shop.inventory.RemoveAt(itemIndex);
            shop.price.RemoveAt(itemIndex);

            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// Shows a shop's listings to a user carrying a trade_scanner item, except on space maps.
        /// On a roll under 50 out of 100, the scanner loses 0.5 durability and is removed at 0 or
        /// below.
        /// </summary>
        public void RequestShop(uint userId, Vector2w pos)
        {
            if (d.IsSpace) return;

            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (block.shop == null) return;

            Item item = unit.Inventory.FindFirstItem(GameData.itemInfo["trade_scanner"].id);
            if (item == null) return;

            user.SendMsg(new MsgServerShop(userId, block.shop));

            int r = d.Range(0, 100);
            if (r < 50)
            {
                item.durability -= 0.5f;
                if (item.durability <= 0) unit.Inventory.Remove(item);
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
        }
        /// <summary>
        /// Cancels the user's current action through BreakAction.
        /// </summary>
        public void StopAction(User user)
        {
            Unit unit = d.GetUnit(user);
            if (unit == null) return;
            BreakAction(unit);
        }

        /// <summary>
        /// Starts a mixture at an adjacent lab_table, with the same checks, wear and timing rules
        /// as Culinary but using timeMixture. CompleteMixture reads the ingredients from
        /// unit.culinaryItemId.
        /// </summary>
        public void Mixture(uint userId, int[] itemId, int count, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return;

            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            if (unit.box != null) return;
            
            if (IsBed(unit.pos)) return;
            if (unit.pos.GetR(pos) != 1) return;

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (GameData.blockInfo[block.type].name != "lab_table") return;

            for (int i = 0; i < 4; i++)
            {
                for (int j = i + 1; j < 4; j++)
                {
                    if (itemId[i] == itemId[j]) return;
                }
            }

            if (!IsActionMap(pos, userId, FriendAccessType.craft))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_craft_enemy_workbench"));
                return;
            }

            int r = d.Range(0, 100);
            if (r < 50)
            {
                block.health -= GameConst.damageRateWorkbench;
                if (block.health <= 0)
                {
                    d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                    d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                }
                else
                {
                    d.netUtil.SendAllUpdateBlock(pos, 1, block);
                }
            }

            double time = GameConst.timeMixture;
            float energy = GameConst.timeMixture * Data.config.energyCraft;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }

            float speed = unit.GetSpeedAction();
            time /= speed;
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.production)) time /= 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.production)) time *= 2;
            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            unit.Mixture(pos, Data.serverTime, time, itemId, count);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.craft, (float)time, pos));
        }

        /// <summary>
        /// Finishes one mixture with the same flow as CompleteCulinary. The double chance and
        /// lifetime use the science clan factor instead, and the client gets the duration and buffs
        /// of the result.
        /// </summary>
        void CompleteMixture(Unit unit)
        {
            unit.StopAction();
            unit.craftItemCount--;

            if (d.Range(0, 2000) < 10)
            {
                AddClanPoint(unit.userId, 1);
            }

            for (int i = 0; i < unit.culinaryItemId.Length; i++)
            {
                if (unit.Inventory.GetItemCount(unit.culinaryItemId[i]) < 1) return;
            }

            int count = 1;
            int dbl = unit.GetDoubleItem();
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.science)) dbl *= 20;
            if (dbl > 0 && d.Range(0, 100) < dbl)
            {
                count = 2;
            }

            float timeKLife = 1;
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.science)) timeKLife = 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.science)) timeKLife = 0.5f;
            Item item = CreateMixtureItem(unit.culinaryItemId, timeKLife, count);

            if (item == null)
            {
                for (int i = 0; i < unit.culinaryItemId.Length; i++)
                {
                    unit.Inventory.DeleteItem(unit.culinaryItemId[i], 1);
                }
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "error_recipe"));
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                return;
            }

            if (!unit.Inventory.IsAddItem(item.type, count, item.ext.id))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
            }
            else
            {
                d.SendMsg(unit.userId, new MsgServerBuffResult(unit.userId, item.ext.mixture.time, item.ext.mixture.Buffs, unit.culinaryItemId));
                for (int i = 0; i < unit.culinaryItemId.Length; i++)
                {
                    unit.Inventory.DeleteItem(unit.culinaryItemId[i], 1);
                }

                Item iAdd = new Item();
                int index = unit.Inventory.AddItem(item, out iAdd);
                d.SendMsg(unit.userId, new MsgServerInventoryAddItem(unit.userId, index, iAdd, InventoryType.unit, unit.pos));
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

                long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
                d.paramManager.UnitAddExp(unit, exp);

                if (unit.craftItemCount > 0)
                {
                    Mixture(unit.userId, unit.culinaryItemId, unit.craftItemCount, unit.actionPos);
                }

                d.map.AddPollution(GameConst.pollutionCraft);
                User user = d.GetUser(unit.userId);
                if (user != null) d.CheckMission(user, MissionType.createMixture);
            }
        }

        /// <summary>
        /// Builds a mixture of item type 279 from the recipe BuffProduct finds for the ingredient
        /// materials, copying the recipe id, duration and buffs.
        /// </summary>
        private Item CreateMixtureItem(int[] mixtureItemId, float kLife, int count)
        {
            Item item = new Item(279, count, GameData.itemInfo[279].Life() * kLife + Data.serverTime);
            item.ext = new ItemExtension();
            List<BuffMaterial> list = BuffBalance.GetMaterialList(mixtureItemId);

            BuffRecipe recipe = BuffProduct.GetProductLibItem(list);

            item.ext.id = recipe.id;
            item.ext.mixture = new ItemExtensionMixture()
            {
                time = recipe.time,
                Buffs = recipe.Buffs
            };

            return item;
        }


        /// <summary>
        /// Repairs a box in an adjacent cell with equipped item 283, given build access. The cost
        /// is half of each recipe resource scaled by damage: bDmg is the missing health share, and
        /// each cost is Math.Round(count × bDmg) divided by 2 in integer math. Example: health 25
        /// of 100 gives 0.75, so 10 costs Round(7.5) = 8, halved to 4, and 1 costs 0. All costs are
        /// checked before any is taken.
        /// </summary>
        public void Repair(uint userId, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return;

            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            if (unit.box != null) return;
            
            if (IsBed(unit.pos)) return;
            if (unit.pos.GetR(pos) != 1) return;

            Block block = d.map.GetBox(pos);
            if (block == null) return;

            //is item referal?
            Item item = unit.Inventory.GetEquipItem();
            if (item == null || item.type != 283) return;

            if (!IsActionMap(pos, userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_craft_enemy_workbench"));
                return;
            }

            int r = d.Range(0, 100);
            if (r < 50)
            {
                item.durability--;
                if (item.durability <= 0) unit.Inventory.Remove(item);
            }

            ItemInfoItem itemInfo =
                     GameData.itemInfo.items.Find(f => f.build == GameData.blockInfo[block.type].name);
            if (itemInfo == null) return;

            CraftInfoItem craftInfo = GameData.craftInfo[itemInfo.id];
            //check item
            float bDmg = 1 - block.health / GameData.blockInfo[block.type].levels[0].health;
            for (int i = 0; i < craftInfo.res.Count; i++)
            {
                CraftInfoItemRes res = craftInfo.res[i];
                int c = (int)Math.Round(res.count * bDmg)/2;
                if (c > 0)
                {
                    if (unit.Inventory.GetItemCount(GameData.itemInfo[res.id].id) < c) return;
                }
            }

            //delete
            for (int i = 0; i < craftInfo.res.Count; i++)
            {
                CraftInfoItemRes res = craftInfo.res[i];
                int c = (int)(Math.Round(res.count * bDmg))/2;
                if (c > 0)
                {
                    unit.Inventory.DeleteItem(GameData.itemInfo[res.id].id, c);
                }
            }

            //repair
            block.health = GameData.blockInfo[block.type].levels[0].health;
            d.netUtil.SendAllUpdateBlock(pos, 2, block);

            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

        }

        /// <summary>
        /// Grows the owner's station by one step. Sizes are counted in 8×8 chunks, and each added
        /// chunk costs one item 344. Example: a 16×16 station is 2×2 chunks; the next size, 3×2,
        /// adds 2 chunks, costs 2 and makes the map 24×16. The world entry and the map are resized,
        /// the map is saved, and the user's view is refreshed.
        /// </summary>
        public void UpgradeStation(uint userId)
        {
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (d.spaceObject.landType != LandType.station) return;
            Item item = unit.Inventory.FindFirstItem(344);
            if (item == null) return;
            if (d.spaceObject.userId != userId) return;

            Vector2w oldSize = new Vector2w(d.spaceObject.size.x/8, d.spaceObject.size.y/8);
            Vector2w newSize = CalcResizeStation(oldSize);
            if (newSize.x == 0) return;

            int cntDel = newSize.x * newSize.y - oldSize.x * oldSize.y;
            if (unit.Inventory.GetItemCount(344) < cntDel) return;

            unit.Inventory.DeleteItem(344, cntDel);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

            d.world.ResizeMap(d.GetMapId(), new Vector2w(newSize.x * 8, newSize.y * 8));
            d.map.ResizeMap(new Vector2w(newSize.x * 8, newSize.y * 8));
            d.SaveMap();

            d.netUtil.UpdateUserMap(user, d.GetUserRect(user));
        }

        /// <summary>
        /// Returns the size after the given one in a ladder that grows width first, then height, up
        /// to 10×10; for example (3,2) gives (3,3). The top size yields (0,0), which UpgradeStation
        /// treats as no upgrade.
        /// </summary>
        private Vector2w CalcResizeStation(Vector2w size)
        {
            Vector2w[] sizes = new Vector2w[]
            {
                new Vector2w(1,1),
                new Vector2w(2,1),
                new Vector2w(2,2),
                new Vector2w(3,2),
                new Vector2w(3,3),
                new Vector2w(4,3),
                new Vector2w(4,4),
                new Vector2w(5,4),
                new Vector2w(5,5),
                new Vector2w(6,5),
                new Vector2w(6,6),
                new Vector2w(7,6),
                new Vector2w(7,7),
                new Vector2w(8,7),
                new Vector2w(8,8),
                new Vector2w(9,8),
                new Vector2w(9,9),
                new Vector2w(10,9),
                new Vector2w(10,10),
            };

            int k = 0;
            for (int i = 0; i < sizes.Length; i++)
            {
                if (size == sizes[i])
                {
                    k = i+1;
                    break;
                }
            }

            if (k >= sizes.Length) return new Vector2w(0, 0);

            return sizes[k];
        }

        /// <summary>
        /// Sets a resting station moving toward pos; only the owner, or a member of the owning clan
        /// for clan stations, may move it. The chunk count times 8 is the size penalty for
        /// CalcStationSpeed, and a speed of 0 or below cancels. Engines are charged, then velocity
        /// points at pos with that speed and timeStopMove is now plus distance / speed.
        /// </summary>
        public void StationMove(uint userId, Vector2d pos)
        {
            if (d.IsSpace) return;

            User user = d.GetUser(userId);
            if (user == null) return;
            if (d.spaceObject.clanId == 0)
            {
                if (d.spaceObject.userId != userId) return;
            }
            else
            {
                if (user.clanId == 0) return;
                if (!ClanBase.IsUserInClan(userId, d.spaceObject.clanId)) return;
            }

            if (d.spaceObject.landType != LandType.station) return;
            if (d.spaceObject.velocity.Lenght() > 0) return;


            // Example: a 32×16 map has 512 / 64 = 8 chunks, so 64 is passed as the size penalty.
            int blocks = (d.map.Size.x * d.map.Size.y)/64;
            float sizeSpeed = CalcStationSpeed(blocks*8);
            if (sizeSpeed <= 0) return;

            UseStationSpeed(sizeSpeed);
            
            Vector2d delta = pos - d.spaceObject.position;
            double tMove = delta.Lenght() / sizeSpeed;

            delta.Normalize();
            d.spaceObject.velocity = delta * sizeSpeed;
            d.spaceObject.timeStopMove = Data.serverTime + tMove;
        }

        /// <summary>
        /// Charges each engine block whose cell energy covers kEnergyBoost × speed, taking that
        /// energy and 0.1 health. Engines short of energy are skipped, and a worn-out engine is
        /// removed.
        /// </summary>
        private void UseStationSpeed(float speed)
        {
            for (int x = 0; x < d.map.Size.x; x++)
            {
                for (int y = 0; y < d.map.Size.y; y++)
                {
                    Vector2w pos = new Vector2w(x, y);
                    Block block = d.map.GetBlock(pos);
                    if (block != null)
                    {
                        if (GameData.blockInfo[block.type].isEngine)
                        {
                            ItemInfoItem iInfo = GameData.itemInfo[GameData.blockInfo[block.type].name];
                            float energy = iInfo.rocketEngine.kEnergyBoost * speed;
                            if (d.map.Cells[x, y].energy >= energy)
                            {
                                d.map.Cells[x, y].energy -= energy;
                                block.health -= 0.1f;
                                if (block.health <= 0)
                                {
                                    d.netUtil.SendAllDeleteBlock(pos,
                                        GameData.blockInfo[block.type].mapLevel);
                                    d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                                }
                                else
                                {
                                    d.netUtil.SendAllUpdateBlock(pos, 1, block);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the average maxSpeed of engines whose cells hold enough energy for full speed,
        /// minus sizeSpeed shared among them. Example: engines of 50 and 30 with a penalty of 32
        /// give 40 - 16 = 24. With no qualifying engine it returns 0.
        /// </summary>
        private float CalcStationSpeed(float sizeSpeed)
        {
            int cntEngine = 0;
            float totMaxSpeed = 0;

            for (int x = 0; x < d.map.Size.x; x++)
            {
                for (int y = 0; y < d.map.Size.y; y++)
                {
                    Block block = d.map.GetBlock(new Vector2w(x, y));
                    if (block != null)
                    {
                        if (GameData.blockInfo[block.type].isEngine)
                        {
                            ItemInfoItem iInfo = GameData.itemInfo[GameData.blockInfo[block.type].name];
                            float energy = iInfo.rocketEngine.kEnergyBoost * iInfo.rocketEngine.maxSpeed;
                            if (d.map.Cells[x, y].energy >= energy)
                            {
                                totMaxSpeed += iInfo.rocketEngine.maxSpeed;
                                cntEngine++;
                            }
                        }
                    }
                }
            }

            if (cntEngine == 0) return 0;

            float kBlocks = sizeSpeed / cntEngine;

            return totMaxSpeed / cntEngine - kBlocks;
        }

        /// <summary>
        /// Stops a moving station for the owner, or a member of the owning clan, and sends the new
        /// state. A station already at rest is left alone.
        /// </summary>
        public void StopStation(User user)
        {
            if (d.IsSpace) return;

            if (d.spaceObject.clanId == 0)
            {
                if (d.spaceObject.userId != user.id) return;
            }
            else
            {
                if (user.clanId == 0) return;
                if (!ClanBase.IsUserInClan(user.id, d.spaceObject.clanId)) return;
            }
            if (d.spaceObject.velocity.Lenght() == 0) return;

            d.spaceObject.velocity = new Vector2d(0,0);
            d.spaceObject.timeStopMove = 0;

            user.SendMsg(new MsgServerSpaceObject(user.id, d.spaceObject));
        }

        /// <summary>
        /// Owner-only toggle of isBlockLanding; the new state is sent back.
        /// </summary>
        public void StationBlockLanding(User user)
        {
            if (d.IsSpace) return;
            if (d.spaceObject.userId != user.id) return;

            d.spaceObject.isBlockLanding = !d.spaceObject.isBlockLanding;
            user.SendMsg(new MsgServerSpaceObject(user.id, d.spaceObject));
        }

        /// <summary>
        /// Jumps a resting station to pos in one step. Each started 100000 of distance needs one
        /// hyperdrive charge, so 250000 needs 3. After the move, if another star is nearer the new
        /// absolute position, the station is rebased to that star.
        /// </summary>
        public void StationWarp(uint userId, Vector2d pos)
        {
            if (d.IsSpace) return;

            User user = d.GetUser(userId);
            if (user == null) return;
            if (d.spaceObject.clanId == 0)
            {
                if (d.spaceObject.userId != userId) return;
            }
            else
            {
                if (user.clanId == 0) return;
                if (!ClanBase.IsUserInClan(userId, d.spaceObject.clanId)) return;
            }

            if (d.spaceObject.landType != LandType.station) return;
            if (d.spaceObject.velocity.Lenght() > 0) return;

            double lenght = (pos - d.spaceObject.position).Lenght();
            //смотрим сколько потребуется гипердвижков с одного расчета в 100 звездных системы
            int cnt = (int)(lenght / 100000);
            if (lenght % 100000 > 0) cnt++;

            if (!UseStationHyperdrive(cnt)) return;

            d.spaceObject.position = new Vector2d(pos);
            StarSystem oStar = d.world.GetStar(d.spaceObject.starId);
            Vector2d newPos = Util.StarPosToSpace(oStar.data.pos)+ d.spaceObject.position;
            uint nStarId = d.world.FindNearStar(newPos);
            if (nStarId != 0 && d.spaceObject.starId != nStarId)
            {
                StarSystem nStar = d.world.GetStar(nStarId);
                // The offset is the old star minus the new star in space coordinates. Adding it
                // turns a position relative to the old star into one relative to the new star.
                Vector2d offset = Util.StarPosToSpace(oStar.data.pos) - Util.StarPosToSpace(nStar.data.pos);
                d.spaceObject.position = d.spaceObject.position + offset;
                d.spaceObject.starId = nStarId;
            }


            d.netUtil.SendRadarSpaceObjects(user, d.spaceObject.starId, d.spaceObject.position);
            d.netUtil.SendRadarStars(user, d.spaceObject.starId);
            user.SendMsg(new MsgServerSpaceObject(user.id, d.spaceObject));
        }

        /// <summary>
        /// Uses the first drive found scanning column by column, x outer. Block 141 pays cnt of
        /// item 346 from its container; block 176 pays one item 418 regardless of cnt. Drives
        /// without a container or with too little are skipped. The drive used loses 0.1 health and
        /// is removed at 0. Returns false when no drive can pay.
        /// </summary>
        private bool UseStationHyperdrive(int cnt)
        {
            for (int x = 0; x < d.map.Size.x; x++)
            {
                for (int y = 0; y < d.map.Size.y; y++)
                {
                    Vector2w pos = new Vector2w(x, y);
                    Block block = d.map.GetBlock(pos);
                    if (block != null)
                    {
                        if(block.type==141 || block.type == 176)
                        {
                            if(d.map.Cells[x,y].containerInventory!=null){
                                if (block.type == 141)
                                {
                                    int res = d.map.Cells[x, y].containerInventory.GetItemCount(346);
                                    if (res >= cnt)
                                    {
                                        d.map.Cells[x, y].containerInventory.DeleteItem(346, cnt);
                                        block.health -= 0.1f;
                                        if (block.health <= 0)
                                        {
                                            d.netUtil.SendAllDeleteBlock(pos,
                                                GameData.blockInfo[block.type].mapLevel);
                                            d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                                        }
                                        else
                                        {
                                            d.netUtil.SendAllUpdateBlock(pos, 1, block);
                                        }
                                        return true;
                                    }
                                }
                                else if (block.type == 176)
                                {
                                    int res = d.map.Cells[x, y].containerInventory.GetItemCount(418);
                                    if (res >= 1)
                                    {
                                        d.map.Cells[x, y].containerInventory.DeleteItem(418, 1);
                                        block.health -= 0.1f;
                                        if (block.health <= 0)
                                        {
                                            d.netUtil.SendAllDeleteBlock(pos,
                                                GameData.blockInfo[block.type].mapLevel);
                                            d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                                        }
                                        else
                                        {
                                            d.netUtil.SendAllUpdateBlock(pos, 1, block);
                                        }
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Owner-only rename of a station for 500000 money, updating both the world entry and the
        /// space object.
        /// </summary>
        public void StationRename(uint userId, string name)
        {
            if (d.IsSpace) return;
            if (d.spaceObject.userId != userId) return;

            if (d.spaceObject.landType != LandType.station) return;
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit.GetMoney() < 500000)
            {
                d.SendMsg(userId, new MsgServerNotification(userId, "not_enough_money"));
                return;
            }
            unit.DeleteMoney(500000);
            d.SendMsg(user.id, new MsgServerInventory(user.id, unit.Inventory, InventoryType.unit, unit.pos));

            d.spaceObject.name = name;
            d.world.SetStationName(d.spaceObject.id, name);
            user.SendMsg(new MsgServerSpaceObject(user.id, d.spaceObject));
        }

        /// <summary>
        /// Handles the drawing table (block 145). With neither flag it only reports the table
        /// state. isAction starts a 2 s research if the unit is adjacent and not already
        /// researching, with a roll under 50 out of 100 costing the table 1 health. isGet hands out
        /// item 361 + state when a drawing exists and resets the table to -1. Both flags may be
        /// set, running action then get.
        /// </summary>
        public void DrawingTable(uint userId, Vector2w pos, bool isAction, bool isGet)
        {
            if (d.IsSpace) return;
            if (!d.map.IsMap(pos)) return;

            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (block.type != 145) return;

            if (!drawingTables.ContainsKey(pos))
            {
                drawingTables.Add(pos, -1);
            }

            if (!IsActionMap(pos, userId, FriendAccessType.craft))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_craft_enemy_workbench"));
                return;
            }

            if (!isAction && !isGet)
            {
                d.SendMsg(userId, new MsgServerDrawingTableState(userId, drawingTables[pos], pos));
                return;
            }

            if (unit.actionType == UnitActionType.research) return;

            if (unit.pos.GetR(pos) != 1) return;

            if (isAction)
            {
                double time = 2;
                float energy = 2 * Data.config.energyCraft;
                if (!d.paramManager.IsUnitEnergy(unit, energy))
                {
                    unit.StopAction();
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                    return;
                }
                d.paramManager.ChangeUnitEnergy(unit, -energy, true);

                unit.Research(pos, Data.serverTime, time);

                d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.research, (float)time, pos));

                int r = d.Range(0, 100);
                if (r < 50)
                {
                    block.health -= 1;
                    if (block.health <= 0)
                    {
                        d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                        d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                    }
                    else
                    {
                        d.netUtil.SendAllUpdateBlock(pos, 1, block);
                    }
                }
            }
            if (isGet)
            {
                int dResult = drawingTables[pos];
                if (dResult == -1) return;

                int itemId = 361 + dResult;

                if (unit.Inventory.IsAddItem(itemId, 1, 0))
                {
                    Item iAdd;
                    int index = unit.AddItem(itemId, 1, Data.serverTime + GameData.itemInfo[itemId].Life(), out iAdd);
                    d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                    drawingTables[pos] = -1;
                    d.SendMsg(userId, new MsgServerDrawingTableState(userId, drawingTables[pos], pos));
                }
                else
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                }
            }
        }

        /// <summary>
        /// Finishes one research step. From state -1 it consumes one item 359 to try for state 0;
        /// from 0 to 4 it tries the next level; at 5 it returns without experience. The science
        /// clan factor adds or subtracts 5 from the success threshold. A failed try resets the
        /// table to -1, losing earlier levels.
        /// </summary>
        void CompleteResearch(Unit unit)
        {
            if (d.Range(0, 2000) < 10)
            {
                AddClanPoint(unit.userId, 1);
            }
            unit.StopAction();
            int state = drawingTables[unit.actionPos];
            int offsetPercent = 0;
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.science)) offsetPercent = 5;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.science)) offsetPercent = -5;

            if (state == -1)
            {
                if (unit.Inventory.GetItemCount(359) == 0)
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_paper"));
                    d.SendMsg(unit.userId, new MsgServerDrawingTableState(unit.userId, drawingTables[unit.actionPos], unit.actionPos));
                    return;
                }
                unit.Inventory.DeleteItem(359, 1);
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                drawingTables[unit.actionPos] = CalcNewDrawing(state + 1, offsetPercent);
                d.SendMsg(unit.userId, new MsgServerDrawingTableState(unit.userId, drawingTables[unit.actionPos], unit.actionPos));
            }
            else
            {
                if (state == 5) return;
                drawingTables[unit.actionPos] = CalcNewDrawing(state + 1, offsetPercent);
                d.SendMsg(unit.userId, new MsgServerDrawingTableState(unit.userId, drawingTables[unit.actionPos], unit.actionPos));
            }

            long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
            d.paramManager.UnitAddExp(unit, exp);
        }

        /// <summary>
        /// Success threshold by target state, from 50 for state 0 down to 5 for state 5. Example:
        /// from state 2, the try for 3 succeeds on a roll under 20, or under 25 with the science
        /// bonus; otherwise the result is -1.
        /// </summary>
        private int CalcNewDrawing(int state, int offsetPercent)
        {
            int[] percentTry = new int[] { 50, 40, 30, 20, 10, 5 };

            if (d.Range(0, 100) < (percentTry[state]+offsetPercent)) return state;
            return -1;
        }

        /// <summary>
        /// Lists inventory items on the user's trading terminal for a set of prices. The user must
        /// be in a clan with isTrading, every price count must be at least 1, and duplicate price
        /// items are merged first. The terminal needs countUse above 0 and fewer than 40 listings.
        /// All indexes are checked before anything leaves the inventory; a repeated or missing
        /// index aborts. The group then becomes one listing.
        /// </summary>
        public void TerminalSetItem(uint userId, List<int> itemIndex, List<ShopCost> costs)
        {
            if (costs.Count == 0) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            User user = d.GetUser(userId);
            if (user == null) return;
            if (user.clanId == 0) return;

            Clan clan = ClanBase.GetClan(user.clanId);
            if (clan == null) return;
            if (!clan.isTrading) return;

            foreach (ShopCost cost in costs)
            {
                if (cost.count < 1) return;
            }
            TerminalUnionCosts(costs);

            TradingTerminal terminal = TerminalManager.GetTerminal(userId);
            if (terminal == null) return;
            if (terminal.countUse <= 0) return;

            if (terminal.items.Count >= 40)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "fill_terminal"));
                return;
            }

            List<Item> items = new List<Item>();

            for (int i = 0; i < itemIndex.Count; i++)
            {
                Item item = unit.Inventory.GetItem(itemIndex[i]);
                if (item == null || items.Contains(item)) return;
                items.Add(item);
            }

            for (int i = 0; i < items.Count; i++)
            {
                unit.Inventory.Remove(items[i]);
            }
            TerminalManager.AddItem(userId, items, costs);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            
            TerminalManager.RequestTerminal(user, userId);

        }

        /// <summary>
        /// Merges prices that ask for the same item, in place: [(5,2),(7,1),(5,3)] becomes
        /// [(5,5),(7,1)]. j-- keeps the inner loop on the element shifted into the removed slot.
        /// The first entry for each item keeps its position and object.
        /// </summary>
        void TerminalUnionCosts(List<ShopCost> costs)
        {
            if (costs.Count > 1)
            {
                for (int i = 0; i < costs.Count; i++)
                {
                    for (int j = i + 1; j < costs.Count; j++)
                    {
                        if (costs[i].itemId == costs[j].itemId)
                        {
                            costs[i].count += costs[j].count;
                            costs.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a listing from the user's own terminal. Free space is estimated as size minus
        /// the number of used items. If any add still fails, each item of the listing is removed
        /// from the inventory again and the listing stays on the terminal.
        /// </summary>
        public void TerminalRemoveItem(uint userId, int itemIndex)
        {
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            User user = d.GetUser(userId);
            if (user == null) return;
            if (user.clanId == 0) return;

            Clan clan = ClanBase.GetClan(user.clanId);
            if (clan == null) return;
            if (!clan.isTrading) return;

            TradingTerminal terminal = TerminalManager.GetTerminal(userId);
            if (terminal == null) return;

            TradingTerminalItem terminalItem = terminal.items.Find(f => f.id == itemIndex);
            if (terminalItem == null) return;

            if (unit.Inventory.items.Count + terminalItem.item.Count > unit.Inventory.size)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                return;
            }

            for (int i = 0; i < terminalItem.item.Count; i++)
            {
                if (!unit.Inventory.AddItem(terminalItem.item[i]))
                {
                    for (int j = 0; j < terminalItem.item.Count; j++)
                    {
                        unit.Inventory.Remove(terminalItem.item[j]);
                    }
                    //не взяли = отменяем все операции
                    return;
                }
            }

            TerminalManager.RemoveItem(userId, itemIndex);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

            TerminalManager.RequestTerminal(user, userId);
        }

        /// <summary>
        /// Buys a listing from any user's terminal. Every price is checked with GetItemCount before
        /// anything moves. The goods are added with the same rollback as TerminalRemoveItem, then
        /// TerminalManager.MoveItem takes the payment and the listing is removed. The buyer is then
        /// shown the seller's terminal.
        /// </summary>
        public void TerminalBuyItem(uint userId, uint userTerminalId, int itemIndex)
        {
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            User user = d.GetUser(userId);
            if (user == null) return;

            TradingTerminal terminal = TerminalManager.GetTerminal(userTerminalId);
            if (terminal == null) return;
            TradingTerminalItem terminalItem = terminal.items.Find(f => f.id == itemIndex);
            if (terminalItem == null) return;

            for (int i = 0; i < terminalItem.cost.Count; i++)
            {
                ShopCost cost = terminalItem.cost[i];
                if (unit.Inventory.GetItemCount(cost.itemId) < cost.count) return;
            }

            if (unit.Inventory.items.Count + terminalItem.item.Count > unit.Inventory.size)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                return;
            }

            for (int i = 0; i < terminalItem.item.Count; i++)
            {
                if (!unit.Inventory.AddItem(terminalItem.item[i]))
                {
                    for (int j = 0; j < terminalItem.item.Count; j++)
                    {
                        unit.Inventory.Remove(terminalItem.item[j]);
                    }
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                    return;
                }
            }

            TerminalManager.MoveItem(userTerminalId, unit, terminalItem.cost);
            TerminalManager.RemoveItem(userTerminalId, itemIndex);

            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

            TerminalManager.RequestTerminal(user, userTerminalId);
        }

        /// <summary>
        /// Starts recycling at a block 153, given craft access; timing and energy follow Break with
        /// a 5 s base. CompleteRecyclingItem reads the inventory index back from unit.craftItemId.
        /// </summary>
        public void RecyclingItem(uint userId, Vector2w pos, int itemIndex)
        {
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;

            float time = 5;

            float speed = unit.GetSpeedAction();
            time /= speed;

            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.production)) time /= 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.production)) time *= 2;

            float solarPanel = GetMapEnergy(unit);
            float energy = time * Data.config.energyBreak * solarPanel;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }
            if (!IsActionMap(pos, unit.userId, FriendAccessType.craft))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (block.type != 153) return;

            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            unit.RecyclingItem(pos, Data.serverTime, time, itemIndex);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.recyclingItem, time, pos));
        }

        /// <summary>
        /// Breaks one unit of the item at the stored index into part of its recipe. The yield
        /// factor is 0.8 divided by the recipe output count, times the remaining durability share
        /// capped at 1. Example: a recipe making 2 from 4 iron, with the item at half durability,
        /// gives 0.8 / 2 × 0.5 = 0.2, and Round(4 × 0.2) = 1 iron. One free slot per returned
        /// resource is required, and the action repeats while the stack has units left.
        /// </summary>
        public void CompleteRecyclingItem(Unit unit)
        {
            unit.StopAction();
            Vector2w pos = unit.actionPos;
            int itemIndex = unit.craftItemId;
            if (itemIndex < 0) return;

            if (!d.actionManager.IsActionMap(pos, unit.userId, FriendAccessType.craft))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (block.type != 153) return;

            int r = d.Range(0, 100);
            if (r < 50)
            {
                block.health -= GameConst.damageRateWorkbench;
                if (block.health <= 0)
                {
                    d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                    d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                }
                else
                {
                    d.netUtil.SendAllUpdateBlock(pos, 1, block);
                }
            }



            Item item = unit.Inventory.GetItem(itemIndex);
            if (item == null) return;
            if (!GameData.craftInfo.dicItems.ContainsKey(item.type)) return;

            CraftInfoItem craft = GameData.craftInfo[item.type];

            float speed = 0.8f;
            speed /= craft.count;
            if (GameData.itemInfo[item.type].durability > 0)
            {
                float itemDur = item.durability / GameData.itemInfo[item.type].durability;
                if (itemDur > 1) itemDur = 1;
                speed *= itemDur;
            }
            int addCount = 0;
            for (int i = 0; i < craft.res.Count; i++)
            {
                CraftInfoItemRes res = craft.res[i];
                int resCount = (int)Math.Round(res.count * speed);
                if (resCount > 0)
                {
                    addCount++;
                }
            }

            if (unit.Inventory.items.Count + addCount > unit.Inventory.size)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                return;
            }

            bool isUsedUp = false;

            item.count--;
            if (item.count <= 0)
            {
                unit.Inventory.Remove(item);
                isUsedUp = true;
            }

            for (int i = 0; i < craft.res.Count; i++)
            {
                CraftInfoItemRes res = craft.res[i];
                int resCount = (int)Math.Round(res.count * speed);
                if (resCount > 0)
                {
                    Item rItem = new Item(GameData.itemInfo[res.id].id, resCount, Data.serverTime + GameData.itemInfo[res.id].Life());
                    unit.Inventory.AddItem(rItem);
                }
            }

            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            if (!isUsedUp)
                d.actionManager.RecyclingItem(unit.userId, pos, itemIndex);
        }

        /// <summary>
        /// Tames an adjacent wild unit, one with userId 0, whose species has domestication above 0.
        /// The equipped item must be the species' domesticationItem; one is used and adds BotEat to
        /// the target's satiety. Taming succeeds when a Range(0, 1) roll is below domestication, so
        /// 0.25 succeeds on rolls under 0.25. Success sets isDomestication and puts
        /// timeDomestication 600 s ahead.
        /// </summary>
        public void Domestication(uint userId, ulong targetUnitId)
        {
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (!d.units.ContainsKey(targetUnitId)) return;
            Unit targetUnit = d.units[targetUnitId];
            if (targetUnit.userId != 0)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "impossible_to_tame"));
                return;
            }

            if (unit.pos.GetR(targetUnit.pos) > 1) return;
            if (targetUnit.species.domestication <= 0)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "impossible_to_tame"));
                return;
            }

            Item taItem = unit.Inventory.GetEquipItem();
            if (taItem == null) return;
            if (taItem.type != targetUnit.species.domesticationItem) return;

            taItem.count--;
            if (taItem.count <= 0)
            {
                unit.Inventory.Remove(taItem);
            }
            UnitParam satiety = targetUnit.GetParam(UnitParamType.satiety);
            satiety.val += GameData.itemInfo[taItem.type].BotEat();

            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

            if (d.Range(0, 1f) < targetUnit.species.domestication)
            {
                //приручаем!
                targetUnit.timeDomestication = Data.serverTime + 600;
                targetUnit.isDomestication = true;
                d.netUtil.SendAllVisibleUnit(targetUnit, true, false);
            }
        }

        /// <summary>
        /// Robot break test: the target must hold a robot unit owned by the user, and the equipped
        /// item must be marked isBreak. Build access is checked first, so an enemy cell sends
        /// no_accept_enemy_land even when no robot stands there.
        /// </summary>
        bool IsBreakRobot(Unit unit, Vector2w pos)
        {
            if (!d.map.IsMap(pos)) return false;

            if (IsBed(unit.pos)) return false;

            if (!IsActionMap(pos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return false;
            }

            Unit robotUnit = d.unitManager.GetUnitPos(pos);
            if (robotUnit == null || robotUnit.robot == null || robotUnit.robot.userId != unit.userId) return false;

            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return false;
            if (!GameData.itemInfo[item.type].isBreak) return false;


            return true;
        }

        /// <summary>
        /// Uses the same timing and energy as Break; the client is sent UnitActionType.breakBlock.
        /// </summary>
        void BreakRobot(Unit unit, Vector2w pos)
        {
            float time = 5;

            float speed = unit.GetSpeedAction();
            time /= speed;

            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.production)) time /= 2;
            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.production)) time *= 2;

            float solarPanel = GetMapEnergy(unit);
            float energy = time * Data.config.energyBreak * solarPanel;
            if (!d.paramManager.IsUnitEnergy(unit, energy))
            {
                unit.StopAction();
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                return;
            }
            if (!IsActionMap(pos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }
            d.paramManager.ChangeUnitEnergy(unit, -energy, true);

            unit.BreakRobot(pos, Data.serverTime, time);

            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.breakBlock, time, pos));
        }

        /// <summary>
        /// Dismantles the user's robot at the action cell. The tool wear roll comes first, then
        /// access and ownership are checked again and experience is granted. 0.8 of each recipe
        /// resource is dropped, truncated and not scaled by health (5 gives 4), together with the
        /// robot's cargo and each equipment slot's item. The robot unit is then hidden.
        /// </summary>
        void CompleteBreakRobot(Unit unit)
        {
            unit.StopAction();

            Item item = unit.Inventory.GetEquipItem();
            if (item == null) return;
            if (!GameData.itemInfo[item.type].isBreak) return;
            if (d.Range(0, 100) < 50 && unit.DecDurabilityTool())
            {
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
            if (!IsActionMap(unit.actionPos, unit.userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            long exp = (long)(unit.lastTimeAction * 2 * d.GetActionExp(unit));
            d.paramManager.UnitAddExp(unit, exp);

            Unit robotUnit = d.unitManager.GetUnitPos(unit.actionPos);
            if (robotUnit == null || robotUnit.robot == null || robotUnit.robot.userId != unit.userId) return;

            float speed = 0.8f;

            ItemInfoItem itemInfo = GameData.itemInfo[robotUnit.robot.robotType];
            if (itemInfo != null)
            {
                CraftInfoItem craftInfo = GameData.craftInfo.items.Find(f => f.id == itemInfo.name);
                if (craftInfo != null)
                {
                    bool isDropped = false;
                    for (int i = 0; i < craftInfo.res.Count; i++)
                    {
                        int c = (int)(craftInfo.res[i].count * speed);
                        if (c > 0)
                        {
                            d.map.AddGroundItem(unit.actionPos,
                                new Item(GameData.itemInfo[craftInfo.res[i].id].id,
                                    c,
                                    GameData.itemInfo[craftInfo.res[i].id].Life() + Data.serverTime));
                            isDropped = true;
                        }
                    }
                    if (isDropped)
                    {
                        d.netUtil.SendAllUpdateCell(unit.actionPos, d.map.Cells[unit.actionPos.x, unit.actionPos.y]);
                    }
                }
            }

            for (int i = 0; i < robotUnit.Inventory.items.Count; i++)
            {
                d.map.AddGroundItem(unit.actionPos, robotUnit.Inventory.items[i]);
            }

            for (int i = 0; i < robotUnit.robot.Equipment.Count; i++)
            {
                Item equipmentItem = robotUnit.robot.Equipment[i].GetItem(0);
                if (equipmentItem != null) d.map.AddGroundItem(unit.actionPos, equipmentItem);
            }

            d.paramManager.HideUnit(robotUnit.id);

            d.map.AddPollution(GameConst.pollutionBuild);
        }

        /// <summary>
        /// Instant conversion at block 165. itemCount units of item 419 become itemCount ×
        /// quantumProduct / quantumCount of itemType in integer math: 10 with product 3 and count 4
        /// gives 7. A result below 1 is refused, and items with either quantum value 0 cannot be
        /// made. One free inventory slot is required, and the block may wear.
        /// </summary>
        public void CraftQuantum(uint userId, Vector2w pos, int itemType, int itemCount)
        {
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.pos.GetR(pos) > 1) return;

            if (!IsActionMap(pos, unit.userId, FriendAccessType.craft))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }
            ItemInfoItem itemInfo = GameData.itemInfo[itemType];
            if (itemInfo.quantumCount == 0 || itemInfo.quantumProduct == 0) return;

            Block block = d.map.GetBlock(pos);
            if (block == null) return;
            if (block.type != 165) return;

            int cnt = itemCount;
            int out_cnt = itemCount * itemInfo.quantumProduct / itemInfo.quantumCount;
            if (out_cnt < 1) return;

            if (unit.Inventory.GetItemCount(419) < cnt) return;

            if (unit.Inventory.items.Count + 1 > unit.Inventory.size)
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
                return;
            }

            int r = d.Range(0, 100);
            if (r < 50)
            {
                block.health -= GameConst.damageRateWorkbench;
                if (block.health <= 0)
                {
                    d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                    d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                }
                else
                {
                    d.netUtil.SendAllUpdateBlock(pos, 1, block);
                }
            }

            unit.Inventory.DeleteItem(419, cnt);

            Item item = new Item(itemType, out_cnt, Data.serverTime + GameData.itemInfo[itemType].Life());
            unit.Inventory.AddItem(item);

            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// Starts a 10 s teleport when the unit's cell has a portal exit; the action is recorded at
        /// the unit's own position.
        /// </summary>
        public void UsePortal(Unit unit)
        {
            PortalInfoDataPos portPos = PortalInfo.GetExit(d.GetMapId(), unit.pos);

            if (portPos == null) return;

            float t = 10f;
            unit.Teleport(unit.pos, Data.serverTime, t);
            d.SendMsg(unit.userId, new MsgServerUnitAction(unit.userId, UnitActionType.teleport, t, unit.pos));
        }

        /// <summary>
        /// Finishes teleporting only if a portal block is still at the unit's position and it still
        /// has an exit. The user's rect is cleared and the user moves to the exit map and position.
        /// </summary>
        void CompleteTeleport(Unit unit)
        {
            unit.StopAction();
            if (!d.map.IsBlockType(unit.pos, BlockType.Portal)) return;
            PortalInfoDataPos portPos = PortalInfo.GetExit(d.GetMapId(), unit.pos);
            if (portPos == null) return;
            User user = d.GetUser(unit.userId);
            if (user == null) return;
            user.rect = new WRect(0, 0, 0, 0);
            d.TransitionUser(user, portPos.mapId, portPos.pos, true);
        }

        /// <summary>
        /// Hands the owner's station to their clan. The station must have no clan yet, the owner
        /// must be a clan leader, and 1000000 money is taken before SetStationClan updates the
        /// world entry.
        /// </summary>
        public void StationSetClan(uint userId)
        {
            if (d.IsSpace) return;
            if (d.spaceObject.userId != userId) return;
            if (d.spaceObject.clanId != 0) return;
            
            if (d.spaceObject.landType != LandType.station) return;
            User user = d.GetUser(userId);
            if (user == null) return;
            if (user.clanId == 0) return;
            Clan clan = ClanBase.GetClan(user.clanId);
            if (clan == null) return;
            ClanUser cUser = clan.users.Find(f => f.userId == userId);
            if (cUser == null) return;
            if (cUser.role != ClanRole.leader) return;
            Unit unit = d.GetUnit(userId);
            if (unit.GetMoney() < 1000000)
            {
                d.SendMsg(userId, new MsgServerNotification(userId, "not_enough_money"));
                return;
            }
            unit.DeleteMoney(1000000);
            d.SendMsg(user.id, new MsgServerInventory(user.id, unit.Inventory, InventoryType.unit, unit.pos));

            d.world.SetStationClan(d.spaceObject.id, user.clanId);
            user.SendMsg(new MsgServerSpaceObject(user.id, d.spaceObject));
        }
    }
}
