/*
 * Runs the AI for computer-controlled creatures (units whose userId is 0) on one map. The game
 * loop calls UpdateBotManager each frame; it advances a rotating cursor over d.unitList and feeds
 * each bot to UnitAction. UnitAction is a state machine keyed on botSettings.botTarget: it
 * searches for food, mates or prey, walks, eats and breeds, with timeAction as the deadline for
 * the timed states. Breeding stores pending offspring on the female, and BirthChild spawns them
 * later. The private flocks dictionary and each unit's flockId must be kept in step, and
 * LoadBotsDone rebuilds the dictionary from flockId after loading.
 */
using System;
using System.Collections.Generic;
using ZData;
using ZServer.Game.Global;
using static ZServer.Data;

namespace ZServer.Game
{
    public class ZBotManager : BaseGameManager
    {
        /// <summary>
        /// Seeded at construction with the map's land type, its land and water square figures, this
        /// manager and the shared game data.
        /// </summary>
        private BotGenerator botGenerator;

        public ZBotManager(ZGameData d) : base(d)
        {
            // Built here so that the one-shot generator call in UpdateBotManager and
            // UpdateBotCount both use the same instance.
            botGenerator = new BotGenerator(d.spaceObject.landType, d.map.GetLandSquare(), d.map.GetWaterSquare(), this, d);
        }

        /// <summary>
        /// One-shot countdown, in the same units as dt. Once it reaches zero or below, the outer
        /// check in UpdateBotManager fails, so the delayed generator call never runs again.
        /// </summary>
        private float timeCheckBots = 30;

        /// <summary>
        /// Per-frame entry point: it fires the delayed generator once, then runs up to
        /// maxUnitUpdate bot steps, resuming where the previous call stopped.
        /// </summary>
        public void UpdateBotManager(float dt)
        {
            if (timeCheckBots > 0)
            {
                timeCheckBots -= dt;
                if (timeCheckBots <= 0)
                {
                    // Runs only on the frame where the countdown crosses zero. For example,
                    // starting at 30 with dt = 0.5 it runs on the 60th call.
                    Tools.CallFunc(botGenerator.ActionBotGenerator, d.GetMapId());
                }
            }

            if (d.unitList.Count > 0)
            {
                // The list may have shrunk since the last call, so the saved cursor is reset
                // before indexing. This guard is only reached when the list is non-empty, so index
                // 0 is valid.
                if (curUnitUpdate < d.unitList.Count) { }
                else curUnitUpdate = 0;
                for (int i = 0; i < maxUnitUpdate; i++)
                {
                    Unit unit = d.unitList[curUnitUpdate];
                    // Player-owned units (userId not 0) are stepped over but still advance the
                    // cursor.
                    if (unit.userId == 0)
                        Tools.CallFuncUnitDt(UnitAction, unit, dt, d.GetMapId());

                    curUnitUpdate++;
                    // Wraps back to 0 so that the next iteration, or the next frame, starts again
                    // from the head of the list.
                    if (curUnitUpdate < d.unitList.Count) { }
                    else curUnitUpdate = 0;
                }
            }
        }

        public void UpdateBotCount()
        {
            botGenerator.ActionBotGenerator();
        }

        /// <summary>
        /// Builds a bot but does not place it. Callers set pos and then register it on the map and
        /// in d before it becomes visible.
        /// </summary>
        public Unit CreateBot(Species species, bool isGrown)
        {
            Unit unit = new Unit();
            // The id comes from the server-wide database counter, so it is unique across maps and
            // not just within this one.
            unit.id = ServerDataBase.dataBasePointer.data.CreateUnitId();
            unit.userId = 0;
            unit.mapId = d.spaceObject.id;
            unit.speciesId = species.id;
            unit.species = species;
            // The integer d.Range excludes its upper bound (elsewhere in this class it indexes
            // arrays by their length), so gender runs from 0 to countGender - 1.
            unit.gender = d.Range(0, species.countGender);

            unit.life = d.Range(species.timeLife.value1, species.timeLife.value2);
            unit.isGrown = isGrown;
            // A grown bot gets a growing deadline already in the past, so the check in
            // UpdateGrowingUpBots never flips it. A young bot matures species.timeGrowing after
            // creation.
            if (isGrown) unit.timeGrowing = serverTime - 1;
            else unit.timeGrowing = serverTime + species.timeGrowing;

            // Called last, once every field it might derive from (species, gender, growth) is set.
            unit.PostInit();
            return unit;
        }

