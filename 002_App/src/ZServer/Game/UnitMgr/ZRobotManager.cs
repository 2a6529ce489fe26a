/*
 * Runs the per-tick behaviour of player-owned robots. Each UpdateActionRobot call advances one
 * robot's state machine, which keeps its current step in unit.robot.state.target and its
 * destination in state.targetPos. The progModule of the equipped module item selects a program
 * (mining, refueling, farm, transfer, recycling, collector or robot_refuel). The programs cycle
 * through wait, findTarget, moveTargetSource, findUnloading, moveTargetUnloading and moveParking.
 * The Find helpers scan a user zone rectangle for the nearest fitting cell and set the next step.
 * The action helpers move items between the robot's inventory and containers, boxes, machines, the
 * ground or other robots, and charge 0.2 energy per transfer.
 */
using System;
using System.Collections.Generic;
using ZData;

namespace ZServer.Game.UnitMgr
{
    /// <summary>
    /// Robot logic built on BaseGameManager. Every helper reads the map, network, unit list and bot
    /// movement through d, and compares timers against Data.serverTime.
    /// </summary>
    public class ZRobotManager : BaseGameManager
    {
        /// <summary>
        /// Hands the shared game data to the base class, which exposes it as d.
        /// </summary>
        public ZRobotManager(ZGameData d) : base(d) { }

