/*
 * Handles player requests that move items between a unit's own inventory and other holders: map
 * cells (ground, container, underground), shops, the user's storage, terminals, the transport box
 * the unit rides in, machine slots and robots. It also applies item use effects to unit
 * parameters. Most handlers look up the unit for the user id and reject missing or moving units.
 * They check distance with GetR and land access through the action manager, then mutate the shared
 * game data d in place. Finally they resend the changed inventories to the requesting user,
 * usually after UpdateClothes refreshes the unit's look.
 */
using System;
using System.Collections.Generic;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game.UnitMgr
{
    /// <summary>
    /// Game manager for inventories and robots. All state it reads or writes lives in the ZGameData
    /// handed to the base class as d, and the class itself declares no fields.
    /// </summary>
    public class ZInventoryManager : BaseGameManager
    {
        public ZInventoryManager(ZGameData d)
            : base(d)
        {
        }

        /// <summary>
        /// With isDrop false, the listed indices move from the source inventory at pos into the
        /// unit's inventory, and inventoryTypeTarget is not consulted. With isDrop true, they move
        /// from the unit's inventory into the target at pos. Items that do not fit stay where they
        /// were. Afterwards the touched inventories are resent, and on a planet the cell at pos is
        /// broadcast, so pos must index map.Cells even for storage or terminal moves, since no
        /// IsMap check is made.
        /// </summary>
        public void MoveItems(uint userId, List<int> items, InventoryType inventoryTypeSource, InventoryType inventoryTypeTarget, bool isDrop, Vector2w pos)
        {
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            // A moving unit cannot move items; the request is dropped without any reply.
            if (unit.IsMove()) return;

            var user = d.GetUser(userId);
            var map = d.map;

            //расчет расстояния
            var r = pos.GetR(unit.pos);

            // The condition reduces to: either side is container or underground, or the source is
            // shop. Only in that case must the user have container access at pos. Moves between
            // ground, cargo, storage, terminal and robot inventories skip the land check.
            if (!(inventoryTypeSource != InventoryType.container 
                && inventoryTypeTarget != InventoryType.container
                && inventoryTypeSource != InventoryType.underground
                && inventoryTypeTarget != InventoryType.underground)
                || inventoryTypeSource == InventoryType.shop)
            {
               
                if (!d.actionManager.IsActionMap(pos, userId, FriendAccessType.container))
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(userId, "no_accept_enemy_land"));
                    return;
                }
            }


            if (!isDrop)
            {
                //с земли только вплотную
                if (inventoryTypeSource == InventoryType.ground)
                {
                    // r is the distance from pos to the unit. A ground source needs the unit
                    // standing on pos (r 0). Container and shop sources below need exactly r 1,
                    // which also rejects standing on the cell itself.
                    if (r != 0) return;
                }

                if (inventoryTypeSource == InventoryType.container)
                {
                    if (r != 1) return;
                }

                if (inventoryTypeSource == InventoryType.shop)
                {
                    if (r != 1) return;
                }


                // Each source kind resolves to one Inventory. Cargo needs the unit inside a box
                // with a transport, terminal needs a terminal registered for the user, and shop
                // needs a block with a shop at pos. robotInventory needs a robot unit at pos owned
                // by this user.
                Inventory source = null;
                if (inventoryTypeSource == InventoryType.container) source = map.Cells[pos.x, pos.y].containerInventory;
                else if (inventoryTypeSource == InventoryType.ground) source = map.Cells[pos.x, pos.y].groundInventory;
                else if (inventoryTypeSource == InventoryType.underground) source = map.Cells[pos.x, pos.y].underground;
                else if(inventoryTypeSource == InventoryType.cargo)
                {
                    if (unit.box != null && unit.box.transport != null) source = unit.box.transport.Inventory;
                }
                else if (inventoryTypeSource == InventoryType.storage) source = user.Inventory;
                else if (inventoryTypeSource == InventoryType.terminal)
                {
                    var terminal = TerminalManager.GetTerminal(userId);
                    if (terminal != null) source = terminal.storage;
                }
                else if (inventoryTypeSource == InventoryType.shop)
                {
                    if (map.Cells[pos.x, pos.y].Block != null
                        && map.Cells[pos.x, pos.y].Block.shop != null)
                        source = map.Cells[pos.x, pos.y].Block.shop.storage;
                }
                else if (inventoryTypeSource == InventoryType.robotInventory)
                {
                    var robot = d.unitManager.GetUnitPos(pos);

                    if (robot != null
                        && robot.robot != null
                        && robot.robot.userId == userId)
                    {
                        source = robot.Inventory;
                    }
                }

                // Any unmet requirement above leaves source null, which ends the request here with
                // no messages sent.
                if (source == null) return;

                // Indices are resolved to Item objects before anything is removed, because each
                // removal shifts the later entries. With indices [0, 1], removing item 0 first
                // would make index 1 point at what was item 2.
                var selectedItems = new List<Item>();

                for (int i = 0; i < items.Count; i++)
                {
                    selectedItems.Add(source.GetItem(items[i]));
                }

                for (int i = 0; i < selectedItems.Count; i++)
                {
                    var item = selectedItems[i];

                    // The Contains check skips null lookups and an item already taken earlier in
                    // this loop, such as one listed twice. If the unit's inventory refuses an
                    // item, it stays in the source and the loop goes on with the next one.
                    if (item != null && source.items.Contains(item))
                    {
                        if (unit.Inventory.AddItem(item)) source.items.Remove(item);
                    }
                }
            }
            else
            {
                //проверка расстояния
                {
                    // Drops into storage, a terminal or a shop are refused here, before any sync
                    // message is sent.
                    if (inventoryTypeTarget == InventoryType.storage) return;
                    if (inventoryTypeTarget == InventoryType.terminal) return;
                    if (inventoryTypeTarget == InventoryType.shop) return;

                    //только вплотную
                    if (inventoryTypeTarget == InventoryType.ground)
                    {
                        // Ground drops need the unit on pos (r 0); container and underground drops
                        // need an adjacent cell (r 1).
                        if (r != 0) return;
                    }

                    if (inventoryTypeTarget == InventoryType.container)
                    {
                        if (r != 1) return;
                    }

                    if (inventoryTypeTarget == InventoryType.underground)
                    {
                        if (r != 1) return;
                    }

                    // This uses the same two-phase scheme as the take branch: all indices are
                    // resolved from the unit's inventory first so removals cannot shift the ones
                    // still pending.
                    var selectedItems = new List<Item>();
                    for (int i = 0; i < items.Count; i++)
                    {
                        selectedItems.Add(unit.Inventory.GetItem(items[i]));
                    }

                    for (int i = 0; i < selectedItems.Count; i++)
                    {
                        var item = selectedItems[i];
                        if (item != null && unit.Inventory.items.Contains(item))
                        {
                            if (inventoryTypeTarget == InventoryType.ground)
                            {
                                // AddGroundItem and AddUndergroundItem are not checked for
                                // failure, so the item always leaves the unit's inventory.
                                // UpdateClothes follows each removal so the unit's view matches
                                // what is still equipped.
                                map.AddGroundItem(pos, item);
                                unit.Inventory.Remove(item);
                                UpdateClothes(unit);

                            }
                            else if (inventoryTypeTarget == InventoryType.underground)
                            {
                                map.AddUndergroundItem(pos, item);
                                unit.Inventory.Remove(item);
                                UpdateClothes(unit);

                            }
                            else if (inventoryTypeTarget == InventoryType.container)
                            {
                                // AddContainerItem reports whether the container took the item. On
                                // false the user is told the container is full and the loop stops,
                                // so later listed items stay with the unit.
                                var result = map.AddContainerItem(pos, item);

                                if (result)
                                {
                                    unit.Inventory.Remove(item);
                                    UpdateClothes(unit);
                                }
                                else
                                {
                                    d.SendMsg(unit.userId, new MsgServerNotification(userId, "full_container"));
                                    break;
                                }
                            }
                            else if (inventoryTypeTarget == InventoryType.cargo)
                            {
                                // A cargo drop needs the unit inside a box with a transport;
                                // without one the item is skipped silently and the loop continues.
                                if (unit.box != null && unit.box.transport != null)
                                {
                                    if (unit.box.transport.Inventory.AddItem(item))
                                    {
                                        unit.Inventory.Remove(item);
                                        UpdateClothes(unit);
                                    }
                                    else
                                    {
                                        d.SendMsg(unit.userId, new MsgServerNotification(userId, "full_container"));
                                        break;
                                    }
                                }
                            }
                            else if (inventoryTypeTarget == InventoryType.robotInventory)
                            {
                                // The robot is looked up again for each item. Only a robot at pos
                                // owned by this user can receive, and a full robot inventory stops
                                // the loop like a full container.
                                var robot = d.unitManager.GetUnitPos(pos);

                                if (robot != null
                                    && robot.robot != null
                                    && robot.robot.userId == userId)
                                {
                                    if (robot.Inventory.AddItem(item))
                                    {
                                        unit.Inventory.Remove(item);
                                        UpdateClothes(unit);
                                    }
                                    else
                                    {
                                        d.SendMsg(unit.userId, new MsgServerNotification(userId, "full_container"));
                                        break;
                                    }
                                }
                            }
                          
                        }
                     
                    }

                 
                }

            }

            // On a planet the cell at pos is rebroadcast to all clients whatever inventory kinds
            // were involved; in space this broadcast is skipped.
            if (!d.IsSpace) d.netUtil.SendAllUpdateCell(pos, map.Cells[pos.x, pos.y]);

            // Once the request gets here the unit's inventory is resent, and each block below
            // resends one more holder only when it was the source or the target. A drop into a
            // container sends the unit inventory, then the container at pos.
            d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));


            if (inventoryTypeSource == InventoryType.container || inventoryTypeTarget == InventoryType.container)
            {
                d.SendMsg(userId, new MsgServerInventory(userId, map.Cells[pos.x, pos.y].containerInventory, InventoryType.container, pos));
            }
            if (inventoryTypeSource == InventoryType.underground || inventoryTypeTarget == InventoryType.underground)
            {
                d.SendMsg(userId, new MsgServerInventory(userId, map.Cells[pos.x, pos.y].underground, InventoryType.underground, pos));
            }
            if (inventoryTypeSource == InventoryType.cargo || inventoryTypeTarget == InventoryType.cargo)
            {
                // Cargo is resent as the whole box message rather than as a single inventory.
                d.SendMsg(userId, new MsgServerUnitBox(userId, unit.id, unit.box));
            }
            if (inventoryTypeSource == InventoryType.storage || inventoryTypeTarget == InventoryType.storage)
            {
                d.SendMsg(userId, new MsgServerInventory(userId, user.Inventory, InventoryType.storage, pos));
            }

            if (inventoryTypeSource == InventoryType.shop || inventoryTypeTarget == InventoryType.shop)
            {
                var shopBlock = map.Cells[pos.x, pos.y].Block;
                if (shopBlock != null && shopBlock.shop != null) d.SendMsg(userId, new MsgServerInventory(userId, shopBlock.shop.storage, InventoryType.shop, pos));
            }

            if (inventoryTypeSource == InventoryType.terminal || inventoryTypeTarget == InventoryType.terminal)
            {
                var terminal = TerminalManager.GetTerminal(userId);
                if (terminal != null) d.SendMsg(userId, new MsgServerInventory(userId, terminal.storage, InventoryType.terminal, pos));
            }

            if (inventoryTypeSource == InventoryType.robotInventory || inventoryTypeTarget == InventoryType.robotInventory)
            {
                var robot = d.unitManager.GetUnitPos(pos);
                if (robot != null) d.SendMsg(userId, new MsgServerInventory(userId, robot.Inventory, InventoryType.robotInventory, pos));
            }
        }


        /// <summary>
        /// Equips or unequips by the item's category: clothes go through EquipClothes, everything
        /// else through Equip. Unequipping passes null for that category, so the index only picks
        /// which slot is cleared, yet it must still name an existing item or nothing happens.
        /// UpdateClothes then refreshes the unit's look before the inventory is resent.
        /// </summary>
        public void Equip(uint userId, int itemIndex, bool isEquip)
        {
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            var item = unit.Inventory.GetItem(itemIndex);
            if (item == null) return;
            
            if (!isEquip)
            {
                if (GameData.itemInfo[item.type].isClothes)
                    unit.Inventory.EquipClothes(null);
                else
                    unit.Inventory.Equip(null);
            }
            else
            {
                if (GameData.itemInfo[item.type].isClothes)
                    unit.Inventory.EquipClothes(item);
                else
                    unit.Inventory.Equip(item);
            }

            UpdateClothes(unit);
            d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));

        }

        /// <summary>
        /// Derives the unit's view from its equipped clothing: the item's clothes value, or 0 when
        /// nothing is equipped. SetUnitViewInfo returns whether the view changed. Only on a change,
        /// and only for a unit with a nonzero userId, is the unit rebroadcast to everyone. Callers
        /// run this after removals from the unit's inventory so the shown view tracks what
        /// GetEquipItemClothes now returns.
        /// </summary>
        public void UpdateClothes(Unit unit)
        {
            var item = unit.Inventory.GetEquipItemClothes();
            var isUpdate = false;
            if (item == null) isUpdate = unit.SetUnitViewInfo(0);
            else isUpdate = unit.SetUnitViewInfo(GameData.itemInfo[item.type].clothes);

            if (isUpdate)
                if (unit.userId != 0) d.netUtil.SendAllVisibleUnit(unit, true, false);
        }

        /// <summary>
        /// Puts an item from the unit's inventory into one slot of the machine on the adjacent cell
        /// at pos; machineItemType picks the slot. An empty slot receives the item object itself.
        /// An occupied slot only merges when the types match and the total stays within the type's
        /// stack size.
        /// </summary>
        public void MachineItemDrop(uint userId, int itemIndex, Vector2w pos, MachineItemType machineItemType)
        {
            if (!d.map.IsMap(pos)) return;
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;
            var r = pos.GetR(unit.pos);
            if (r != 1) return;

            if (!d.actionManager.IsActionMap(pos, userId, FriendAccessType.container))
            {
                d.SendMsg(userId, new MsgServerNotification(userId, "no_accept_enemy_land"));
                return;
            }


            var machine = d.map.Cells[pos.x, pos.y].machine;
            if (machine == null) return;

            var item = unit.Inventory.GetItem(itemIndex);
            if (item != null)
            {
                Item mitem = null;
                switch (machineItemType)
                {
                    case MachineItemType.material:
                        mitem = machine.itemMaterial;
                        break;
                    case MachineItemType.fuel:
                        mitem = machine.itemFuel;
                        break;
                    case MachineItemType.product:
                        mitem = machine.itemProduct;
                        break;
                }

                if (mitem != null)
                {
                    // With 30 in the slot, 25 dropped and a stack of 50, the total of 55 exceeds
                    // 50, so the drop is refused without a message. Dropping 20 instead would
                    // merge to exactly 50.
                    if (mitem.type != item.type || mitem.count + item.count > GameData.itemInfo[item.type].stack) return;
                    mitem.count += item.count;
                }
                else
                {
                    switch (machineItemType)
                    {
                        case MachineItemType.material:
                            machine.itemMaterial = item;
                            break;
                        case MachineItemType.fuel:
                            machine.itemFuel = item;
                            break;
                        case MachineItemType.product:
                            machine.itemProduct = item;
                            break;
                    }
                }

                // Whether merged or placed, the item leaves the unit's inventory, and then both
                // the unit inventory and the machine are resent.
                unit.Inventory.Remove(item);
                UpdateClothes(unit);
                d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
                d.SendMsg(userId, new MsgServerMachine(userId, machine, pos));
            }
        }

        /// <summary>
        /// Moves the whole item from one machine slot into the unit's inventory, under the same
        /// adjacency and land access rules as MachineItemDrop. The slot is cleared only when
        /// AddItem succeeds, so a full inventory leaves the machine unchanged and sends nothing.
        /// </summary>
        public void MachineItemTake(uint userId, Vector2w pos, MachineItemType machineItemType)
        {
            if (!d.map.IsMap(pos)) return;
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;
            var r = pos.GetR(unit.pos);
            if (r != 1) return;

            if (!d.actionManager.IsActionMap(pos, userId, FriendAccessType.container))
            {
                d.SendMsg(userId, new MsgServerNotification(userId, "no_accept_enemy_land"));
                return;
            }


            var machine = d.map.Cells[pos.x, pos.y].machine;
            if (machine == null) return;

            Item item = null;

            switch (machineItemType)
            {
                case MachineItemType.material:
                    item = machine.itemMaterial;
                    break;
                case MachineItemType.fuel:
                    item = machine.itemFuel;
                    break;
                case MachineItemType.product:
                    item = machine.itemProduct;
                    break;
            }

            if (item == null) return;

            if (unit.Inventory.AddItem(item))
            {
                switch (machineItemType)
                {
                    case MachineItemType.material:
                        machine.itemMaterial = null;
                        break;
                    case MachineItemType.fuel:
                        machine.itemFuel = null;
                        break;
                    case MachineItemType.product:
                        machine.itemProduct = null;
                        break;
                }
                d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
                d.SendMsg(userId, new MsgServerMachine(userId, machine, pos));
            }

        }

        /// <summary>
        /// Applies one use of the item at itemIndex. Types 79 and 283 are ignored. Named special
        /// items and types 361 to 366 go to their own branches and return before the count
        /// decrement at the end. Other items pass through the food, dish, mixture, health and
        /// energy stages in that order, then lose one count.
        /// </summary>
        public void UseItem(Unit unit, int itemIndex)
        {
            var item = unit.Inventory.GetItem(itemIndex);
            if (item == null) return;

            if (item.type == 79) return;
            if (item.type == 283) return;
            if (GameData.itemInfo[item.type].name == "trade_scanner")
            {
                UseTradeScanner(unit, item);
                return;
            }

            if (GameData.itemInfo[item.type].name == "tech_booster")
            {
                UseTechBooster(unit, item);
                return;
            }

            // In space this creates a station for the user; on a planet it upgrades one through
            // the action manager. This branch returns without changing the item's count.
            if (GameData.itemInfo[item.type].name == "station_module")
            {
                if (d.IsSpace) d.spaceManager.CreateStation(unit.userId);
                else d.actionManager.UpgradeStation(unit.userId);
                return;
            }

            if (GameData.itemInfo[item.type].name == "planetary_scanner")
            {
                UsePlanetaryScanner(unit, item);
                return;
            }

            if (GameData.itemInfo[item.type].name == "planet_blocker")
            {
                UsePlanetBlocker(unit, item);
                return;
            }

            if (GameData.itemInfo[item.type].name == "robot_control_panel")
            {
                UseRobotControlPanel(unit, item);
                return;
            }

            // Types 361 to 366 are handled by UseDrawing, which has its own exchange table.
            if (item.type >= 361 && item.type <= 366)
            {
                UseDrawing(unit, item);
                return;
            }

            // An item passes this gate when it is flagged isUse, restores satiety or health, or
            // carries a dish or mixture in its ext data. An item whose only effect is energyUnit
            // and that is not flagged isUse stops here.
            if (!GameData.itemInfo[item.type].isUse)
            {
                if (GameData.itemInfo[item.type].eat <= 0 && GameData.itemInfo[item.type].health <= 0)
                {
                    if (item.ext == null) return;
                    if (item.ext.dish == null && item.ext.mixture == null) return;
                }
            }

            if (GameData.itemInfo[item.type].eat > 0f)
            {
                var param = unit.GetParam(UnitParamType.satiety);
                // If eating would push satiety over its maximum, the whole use is refused: nothing
                // is applied and the item keeps its count. With satiety at 90 of 100, food worth
                // 20 is refused.
                if (param.val + GameData.itemInfo[item.type].eat > param.valMax) return;

                param.val += GameData.itemInfo[item.type].eat;
                if (param.val > param.valMax) param.val = param.valMax;
                d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, param));

                // One tenth of the food value goes to one of the four genes, picked at random.
                // Food worth 20 adds 2 to that gene, after which UpdateUnitGenetic may turn full
                // genes into a genetic level.
                var addEffect = GameData.itemInfo[item.type].eat / 10f;
                //изменяем генетику
                var gen = d.Range(0, 4);//выбираем случайный ген
                if (gen == 0)
                {
                    var tempParam = unit.GetParam(UnitParamType.genA);
                    tempParam.val += addEffect;
                    d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, tempParam));
                }
                else if (gen == 1)
                {
                    var tempParam = unit.GetParam(UnitParamType.genB);
                    tempParam.val += addEffect;
                    d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, tempParam));
                }
                else if (gen == 2)
                {
                    var tempParam = unit.GetParam(UnitParamType.genC);
                    tempParam.val += addEffect;
                    d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, tempParam));
                }
                else if (gen == 3)
                {
                    var tempParam = unit.GetParam(UnitParamType.genD);
                    tempParam.val += addEffect;
                    d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, tempParam));
                }

                UpdateUnitGenetic(unit);
            }

            // Dishes carry their own food value. Besides satiety, a fifth of it goes to each gene
            // flagged in dish.genes.genes and to energy, which is clamped at its maximum. A dish
            // worth 10 that flags genes 0 and 2 adds 2 to genA, 2 to genC and 2 to energy.
            if (item.ext != null && item.ext.dish != null)
            {
                var eat = item.ext.dish.eat;

                if (eat > 0f)
                {
                    var param = unit.GetParam(UnitParamType.satiety);
                    // As with plain food, a satiety overflow ends the use here without consuming
                    // the item.
                    if (param.val + eat > param.valMax) return;

                    param.val += eat;
                    if (param.val > param.valMax) param.val = param.valMax;

                    var tempEat = eat / 5f;

                    if (item.ext.dish.genes.genes[0])
                    {
                        var tempParam = unit.GetParam(UnitParamType.genA);
                        tempParam.val += tempEat;
                        d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, tempParam));
                    }

                    if (item.ext.dish.genes.genes[1])
                    {
                        var tempParam = unit.GetParam(UnitParamType.genB);
                        tempParam.val += tempEat;
                        d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, tempParam));
                    }

                    if (item.ext.dish.genes.genes[2])
                    {
                        var tempParam = unit.GetParam(UnitParamType.genC);
                        tempParam.val += tempEat;
                        d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, tempParam));
                    }

                    if (item.ext.dish.genes.genes[3])
                    {
                        var tempParam = unit.GetParam(UnitParamType.genD);
                        tempParam.val += tempEat;
                        d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, tempParam));
                    }


                    // The satiety value is sent only after the gene updates, followed by energy.
                    d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, param));

                    var param1 = unit.GetParam(UnitParamType.energy);
                    param1.val += eat / 5f;

                    if (param1.val > param1.valMax) param1.val = param1.valMax;
                    d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, param1));

                    UpdateUnitGenetic(unit);

                }

            }

            // Each buff of the mixture is applied once. Health and energy change at once through
            // AddParam, clamped to 0..max. Any other buff state becomes a timed buff based on the
            // mixture's time.
            if (item.ext != null && item.ext.mixture != null)
            {
                for (int i = 0; i < item.ext.mixture.Buffs.Count; i++)
                {
                    var buff = item.ext.mixture.Buffs[i];
                    if (buff.state == BuffType.health)
                    {
                        AddParam(unit, UnitParamType.health, buff.val);
                        // AddParam clamps health at 0, so a health buff that leaves it below 0.01
                        // queues the unit as dead with the reason use_mixture.
                        if (unit.GetParam(UnitParamType.health).val < 0.01f)
                        {
                            d.unitManager.AddDead(unit.id, "use_mixture");
                        }
                    }
                    else if (buff.state == BuffType.energy)
                    {
                        AddParam(unit, UnitParamType.energy, buff.val);

                    }
                    else
                    {
                        // The absolute expiry and the duration are both passed. A mixture.time of
                        // 10 gives a duration of 300 and an expiry of serverTime + 300.
                        unit.AddForceBuff(new Buff { state = buff.state, val = buff.val, time = Data.serverTime + item.ext.mixture.time * 30 }, item.ext.mixture.time * 30);
                    }

                }

                // The full buff list is resent once, after all buffs of the mixture are applied.
                d.SendMsg(unit.userId, new MsgServerBuffs(unit.userId, unit.buffs));

            }


            if (GameData.itemInfo[item.type].health > 0f)
            {
                AddParam(unit, UnitParamType.health, GameData.itemInfo[item.type].health);

            }

            // Energy from energyUnit is clamped only at the top, like the dish energy above.
            if (GameData.itemInfo[item.type].energyUnit > 0f)
            {
                var param1 = unit.GetParam(UnitParamType.energy);
                param1.val += GameData.itemInfo[item.type].energyUnit;
                if (param1.val > param1.valMax) param1.val = param1.valMax;
                d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, param1));
            }

            // One unit of the stack is used. At zero or below the item is removed; the inventory
            // is resent in either case.
            item.count--;
            if (item.count <= 0) unit.Inventory.Remove(item);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// управление роботами
        /// </summary>
        /// <param name="unit"></param>
        /// <param name="item"></param>
        private void UseRobotControlPanel(Unit unit, Item item)
        {
            // Works only on a planet. It sends the user the robot type and position of every unit
            // whose robot belongs to this user. The panel is not consumed by count. Instead, with
            // d.Range(0, 100) < 50, it loses one durability per use and is removed at 0.
            if (d.IsSpace) return;

            var msg = new RobotInfoMessage();

            var list = d.unitList.FindAll(f => f.robot != null && f.robot.userId == unit.userId);
            for (int i = 0; i < list.Count; i++)
            {
                msg.robots.Add(new RobotInfoMessageItem { speciesId = list[i].robot.robotType, pos = list[i].pos });
            }

            d.SendMsg(unit.userId, new MsgServerRobotInfoData(unit.userId, msg));

            if (d.Range(0, 100) < 50)
            {
                item.durability--;
                if (item.durability <= 0) unit.Inventory.Remove(item);
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }

            
        }

        /// <summary>
        /// Works on a planet whose space object is not constantlyActive, and extends the object's
        /// blockTime by GameConst.month. An expired block restarts from the current server time,
        /// while a running one is extended from its current end, so two uses in a row give two
        /// months. One count of the item is used.
        /// </summary>
        private void UsePlanetBlocker(Unit unit, Item item)
        {
            if (d.IsSpace) return;
            if (d.spaceObject.constantlyActive) return;

            if (d.spaceObject.blockTime < Data.serverTime) d.spaceObject.blockTime = Data.serverTime + GameConst.month;
            else d.spaceObject.blockTime += GameConst.month;

            item.count--;
            if (item.count <= 0) unit.Inventory.Remove(item);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

        }

        /// <summary>
        /// Works only on a planet. It gathers map totals (units, landscaping, pollution, infection,
        /// plant, gas, gas spawn) and the space object's blockTime into one message. The scanner
        /// then wears like the other tools: one use in two on average costs one durability.
        /// </summary>
        private void UsePlanetaryScanner(Unit unit, Item item)
        {
            if (d.IsSpace) return;

            var msg = new MapInfoMessage
            {
                unitCount = d.unitList.Count,
                landscaping = d.map.GetLandscaping(),
                pollution = d.map.GetPollution(),
                infection = d.map.GetInfection(),
                plant = d.map.GetPlant(),
                gas = d.map.GetGasCount(),
                gasSpawn = d.map.GetGasSpawn(),
                blockTime = d.spaceObject.blockTime

            };

            d.SendMsg(unit.userId, new MsgServerMapInfoData(unit.userId, msg));

            if (d.Range(0, 100) < 50)
            {
                item.durability--;
                if (item.durability <= 0) unit.Inventory.Remove(item);
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
        }

        /// <summary>
        /// Trades needCount of this item for getCount items of type 224, using a table keyed on
        /// item.type. Type 362 with count 130 yields 1 new item and leaves 30. Type 366 with count
        /// 1 yields 100 and the item is removed.
        /// </summary>
        private void UseDrawing(Unit unit, Item item)
        {
            var needCount = 0;//количество предметов которых нужно
            var getCount = 0;//количество предметов которые получим

            if (item.type == 361)
            {
                needCount = 250;
                getCount = 1;
            }
            else if (item.type == 362)
            {
                needCount = 100;
                getCount = 1;
            }
            else if (item.type == 363)
            {
                needCount = 25;
                getCount = 1;
            }
            else if (item.type == 364)
            {
                needCount = 5;
                getCount = 1;
            }
            else if (item.type == 365)
            {
                needCount = 1;
                getCount = 4;
            }
            else if (item.type == 366)
            {
                needCount = 1;
                getCount = 100;
            }

            // A stack below needCount, or an inventory without room for getCount of type 224, ends
            // the call before anything changes.
            if (item.count < needCount) return;

            if (!unit.Inventory.IsAddItem(224, getCount)) return;

            Item newItem;

            // The new items expire at server time plus the type's Life(). Only after they are
            // added is needCount taken from the stack.
            unit.AddItem(224, getCount, Data.serverTime + GameData.itemInfo[224].Life(), out newItem);

            item.count -= needCount;
            if (item.count <= 0) unit.Inventory.Remove(item);

            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// Adds val to one unit parameter, clamps the result to 0..valMax and sends it. Health 95
        /// of 100 plus 10 gives 100; health 5 plus -10 gives 0.
        /// </summary>
        private void AddParam(Unit unit, UnitParamType paramType, float val)
        {
            var param = unit.GetParam(paramType);
            param.val += val;
            if (param.val > param.valMax) param.val = param.valMax;
            if (param.val < 0) param.val = 0;
            d.SendMsg(unit.userId,new MsgServerUnitParam(unit.userId, unit.id, param));
        }

        /// <summary>
        /// While a research is running (researchTech not empty), cuts 3600 from the user's
        /// timeResearchTech, resends the user data and uses one count of the item. Without a user
        /// or an active research the item is kept.
        /// </summary>
        private void UseTechBooster(Unit unit, Item item)
        {
            var user = d.GetUser(unit.userId);
            if (user == null) return;

            if (string.IsNullOrEmpty(user.researchTech)) return;

            user.timeResearchTech -= 3600;

            d.SendMsg(unit.userId, new MsgServerUser(unit.userId, new UserData(user)));

            item.count--;
            if (item.count <= 0) unit.Inventory.Remove(item);
            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        /// <summary>
        /// Makes the same 3600 reduction, but pays for it from the user's techBooster counter
        /// instead of an inventory item. It needs a positive counter and lowers it by one.
        /// </summary>
        public void UseTechBoosterUser(User user)
        {

            if (string.IsNullOrEmpty(user.researchTech)) return;

            if (user.techBooster <= 0) return;
            user.timeResearchTech -= 3600;
            user.techBooster--;


            d.SendMsg(user.id, new MsgServerUser(user.id, new UserData(user)));
        }


        /// <summary>
        /// Works only on a planet. It sends the user the map's shop list, then has the same
        /// one-in-two chance as the other scanners to lose one durability.
        /// </summary>
        private void UseTradeScanner(Unit unit, Item item)
        {
           if (d.IsSpace) return;

           var list= d.map.GetShops();
           d.SendMsg(unit.userId, new MsgServerShopList(unit.userId, list));

            if (d.Range(0, 100) < 50)
            {
                item.durability--;
                if (item.durability <= 0) unit.Inventory.Remove(item);
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
        }

        /// <summary>
        /// Converts full genes into genetic levels. All four genes are checked before any is spent,
        /// so a level always costs 100 from each gene at once and adds 1 to genetic. The call
        /// repeats until some gene is under 100. Genes 250, 120, 300, 100 become 150, 20, 200, 0
        /// with one level, and the next pass stops on genB.
        /// </summary>
        private void UpdateUnitGenetic(Unit unit)
        {
            if (!CheckGen(unit, UnitParamType.genA)) return;
            if (!CheckGen(unit, UnitParamType.genB)) return;
            if (!CheckGen(unit, UnitParamType.genC)) return;
            if (!CheckGen(unit, UnitParamType.genD)) return;

            UseGen(unit, UnitParamType.genA);
            UseGen(unit, UnitParamType.genB);
            UseGen(unit, UnitParamType.genC);
            UseGen(unit, UnitParamType.genD);

            var param = unit.GetParam(UnitParamType.genetic);
            param.val += 1f;
            d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, param));

            UpdateUnitGenetic(unit);
        }

        /// <summary>
        /// Returns true once the gene parameter has reached 100, the amount UseGen takes per level.
        /// </summary>
        private bool CheckGen(Unit unit, UnitParamType param)
        {
            var param1 = unit.GetParam(param);

            if (param1.val < 100) return false;
            return true;
        }

        /// <summary>
        /// Takes 100 from one gene and sends the new value. It is only called after CheckGen has
        /// passed for all four genes.
        /// </summary>
        private void UseGen(Unit unit, UnitParamType param)
        {
            var param1 = unit.GetParam(param);
            param1.val -= 100;
            d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, param1));
        }

      

        /// <summary>
        /// Inventory.SplitItem does the work. Only a true result resends the inventory, and a
        /// moving unit cannot split.
        /// </summary>
        public void SplitItem(uint userId, int indexItem,int count)
        {
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            if (unit.Inventory.SplitItem(indexItem,count))
            {
                d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
        }

        /// <summary>
        /// Merging is left to Inventory.UnionItems; as with splitting, a moving unit is refused and
        /// only a true result resends.
        /// </summary>
        public void UnionItems(uint userId, List<int> items)
        {
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            if (unit.Inventory.UnionItems(items))
            {
                d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
        }


        /// <summary>
        /// Inventory.NormalizeItems reorganises the inventory; the client is updated only when it
        /// reports a change.
        /// </summary>
        public void NormalizeItems(uint userId)
        {
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.IsMove()) return;

            if (unit.Inventory.NormalizeItems())
            {
                d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
        }



        /// <summary>
        /// Fits an item from the unit's inventory into the equipment of the transport box the unit
        /// rides in. The item's transportSlot entries are tried in order, and the first whose type
        /// names a slot in the box's block definition decides. An occupied slot, or one smaller
        /// than info.size, refuses with a notification; otherwise the item moves in. If no entry
        /// matches, nothing happens.
        /// </summary>
        public void EquipmentItemDrop(uint userId, int itemIndex)
        {
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.box == null || unit.box.transport == null) return;

            var item = unit.Inventory.GetItem(itemIndex);
            if (item != null)
            {
                var bi = GameData.blockInfo[unit.box.type];
                if (bi.transport == null) return;

                if (GameData.itemInfo[item.type].transportSlot != null)
                {
                    for (int i = 0; i < GameData.itemInfo[item.type].transportSlot.Count; i++)
                    {
                        var info = GameData.itemInfo[item.type].transportSlot[i];
                        // bi.transport.equipment holds the slot definitions and
                        // transport.Equipment the live slots. The same index is used for both, so
                        // the two lists must stay in the same order.
                        var index = bi.transport.equipment.FindIndex(f => f.type == info.type);
                        if (index == -1) continue;

                        var slotItem = unit.box.transport.Equipment[index].GetItem(0);
                        if (slotItem != null)
                        {
                            d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "place_no_empty"));
                            return;
                        }

                        if (bi.transport.equipment[index].size < info.size)
                        {
                            d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_size"));
                            return;
                        }

                        // Fitting an engine or car engine sets the transport's energy to 0.
                        if (info.type == "engine" || info.type == "car_engine")
                        {
                            unit.box.transport.energy = 0;
                        }

                        unit.box.transport.Equipment[index].AddItem(item);
                        unit.Inventory.Remove(item);

                        UpdateClothes(unit);
                        d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
                        d.SendMsg(userId, new MsgServerUnitBox(userId, unit.id, unit.box));
                        return;
                    }

                   
                }
            }
        }

        /// <summary>
        /// Takes the item from one live equipment slot back into the unit's inventory; equipIndex
        /// must be below the slot count. If the inventory is full, the slot keeps the item and
        /// nothing is sent.
        /// </summary>
        public void EquipmentItemTake(uint userId, int equipIndex)
        {
            var unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.box == null || unit.box.transport == null) return;

            if (equipIndex < unit.box.transport.Equipment.Count)
            {
                var item = unit.box.transport.Equipment[equipIndex].GetItem(0);
                if (item == null) return;

                if (unit.Inventory.AddItem(item))
                {
                    unit.box.transport.Equipment[equipIndex].Remove(item);
                    d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
                    d.SendMsg(userId, new MsgServerTransportEquipment(userId, unit.id, unit.box.transport));
                }
            }
        }

        /// <summary>
        /// Turns a whole stack of type 192 or 193 into type 191 at 10 or 100 per item, so 7 of type
        /// 193 become 700. Any other type gives val 0 and is left alone. The new items expire at
        /// server time plus type 191's Life().
        /// </summary>
        public void CoinConvert(uint userId, int itemIndex)
        {
            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var item = unit.Inventory.GetItem(itemIndex);
            if (item == null) return;
            
            var val = 0;

            if (item.type == 192) val = item.count*10;
            if (item.type == 193) val = item.count * 100;

            if (val == 0) return;

            Item newItem;
            var result = unit.AddItem(191, val, Data.serverTime + GameData.itemInfo[191].Life(),out newItem);
            // A result of -1 is treated as failure. The original stack is then kept and the user
            // is told the unit inventory is full.
            if (result != -1)
            {
                unit.Inventory.Remove(item);
                d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
            }
            else
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "full_unit_inventory"));
            }
        }


        /// <summary>
        /// Moves the item at itemIndex one place up by swapping it with itemIndex - 1. This works
        /// in the unit, ground, container, cargo, storage or terminal inventory. Index 0 has
        /// nothing above it and is refused.
        /// </summary>
        public void ItemUp(uint userId, Vector2w pos, InventoryType inventoryType, int itemIndex)
        {
            if (itemIndex < 1) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var user = d.GetUser(userId);
            if (user == null) return;

            Inventory inventory = null;

            switch (inventoryType)
            {
                case InventoryType.unit:
                    inventory = unit.Inventory;
                    break;

                case InventoryType.ground:
                    if (!d.map.IsMap(pos)) return;
                    inventory = d.map.Cells[pos.x, pos.y].groundInventory;
                    break;

                case InventoryType.container:
                    if (!d.map.IsMap(pos)) return;
                    inventory = d.map.Cells[pos.x, pos.y].containerInventory;
                    break;

                case InventoryType.cargo:
                    //проверка на то что юнит находится в объекте ящик
                    if (unit.box != null && unit.box.transport != null)
                    {
                        inventory = unit.box.transport.Inventory;
                    }else return;
                    break;

                case InventoryType.underground:
                    return;

                case InventoryType.storage:
                    inventory = user.Inventory;
                    break;

                case InventoryType.shop:
                    return;

                case InventoryType.terminal:
                    var t = TerminalManager.GetTerminal(userId);
                    if (t != null) inventory = t.storage;
                    break;
                // Inventory kinds outside this switch are treated as a programming error and
                // throw.
                default:
                    throw new ArgumentOutOfRangeException("inventoryType", inventoryType, null);
            }

            if (inventory == null) return;
            // An index at or past the item count is ignored, so both swap positions are valid.
            if (itemIndex >= inventory.items.Count) return;

            var prevIndex = itemIndex - 1;
            // equipItem and equipItemClothes hold list indices, so they follow the swap. With
            // itemIndex 3, an equipItem of 3 becomes 2 and one of 2 becomes 3, keeping the same
            // item equipped.
            if (inventory.equipItem == itemIndex) inventory.equipItem = prevIndex;
            else if (inventory.equipItem == prevIndex) inventory.equipItem = itemIndex;

            if (inventory.equipItemClothes == itemIndex) inventory.equipItemClothes = prevIndex;
            else if (inventory.equipItemClothes == prevIndex) inventory.equipItemClothes = itemIndex;

            Swap(inventory.items, prevIndex, itemIndex);

            // The resync depends on the inventory kind. A ground swap rebroadcasts the whole cell
            // to everyone, cargo goes out as the box message, and the others resend only the
            // changed inventory to the user.
            if (inventoryType == InventoryType.unit) d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
            if (inventoryType == InventoryType.container) d.SendMsg(userId, new MsgServerInventory(userId, inventory, InventoryType.container, pos));
            if (inventoryType == InventoryType.cargo) d.SendMsg(userId, new MsgServerUnitBox(userId, unit.id, unit.box));
            if (inventoryType == InventoryType.storage) d.SendMsg(userId, new MsgServerInventory(userId, inventory, InventoryType.storage, pos));

            if (inventoryType == InventoryType.ground) d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
            if (inventoryType == InventoryType.terminal) d.SendMsg(userId, new MsgServerInventory(userId, inventory, InventoryType.terminal, pos));
        }

        /// <summary>
        /// Exchanges two entries of any IList in place; both indices must be valid for the list.
        /// </summary>
        public static void Swap<T>(IList<T> list, int indexA, int indexB)
        {
            T tmp = list[indexA];
            list[indexA] = list[indexB];
            list[indexB] = tmp;
        }

        /// <summary>
        /// Destroys the listed items in the unit, container, storage or terminal inventory; ground,
        /// cargo, underground and shop refuse. On a planet the user first needs container access at
        /// pos, whatever the inventory kind.
        /// </summary>
        public void ItemDelete(uint userId, Vector2w pos, InventoryType inventoryType, List<int> itemIndex)
        {
            if (!d.IsSpace && !d.actionManager.IsActionMap(pos, userId, FriendAccessType.container))
            {
                d.SendMsg(userId, new MsgServerNotification(userId, "no_accept_enemy_land"));
                return;
            }



            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var user = d.GetUser(userId);
            if (user == null) return;

            Inventory inventory = null;

            switch (inventoryType)
            {
                case InventoryType.unit:
                    inventory = unit.Inventory;
                    break;

                case InventoryType.ground:
                    return;

                case InventoryType.container:
                    if (!d.map.IsMap(pos)) return;
                    inventory = d.map.Cells[pos.x, pos.y].containerInventory;
                    break;

                case InventoryType.cargo:
                    return;

                case InventoryType.underground:
                    return;

                case InventoryType.storage:
                    inventory = user.Inventory;
                    break;

                case InventoryType.shop:
                    return;

                case InventoryType.terminal:
                    var t = TerminalManager.GetTerminal(userId);
                    if (t!=null)inventory = t.storage;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("inventoryType", inventoryType, null);
            }

            if (inventory == null) return;

            // Indices resolve to items before any removal, since each removal shifts later
            // indices. Indices with no item are skipped.
            var items = new List<Item>();

            for (int i = 0; i < itemIndex.Count; i++)
            {
                var item = inventory.GetItem(itemIndex[i]);
                if (item != null) items.Add(item);
            }

            for (int i = 0; i < items.Count; i++)
            {
                inventory.Remove(items[i]);
            }



            if (inventoryType == InventoryType.unit) d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
            if (inventoryType == InventoryType.container) d.SendMsg(userId, new MsgServerInventory(userId, inventory, InventoryType.container, pos));
            if (inventoryType == InventoryType.cargo) d.SendMsg(userId, new MsgServerUnitBox(userId, unit.id, unit.box));
            if (inventoryType == InventoryType.storage) d.SendMsg(userId, new MsgServerInventory(userId, inventory, InventoryType.storage, pos));

            if (inventoryType == InventoryType.ground) d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
            if (inventoryType == InventoryType.terminal) d.SendMsg(userId, new MsgServerInventory(userId, inventory, InventoryType.terminal, pos));

        }

        /// <summary>
        /// Loads a car block from the adjacent cell pos into the cargo of the transport box the
        /// unit rides in. The car's transport must be unowned (userId 0) or owned by this user, and
        /// its block type must be flagged isCar. The cargo must also have room under
        /// cargoTransport.
        /// </summary>
        public void LoadTransport(uint userId, Vector2w pos)
        {
            if (d.IsSpace) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            if (unit.box == null) return;
            if (unit.box.transport == null) return;

            if (unit.pos.GetR(pos) != 1) return;

            var block = d.map.GetBox(pos);

            if (block == null) return;
            if (block.transport == null) return;

            if (block.transport.userId != 0)
            {
                if (block.transport.userId != userId) return;
            }

            var bi = GameData.blockInfo[unit.box.type];
            if (bi.transport == null) return;

            if (!GameData.blockInfo[block.type].isCar) return;

            var cargoTransport = bi.transport.cargoTransport;
            var maxAdd = cargoTransport - unit.box.transport.transport.Count;

            // maxAdd only has to be positive, since each call loads a single block.
            if (maxAdd <= 0) return;

            // The block is deleted from the map and the deletion broadcast; the same Block object
            // is then kept in the transport's list.
            d.map.DeleteBlock(pos, 2);
            d.netUtil.SendAllDeleteBlock(pos, 2);

            unit.box.transport.transport.Add(block);

            d.SendMsg(unit.userId, new MsgServerUnitBox(unit.userId, unit.id, unit.box));
        }

        /// <summary>
        /// Unloads the carried blocks at the given indices. Indices are turned into distinct blocks
        /// first, because each unload removes its block from the list and shifts the later indices.
        /// A repeated or too large index is ignored. The box is resent once at the end, even if no
        /// block found a place.
        /// </summary>
        public void UnloadTransport(uint userId, List<int> indexes)
        {
            if (d.IsSpace) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            if (unit.box == null) return;
            if (unit.box.transport == null) return;

          

            var blocks = new List<Block>();

            for (int i = 0; i < indexes.Count; i++)
            {
                if (unit.box.transport.transport.Count > indexes[i] && !blocks.Contains(unit.box.transport.transport[indexes[i]]))
                {
                    blocks.Add(unit.box.transport.transport[indexes[i]]);
                }
            }

            for (int i = 0; i < blocks.Count; i++)
            {
                CompleteUnloadTransport(unit, blocks[i]);
            }

            d.SendMsg(unit.userId, new MsgServerUnitBox(unit.userId, unit.id, unit.box));
           
        }

        /// <summary>
        /// Places the block on the first suitable cell of the 3x3 square around the unit, scanning
        /// column by column from (x-1, y-1) to (x+1, y+1). A cell qualifies when it is on the map,
        /// holds no unit and is passable for the block's ground or water movement flags. With no
        /// such cell the block stays loaded.
        /// </summary>
        private void CompleteUnloadTransport(Unit unit, Block block)
        {
            for (int x = 0; x < 3; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    var pos2 = new Vector2w() { x = (short)(unit.pos.x + (x - 1)), y = (short)(unit.pos.y + (y - 1)) };

                    if (d.map.IsMap(pos2) && !d.map.IsUnitPos(pos2) && d.map.IsMove(pos2, GameData.blockInfo,GameData.blockInfo[block.type].isGroundMove, GameData.blockInfo[block.type].isWaterMove, false))
                    {
                        d.map.SetBlock(pos2, block.type, block);
                        d.netUtil.SendAllUpdateCell(pos2, d.map.Cells[pos2.x, pos2.y]);
                        unit.box.transport.transport.Remove(block);
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// Returns one robot equipment slot's item to the unit. The robot must exist in d.units,
        /// belong to the user and stand one step from the unit. A full inventory leaves the slot as
        /// it was.
        /// </summary>
        public void RobotItemTake(uint userId, ulong robotId, int equipIndex)
        {
            if (!d.units.ContainsKey(robotId)) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var robot = d.units[robotId];
            if (robot.robot == null) return;
            if (robot.robot.userId != userId) return;
            if (robot.pos.GetR(unit.pos) != 1) return;

            if (equipIndex < robot.robot.Equipment.Count)
            {
                var item = robot.robot.Equipment[equipIndex].GetItem(0);
                if (item == null) return;

                if (unit.Inventory.AddItem(item))
                {
                    robot.robot.Equipment[equipIndex].Remove(item);
                    d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
                    d.SendMsg(userId, new MsgServerRobot(userId, robot.id, robot.robot));
                }
            }
        }

        /// <summary>
        /// Works like EquipmentItemDrop, but for a robot. Slot definitions come from the item info
        /// of the robot's robotType, and live slots from robot.robot.Equipment at the same index.
        /// </summary>
        public void RobotItemDrop(uint userId, ulong robotId, int itemIndex)
        {
            if (!d.units.ContainsKey(robotId)) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var robot = d.units[robotId];
            if (robot.robot == null) return;
            if (robot.robot.userId != userId) return;
            if (robot.pos.GetR(unit.pos) != 1) return;


            var item = unit.Inventory.GetItem(itemIndex);
            if (item != null)
            {
                var robotInfo = GameData.itemInfo[robot.robot.robotType];
                if (robotInfo.robot == null) return;



                if (GameData.itemInfo[item.type].transportSlot != null)
                {
                    for (int i = 0; i < GameData.itemInfo[item.type].transportSlot.Count; i++)
                    {
                        var info = GameData.itemInfo[item.type].transportSlot[i];
                        var index = robotInfo.robot.equipment.FindIndex(f => f.type == info.type);
                        if (index == -1) continue;

                        var slotItem = robot.robot.Equipment[index].GetItem(0);
                        if (slotItem != null)
                        {
                            d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "place_no_empty"));
                            return;
                        }

                        if (robotInfo.robot.equipment[index].size < info.size)
                        {
                            d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_size"));
                            return;
                        }

                        // Fitting an engine or car engine into a robot sets the robot's energy to
                        // 0.
                        if (info.type == "engine" || info.type == "car_engine")
                        {
                            robot.robot.energy = 0;
                        }

                        robot.robot.Equipment[index].AddItem(item);
                        unit.Inventory.Remove(item);

                        UpdateClothes(unit);
                        d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
                        d.SendMsg(userId, new MsgServerRobot(userId, robot.id, robot.robot));
                        return;
                    }


                }
            }
        }

        /// <summary>
        /// Replaces the robot's program. The owner may do this from the next cell, or from any
        /// distance while the unit has an item of type 391 equipped.
        /// </summary>
        public void RobotProgram(uint userId, ulong robotId, RobotProgram program)
        {
            if (!d.units.ContainsKey(robotId)) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var robot = d.units[robotId];
            if (robot.robot == null) return;
            if (robot.robot.userId != userId) return;
            if (robot.pos.GetR(unit.pos) != 1 && !IsRobotRemoteControl(unit)) return;

            robot.robot.program = program;
            d.SendMsg(userId, new MsgServerRobot(userId, robot.id, robot.robot));
        }

        /// <summary>
        /// Turns the robot on or off, under the same owner and distance-or-remote rule as
        /// RobotProgram.
        /// </summary>
        public void RobotActivate(uint userId, ulong robotId, bool isActivate)
        {
            if (!d.units.ContainsKey(robotId)) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var robot = d.units[robotId];
            if (robot.robot == null) return;
            if (robot.robot.userId != userId) return;
            if (robot.pos.GetR(unit.pos) != 1 && !IsRobotRemoteControl(unit)) return;

            robot.robot.isActivate = isActivate;
            d.SendMsg(userId, new MsgServerRobot(userId, robot.id, robot.robot));
        }

        /// <summary>
        /// Returns true only when the item returned by GetEquipItem exists and is of type 391.
        /// </summary>
        private bool IsRobotRemoteControl(Unit unit)
        {
            var item = unit.Inventory.GetEquipItem();
            if(item == null) return false;
            if (item.type != 391) return false;
            return true;
        }

        /// <summary>
        /// Sets the robot to move to pos, creating its state on first use. Unlike the other robot
        /// commands, it sends no message back.
        /// </summary>
        public void RobotMoveTarget(uint userId, ulong robotId, Vector2w pos)
        {
            if (!d.units.ContainsKey(robotId)) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var robot = d.units[robotId];
            if (robot.robot == null) return;
            if (robot.robot.userId != userId) return;
            if (robot.pos.GetR(unit.pos) != 1 && !IsRobotRemoteControl(unit)) return;

            if (robot.robot.state == null)
            {
                robot.robot.state = new RobotState();
            }
            robot.robot.state.targetPos = pos;
            robot.robot.state.target = RobotTarget.movePosition;
        }

        /// <summary>
        /// Loads the unit at the adjacent cell pos into the transport box the unit rides in. Units
        /// with a nonzero userId are refused, and a robot must belong to this user. Room is
        /// cargoUnits minus the units already carried.
        /// </summary>
        public void LoadUnit(uint userId, Vector2w pos)
        {
            if (d.IsSpace) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            if (unit.box == null) return;
            if (unit.box.transport == null) return;

            if (unit.pos.GetR(pos) != 1) return;

            var unitT = d.unitManager.GetUnitPos(pos);


            if (unitT == null) return;
            if (unitT.userId != 0) return;//нельзя перевозить юзеров

            if (unitT.robot != null)
            {
                if (unitT.robot.userId != userId) return;
            }

            var bi = GameData.blockInfo[unit.box.type];
            if (bi.transport == null) return;

            var cargoUnits = bi.transport.cargoUnits;
            var maxAdd = cargoUnits - unit.box.transport.units.Count;

            if (maxAdd <= 0) return;

            // A loaded robot is deactivated and its target set to wait. Then any battle ends, the
            // unit is hidden from clients and its path is cleared before it joins the cargo.
            if (unitT.robot != null)
            {
                unitT.robot.isActivate = false;
                if(unitT.robot.state != null) unitT.robot.state.target = RobotTarget.wait;//отключить цель робота чтобы он не мешался при перемещении
            }

            d.battleManager.EndBattle(unitT);
            d.paramManager.HideUnit(unitT.id);
            unitT.road.Clear();

            // units and unitSpecies are kept side by side: each load appends to both and each
            // unload removes from both.
            unit.box.transport.units.Add(unitT);
            unit.box.transport.unitSpecies.Add(unitT.speciesId);
            d.SendMsg(unit.userId, new MsgServerUnitBox(unit.userId, unit.id, unit.box));

        }

        /// <summary>
        /// Unloads the carried units at the given indices; the user needs build access on the
        /// unit's own cell. Indices become distinct units first, since removals shift the list. A
        /// unit whose species is null gets it back from ZSpeciesManager by speciesId before
        /// placing. The box is resent once at the end.
        /// </summary>
        public void UnloadUnits(uint userId, List<int> indexes)
        {
            if (d.IsSpace) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            if (unit.box == null) return;
            if (unit.box.transport == null) return;

            if (!d.actionManager.IsActionMap(unit.pos, userId, FriendAccessType.build))
            {
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "no_accept_enemy_land"));
                return;
            }

            var units = new List<Unit>();

            for (int i = 0; i < indexes.Count; i++)
            {
                if (unit.box.transport.units.Count > indexes[i] && !units.Contains(unit.box.transport.units[indexes[i]]))
                {
                    units.Add(unit.box.transport.units[indexes[i]]);
                }
            }

            for (int i = 0; i < units.Count; i++)
            {
                if(units[i].species == null) units[i].species = ZSpeciesManager.GetSpecies(units[i].speciesId);
                CompleteUnloadUnit(unit, units[i]);
            }

            d.SendMsg(unit.userId, new MsgServerUnitBox(unit.userId, unit.id, unit.box));

        }

        /// <summary>
        /// Uses the same 3x3 scan as CompleteUnloadTransport, but passability follows the unloaded
        /// unit's own land and water movement. The chosen cell is marked with SetUnitPos, and the
        /// unit is added back, shown to all and removed from both cargo lists. Without a free cell
        /// it stays loaded.
        /// </summary>
        private void CompleteUnloadUnit(Unit unit, Unit unloadUnit)
        {
            for (int x = 0; x < 3; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    var pos2 = new Vector2w() { x = (short)(unit.pos.x + (x - 1)), y = (short)(unit.pos.y + (y - 1)) };

                    if (d.map.IsMap(pos2) && !d.map.IsUnitPos(pos2) && d.map.IsMove(pos2, GameData.blockInfo, unloadUnit.IsMoveLand(), unloadUnit.IsMoveWater(), false))
                    {
                        unloadUnit.pos = pos2;
                        d.map.SetUnitPos(unloadUnit.pos);

                        d.AddUnit(unloadUnit);
                        d.netUtil.SendAllVisibleUnit(unloadUnit, true, false);
                        unit.box.transport.units.Remove(unloadUnit);
                        unit.box.transport.unitSpecies.Remove(unloadUnit.speciesId);
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// Stores pos as the robot's parking spot, under the same owner and distance-or-remote rule
        /// as the other robot commands.
        /// </summary>
        public void RobotParking(uint userId, ulong robotId, Vector2w pos)
        {
            if (!d.units.ContainsKey(robotId)) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var robot = d.units[robotId];
            if (robot.robot == null) return;
            if (robot.robot.userId != userId) return;
            if (robot.pos.GetR(unit.pos) != 1 && !IsRobotRemoteControl(unit)) return;

            robot.robot.parking = pos;
            d.SendMsg(userId, new MsgServerRobot(userId, robot.id, robot.robot));
        }

        /// <summary>
        /// Appends a timer. When the list was empty, timeTimer is set to the current server time
        /// plus this timer's time. Later timers are appended without changing timeTimer.
        /// </summary>
        public void RobotAddTimer(uint userId, ulong robotId, RobotTimer timer)
        {
            if (!d.units.ContainsKey(robotId)) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var robot = d.units[robotId];
            if (robot.robot == null) return;
            if (robot.robot.userId != userId) return;
            if (robot.pos.GetR(unit.pos) != 1 && !IsRobotRemoteControl(unit)) return;

            if (robot.robot.timers.Count == 0) robot.robot.timeTimer = Data.serverTime + timer.time;
            robot.robot.timers.Add(timer);


            d.SendMsg(userId, new MsgServerRobot(userId, robot.id, robot.robot));
        }


        /// <summary>
        /// Removes the timer at index when it is below the count. The distance check runs before
        /// the owner check here, but a failure of either ends the call the same way.
        /// </summary>
        public void RobotRemoveTimer(uint userId, ulong robotId, int index)
        {
            if (!d.units.ContainsKey(robotId)) return;

            var unit = d.GetUnit(userId);
            if (unit == null) return;

            var robot = d.units[robotId];
            if (robot.robot == null) return;
            if (robot.pos.GetR(unit.pos) != 1 && !IsRobotRemoteControl(unit)) return;

            if (robot.robot.userId != userId) return;
            if (robot.robot.timers.Count > index)
            {
                robot.robot.timers.RemoveAt(index);
                d.SendMsg(userId, new MsgServerRobot(userId, robot.id, robot.robot));
            }
        }


        /// <summary>
        /// Orders a unit flagged isDomestication to move to pos on the map. The user's unit must
        /// have an item of type 392 equipped. Each order has a one-in-two chance to cost one
        /// durability, removing the item at 0, and that wear happens before the order is stored. No
        /// distance to the target unit is required and no confirmation is sent.
        /// </summary>
        public void BotMoveTarget(uint userId, ulong unitId, Vector2w pos)
        {
            if (!d.units.ContainsKey(unitId)) return;

            var unit = d.GetUnit(userId);
            if(unit == null)return;

            if (!d.map.IsMap(pos)) return;

            var findUnit = d.units[unitId];
            if(!findUnit.isDomestication)return;

            var item = unit.Inventory.GetEquipItem();
            if(item == null)return;

            if(item.type != 392)return;

            if (d.Range(0, 100) < 50)
            {
                item.durability--;
                if (item.durability <= 0) unit.Inventory.Remove(item);
                d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
            }

            if(findUnit.botSettings == null) findUnit.botSettings = new BotSettings();

            findUnit.botSettings.botTarget = BotTarget.moveTarget;
            findUnit.botSettings.actionPos = pos;


        }
    }
}