        /// <summary>
        /// Round-robin position in d.unitList. It persists between frames so that the per-frame
        /// work is capped at maxUnitUpdate.
        /// </summary>
        private int curUnitUpdate = 0;
        private int maxUnitUpdate = 50;
        /// <summary>
        /// Advances one bot by one step. Robots are handed to robotManager, and units that have a
        /// target unit do nothing here. Otherwise periodic chores run first (pet drops, neighbour
        /// refresh, giving birth), then the branch for the current botTarget. Each timed state
        /// waits until serverTime reaches timeAction, and each movement state waits until IsMove()
        /// reports the walk has finished.
        /// </summary>
        private void UnitAction(Unit unit, float dt)
        {
            if (unit.robot != null)
            {
                d.robotManager.UpdateActionRobot(unit);
                return;
            }

            // Created lazily, so every later read of botSettings in this class can assume it is
            // non-null.
            if (unit.botSettings == null) unit.botSettings = new BotSettings();

            // While the unit has a target unit, no other bot behaviour runs, including birth and
            // drops.
            if (unit.targetUnitId != 0) return;

            //Дропы наземных редких существ
            if (unit.isDomestication && unit.isGrown)
            {
                UpdateSpecialDrop(unit);
            }

            //update around units
            if (unit.botSettings.timeUpdateAroundUnits < serverTime)
            {
                // The neighbour list is rebuilt at most once per 300 time units. Mate, prey and
                // flock searches all read this cached list, so they can miss units that moved in
                // since the last rebuild.
                unit.botSettings.timeUpdateAroundUnits = serverTime + 300;
                UpdateAroundUnits(unit);
            }

            //birth child
            if ((unit.childInfo != null) && (unit.childInfo.Count > 0) && (unit.timeCreateChilds <= serverTime))
            {
                // Only females have childInfo filled (see CreateChilds). Birth waits until the
                // gestation deadline set there.
                Tools.CallFuncUnit(BirthChild, unit, d.GetMapId());
            }


            //BotTarget actions
            if (unit.botSettings.botTarget == BotTarget.not)
            {
                Tools.CallFuncUnit(BotSelectNewTarget, unit, d.GetMapId());
            }
            else if (unit.botSettings.botTarget == BotTarget.moveTarget)
            {
                if (!unit.IsMove())
                {
                    // State moveTarget ends after one more move attempt straight to actionPos, and
                    // the bot returns to not whether or not that attempt succeeds.
                    BotMoveTargetInCell(unit, unit.botSettings.actionPos);
                    unit.botSettings.botTarget = BotTarget.not;
                }
            }

            else if (unit.botSettings.botTarget == BotTarget.wait)
            {
                if (unit.botSettings.timeAction <= serverTime)
                {
                    Tools.CallFuncUnit(BotSelectNewTarget, unit, d.GetMapId());
                }
            }
            else if (unit.botSettings.botTarget == BotTarget.randomMove)
            {
                if (!unit.IsMove())
                {
                    Tools.CallFuncUnit(BotSelectNewTarget, unit, d.GetMapId());
                }
            }
            else if (unit.botSettings.botTarget == BotTarget.findEat)
            {
                if (unit.botSettings.timeAction <= serverTime)
                {
                    // On success, BotFindEat has already stored the chosen cell in actionPos,
                    // which BotMoveTarget then reads.
                    if (Tools.CallFuncUnitBool(BotFindEat, unit, d.GetMapId()))
                    {
                        unit.botSettings.botTarget = BotTarget.moveEat;
                        Tools.CallFuncUnit(BotMoveTarget, unit, d.GetMapId());
                    }
                    else
                    {
                        // With no food nearby, only a starving bot hunts. When infection is
                        // critical, IsInfectionCritical limits the hunt to players. If hunting
                        // fails, it wanders instead.
                        if (unit.IsCriticalFood())
                        {
                            if (!Tools.CallFuncUnitBoolBool(BotFindPrey, unit, d.GetMapId(), IsInfectionCritical()))
                                Tools.CallFuncUnit(BotStartRandomMove, unit, d.GetMapId());
                        }
                        else Tools.CallFuncUnit(BotStartRandomMove, unit, d.GetMapId());
                    }
                }
            }
            else if (unit.botSettings.botTarget == BotTarget.moveEat)
            {
                if (!unit.IsMove())
                {
                    // Arrival at the food cell starts the eating timer. The food itself is
                    // consumed only when that timer runs out, in BotCompleteEat.
                    Tools.CallFuncUnit(BotEat, unit, d.GetMapId());
                }
            }
            else if (unit.botSettings.botTarget == BotTarget.eat)
            {
                if (unit.botSettings.timeAction <= serverTime)
                {
                    Tools.CallFuncUnit(BotCompleteEat, unit, d.GetMapId());
                }
            }
            else if (unit.botSettings.botTarget == BotTarget.findFemale)
            {
                if (unit.botSettings.timeAction <= serverTime)
                {
                    if (Tools.CallFuncUnitBool(BotFindFemaly, unit, d.GetMapId()))
                    {
                        unit.botSettings.botTarget = BotTarget.moveFemale;
                        Tools.CallFuncUnit(BotMoveTarget, unit, d.GetMapId());
                    }
                    else
                    {
                        Tools.CallFuncUnit(BotSelectNewTarget, unit, d.GetMapId());
                    }
                }
            }
            else if (unit.botSettings.botTarget == BotTarget.moveFemale)
            {
                if (!unit.IsMove())
                {
                    // Arrival near the female starts a timer. Mating is resolved in
                    // BotCompleteCreateChild, which checks the female again at that moment.
                    StartCreateChilds(unit);
                }
            }
            else if (unit.botSettings.botTarget == BotTarget.createChilds)
            {
                if (unit.botSettings.timeAction <= serverTime)
                {
                    Tools.CallFuncUnit(BotCompleteCreateChild, unit, d.GetMapId());
                }
            }
        }
        /// <summary>
        /// Periodically drops a species-tagged item under a grown domesticated bot. Values of
        /// timeSpecialDrop below 10 are treated as not yet scheduled: the first call only schedules
        /// the first drop, 1800 to 5400 time units ahead, without dropping anything.
        /// </summary>
        private void UpdateSpecialDrop(Unit unit)
        {
            if (unit.botSettings.timeSpecialDrop < 10)
            {
                unit.botSettings.timeSpecialDrop = serverTime + d.Range(1800f, 5400f);
            }
            else if (unit.botSettings.timeSpecialDrop < serverTime)
            {
                unit.botSettings.timeSpecialDrop = serverTime + d.Range(1800f, 5400f);

                // species.type indexes this table, so type 0 gives 1 item and type 4 gives 5.
                int itemCount = new int[] { 1, 2, 3, 4, 5 }[unit.species.type];
                int[] itemTypes;
                // The item pool depends on the creature: fliers first, then species with habitat
                // above 0.4, then all others. One type is picked uniformly from the chosen pool.
                if (unit.species.isFly) itemTypes = new int[] { 403, 404 };
                else if (unit.species.habitat > 0.4f) itemTypes = new int[] { 401, 402 };
                else itemTypes = new int[] { 400 };
                int itemType = itemTypes[d.Range(0, itemTypes.Length)];

                // The item expires after its own Life() from now. extData records which species
                // produced it.
                d.map.AddGroundItem(unit.pos, new Item(itemType, itemCount, serverTime + GameData.itemInfo[itemType].Life())
                { extData = unit.speciesId });
                d.netUtil.SendAllUpdateCell(unit.pos, d.map.Cells[unit.pos.x, unit.pos.y]);
            }
        }