        /// <summary>
        /// One tick for one robot unit. The order is: ensure state, rotate activation timers, check
        /// activation and processor, run one program step if the processor cooldown has passed and
        /// the unit is standing still, wear the equipment, then top up energy from the auto_fuel
        /// slot.
        /// </summary>
        public void UpdateActionRobot(Unit unit)
        { 
            // Created lazily, before any early return, so every later read of state.target and
            // state.processorTime has an object even for robots on maps where they never act.
            if (unit.robot.state == null)
                unit.robot.state = new RobotState();

            // On maps flagged as no-robot maps, nothing else runs, including timers and
            // refuelling.
            if (d.IsNoRobotMap())
                return;

            // The timers list is a rotating schedule. When timeTimer has passed, the head timer's
            // isActivate takes effect, the head moves to the back, and timeTimer becomes
            // serverTime plus the new head's time. Example: [A(on,10), B(off,5)] at serverTime 100
            // with timeTimer 99 gives isActivate on, list [B, A] and timeTimer 105. At 105 or
            // later it gives off, list [A, B] and timeTimer serverTime+10.
            if (unit.robot.timeTimer < Data.serverTime && unit.robot.timers.Count > 0)
            {
                unit.robot.isActivate = unit.robot.timers[0].isActivate;

                var timer = unit.robot.timers[0];
                unit.robot.timers.RemoveAt(0);
                unit.robot.timers.Add(timer);

                if(unit.robot.timers.Count > 0)
                {
                    unit.robot.timeTimer = Data.serverTime + unit.robot.timers[0].time;
                }
            }

            // A deactivated robot stops here, so it neither acts nor takes fuel from its auto_fuel
            // slot.
            if (!unit.robot.isActivate)
                return;

            // The module is optional and the processor is required. Without a module the robot can
            // still finish a movePosition order, but it runs no program.
            Item itemModule = Util.GetItemEquipmentRobot(unit.robot.robotType, unit.robot, "module");
            Item itemProc = Util.GetItemEquipmentRobot(unit.robot.robotType, unit.robot, "processor");
            if (itemProc == null)
                return;

            // processorTime stores the earliest server time of the next step, and the processor
            // item's own processorTime is the interval. Example: an interval of 2 at serverTime 50
            // allows the next step at 52. Skipping while the unit moves keeps a new path from
            // being issued mid-move.
            if (unit.robot.state.processorTime <= Data.serverTime && !unit.IsMove())
            {
                unit.robot.state.processorTime = GameData.itemInfo[itemProc.type].processorTime + Data.serverTime;

                // A direct move order is served before the program dispatch. Arrival means
                // distance 0 (standing on the cell), after which the robot goes to wait and the
                // program restarts from findTarget on a later step.
                if (unit.robot.state.target == RobotTarget.movePosition)
                {
                    if (unit.pos.GetR(unit.robot.state.targetPos) == 0)
                        unit.robot.state.target = RobotTarget.wait;
                    else
                    {
                        d.botManager.BotMoveTargetInCell(unit, unit.robot.state.targetPos);
                    }
                }

                // Exactly one program branch runs per step, chosen by string comparison on the
                // module's progModule. An unknown value runs no branch, and the equipment still
                // wears if target is not wait.
                if (itemModule != null)
                {
                    // Mining takes resources from non-empty blocks in the source zone and unloads
                    // them into containers or owned boxes in the target zone. Mining and unloading
                    // need distance 1 (an adjacent cell), not standing on it.
                    if (GameData.itemInfo[itemModule.type].progModule == "mining")
                    {
                        if (unit.robot.state.target == RobotTarget.wait)
                        {
                            unit.robot.state.target = RobotTarget.findTarget;
                        }
                        else if (unit.robot.state.target == RobotTarget.moveParking)
                        {
                            // A parking x of -1 means no parking cell is set. In that case, on
                            // arrival, or when the parking cell is off the map, the robot drops to
                            // wait, which restarts the search on the next step.
                            if (unit.robot.parking.x == -1 || unit.pos.GetR(unit.robot.parking) == 0)
                                unit.robot.state.target = RobotTarget.wait;
                            else if (d.map.IsMap(unit.robot.parking))
                                d.botManager.BotMoveTargetInCell(unit, unit.robot.parking);
                            else
                                unit.robot.state.target = RobotTarget.wait;
                        }
                        else if (unit.robot.state.target == RobotTarget.findTarget)
                        {
                            // Sets moveTargetSource with the nearest minable cell, or moves on to
                            // findUnloading or moveParking.
                            RobotFindTargetMining(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetSource)
                        {
                            // While moveTargetSource holds, every step mines one more portion from
                            // the same block until RobotMining switches the state.
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                                RobotMining(unit, unit.robot.state.targetPos);
                            else
                                d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos);
                        }
                        else if (unit.robot.state.target == RobotTarget.findUnloading)
                        {
                            // false selects the target zone and leads to moveTargetUnloading.
                            RobotFindTargetUnloading(unit, false);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetUnloading)
                        {
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                            {
                                // Unloads one inventory item per step, and stays in
                                // moveTargetUnloading until the inventory is empty or the
                                // container rejects the item.
                                RobotUnloading(unit, unit.robot.state.targetPos);
                            }
                            else
                            {
                                // A failed path request forces a new container search instead of
                                // retrying the same unreachable cell forever.
                                if (!d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos))
                                    unit.robot.state.target = RobotTarget.findUnloading;
                            }
                        }
                    }
                    else if (GameData.itemInfo[itemModule.type].progModule == "refueling")
                    {
                        if (unit.robot.state.target == RobotTarget.wait)
                        {
                            unit.robot.state.target = RobotTarget.findTarget;
                        }
                        else if (unit.robot.state.target == RobotTarget.moveParking)
                        {
                            if (unit.robot.parking.x == -1 || unit.pos.GetR(unit.robot.parking) == 0)
                                unit.robot.state.target = RobotTarget.wait;
                            else if (d.map.IsMap(unit.robot.parking))
                                d.botManager.BotMoveTargetInCell(unit, unit.robot.parking);
                            else
                                unit.robot.state.target = RobotTarget.wait;
                        }
                        else if (unit.robot.state.target == RobotTarget.findTarget)
                        {
                            // If the robot already carries fuel, this skips straight to
                            // findUnloading.
                            RobotFindTargetFuel(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetSource)
                        {
                            // RobotGetFuel takes one fuel stack and sets findUnloading, so each
                            // trip carries a single stack.
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                                RobotGetFuel(unit, unit.robot.state.targetPos);
                            else
                                d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos);
                        }
                        else if (unit.robot.state.target == RobotTarget.findUnloading)
                        {
                            // Looks only for machines whose itemFuel is empty.
                            RobotFindTargetUnloadingFuel(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetUnloading)
                        {
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                            {
                                // Every outcome of RobotUnloadingFuel ends in wait, which leads to
                                // findTarget, where carried fuel sends the robot back to
                                // unloading.
                                RobotUnloadingFuel(unit, unit.robot.state.targetPos);
                            }
                            else
                            {
                                if (!d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos))
                                    unit.robot.state.target = RobotTarget.findUnloading;
                            }
                        }
                    }
                    else if (GameData.itemInfo[itemModule.type].progModule == "farm")
                    {
                        // Farm works only in the source zone. moveTargetSource both prepares soil
                        // and plants, and there are no unloading steps.
                        if (unit.robot.state.target == RobotTarget.wait)
                        {
                            unit.robot.state.target = RobotTarget.findTarget;
                        }
                        else if (unit.robot.state.target == RobotTarget.moveParking)
                        {
                            if (unit.robot.parking.x == -1 || unit.pos.GetR(unit.robot.parking) == 0)
                                unit.robot.state.target = RobotTarget.wait;
                            else if (d.map.IsMap(unit.robot.parking))
                                d.botManager.BotMoveTargetInCell(unit, unit.robot.parking);
                            else
                                unit.robot.state.target = RobotTarget.wait;
                        }
                        else if (unit.robot.state.target == RobotTarget.findTarget)
                        {
                            // Without a seed (an item whose info has a plant entry) the robot
                            // idles in wait and re-checks each step. This also means wait never
                            // leads to moveParking here.
                            if(IsSeedInInventory(unit.Inventory))
                                RobotFindTargetFarm(unit);
                            else
                                unit.robot.state.target = RobotTarget.wait;
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetSource)
                        {
                            // The first visit to a non-arable cell only places a block. The next
                            // step, still in moveTargetSource, plants the seed.
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                                RobotFarm(unit, unit.robot.state.targetPos);
                            else
                                d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos);
                        }
                    } else if (GameData.itemInfo[itemModule.type].progModule == "transfer")
                    {
                        if (unit.robot.state.target == RobotTarget.wait)
                        {
                            unit.robot.state.target = RobotTarget.findTarget;
                        }
                        else if (unit.robot.state.target == RobotTarget.moveParking)
                        {
                            if (unit.robot.parking.x == -1 || unit.pos.GetR(unit.robot.parking) == 0)
                                unit.robot.state.target = RobotTarget.wait;
                            else if (d.map.IsMap(unit.robot.parking))
                                d.botManager.BotMoveTargetInCell(unit, unit.robot.parking);
                            else
                                unit.robot.state.target = RobotTarget.wait;
                        }
                        else if (unit.robot.state.target == RobotTarget.findTarget)
                        {
                            RobotFindTargetItems(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetSource)
                        {
                            // Each adjacent step pulls one stack of itemType. RobotGetItem sets
                            // findUnloading when the inventory fills and findTarget when the
                            // source runs dry.
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                                RobotGetItem(unit, unit.robot.state.targetPos, unit.robot.program.itemType);
                            else
                                d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos);
                        }
                        else if (unit.robot.state.target == RobotTarget.findUnloading)
                        {
                            RobotFindTargetUnloading(unit, false);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetUnloading)
                        {
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                            {
                                RobotUnloading(unit, unit.robot.state.targetPos);
                            }
                            else
                            {
                                if (!d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos))
                                    unit.robot.state.target = RobotTarget.findUnloading;
                            }
                        }
                    }
                    else if (GameData.itemInfo[itemModule.type].progModule == "recycling")
                    {
                        if (unit.robot.state.target == RobotTarget.wait)
                        {
                            unit.robot.state.target = RobotTarget.findTarget;
                        }
                        else if (unit.robot.state.target == RobotTarget.moveParking)
                        {
                            if (unit.robot.parking.x == -1 || unit.pos.GetR(unit.robot.parking) == 0)
                                unit.robot.state.target = RobotTarget.wait;
                            else if (d.map.IsMap(unit.robot.parking))
                                d.botManager.BotMoveTargetInCell(unit, unit.robot.parking);
                            else
                                unit.robot.state.target = RobotTarget.wait;
                        }
                        else if (unit.robot.state.target == RobotTarget.findTarget)
                        {
                            // Foreign items come first. RobotFindTargetUnloading with true
                            // searches the source zone and sets moveTargetSource, so the source
                            // visit below doubles as the drop-off.
                            if(IsItemInInventoryOthers(unit.Inventory, unit.robot.program.itemType))
                                RobotFindTargetUnloading(unit, true);
                            else
                                RobotFindTargetItems(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetSource)
                        {
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                            {
                                // At a source cell, one foreign item is unloaded per step. Only
                                // once none are left does the robot pick up itemType from that
                                // same container.
                                if (IsItemInInventoryOthers(unit.Inventory, unit.robot.program.itemType))
                                    RobotUnloadingOther(unit, unit.robot.state.targetPos, unit.robot.program.itemType);
                                else
                                    RobotGetItem(unit, unit.robot.state.targetPos, unit.robot.program.itemType);
                            }
                            else
                                d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos);
                        }
                        else if (unit.robot.state.target == RobotTarget.findUnloading)
                        {
                            // Searches the target zone for machines with a free material slot, not
                            // for containers.
                            RobotFindTargetUnloadingMaterial(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetUnloading)
                        {
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                            {
                                RobotUnloadingMaterial(unit, unit.robot.state.targetPos, unit.robot.program.itemType);
                            }
                            else
                            {
                                if (!d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos))
                                    unit.robot.state.target = RobotTarget.findUnloading;
                            }
                        }
                    }
                    else if (GameData.itemInfo[itemModule.type].progModule == "collector")
                    {
                        if (unit.robot.state.target == RobotTarget.wait)
                        {
                            unit.robot.state.target = RobotTarget.findTarget;
                        }
                        else if (unit.robot.state.target == RobotTarget.moveParking)
                        {
                            if (unit.robot.parking.x == -1 || unit.pos.GetR(unit.robot.parking) == 0)
                                unit.robot.state.target = RobotTarget.wait;
                            else if (d.map.IsMap(unit.robot.parking))
                                d.botManager.BotMoveTargetInCell(unit, unit.robot.parking);
                            else
                                unit.robot.state.target = RobotTarget.wait;
                        }
                        else if (unit.robot.state.target == RobotTarget.findTarget)
                        {
                            RobotFindTargetItemsGround(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetSource)
                        {
                            // RobotGetItemGround takes one item per step and returns to findTarget
                            // once the cell is empty.
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 0)
                                RobotGetItemGround(unit, unit.robot.state.targetPos);
                            else
                                d.botManager.BotMoveTargetInCell(unit, unit.robot.state.targetPos);
                        }
                        else if (unit.robot.state.target == RobotTarget.findUnloading)
                        {
                            // Collected items go to containers or owned boxes in the target zone,
                            // as in mining.
                            RobotFindTargetUnloading(unit, false);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetUnloading)
                        {
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                            {
                                RobotUnloading(unit, unit.robot.state.targetPos);
                            }
                            else
                            {
                                if (!d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos))
                                    unit.robot.state.target = RobotTarget.findUnloading;
                            }
                        }
                    }
                    else if (GameData.itemInfo[itemModule.type].progModule == "robot_refuel")
                    {
                        if (unit.robot.state.target == RobotTarget.wait)
                        {
                            unit.robot.state.target = RobotTarget.findTarget;
                        }
                        else if (unit.robot.state.target == RobotTarget.moveParking)
                        {
                            if (unit.robot.parking.x == -1 || unit.pos.GetR(unit.robot.parking) == 0)
                                unit.robot.state.target = RobotTarget.wait;
                            else if (d.map.IsMap(unit.robot.parking))
                                d.botManager.BotMoveTargetInCell(unit, unit.robot.parking);
                            else
                                unit.robot.state.target = RobotTarget.wait;
                        }
                        else if (unit.robot.state.target == RobotTarget.findTarget)
                        {
                            // May overwrite program.itemType with the needed fuel type, and the
                            // moveTargetSource step below reads that value.
                            RobotFindUnfilledRobots(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetSource)
                        {
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                                RobotGetItem(unit, unit.robot.state.targetPos, unit.robot.program.itemType);
                            else
                                d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos);
                        }
                        else if (unit.robot.state.target == RobotTarget.findUnloading)
                        {
                            // Sets targetPos to the chosen robot's current position. If that robot
                            // moves away, the later refuel step finds no unit there.
                            RobotFindUnloadingRobots(unit);
                        }
                        else if (unit.robot.state.target == RobotTarget.moveTargetUnloading)
                        {
                            if (unit.pos.GetR(unit.robot.state.targetPos) == 1)
                            {
                                // Refuels only when standing next to the position recorded in
                                // targetPos.
                                RobotRefuelRobot(unit, unit.robot.state.targetPos);
                            }
                            else
                            {
                                if (!d.botManager.BotMoveTarget(unit, unit.robot.state.targetPos))
                                    unit.robot.state.target = RobotTarget.findUnloading;
                            }
                        }
                    }
                    // Equipment wears only on steps that leave the robot busy. A step that ended
                    // in wait, or an idle wait that has not yet turned into findTarget, costs no
                    // durability.
                    if(unit.robot.state.target != RobotTarget.wait)
                        UpdateRobotEquipment(unit, itemProc, itemModule);
                }
            }

            // Runs after every call that got past the activation and processor checks, whether or
            // not a program step ran this tick.
            RefuelRobot(unit.robot);
        }

        /// <summary>
        /// Each call gives the processor and the module separately a 50% chance (d.Range(0, 100)
        /// below 50) of losing 0.0002 durability. From 1.0 that takes 5000 hits, about 10000
        /// working steps on average. At zero or below, the item is removed from the robot's
        /// equipment slot whose type matches in the robot item's equipment list.
        /// </summary>
        private void UpdateRobotEquipment(Unit unit, Item itemProc, Item itemModule)
        {
            if (d.Range(0, 100) < 50)
            {
                itemProc.durability -= 0.0002f;
                if (itemProc.durability <= 0)
                {
                    var robotInfo = GameData.itemInfo[unit.robot.robotType];
                    int index = robotInfo.robot.equipment.FindIndex(f => f.type == "processor");
                    // The slot index comes from the item info's equipment list and is applied to
                    // the robot's own Equipment list, so it is bounds-checked against the latter
                    // before use.
                    if (index < unit.robot.Equipment.Count)
                        unit.robot.Equipment[index].Remove(itemProc);
                }
            }

            if (d.Range(0, 100) < 50)
            {
                itemModule.durability -= 0.0002f;
                if (itemModule.durability <= 0)
                {
                    var robotInfo = GameData.itemInfo[unit.robot.robotType];
                    int index = robotInfo.robot.equipment.FindIndex(f => f.type == "module");
                    if (index < unit.robot.Equipment.Count)
                        unit.robot.Equipment[index].Remove(itemModule);
                }
            }
        }

        /// <summary>
        /// Recycling drop-off. Puts the first carried item whose type differs from itemType into
        /// the container at pos through UnloadItem, one item per step. An empty inventory or a
        /// missing block ends in wait.
        /// </summary>
        private void RobotUnloadingOther(Unit unit, Vector2w pos, int itemType)
        {
            if (unit.Inventory.items.Count == 0)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            Block block = d.map.GetBlock(pos);
            if (block == null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            // break keeps it to one item per step, so the energy cost and the success check in
            // UnloadItem apply to a single item.
            for (int i = 0; i < unit.Inventory.items.Count; i++)
            {
                var item = unit.Inventory.items[i];
                if (item.type != itemType)
                {
                    UnloadItem(unit, pos, i);
                    break;
                }
            }
        }

        /// <summary>
        /// Feeds one item of itemType into the empty material slot of the machine at pos, then
        /// collects the machine's finished product into the robot if there is one. The step ends in
        /// findUnloading while more itemType remains, otherwise in wait.
        /// </summary>
        private void RobotUnloadingMaterial(Unit unit, Vector2w pos, int itemType)
        {
            MapCell cell = d.map.Cells[pos.x, pos.y];
            if (cell.machine == null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            // An occupied material slot sends the robot to wait rather than to another machine.
            // The next findTarget pass then chooses a new route.
            if (cell.machine.itemMaterial != null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            for (int i = 0; i < unit.Inventory.items.Count; i++)
            {
                var item = unit.Inventory.items[i];
                if (item.type == itemType)
                {
                    // The whole item object is handed to the machine and removed from the
                    // inventory by index, so a stack moves as one unit.
                    cell.machine.itemMaterial = item;
                    unit.Inventory.Remove(i);
                    // The check runs after the removal, so it asks whether another itemType stack
                    // is left for a second machine.
                    if (IsItemInInventory(unit.Inventory, itemType))
                        unit.robot.state.target = RobotTarget.findUnloading;
                    else
                        unit.robot.state.target = RobotTarget.wait;
                    unit.robot.energy -= 0.2f;

                    // Picking up the product costs a further 0.2 energy. If the inventory cannot
                    // take it, the product stays in the machine and the robot waits.
                    if (cell.machine.itemProduct != null)
                    {
                        if (unit.Inventory.AddItem(cell.machine.itemProduct))
                        {
                            cell.machine.itemProduct = null;
                            unit.robot.energy -= 0.2f;
                        }
                        else
                        {
                            unit.robot.state.target = RobotTarget.wait;
                        }
                    }
                    return;
                }
            }

            // Reached when no carried item matches itemType, so nothing was delivered.
            unit.robot.state.target = RobotTarget.wait;
        }

        /// <summary>
        /// Nearest cell in the target zone that has a block, a machine and no material, among cells
        /// the user owns or may access through the clan. If none is found, or the zone is missing,
        /// the robot parks.
        /// </summary>
        private void RobotFindTargetUnloadingMaterial(Unit unit)
        {
            MapUserZone zone = GetZone(unit, false);
            if (zone == null)
            {
                unit.robot.state.target = RobotTarget.moveParking;
                return;
            }

            // Shared nearest-cell pattern: rMin stays int.MaxValue until a match is found, and
            // strict < keeps the first match found at a tied distance. The scan runs column by
            // column, so a zone at (10,20) with w 3 and h 2 visits (10,20), (10,21), (11,20) and
            // so on.
            int rMin = int.MaxValue;
            Vector2w targetPos = new Vector2w();
            for (int i = 0; i < zone.rect.w; i++)
            {
                for (int j = 0; j < zone.rect.h; j++)
                {
                    Vector2w pos = new Vector2w(zone.rect.x + i, zone.rect.y + j);
                    if (d.map.IsMap(pos) && IsAccessRobotPos(unit.robot.userId, pos))
                    {
                        Block block = d.map.GetBlock(pos);
                        MapCell cell = d.map.Cells[pos.x, pos.y];
                        if (block != null && cell.machine != null && cell.machine.itemMaterial == null)
                        {
                            if (unit.pos.GetR(pos) < rMin)
                            {
                                rMin = unit.pos.GetR(pos);
                                targetPos = pos;
                            }
                        }
                    }
                }
            }

            if (rMin < int.MaxValue)
            {
                unit.robot.state.targetPos = targetPos;
                unit.robot.state.target = RobotTarget.moveTargetUnloading;
            }
            else
            {
                unit.robot.state.target = RobotTarget.moveParking;
            }
        }

        /// <summary>
        /// A cell counts as accessible when the map records this user as its owner, or when the
        /// map's space object belongs to a clan (clanId not 0) that the user is in. The clan test
        /// does not depend on pos, so a clan member passes for every cell.
        /// </summary>
        private bool IsAccessRobotPos(uint userId, Vector2w pos)
        {
            if (d.map.GetUser(pos) == userId)
                return true;
            if (d.spaceObject.clanId != 0 && Game.Global.ClanBase.IsUserInClan(userId, d.spaceObject.clanId))
                return true;

            return false;
        }

        /// <summary>
        /// Moves the first stack of itemType from the inventory at pos into the robot and stays in
        /// moveTargetSource, so later steps keep pulling stacks. A missing inventory or no stack
        /// left leads to findTarget, and a full robot leads to findUnloading.
        /// </summary>
        private void RobotGetItem(Unit unit, Vector2w pos, int itemType)
        {
            Inventory inventory = GetInventory(pos, unit.robot.userId);
            if(inventory == null)
            {
                unit.robot.state.target = RobotTarget.findTarget;
                return;
            }

            // The robot counts as full when the number of stacks equals its size, so space is
            // counted in stacks, not in item units.
            if(unit.Inventory.size == unit.Inventory.items.Count)
            {
                unit.robot.state.target = RobotTarget.findUnloading;
                return;
            }

            for (int i = 0; i < inventory.items.Count; i++)
            {
                var item = inventory.items[i];
                if (item.type == itemType)
                {
                    // The source stack is removed only after AddItem accepts it, so a rejected
                    // stack stays in the container.
                    if (unit.Inventory.AddItem(item))
                    {
                        inventory.Remove(i);
                        unit.robot.energy -= 0.2f;
                        return;
                    }
                    else
                    {
                        unit.robot.state.target = RobotTarget.findUnloading;
                        return;
                    }
                }
            }

            unit.robot.state.target = RobotTarget.findTarget;
        }

        /// <summary>
        /// Chooses the nearest source-zone container or owned box holding itemType. A full robot
        /// already carrying itemType unloads first. If nothing is found, the robot unloads whatever
        /// itemType it carries, or parks when it carries none.
        /// </summary>
        private void RobotFindTargetItems(Unit unit)
        {
            if(IsItemInInventory(unit.Inventory, unit.robot.program.itemType) && unit.Inventory.size == unit.Inventory.items.Count)
            {
                unit.robot.state.target = RobotTarget.findUnloading;
                return;
            }

            MapUserZone zone = GetZone(unit, true);
            if(zone == null)
            {
                unit.robot.state.target = RobotTarget.moveParking;
                return;
            }

            int rMin = int.MaxValue;
            Vector2w targetPos = new Vector2w();
            for (int i = 0; i < zone.rect.w; i++)
            {
                for (int j = 0; j < zone.rect.h; j++)
                {
                    Vector2w pos = new Vector2w(zone.rect.x + i, zone.rect.y + j);
                    if (d.map.IsMap(pos) && IsAccessRobotPos(unit.robot.userId, pos))
                    {
                        Inventory inventory = GetInventory(pos, unit.robot.userId);
                        // GetInventory also counts the user's own transport boxes as sources, next
                        // to container blocks.
                        if (inventory != null && IsItemInInventory(inventory, unit.robot.program.itemType))
                        {
                            if (unit.pos.GetR(pos) < rMin)
                            {
                                rMin = unit.pos.GetR(pos);
                                targetPos = pos;
                            }
                        }
                    }
                }
            }

            if (rMin < int.MaxValue)
            {
                unit.robot.state.targetPos = targetPos;
                unit.robot.state.target = RobotTarget.moveTargetSource;
            }
            else
            {
                if (IsItemInInventory(unit.Inventory, unit.robot.program.itemType))
                    unit.robot.state.target = RobotTarget.findUnloading;
                else
                    unit.robot.state.target = RobotTarget.moveParking;
            }
        }

        /// <summary>
        /// True when any stack has exactly itemType. An empty inventory gives false.
        /// </summary>
        private bool IsItemInInventory(Inventory inventory, int itemType)
        {
            for (int i = 0; i < inventory.items.Count; i++)
            {
                var item = inventory.items[i];
                if (item.type == itemType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any stack has a type other than itemType. An empty inventory gives false,
        /// which lets recycling move on to collecting.
        /// </summary>
        private bool IsItemInInventoryOthers(Inventory inventory, int itemType)
        {
            for (int i = 0; i < inventory.items.Count; i++)
            {
                var item = inventory.items[i];
                if (item.type != itemType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works one farm cell in two steps: first it makes the cell arable by placing block 33
        /// (broadcast, with added pollution), then it plants the first seed stack's plant block.
        /// Afterwards the cell holds a block, so the next step returns to findTarget.
        /// </summary>
        private void RobotFarm(Unit unit, Vector2w pos)
        {
            MapCell cell = d.map.Cells[pos.x, pos.y];
            // Any block, including a freshly planted one, means the cell is done or taken.
            if (cell.Block != null)
            {
                unit.robot.state.target = RobotTarget.findTarget;
                return;
            }

            // Grass on a non-arable cell rules the cell out, matching the filter in
            // RobotFindTargetFarm.
            if (cell.Grass != null && !d.map.IsArable(pos))
            {
                unit.robot.state.target = RobotTarget.findTarget;
                return;
            }

            if (!d.map.IsArable(pos))
            {
                // Preparing the soil consumes no seed, and the return keeps the robot in
                // moveTargetSource so planting follows on the next step.
                BlockInfoItem blockInfo = GameData.blockInfo[33];
                d.map.AddBlock(pos, blockInfo.id, d.statistics, false);
                d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
                d.map.AddPollution(GameConst.pollutionBuild);
                unit.robot.energy -= 0.2f;
                return;
            }

            Item seed = null;
            for (int i = 0; i < unit.Inventory.items.Count; i++)
            {
                // A seed is any item whose info has a non-empty plant entry, the same test
                // IsSeedInInventory uses.
                if (!String.IsNullOrEmpty(GameData.itemInfo[unit.Inventory.items[i].type].plant))
                {
                    seed = unit.Inventory.items[i];
                    break;
                }
            }

            if (seed != null)
            {
                // One unit of the stack is used per planting, and the stack leaves the inventory
                // when its count reaches zero.
                seed.count--;
                if (seed.count <= 0)
                {
                    unit.Inventory.Remove(seed);
                }

                // The plant entry is used as the key into blockInfo to find the block to place.
                // The seed object is still read after removal, which works because only the list
                // entry is removed.
                BlockInfoItem blockInfo = GameData.blockInfo[GameData.itemInfo[seed.type].plant];
                d.map.AddBlock(pos, blockInfo.id, d.statistics, false);
                d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
                unit.robot.energy -= 0.2f;
            }
        }

        /// <summary>
        /// Only on maps with oxygen. Picks the nearest source-zone cell, owned by nobody or
        /// accessible to the user, with Ground value 1, no block, and either no grass or arable
        /// soil.
        /// </summary>
        private void RobotFindTargetFarm(Unit unit)
        {
            if (!d.IsOxygenMap())
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            MapUserZone zone = GetZone(unit, true);
            if (zone == null)
            {
                unit.robot.state.target = RobotTarget.moveParking;
                return;
            }

            int rMin = int.MaxValue;
            Vector2w targetPos = new Vector2w();
            for (int i = 0; i < zone.rect.w; i++)
            {
                for (int j = 0; j < zone.rect.h; j++)
                {
                    Vector2w pos = new Vector2w(zone.rect.x + i, zone.rect.y + j);
                    if (d.map.IsMap(pos) && (d.map.GetUser(pos) == 0 || IsAccessRobotPos(unit.robot.userId, pos)))
                    {
                        MapCell cell = d.map.Cells[pos.x, pos.y];
                        if (cell.Ground == 1 && cell.Block == null && (cell.Grass == null || d.map.IsArable(pos)))
                        {
                            if (unit.pos.GetR(pos) < rMin)
                            {
                                rMin = unit.pos.GetR(pos);
                                targetPos = pos;
                            }
                        }
                    }
                }
            }

            if (rMin < int.MaxValue)
            {
                unit.robot.state.targetPos = targetPos;
                unit.robot.state.target = RobotTarget.moveTargetSource;
            }
            else
            {
                unit.robot.state.target = RobotTarget.moveParking;
            }
        }

        /// <summary>
        /// True if any carried item has a plant entry. Farm uses this to decide between searching
        /// and idling in wait.
        /// </summary>
        private bool IsSeedInInventory(Inventory inventory)
        {
            for (int i = 0; i < inventory.items.Count; i++)
            {
                var item = inventory.items[i];
                if (!String.IsNullOrEmpty(GameData.itemInfo[item.type].plant))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts the first carried fuel item (energy above 0 and up to 240) into the machine's empty
        /// fuel slot at pos. Whether or not anything was delivered, the step ends in wait.
        /// </summary>
        private void RobotUnloadingFuel(Unit unit, Vector2w pos)
        {
            MapCell cell = d.map.Cells[pos.x, pos.y];
            if (cell.machine == null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            // A filled fuel slot is left alone, and the robot re-plans from wait.
            if(cell.machine.itemFuel != null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            for (int i = 0; i < unit.Inventory.items.Count; i++)
            {
                var item = unit.Inventory.items[i];
                // The same fuel range applies in RobotGetFuel and IsFuelInInventory, so only items
                // the robot can pick up are delivered.
                if (GameData.itemInfo[item.type].energy > 0 && GameData.itemInfo[item.type].energy <= 240)
                {
                    cell.machine.itemFuel = item;
                    unit.Inventory.Remove(i);
                    unit.robot.state.target = RobotTarget.wait;
                    unit.robot.energy -= 0.2f;
                    break;
                }
            }
            unit.robot.state.target = RobotTarget.wait;
        }

        /// <summary>
        /// Nearest target-zone cell whose machine has an empty fuel slot, among accessible cells.
        /// Unlike the material search, it does not also require a block.
        /// </summary>
        private void RobotFindTargetUnloadingFuel(Unit unit)
        {
            MapUserZone zone = GetZone(unit, false);
            if (zone == null)
            {
                unit.robot.state.target = RobotTarget.moveParking;
                return;
            }

            int rMin = int.MaxValue;
            Vector2w targetPos = new Vector2w();
            for (int i = 0; i < zone.rect.w; i++)
            {
                for (int j = 0; j < zone.rect.h; j++)
                {
                    Vector2w pos = new Vector2w(zone.rect.x + i, zone.rect.y + j);
                    if (d.map.IsMap(pos) && IsAccessRobotPos(unit.robot.userId, pos))
                    {
                        MapCell cell = d.map.Cells[pos.x, pos.y];
                        if (cell.machine != null && cell.machine.itemFuel == null)
                        {
                            if (unit.pos.GetR(pos) < rMin)
                            {
                                rMin = unit.pos.GetR(pos);
                                targetPos = pos;
                            }
                        }
                    }
                }
            }

            if (rMin < int.MaxValue)
            {
                unit.robot.state.targetPos = targetPos;
                unit.robot.state.target = RobotTarget.moveTargetUnloading;
            }
            else
            {
                unit.robot.state.target = RobotTarget.moveParking;
            }
        }

        /// <summary>
        /// Takes the first fuel stack from the inventory at pos. On success it goes to
        /// findUnloading at once, so one stack is carried per trip. If the robot cannot take it, or
        /// no fuel is there, it waits.
        /// </summary>
        private void RobotGetFuel(Unit unit, Vector2w pos)
        {
            Inventory inventory = GetInventory(pos, unit.robot.userId);
            if(inventory == null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            for (int i = 0; i < inventory.items.Count; i++)
            {
                var item = inventory.items[i];
                if (GameData.itemInfo[item.type].energy > 0 && GameData.itemInfo[item.type].energy <= 240)
                {
                    if (unit.Inventory.AddItem(item))
                    {
                        inventory.Remove(i);
                        unit.robot.state.target = RobotTarget.findUnloading;
                        unit.robot.energy -= 0.2f;
                    }
                    else
                    {
                        unit.robot.state.target = RobotTarget.wait;
                    }
                    return;
                }
            }

            unit.robot.state.target = RobotTarget.wait;
        }

        /// <summary>
        /// Fuel test shared by the refueling program: info energy greater than 0 and at most 240.
        /// </summary>
        private bool IsFuelInInventory(Inventory inventory)
        {
            for (int i = 0; i < inventory.items.Count; i++)
            {
                var item = inventory.items[i];
                if (GameData.itemInfo[item.type].energy > 0 && GameData.itemInfo[item.type].energy <= 240)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A robot that already carries fuel goes straight to unloading. Otherwise it picks the
        /// nearest accessible source-zone container or owned box that holds fuel, and parks if
        /// there is none.
        /// </summary>
        private void RobotFindTargetFuel(Unit unit)
        {
            if(IsFuelInInventory(unit.Inventory))
            {
                unit.robot.state.target = RobotTarget.findUnloading;
                return;
            }

            MapUserZone zone = GetZone(unit, true);
            if (zone == null)
            {
                unit.robot.state.target = RobotTarget.moveParking;
                return;
            }

            int rMin = int.MaxValue;
            Vector2w targetPos = new Vector2w();
            for (int i = 0; i < zone.rect.w; i++)
            {
                for (int j = 0; j < zone.rect.h; j++)
                {
                    Vector2w pos = new Vector2w(zone.rect.x + i, zone.rect.y + j);
                    if(d.map.IsMap(pos) && IsAccessRobotPos(unit.robot.userId, pos))
                    {
                        Inventory inventory = GetInventory(pos, unit.robot.userId);

                        if (inventory != null && IsFuelInInventory(inventory) )
                        {
                            if (unit.pos.GetR(pos) < rMin)
                            {
                                rMin = unit.pos.GetR(pos);
                                targetPos = pos;
                            }
                        }
                    }
                }
            }

            if (rMin < int.MaxValue)
            {
                unit.robot.state.targetPos = targetPos;
                unit.robot.state.target = RobotTarget.moveTargetSource;
            }
            else
            {
                unit.robot.state.target = RobotTarget.moveParking;
            }
        }

        /// <summary>
        /// Empties the inventory one stack per step, always the first stack, into the block or box
        /// at pos. An empty inventory, or a cell with neither a box nor a block, ends in wait.
        /// </summary>
        private void RobotUnloading(Unit unit, Vector2w pos)
        {
            if (unit.Inventory.items.Count == 0)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            if (!d.map.IsBox(pos) && !d.map.IsBlock(pos))
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            UnloadItem(unit, pos, 0);
        }

        /// <summary>
        /// Tries the map's container insert first, then the inventory GetInventory finds at pos. If
        /// both fail, the item stays with the robot and the state turns to findUnloading to find
        /// another target. Energy is charged and the stack is removed only on success.
        /// </summary>
        private void UnloadItem(Unit unit, Vector2w pos, int index)
        {
            var item = unit.Inventory.GetItem(index);
            if (!d.map.AddContainerItem(pos, item))
            {
                Inventory inventory = GetInventory(pos, unit.robot.userId);
                if (inventory != null)
                {
                    if (!inventory.AddItem(item))
                    {
                        unit.robot.state.target = RobotTarget.findUnloading;
                        return;
                    }
                }
                else
                {
                    unit.robot.state.target = RobotTarget.findUnloading;
                    return;
                }
            }
            // Removal by index runs after the insert, so index must still point at the same item.
            // Each caller passes an index from the current list within the same step.
            unit.robot.energy -= 0.2f;
            unit.Inventory.Remove(index);
        }

        /// <summary>
        /// Nearest accessible cell holding a container block or an owned box with room. isSource
        /// chooses the zone and the next step: false means target zone and moveTargetUnloading,
        /// true means source zone and moveTargetSource (used by recycling).
        /// </summary>
        private void RobotFindTargetUnloading(Unit unit, bool isSource)
        {
            MapUserZone zone = GetZone(unit, isSource);
            if (zone == null)
            {
                unit.robot.state.target = RobotTarget.moveParking;
                return;
            }

            int rMin = int.MaxValue;
            Vector2w targetPos = new Vector2w();
            for (int i = 0; i < zone.rect.w; i++)
            {
                for (int j = 0; j < zone.rect.h; j++)
                {
                    Vector2w pos = new Vector2w(zone.rect.x + i, zone.rect.y + j);
                    if (d.map.IsMap(pos) && IsAccessRobotPos(unit.robot.userId, pos))
                    {
                        if (IsNoFullContainer(pos, unit.robot.userId))
                        {
                            if (unit.pos.GetR(pos) < rMin)
                            {
                                rMin = unit.pos.GetR(pos);
                                targetPos = pos;
                            }
                        }
                    }
                }
            }

            if (rMin < int.MaxValue)
            {
                unit.robot.state.targetPos = targetPos;
                if(!isSource)
                    unit.robot.state.target = RobotTarget.moveTargetUnloading;
                else
                    unit.robot.state.target = RobotTarget.moveTargetSource;
            }
            else
            {
                unit.robot.state.target = RobotTarget.moveParking;
            }
        }

        
        /// <summary>
        /// True for a container block whose cell has no container inventory yet or has fewer stacks
        /// than its size. Otherwise true for a box whose transport belongs to userId and has a free
        /// stack slot.
        /// </summary>
        private bool IsNoFullContainer(Vector2w pos, uint userId)
        {
            Block block = d.map.GetBlock(pos);
            if (block != null && 
                GameData.blockInfo[block.type].container > 0 &&
                (d.map.Cells[pos.x, pos.y].containerInventory == null ||
                    d.map.Cells[pos.x, pos.y].containerInventory.items.Count < d.map.Cells[pos.x, pos.y].containerInventory.size))
                return true;

            block = d.map.GetBox(pos);
            if (block != null && 
                block.transport != null && 
                block.transport.userId == userId && 
                block.transport.Inventory.items.Count < block.transport.Inventory.size)
                return true;

            return false;
        }

        /// <summary>
        /// The container block is checked first and its cell's containerInventory is returned,
        /// which may be null. After that, a box counts only if its transport belongs to userId.
        /// Callers treat null as no usable inventory.
        /// </summary>
        private Inventory GetInventory(Vector2w pos, uint userId)
        {
            Block block = d.map.GetBlock(pos);
            if (block != null && GameData.blockInfo[block.type].container > 0)
                return d.map.Cells[pos.x, pos.y].containerInventory;

            block = d.map.GetBox(pos);
            if (block != null && block.transport != null && block.transport.userId == userId)
                return block.transport.Inventory;

            return null;
        }

        /// <summary>
        /// Takes one portion of resource from the block at pos into the robot. If the robot cannot
        /// hold it, the portion goes back into the block and the robot goes unloading. An emptied
        /// block is deleted and every client is told; otherwise clients receive the updated block.
        /// </summary>
        private void RobotMining(Unit unit, Vector2w pos)
        {
            Block block = d.map.GetBlock(pos);
            if (block == null || block.IsEmpty())
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            int count;
            // DeleteRes returns the item type taken and gives the amount through count. Both are
            // used unchanged to add the items, or to put them back with AddRes.
            int itemType = block.DeleteRes(0, 1, out count);

            Item newItem;
            // The new item's expiry is serverTime plus the item type's Life(). The return value -1
            // signals that nothing was added.
            int e = unit.AddItem(itemType, count, Data.serverTime + GameData.itemInfo[itemType].Life(), out newItem);
            if(e == -1)
            {
                block.AddRes(itemType, count);
                unit.robot.state.target = RobotTarget.findUnloading;
            }
            else
            {
                unit.robot.energy -= 0.2f;
                if (block.IsEmpty())
                {
                    // The delete message goes out before the block is removed from the map, while
                    // block.type still gives the map level for both calls.
                    d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                    d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                }
                else
                {
                    d.netUtil.SendAllUpdateBlock(pos, GameData.blockInfo[block.type].mapLevel, block);
                }
            }
        }

        /// <summary>
        /// Nearest non-empty block in the source zone, on cells owned by nobody or accessible to
        /// the user. A missing zone or a full inventory sends the robot to findUnloading instead of
        /// parking.
        /// </summary>
        private void RobotFindTargetMining(Unit unit)
        {
            MapUserZone zone = GetZone(unit, true);
            if (zone == null)
            {
                unit.robot.state.target = RobotTarget.findUnloading;
                return;
            }

            if(unit.Inventory.size == unit.Inventory.items.Count)
            {
                unit.robot.state.target = RobotTarget.findUnloading;
                return;
            }

            int rMin = int.MaxValue;
            Vector2w targetPos = new Vector2w();
            for (int i = 0; i < zone.rect.w; i++)
            {
                for (int j = 0; j < zone.rect.h; j++)
                {
                    Vector2w pos = new Vector2w(zone.rect.x + i, zone.rect.y + j);
                    if (d.map.IsMap(pos) && (d.map.GetUser(pos) == 0 || IsAccessRobotPos(unit.robot.userId, pos)))
                    {
                        Block block = d.map.GetBlock(pos);
                        if (block != null && !block.IsEmpty())
                        {
                            if (unit.pos.GetR(pos) < rMin)
                            {
                                rMin = unit.pos.GetR(pos);
                                targetPos = pos;
                            }
                        }
                    }
                }
            }

            if(rMin < int.MaxValue)
            {
                unit.robot.state.targetPos = targetPos;
                unit.robot.state.target = RobotTarget.moveTargetSource;
            } 
            else
            {
                // With nothing left to mine, an empty robot parks and a loaded one unloads first.
                if(unit.Inventory.items.Count == 0)
                    unit.robot.state.target = RobotTarget.moveParking;
                else
                    unit.robot.state.target = RobotTarget.findUnloading;
            }

        }        

        /// <summary>
        /// Looks up the user's zone set and returns the zone whose id matches the program's
        /// zoneSource (isSource true) or zoneTarget. It sets wait and returns null when either
        /// lookup fails, and every caller here replaces that wait with its own fallback step.
        /// </summary>
        private MapUserZone GetZone(Unit unit, bool isSource)
        {
            MapUserZoneInfo mapInfo = d.map.GetUserZone(unit.robot.userId);
            if (mapInfo == null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return null;
            }

            var zone = isSource ? 
                mapInfo.zones.Find(f => f.id == unit.robot.program.zoneSource) :
                mapInfo.zones.Find(f => f.id == unit.robot.program.zoneTarget);

            if (zone == null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return null;
            }

            return zone;
        }

        /// <summary>
        /// Tops up robot energy from the stack in its auto_fuel slot, but only when an engine is
        /// equipped and accepts that fuel type. It adds whole units only, never beyond the engine's
        /// energyReserve, and empties the slot when the stack runs out.
        /// </summary>
        private void RefuelRobot(Robot robot)
        {
            Item engine = Util.GetItemEquipmentRobot(robot.robotType, robot, "car_engine");
            if (engine == null)
                return;

            Item autoFuel = Util.GetItemEquipmentRobot(robot.robotType, robot, "auto_fuel");
            if (autoFuel == null)
                return;

            if (!GameData.itemInfo[engine.type].engineFuel.IsFuel(autoFuel.type))
                return;

            // Example: reserve 100, energy 30, fuel energy 20, stack of 5. needEnergy is 70, count
            // is 3 (70/20 truncated, below 5), 30+20 does not exceed 100, so energy becomes 90 and
            // 2 units remain.
            float maxEnergy = GameData.itemInfo[engine.type].carEngine.energyReserve;
            float needEnergy = maxEnergy - robot.energy;
            float energy = GameData.itemInfo[autoFuel.type].energy;

            // Truncation keeps count times energy at or below needEnergy, so a full charge never
            // exceeds the reserve.
            int count = (int)(needEnergy / energy);
            if (autoFuel.count < count)
                count = autoFuel.count;

            // The robot.energy + energy check blocks the case where not even one unit fits. count
            // > 0 already implies that in most cases, but energy > 0 guards against zero-energy
            // fuel.
            if (count > 0 && energy > 0 && robot.energy + energy <= maxEnergy)
            {
                robot.energy += energy * count;
                autoFuel.count -= count;
                if (autoFuel.count <= 0)
                {
                    // The slot is found by type "auto_fuel" in the robot type's equipment list,
                    // and that index is used on the robot's Equipment list.
                    int index = GameData.itemInfo[robot.robotType].robot.equipment.FindIndex(f => f.type == "auto_fuel");
                    robot.Equipment[index].Remove(autoFuel);
                }
            }
        }        

        /// <summary>
        /// Nearest source-zone cell with a non-empty ground inventory, on cells accessible to the
        /// user or owned by nobody. A full robot unloads first. If nothing is found, a loaded robot
        /// unloads and an empty one parks.
        /// </summary>
        private void RobotFindTargetItemsGround(Unit unit)
        {
            if (unit.Inventory.size == unit.Inventory.items.Count)
            {
                unit.robot.state.target = RobotTarget.findUnloading;
                return;
            }

            MapUserZone zone = GetZone(unit, true);
            if (zone == null)
            {
                unit.robot.state.target = RobotTarget.moveParking;
                return;
            }

            int rMin = int.MaxValue;
            Vector2w targetPos = new Vector2w();
            for (int i = 0; i < zone.rect.w; i++)
            {
                for (int j = 0; j < zone.rect.h; j++)
                {
                    Vector2w pos = new Vector2w(zone.rect.x + i, zone.rect.y + j);
                    if (d.map.IsMap(pos) && (IsAccessRobotPos(unit.robot.userId, pos) || d.map.GetUser(pos) == 0))
                    {
                        MapCell cell = d.map.Cells[pos.x, pos.y];
                        if (cell.groundInventory != null && cell.groundInventory.items.Count > 0)
                        {
                            if (unit.pos.GetR(pos) < rMin)
                            {
                                rMin = unit.pos.GetR(pos);
                                targetPos = pos;
                            }
                        }
                    }
                }
            }

            if (rMin < int.MaxValue)
            {
                unit.robot.state.targetPos = targetPos;
                unit.robot.state.target = RobotTarget.moveTargetSource;
            }
            else
            {
                if (unit.Inventory.items.Count > 0)
                    unit.robot.state.target = RobotTarget.findUnloading;
                else
                    unit.robot.state.target = RobotTarget.moveParking;
            }

        }

        /// <summary>
        /// Picks up one ground item per step from the cell the robot stands on. Only the first
        /// ground item is tried: it either goes into the robot (with a cell update sent to all
        /// clients) or, if rejected, sends the robot to unload.
        /// </summary>
        private void RobotGetItemGround(Unit unit, Vector2w pos)
        {
            MapCell cell = d.map.Cells[pos.x, pos.y];

            Inventory inventory = cell.groundInventory;
            if (inventory == null)
            {
                unit.robot.state.target = RobotTarget.findTarget;
                return;
            }

            if (unit.Inventory.size == unit.Inventory.items.Count)
            {
                unit.robot.state.target = RobotTarget.findUnloading;
                return;
            }

            for (int i = 0; i < inventory.items.Count; i++)
            {
                var item = inventory.items[i];
                    if (unit.Inventory.AddItem(item))
                    {
                        inventory.Remove(i);
                        unit.robot.energy -= 0.2f;
                        d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
                        return;
                    }
                    else
                    {
                        unit.robot.state.target = RobotTarget.findUnloading;
                        return;
                    }
            }
            // Reached only when the ground inventory is empty. The cell is broadcast again and the
            // robot searches for another cell.
            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);

            unit.robot.state.target = RobotTarget.findTarget;
        }

        /// <summary>
        /// Scans the same user's other robot units in unit-list order for the first one with an
        /// engine and an empty auto_fuel slot. If the robot already carries that engine's first
        /// fuel type, it goes to deliver. Otherwise it makes that type the program's itemType and
        /// runs the item search, so the fetch uses the transfer path. With no such robot it parks.
        /// </summary>
        private void RobotFindUnfilledRobots(Unit unit)
        {
            List<Unit> unitsRobot = d.unitList.FindAll(f => f.robot != null && f.robot.userId == unit.robot.userId && f.id != unit.id);

            for (int i = 0; i < unitsRobot.Count; i++)
            {
                Robot robot = unitsRobot[i].robot;
                Item engine = Util.GetItemEquipmentRobot(robot.robotType, robot, "car_engine");
                if (engine == null)
                {
                    continue;
                }

                Item autoFuel = Util.GetItemEquipmentRobot(robot.robotType, robot, "auto_fuel");
                if (autoFuel == null)
                {
                    // Only itemsId[0] is considered, so a robot carrying another accepted fuel
                    // type still goes to fetch this one.
                    if(IsItemInInventory(unit.Inventory, GameData.itemInfo[engine.type].engineFuel.itemsId[0]))
                    {
                        unit.robot.state.target = RobotTarget.findUnloading;
                        return;
                    }
                    else
                    {
                        // This assignment persists in the program, so later source steps and
                        // searches use the fuel type until another robot needs a different one.
                        unit.robot.program.itemType = GameData.itemInfo[engine.type].engineFuel.itemsId[0];
                        RobotFindTargetItems(unit);
                        return;
                    }
                }
            }

            unit.robot.state.target = RobotTarget.moveParking;
        }

        /// <summary>
        /// Takes the first carried stack and picks the first same-user robot with an engine, an
        /// empty auto_fuel slot and that stack's type as its engine's first fuel. It records that
        /// robot's current position as the target, and waits when the robot carries nothing or no
        /// robot matches.
        /// </summary>
        private void RobotFindUnloadingRobots(Unit unit)
        {
            List<Unit> unitsRobot = d.unitList.FindAll(f => f.robot != null && f.robot.userId == unit.robot.userId && f.id != unit.id);
            Item item = unit.Inventory.GetItem(0);
            if( item == null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }
             
            for (int i = 0; i < unitsRobot.Count; i++)
            {
                Robot robot = unitsRobot[i].robot;
                Item engine = Util.GetItemEquipmentRobot(robot.robotType, robot, "car_engine");
                if (engine == null)
                {
                    continue;
                }

                Item autoFuel = Util.GetItemEquipmentRobot(robot.robotType, robot, "auto_fuel");
                if (autoFuel == null && GameData.itemInfo[engine.type].engineFuel.itemsId[0] == item.type)
                {
                    unit.robot.state.targetPos = unitsRobot[i].pos;
                    unit.robot.state.target = RobotTarget.moveTargetUnloading;
                    return;
                }
            }

            unit.robot.state.target = RobotTarget.wait;
        }

        /// <summary>
        /// Installs the first carried stack into the auto_fuel slot of the robot now standing at
        /// pos, if it belongs to the same user, has an engine, has an empty slot and needs that
        /// fuel type. It then returns to findTarget for the next robot. A missing unit or engine
        /// leads to findTarget, and any other mismatch to wait.
        /// </summary>
        private void RobotRefuelRobot(Unit unit, Vector2w pos)
        {
            Item item = unit.Inventory.GetItem(0);
            if (item == null)
            {
                unit.robot.state.target = RobotTarget.wait;
                return;
            }

            // The unit is found by position, not by the robot chosen earlier, so whichever
            // matching robot stands there now is served.
            Unit robotNext = d.unitManager.GetUnitPos(pos);
            if(robotNext == null)
            {
                unit.robot.state.target = RobotTarget.findTarget;
                return;
            }
            
            if (robotNext.robot != null && robotNext.robot.userId == unit.robot.userId)
            {
                Item engine = Util.GetItemEquipmentRobot(robotNext.robot.robotType, robotNext.robot, "car_engine");
                if (engine == null)
                {
                    unit.robot.state.target = RobotTarget.findTarget;
                    return;
                }

                Item autoFuel = Util.GetItemEquipmentRobot(robotNext.robot.robotType, robotNext.robot, "auto_fuel");
                if (autoFuel == null && GameData.itemInfo[engine.type].engineFuel.itemsId[0] == item.type)
                {
                    var robotInfo = GameData.itemInfo[robotNext.robot.robotType];
                    int index = robotInfo.robot.equipment.FindIndex(f => f.type == "auto_fuel");
                    // Robot types without an auto_fuel slot in their equipment list end in wait,
                    // and the item stays with this robot.
                    if (index == -1)
                    {
                        unit.robot.state.target = RobotTarget.wait;
                        return;
                    }

                    // The whole stack moves into the slot and RefuelRobot on that robot then burns
                    // it unit by unit.
                    robotNext.robot.Equipment[index].AddItem(item);
                    unit.Inventory.Remove(item);
                    unit.robot.state.target = RobotTarget.findTarget;
                    return;
                }
            }

            unit.robot.state.target = RobotTarget.wait;
        }
    }
}