        /// <summary>
        /// Rebuilds the cached list of unit ids within range 30, the bot itself excluded. Players
        /// and robots are included; the consumers filter them out as they need to.
        /// </summary>
        private void UpdateAroundUnits(Unit unit)
        {
            unit.botSettings.aroundUnits.Clear();
            for (int i = 0; i < d.unitList.Count; i++)
            {
                if (d.unitList[i].pos.GetR(unit.pos) < 30)
                {
                    if (d.unitList[i].id != unit.id)
                    {
                        unit.botSettings.aroundUnits.Add(d.unitList[i].id);
                    }
                }
            }
        }
        /// <summary>
        /// Attacks the first acceptable target within config.rangeBotAttack and returns true, or
        /// returns false if there is none. Players are checked before other bots. isOnlyPlayers
        /// skips the bot phase, and domesticated bots never hunt.
        /// </summary>
        private bool BotFindPrey(Unit unit, bool isOnlyPlayers)
        {
            if (unit.isDomestication) return false;

            //1.Ищем игроков?
            if (!(d.GetMapId() == SpaceGameInfo.data.startMapId))
            {
                foreach (var item in d.users)
                {
                    Unit targetUnit = d.GetUnit(item.Value);
                    if (unit.pos.GetR(targetUnit.pos) <= config.rangeBotAttack)
                    {
                        d.battleManager.AttackUnit(unit, targetUnit);
                        return true;
                    }
                }
            }

            //2.Ищем ботов?

            if (!unit.species.isSilicon && !isOnlyPlayers)
            {
                // Ids in the cached neighbour list may belong to units removed since the last
                // refresh, so each id is checked against d.units first.
                for (int i = 0; i < unit.botSettings.aroundUnits.Count; i++)
                {
                    if (d.units.ContainsKey(unit.botSettings.aroundUnits[i]))
                    {
                        Unit targetUnit = d.units[unit.botSettings.aroundUnits[i]];

                        bool isCriticalFood = unit.IsCriticalFood();
                        // Robots and players are skipped here. Related species are spared unless
                        // the hunter is at critical food.
                        if (unit.id != targetUnit.id
                            && targetUnit.robot == null
                            && targetUnit.userId == 0
                            && ((!d.unitManager.IsRelatedSpecies(targetUnit.species, unit.species)) || isCriticalFood)
                            )
                        {
                            if (unit.pos.GetR(targetUnit.pos) <= config.rangeBotAttack)
                            {
                                d.battleManager.AttackUnit(unit, targetUnit);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Spawns the pending children one by one around the mother. If no free cell is found, the
        /// loop stops and the remaining children are dropped, because the list is cleared
        /// afterwards anyway. For example, with 3 pending children and no room for the second, only
        /// 1 is born. The recovery timer is set either way.
        /// </summary>
        private void BirthChild(Unit unit)
        {
            for (int i = 0; i < unit.childInfo.Count; i++)
            {
                Species childSpecies = ZSpeciesManager.GetSpecies(unit.childInfo[i].speciesId);

                //BirthChild on position
                if (BirthChild(unit, childSpecies, unit.childInfo[i].gender))
                {
                    break;
                }
            }

            unit.timePostpartumRecovery = serverTime + unit.species.timePostpartumRecovery;
            unit.childInfo.Clear();
        }

        /// <summary>
        /// Returns true only when no free neighbouring cell exists. That inverted result is what
        /// the caller above uses to stop. On success the child is placed, registered, put into a
        /// flock, and announced to clients.
        /// </summary>
        private bool BirthChild(Unit unit, Species species, int gender)
        {
            Vector2w newLocation = d.GetAroundPosR1(unit.pos, unit.IsMoveLand(), unit.IsMoveWater(), 0, false, unit.isDomestication);
            // An x of -1 from GetAroundPosR1 signals that no free cell was found.
            if (newLocation.x == -1) return true;


            //BirthChild    
            var childUnit = CreateBot(species, false);
            childUnit.gender = gender;
            childUnit.pos = new Vector2w(newLocation);
            // The child starts young (isGrown false) and inherits whether the parent is
            // domesticated.
            childUnit.timeDomestication = serverTime + 600; //10min
            childUnit.isDomestication = unit.isDomestication;


            // The cell is marked as occupied before the unit is added, so the next birth in the
            // same loop sees it as taken.
            d.map.SetUnitPos(childUnit.pos);
            d.AddUnit(childUnit);

            // A child joins its parent's flock. If the parent has none and its species is strongly
            // flocking (at least 0.5), a new flock is created for parent and child together.
            if (unit.flockId != 0)
            {
                JoinFlock(childUnit, unit.flockId);
            }
            if (unit.flockId == 0)
            {
                if (unit.species.flock >= 0.5f)
                {
                    uint flockId = CreateFlockId();
                    JoinFlock(unit, flockId);
                    JoinFlock(childUnit, unit.flockId);
                }
            }

            d.netUtil.SendAllVisibleUnit(childUnit, true, false);
            d.netUtil.SendAllUnitInfo(unit);
            d.statistics.AddInfo("Birth child", 1);

            return false;
        }
        /// <summary>
        /// Resolves mating when the timer ends. The state goes back to not first, so if the female
        /// has moved, is no longer adjacent (distance exactly 1) or is no longer eligible, the bot
        /// simply picks a new target on its next step.
        /// </summary>
        private void BotCompleteCreateChild(Unit unit)
        {
            unit.botSettings.botTarget = BotTarget.not;

            for (int i = 0; i < unit.botSettings.aroundUnits.Count; i++)
            {
                if (d.units.ContainsKey(unit.botSettings.aroundUnits[i]))
                {
                    Unit targetUnit = d.units[unit.botSettings.aroundUnits[i]];
                    if (targetUnit.id != unit.id
                        && targetUnit.pos == unit.botSettings.actionPos
                        && unit.pos.GetR(targetUnit.pos) == 1
                        && IsFemaly(unit, targetUnit))
                    {
                        CreateChilds(unit, targetUnit);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Decides the offspring species and litter size and stores them on the female as a
        /// pregnancy. The male keeps no state from this.
        /// </summary>
        private void CreateChilds(Unit unitMale, Unit unitFemale)
        {
            bool isCurrentSpecies = unitMale.speciesId == unitFemale.speciesId;

            bool createNewSpecies = false;
            if (isCurrentSpecies)
            {
                // Generation-0 species always take the new-species path. Later generations take it
                // with a 10% chance, and only when both parents are the same species.
                if (unitMale.species.generation == 0)
                    createNewSpecies = true;
                else createNewSpecies = d.Range(0, 100) < 10;
            }
            uint newSpeciesId;
            if (createNewSpecies)
            {
                // On the new-species path, 5% creates a brand-new species. Otherwise an existing
                // child species of the male's species is picked uniformly, and a new one is
                // created only when none exists.
                if (d.Range(0, 100) < 5)
                {
                    newSpeciesId = ZSpeciesManager.CreateNewSpecies(unitMale.species);
                    d.statistics.AddInfo("Create species", 1);
                }
                else
                {
                    List<uint> speciesIds = ZSpeciesManager.GetChildSpecies(unitMale.speciesId);
                    if (speciesIds.Count == 0)
                    {
                        newSpeciesId = ZSpeciesManager.CreateNewSpecies(unitMale.species);
                        d.statistics.AddInfo("Create species", 1);
                    }
                    else
                    {
                        newSpeciesId = speciesIds[d.Range(0, speciesIds.Count)];
                    }
                }
            }
            else
            {
                if (isCurrentSpecies) newSpeciesId = unitMale.speciesId;
                else
                {
                    // Mixed pairs give the larger species id 60% of the time. For example, ids 7
                    // and 12 give 12 with 60% and 7 with 40%.
                    newSpeciesId = d.Range(0, 100) < 60 ? Math.Max(unitMale.speciesId, unitFemale.speciesId) : Math.Min(unitMale.speciesId, unitFemale.speciesId);
                }
            }
            Species newSpecies = ZSpeciesManager.GetSpecies(newSpeciesId);

            // The +1 makes value2 reachable, because the integer d.Range excludes its upper bound.
            // For example, countChilds (2,4) gives 2, 3 or 4 children.
            int childCount = d.Range(newSpecies.countChilds.value1, newSpecies.countChilds.value2 + 1);

            // Replaces any earlier pending list. IsFemaly already rejects females with pending
            // children, so this normally starts from an empty pregnancy.
            unitFemale.childInfo = new List<ChildInfo>();
            // BirthChild runs in UnitAction once serverTime reaches this value.
            unitFemale.timeCreateChilds = serverTime + newSpecies.timeGestation;

            for (int i = 0; i < childCount; i++)
            {
                ChildInfo cInfo = new ChildInfo()
                {
                    gender = d.Range(0, newSpecies.countGender),
                    speciesId = newSpeciesId
                };


                unitFemale.childInfo.Add(cInfo);
            }
        }

        private void StartCreateChilds(Unit unit)
        {
            unit.botSettings.timeAction = Data.config.timeBotCreateChilds + serverTime;
            unit.botSettings.botTarget = BotTarget.createChilds;
        }
        /// <summary>
        /// Picks the first eligible female closer than 8 in the cached neighbour list and stores
        /// her current position as the target. She may move before the bot arrives, which
        /// BotCompleteCreateChild checks again.
        /// </summary>
        private bool BotFindFemaly(Unit unit)
        {
            int checkRange = 8;
            for (int i = 0; i < unit.botSettings.aroundUnits.Count; i++)
            {
                if (d.units.ContainsKey(unit.botSettings.aroundUnits[i]))
                {
                    Unit targetUnit = d.units[unit.botSettings.aroundUnits[i]];
                    if (targetUnit.id != unit.id
                        && unit.pos.GetR(targetUnit.pos) < checkRange
                        && IsFemaly(unit, targetUnit))
                    {
                        unit.botSettings.actionPos = targetUnit.pos;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// A valid partner has gender 1, is not pregnant, is not in postpartum recovery, is grown,
        /// and is related to the suitor.
        /// </summary>
        private bool IsFemaly(Unit unit, Unit unitFemaly)
        {
            //Wrong gender
            if (unitFemaly.gender != 1) return false;

            //Busy
            if (unitFemaly.childInfo != null && unitFemaly.childInfo.Count > 0) return false;
            if (unitFemaly.timePostpartumRecovery > serverTime) return false;
            if (unitFemaly.timeGrowing > serverTime) return false;

            if (IsRelative(unit, unitFemaly)) return true;

            return false;
        }
        /// <summary>
        /// Relationship reaches only one step: the same species, or either species being the
        /// other's direct parent. Grandparent and sibling species do not count.
        /// </summary>
        bool IsRelative(Unit unit, Unit unitTarget)
        {
            if (unit.speciesId == unitTarget.speciesId) return true;

            if (unit.speciesId == unitTarget.species.parent) return true;
            if (unitTarget.speciesId == unit.species.parent) return true;

            return false;
        }
        /// <summary>
        /// Eating only happens within distance 1 of the chosen cell. The gained satiety is added
        /// and capped at valMax. The return to state not happens only after a completed eating
        /// attempt, even when nothing was found to eat.
        /// </summary>
        private void BotCompleteEat(Unit unit)
        {
            if (unit.botSettings.actionPos.GetR(unit.pos) > 1) return;
            float satiety = EatCell(unit, unit.botSettings.actionPos, unit.IsHerbivores(), unit.IsCarnivores(), unit.species.nutrition);

            if (satiety > 0)
            {
                UnitParam param = unit.GetParam(UnitParamType.satiety);
                param.val += satiety;
                if (param.val > param.valMax) param.val = param.valMax;

                d.statistics.AddInfo("Bot eat", satiety);
            }
            unit.botSettings.botTarget = BotTarget.not;
        }
        /// <summary>
        /// Consumes one unit of the first suitable food found at pos and returns the satiety it
        /// gives, or 0 if there is none. Sources are tried in a fixed order: ground items, grass
        /// resources, block resources, then feeder contents. Clients get the matching cell or block
        /// update. A grass or block that becomes empty is removed from both clients and the map.
        /// </summary>
        private float EatCell(Unit unit, Vector2w pos, bool isHerbivores, bool isCarnivores, float speciesNutrition)
        {
            if (!d.map.IsMap(pos)) return 0;

            MapCell cell = d.map.Cells[pos.x, pos.y];

            //Object item
            if (cell.groundInventory != null)
            {
                for (int i = 0; i < cell.groundInventory.items.Count; i++)
                {
                    if (GameData.itemInfo[cell.groundInventory.items[i].type].BotEat() > 0 &&
                        IsSuitableFood(unit, cell.groundInventory.items[i].type, GameData.itemInfo[cell.groundInventory.items[i].type].nutrition, isHerbivores, isCarnivores))
                    {
                        float satiety = GameData.itemInfo[cell.groundInventory.items[i].type].BotEat();
                        satiety *= GetEatFactor(unit);
                        cell.groundInventory.DeleteItem(cell.groundInventory.items[i].type, 1);
                        d.netUtil.SendAllUpdateCell(pos, cell);
                        return satiety;
                    }
                }
            }
            //Object Grass
            if (cell.Grass != null)
            {
                for (int i = 0; i < cell.Grass.res.Count; i++)
                {
                    if (cell.Grass.res[i].count > 0 &&
                        GameData.itemInfo[cell.Grass.res[i].type].BotEat() > 0 &&
                        IsSuitableFood(unit, cell.Grass.res[i].type, GameData.itemInfo[cell.Grass.res[i].type].nutrition, isHerbivores, isCarnivores))
                    {
                        float satiety = GameData.itemInfo[cell.Grass.res[i].type].BotEat();
                        satiety *= GetEatFactor(unit);
                        cell.Grass.DeleteRes(i, 1);

                        if (cell.Grass.IsEmpty())
                        {
                            d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[cell.Grass.type].mapLevel);
                            d.map.DeleteBlock(pos, GameData.blockInfo[cell.Grass.type].mapLevel);
                        }
                        else
                        {
                            // Layer argument 0 is used for grass and 1 for blocks.
                            d.netUtil.SendAllUpdateBlock(pos, 0, cell.Grass);
                        }
                        return satiety;
                    }
                }
            }
            //Object Block
            if (cell.Block != null)
            {
                //Check res
                for (int i = 0; i < cell.Block.res.Count; i++)
                {
                    if (cell.Block.res[i].count > 0 &&
                        GameData.itemInfo[cell.Block.res[i].type].BotEat() > 0 &&
                        IsSuitableFood(unit, cell.Block.res[i].type, GameData.itemInfo[cell.Block.res[i].type].nutrition, isHerbivores, isCarnivores))
                    {
                        float satiety = GameData.itemInfo[cell.Block.res[i].type].BotEat();
                        satiety *= GetEatFactor(unit);
                        cell.Block.DeleteRes(i, 1);

                        if (cell.Block.IsEmpty())
                        {
                            d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[cell.Block.type].mapLevel);
                            d.map.DeleteBlock(pos, GameData.blockInfo[cell.Block.type].mapLevel);
                        }
                        else
                        {
                            d.netUtil.SendAllUpdateBlock(pos, 1, cell.Block);
                        }

                        return satiety;
                    }
                }

                //Check grid in feeder
                if (cell.containerInventory != null && GameData.blockInfo[cell.Block.type].isFeeder)
                {
                    for (int i = 0; i < cell.containerInventory.items.Count; i++)
                    {
                        if (GameData.itemInfo[cell.containerInventory.items[i].type].BotEat() > 0 &&
                            IsSuitableFood(unit, cell.containerInventory.items[i].type, GameData.itemInfo[cell.containerInventory.items[i].type].nutrition, isHerbivores, isCarnivores))
                        {
                            float satiety = GameData.itemInfo[cell.containerInventory.items[i].type].BotEat();
                            satiety *= GetEatFactor(unit);
                            cell.containerInventory.DeleteItem(cell.containerInventory.items[i].type, 1);
                            d.netUtil.SendAllUpdateCell(pos, cell);
                            return satiety;
                        }
                    }
                }
            }

            return 0;
        }
        /// <summary>
        /// Domesticated herbivores get five times the satiety. For example, an item with BotEat 4
        /// gives 20 instead of 4.
        /// </summary>
        private float GetEatFactor(Unit unit)
        {
            if (unit.isDomestication && unit.IsHerbivores()) return 5;
            else return 1;
        }
        private void BotEat(Unit unit)
        {
            unit.botSettings.timeAction = Data.config.timeBotEat + serverTime;
            unit.botSettings.botTarget = BotTarget.eat;
        }
        private void BotMoveTarget(Unit unit)
        {
            BotMoveTarget(unit, unit.botSettings.actionPos);
        }
        /// <summary>
        /// Paths are searched inside the area given by GetRectCenterPos around the unit, clipped to
        /// the map. Targets farther than 16, or any target after a failed move, are approached
        /// through a random intermediate cell instead, and the failure flag is cleared so the next
        /// call tries the direct route again.
        /// </summary>
        public bool BotMoveTarget(Unit unit, Vector2w pos)
        {
            WRect roadRectBase = d.GetRectCenterPos(unit.pos);
            roadRectBase.Clip(new WRect(0, 0, d.map.Size.x, d.map.Size.y));

            if (unit.pos.GetR(pos) > 16 || unit.isLastMoveFailed)
            {
                unit.isLastMoveFailed = false;
                return FindLongRoad2(unit, pos, roadRectBase);
            }
            else
                return d.moveManager.UnitMove(pos, unit, roadRectBase, true, false, false);
        }
        /// <summary>
        /// Tries nearer points along the line to pos, at ranges 16, 13, 10, 7, 4 and 1, until one
        /// can be reached. It returns without moving once the range drops to 0 or below.
        /// </summary>
        private void FindLongRoad(Unit unit, Vector2w pos, WRect rect)
        {
            int range = 16;
            Vector2w newTarget;
            do
            {
                newTarget = CalcNearPos(unit.pos, pos, range);
                range -= 3;
                if (range <= 0) return;
            }
            while (!d.moveManager.UnitMove(newTarget, unit, rect, false, false, false));
        }
        /// <summary>
        /// Takes one step toward a far target. It picks a random cell in the 17x17 box from
        /// GetMoveRect2, clipped to the map, and tries to move there inside rect.
        /// </summary>
        private bool FindLongRoad2(Unit unit, Vector2w pos, WRect rect)
        {
            WRect moveRect = GetMoveRect2(unit.pos, pos);
            moveRect.Clip(new WRect(0, 0, d.map.Size.x, d.map.Size.y));

            Vector2w newTarget = new Vector2w(
                moveRect.x + d.Range(0, moveRect.w),
                moveRect.y + d.Range(0, moveRect.h));

            return d.moveManager.UnitMove(newTarget, unit, rect, false, false, false);
        }
        /// <summary>
        /// Same as BotMoveTarget except for the fourth UnitMove flag. This is the final approach
        /// used by state moveTarget.
        /// </summary>
        public bool BotMoveTargetInCell(Unit unit, Vector2w pos)
        {
            WRect roadRectBase = d.GetRectCenterPos(unit.pos);
            roadRectBase.Clip(new WRect(0, 0, d.map.Size.x, d.map.Size.y));

            if (unit.pos.GetR(pos) > 16 || unit.isLastMoveFailed)
            {
                unit.isLastMoveFailed = false;
                return FindLongRoad2(unit, pos, roadRectBase);
            }
            else
                return d.moveManager.UnitMove(pos, unit, roadRectBase, false, false, false);
        }
        /// <summary>
        /// Builds a 15x15 box on the side of p1 that faces p2, using the sign of each axis of the
        /// offset.
        /// </summary>
        private WRect GetMoveRect(Vector2w p1, Vector2w p2)
        {
            Vector2w move = p2 - p1;
            if (move.x != 0) move.x = (short)(move.x / Math.Abs(move.x));
            if (move.y != 0) move.y = (short)(move.y / Math.Abs(move.y));

            Vector2w topLeft = new Vector2w(move.x * 15, move.y * 15) + p1;
            return new WRect(Math.Min(topLeft.x, p1.x), Math.Min(topLeft.y, p1.y), 15, 15);
        }

        /// <summary>
        /// Keeps only the dominant axis of the offset to p2, with ties going to y, normalizes it,
        /// and centres a 17x17 box 8 steps from p1 along that axis. For example, p1 (10,10) and p2
        /// (40,15) keep (30,0); with a unit step of (1,0) the centre is (18,10) and the box is
        /// (10,2,17,17).
        /// </summary>
        private WRect GetMoveRect2(Vector2w p1, Vector2w p2)
        {
            Vector2w move = p2 - p1;

            //Запретить делать оба не нулевыми
            if (Math.Abs(move.x) > Math.Abs(move.y)) move.y = 0;
            else move.x = 0;
            move.Normalize();

            Vector2w topLeft = p1 + new Vector2w(move.x * 8, move.y * 8);

            return new WRect(topLeft.x - 8, topLeft.y - 8, 17, 17);
        }
        private Vector2w CalcNearPos(Vector2w p1, Vector2w p2, int range)
        {
            Vector2w vn = p2 - p1;
            int c = Math.Max(Math.Abs(vn.x), Math.Abs(vn.y)) / range;
            return new Vector2w(vn.x / c, vn.y / c) + p1;
        }
        /// <summary>
        /// Reachability test for BotFindEat. It searches a path within the 20x20 box around the
        /// unit, clipped to the map, using the unit's land and water movement abilities. Only the
        /// boolean result is used; the path list is discarded.
        /// </summary>
        private bool IsMove(Unit unit, Vector2w pos)
        {
            WRect rect = GetRectCenterPosFast(unit.pos);

            rect.Clip(new WRect(0, 0, d.map.Size.x, d.map.Size.y));
            List<Vector2w> roadRes = new List<Vector2w>();

            bool isMoveLand = unit.IsMoveLand();
            bool isMoveWater = unit.IsMoveWater();

            return d.findRoad.Find(unit.pos, pos, rect, d.map, GameData.blockInfo, roadRes, isMoveLand, isMoveWater, false, 20);
        }
        /// <summary>
        /// The box starts half a side up-left of pos. For example, pos (5,5) gives (-5,-5,20,20),
        /// which callers clip to the map.
        /// </summary>
        public WRect GetRectCenterPosFast(Vector2w pos)
        {
            int rangeMove = 20;
            return new WRect(pos.x - rangeMove / 2, pos.y - rangeMove / 2, rangeMove, rangeMove);
        }
        /// <summary>
        /// Scans a 4x4 window that always contains the bot's own cell. centerType chooses which
        /// corner the bot sits in: 0 spans x-3..x and y-3..y, 1 spans x..x+3 and y-3..y, 2 spans
        /// x-3..x and y..y+3, 3 spans x..x+3 and y..y+3. The own cell is accepted without a path
        /// check and has distance 0, so nothing can replace it. Other cells need a path and a
        /// strictly smaller distance, so on ties the first cell found is kept.
        /// </summary>
        private bool BotFindEat(Unit unit)
        {
            int minDistance = int.MaxValue;
            Vector2w posRes = null;
            int x = unit.pos.x;
            int y = unit.pos.y;
            int centerType = d.Range(0, 4);
            if (centerType == 0)
            {
                x -= 3;
                y -= 3;
            }
            else if (centerType == 1)
            {
                y -= 3;
            }
            else if (centerType == 2)
            {
                x -= 3;
            }
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    Vector2w pos = new Vector2w(x + i, y + j);
                    if (IsEatCell(unit, pos, unit.IsHerbivores(), unit.IsCarnivores()))
                    {
                        if (pos == unit.pos)
                        {
                            posRes = pos;
                            minDistance = pos.GetR(unit.pos);
                        }
                        else if (IsMove(unit, pos) && pos.GetR(unit.pos) < minDistance)
                        {
                            posRes = pos;
                            minDistance = pos.GetR(unit.pos);
                        }
                    }
                }
            }

            if (minDistance != int.MaxValue)
            {
                unit.botSettings.actionPos = posRes;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read-only mirror of EatCell: same sources, same order, same suitability test, but
        /// nothing is consumed.
        /// </summary>
        private bool IsEatCell(Unit unit, Vector2w pos, bool isHerbivores, bool isCarnivores)
        {
            if (!d.map.IsMap(pos)) return false;
            MapCell cell = d.map.Cells[pos.x, pos.y];

            //Object item
            if (cell.groundInventory != null)
            {
                for (int i = 0; i < cell.groundInventory.items.Count; i++)
                {
                    if (GameData.itemInfo[cell.groundInventory.items[i].type].BotEat() > 0 &&
                        IsSuitableFood(unit, cell.groundInventory.items[i].type, GameData.itemInfo[cell.groundInventory.items[i].type].nutrition, isHerbivores, isCarnivores))
                        return true;
                }
            }
            //Object Grass
            if (cell.Grass != null)
            {
                for (int i = 0; i < cell.Grass.res.Count; i++)
                {
                    if (cell.Grass.res[i].count > 0 &&
                        GameData.itemInfo[cell.Grass.res[i].type].BotEat() > 0 &&
                        IsSuitableFood(unit, cell.Grass.res[i].type, GameData.itemInfo[cell.Grass.res[i].type].nutrition, isHerbivores, isCarnivores))
                        return true;
                }
            }
            //Object Block
            if (cell.Block != null)
            {
                for (int i = 0; i < cell.Block.res.Count; i++)
                {
                    if (cell.Block.res[i].count > 0 &&
                        GameData.itemInfo[cell.Block.res[i].type].BotEat() > 0 &&
                        IsSuitableFood(unit, cell.Block.res[i].type, GameData.itemInfo[cell.Block.res[i].type].nutrition, isHerbivores, isCarnivores))
                        return true;
                }

                // Index in Feeder
                if (cell.containerInventory != null && GameData.blockInfo[cell.Block.type].isFeeder)
                {
                    for (int i = 0; i < cell.containerInventory.items.Count; i++)
                    {
                        if (GameData.itemInfo[cell.containerInventory.items[i].type].BotEat() > 0 &&
                            IsSuitableFood(unit, cell.containerInventory.items[i].type, GameData.itemInfo[cell.containerInventory.items[i].type].nutrition, isHerbivores, isCarnivores))
                            return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// A domesticated bot accepts only its species' domestication item. Beyond that, nutrition
        /// 0 suits herbivores and 1 suits carnivores, so a unit that is both eats either kind.
        /// </summary>
        private bool IsSuitableFood(Unit unit, int itemType, int nutrition, bool isHerbivores, bool isCarnivores)
        {
            if (unit.isDomestication)
            {
                if (unit.species.domesticationItem != itemType) return false;
            }
            if (nutrition == 0 & isHerbivores) return true;
            if (nutrition == 1 & isCarnivores) return true;
            return false;
        }

        /// <summary>
        /// Chooses the next activity in priority order: food when required, breeding (pets only on
        /// owned cells and below the critical population, wild bots with a 50% roll and below the
        /// normal cap), hunting for aggressive or silicon species or during critical infection, and
        /// otherwise waiting or wandering.
        /// </summary>
        private void BotSelectNewTarget(Unit unit)
        {
            if (unit.IsFoodRequired())
            {
                BotStartFindEat(unit);
            }
            else if (unit.isDomestication && IsPetPlace(unit) && unit.IsReproduction(serverTime) && !IsMaxCountBotsCritical())
            {
                BotStartFindFamaly(unit);
            }
            else if (!unit.isDomestication && unit.IsReproduction(serverTime) && d.Range(0, 100) < 50 && !IsMaxCountBots())
            {
                BotStartFindFamaly(unit);
            }
            else if ((unit.species.aggression > 0.8f || unit.species.isSilicon) || IsInfectionCritical())
            {
                BotFindPrayOrWait(unit, IsInfectionCritical());
            }
            else if (unit.IsFoodRequired() && unit.species.aggression > 0.6f)
            {
                BotFindPrayOrWait(unit, false);
            }
            else
            {
                BotWaitOrRandomMove(unit);
            }
        }
        /// <summary>
        /// True when a domesticated unit stands on a cell that GetUser links to a user, meaning any
        /// value other than 0.
        /// </summary>
        private bool IsPetPlace(Unit unit)
        {
            if (unit.isDomestication && d.map.GetUser(unit.pos) != 0) return true;
            return false;
        }
        private bool IsInfectionCritical()
        {
            // The threshold is 0.05 of whatever scale GetInfectionPercent returns.
            return d.map.GetInfectionPercent() > 0.05f;
        }
        private void BotFindPrayOrWait(Unit unit, bool isOnlyPlayers)
        {
            if (!BotFindPrey(unit, isOnlyPlayers))
            {
                BotWaitOrRandomMove(unit);
            }
        }
        private void BotWaitOrRandomMove(Unit unit)
        {
            if (d.Range(0, 100) < 50) BotWait(unit);
            else BotStartRandomMove(unit);
        }
        /// <summary>
        /// The population cap scales with map area and landscaping: more landscaping allows fewer
        /// cells per bot. For example, a 100x100 map at landscaping 3 uses 64 cells per bot, so the
        /// cap is 10000 / 64 = 156. d.unitList counts every unit, players included.
        /// </summary>
        private bool IsMaxCountBots()
        {
            float landscapingPercent = d.map.GetLandscapingPercent();
            int squarePerBot = 64;

            if (landscapingPercent > 4) squarePerBot = 48;
            else if (landscapingPercent > 2) squarePerBot = 64;
            else if (landscapingPercent > 1) squarePerBot = 96;
            else if (landscapingPercent > 0.5) squarePerBot = 128;
            else squarePerBot = 256;

            return d.unitList.Count > (d.map.Size.x * d.map.Size.y / squarePerBot);
        }
        /// <summary>
        /// Hard cap of one unit per 16 cells, for example 625 on a 100x100 map. It limits pet
        /// breeding, which ignores the normal cap.
        /// </summary>
        private bool IsMaxCountBotsCritical()
        {
            return d.unitList.Count > (d.map.Size.x * d.map.Size.y / 16);
        }
        private void BotStartFindFamaly(Unit unit)
        {
            unit.botSettings.botTarget = BotTarget.findFemale;
            unit.botSettings.timeAction = d.Range(config.timeFindFemaly.value1, config.timeFindFemaly.value2) + serverTime;
        }
        /// <summary>
        /// Falls back to waiting when no random step is walkable.
        /// </summary>
        private void BotStartRandomMove(Unit unit)
        {
            if (!BotRandomMove(unit)) BotWait(unit);
        }
        private void BotStartFindEat(Unit unit)
        {
            unit.botSettings.botTarget = BotTarget.findEat;
            unit.botSettings.timeAction = d.Range(config.timeFindEat.value1, config.timeFindEat.value2) + serverTime;
        }
        /// <summary>
        /// Waits 1 to 10 time units. Each wait is also the moment when flock membership is
        /// re-evaluated.
        /// </summary>
        private void BotWait(Unit unit)
        {
            unit.botSettings.botTarget = BotTarget.wait;
            unit.botSettings.timeAction = d.Range(1f, 10f) + serverTime;

            BotCheckFlock(unit);
        }
        /// <summary>
        /// A member farther than rangeFlockExit from its flock's centre leaves. A flockless bot
        /// joins a related neighbour within rangeFlockJoint, or forms a new flock with it. Flock
        /// values below 0.5 never group, and values from 0.5 to 0.8 group only on a 10% roll,
        /// applied to both sides.
        /// </summary>
        private void BotCheckFlock(Unit unit)
        {
            if (unit.flockId != 0)
            {
                //покинуть стаю
                Vector2w center = GetCenterFlock(unit);
                if (center.GetR(unit.pos) > GameConst.rangeFlockExit)
                    ExitFlock(unit);
            }
            else
            {
                if (unit.species.flock < 0.5f) return;
                if (unit.species.flock < 0.8f && d.Range(0, 100) < 90) return;
                for (int i = 0; i < unit.botSettings.aroundUnits.Count; i++)
                {
                    ulong targetId = unit.botSettings.aroundUnits[i];
                    if (d.units.ContainsKey(targetId))
                    {
                        Unit targetUnit = d.units[targetId];
                        if (targetUnit.pos.GetR(unit.pos) < GameConst.rangeFlockJoint &&
                            IsRelative(unit, targetUnit))
                        {
                            // An existing flock is joined without rolling the neighbour's flock
                            // value.
                            if (targetUnit.flockId != 0)
                            {
                                JoinFlock(unit, targetUnit.flockId);
                                return;
                            }
                            if (targetUnit.species.flock < 0.5f) continue;
                            if (targetUnit.species.flock < 0.8f && d.Range(0, 100) < 90) continue;
                            uint flockId = CreateFlockId();
                            JoinFlock(unit, flockId);
                            JoinFlock(targetUnit, flockId);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A flock member far from the centre walks back toward it. Otherwise up to 4 random
        /// directions out of 8 are tried, and the first in-map walkable neighbour becomes a
        /// one-cell path. Returns false only if all 4 tries fail.
        /// </summary>
        private bool BotRandomMove(Unit unit)
        {
            if (unit.flockId != 0)
            {
                Vector2w center = GetCenterFlock(unit);
                if (center.GetR(unit.pos) > GameConst.rangeFlockGroup)
                {
                    BotMoveTarget(unit, center);
                    return true;
                }
            }
            for (int i = 0; i < 4; i++)
            {
                int moveType = d.Range(0, 8);
                Vector2w moveTarget = GameUtil.GetTarget(unit.pos, (byte)moveType);
                if (d.map.IsMap(moveTarget) && d.map.IsMove(moveTarget, GameData.blockInfo, unit.IsMoveLand(), unit.IsMoveWater(), false))
                {
                    unit.botSettings.botTarget = BotTarget.randomMove;
                    d.moveManager.SetUnitMove(unit, new List<Vector2w>() { moveTarget });
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Ages every non-robot bot by a fixed 30 life per call and marks it grown once its growing
        /// deadline has passed. UpdateParams runs only on that transition.
        /// </summary>
        public void UpdateGrowingUpBots()
        {
            for (int i = 0; i < d.unitList.Count; i++)
            {
                if (d.unitList[i].userId == 0 && d.unitList[i].robot == null)
                {
                    d.unitList[i].life -= 30;
                    if (!d.unitList[i].isGrown && d.unitList[i].timeGrowing <= serverTime)
                    {
                        d.unitList[i].isGrown = true;
                        d.unitList[i].UpdateParams();
                    }
                }
            }
        }
        /// <summary>
        /// The flocks dictionary lives only in memory. After bots are loaded, it has to be rebuilt
        /// from each bot's stored flockId before any flock logic runs.
        /// </summary>
        public void LoadBotsDone()
        {
            for (int i = 0; i < d.unitList.Count; i++)
            {
                Unit unit = d.unitList[i];
                if (unit.userId == 0 && unit.flockId != 0)
                {
                    if (!flocks.ContainsKey(unit.flockId)) flocks.Add(unit.flockId, new Flock());
                    flocks[unit.flockId].units.Add(unit.id);
                }
            }
        }
        /// <summary>
        /// Maps a flock id to its member unit ids. It is the counterpart of Unit.flockId, and
        /// JoinFlock and ExitFlock update both sides together.
        /// </summary>
        Dictionary<uint, Flock> flocks = new Dictionary<uint, Flock>();
        /// <summary>
        /// Adds the unit without removing it from any previous flock. The callers here join only
        /// units whose flockId is 0.
        /// </summary>
        private void JoinFlock(Unit unit, uint flockId)
        {
            if (!flocks.ContainsKey(flockId)) flocks.Add(flockId, new Flock());
            flocks[flockId].units.Add(unit.id);
            unit.flockId = flockId;
        }
        private void ExitFlock(Unit unit)
        {
            if (!flocks.ContainsKey(unit.flockId)) return;
            flocks[unit.flockId].units.Remove(unit.id);
            // Empty flocks are removed so that CreateFlockId can reuse their ids.
            if (flocks[unit.flockId].units.Count == 0) flocks.Remove(unit.flockId);
            unit.flockId = 0;
        }
        /// <summary>
        /// Returns the smallest unused id of at least 2, because the increment runs before the
        /// first test. For example, with flocks {2,3} it returns 4.
        /// </summary>
        private uint CreateFlockId()
        {
            uint flockId = 1; //0 == null
            do
            {
                flockId++;
            } while (flocks.ContainsKey(flockId));
            return flockId;
        }
        /// <summary>
        /// Averages the positions of members still present in d.units, truncating through the short
        /// cast. If the flock is unknown, or its first member is gone, the unit's own position is
        /// returned. For example, members at (10,10), (13,11) and (16,13) give (13,11).
        /// </summary>
        private Vector2w GetCenterFlock(Unit unit)
        {
            if (!flocks.ContainsKey(unit.flockId))
                return unit.pos;
            Vector2w summ = new Vector2w();
            // Starts at 1 because the first member's position is already in summ.
            int count = 1; // the members present
            Flock flock = flocks[unit.flockId];
            if (flock.units.Count > 0)
            {
                if (d.units.ContainsKey(flock.units[0]))
                    summ = new Vector2w(d.units[flock.units[0]].pos);
                else
                    return unit.pos;
            }

            for (int i = 1; i < flock.units.Count; i++)
            {
                if (d.units.ContainsKey(flock.units[i]))
                {
                    summ += d.units[flock.units[i]].pos;
                    count++;
                }
            }
            summ.x = (short)(summ.x / count);
            summ.y = (short)(summ.y / count);
            return summ;
        }

        /// <summary>
        /// Sends idle flock mates (those with targetUnitId 0) within rangeFlockGroup of unit to
        /// attack targetUnit. Domesticated units never summon.
        /// </summary>
        public void SummonBattle(Unit unit, Unit targetUnit)
        {
            if (unit.isDomestication) return;

            if (flocks.ContainsKey(unit.flockId))
            {
                Flock flock = flocks[unit.flockId];
                for (int i = 0; i < flock.units.Count; i++)
                {
                    if (flock.units[i] != unit.id && d.units.ContainsKey(flock.units[i]))
                    {
                        Unit fUnit = d.units[flock.units[i]];
                        if (fUnit.targetUnitId == 0 && fUnit.pos.GetR(unit.pos) < GameConst.rangeFlockGroup)
                        {
                            d.battleManager.AttackUnit(fUnit, targetUnit);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asexual reproduction: two offspring of the parent's gender are placed next to the unit,
        /// and failed placements are ignored. It is skipped over the population cap unless the unit
        /// is on a pet place. Species choice works like same-species mating: 10% mutation, of which
        /// 5% is a brand-new species and the rest an existing child species.
        /// </summary>
        public void Division(Unit unit)
        {
            if (IsMaxCountBots() && !IsPetPlace(unit)) return;
            bool createNewSpecies = d.Range(0, 100) < 10;
            uint newSpeciesId;
            if (createNewSpecies)
            {
                if (d.Range(0, 100) < 5)
                {
                    newSpeciesId = ZSpeciesManager.CreateNewSpecies(unit.species);
                    d.statistics.AddInfo("Create species", 1);
                }
                else
                {
                    List<uint> speciesIds = ZSpeciesManager.GetChildSpecies(unit.speciesId);
                    if (speciesIds.Count == 0)
                    {
                        newSpeciesId = ZSpeciesManager.CreateNewSpecies(unit.species);
                        d.statistics.AddInfo("Create species", 1);
                    }
                    else
                    {
                        newSpeciesId = speciesIds[d.Range(0, speciesIds.Count)];
                    }
                }
            }
            else
            {
                newSpeciesId = unit.speciesId;
            }
            Species newSpecies = ZSpeciesManager.GetSpecies(newSpeciesId);
            for (int i = 0; i < 2; i++)
            {
                BirthChild(unit, newSpecies, unit.gender);
            }
        }
    }
}
