/*
 * Runs unit movement on the server. A move request is checked, the path finder turns it into a
 * path, and SetUnitMove converts that path into timed waypoints in unit.road. UpdateUnitMove then
 * steps the unit one cell each time the first waypoint's time has passed. Along the way it charges
 * energy, applies terrain damage, picks up boxes and triggers portals. Vehicles (robots, or a
 * carried box with a car transport) pay energy from their engine through CarMove, not from the
 * unit. The class reads and changes shared state: d.map cells and unit positions, and each unit's
 * road list. UpdateUnitMove reads road[0], so it must only run while SetUnitMove has left
 * waypoints.
 */
using System.Collections.Generic;
using ZData;

namespace ZServer.Game.UnitMgr
{
    /// <summary>
    /// Gets all map, network and manager access through the d passed to the base class; it keeps no
    /// state of its own.
    /// </summary>
    public class ZMoveManager : BaseGameManager
    {
        public ZMoveManager(ZGameData d)
            : base(d)
        {

        }

        /// <summary>
        /// Lifts the box from the unit's cell, removes it from the map and stores it on the unit.
        /// Units with userId 0 never carry boxes. UpdateUnitMove calls this only after IsBox and
        /// IsAttachBox both hold for that cell.
        /// </summary>
        public void AttachBox(Unit unit)
        {
            if (unit.userId == 0)
                return;
            Block box = d.map.Cells[unit.pos.x, unit.pos.y].Box;
            d.netUtil.SendAllDeleteBlock(unit.pos, 2);
            d.map.DeleteBlock(unit.pos, 2);
            unit.box = box;
            if (box.transport != null)
            {
                // Claims the transport for this user until timeFree. IsAttachBox lets other users
                // take it only after that time.
                box.transport.userId = unit.userId;
                box.transport.timeFree = Data.serverTime + GameConst.timeTransportFree;
            }
            d.netUtil.SendAllVisibleUnit(unit, true, false);
            // The owner gets the new box state; everyone else only gets the unit visibility update
            // above.
            d.SendMsg(unit.userId, new MsgServerUnitBox(unit.userId, unit.id, unit.box));
        }

        /// <summary>
        /// Drops the carried box onto the unit's current cell. It does nothing if that cell already
        /// holds a box or the unit carries none.
        /// </summary>
        public void DettachBox(Unit unit)
        {
            if (unit.userId == 0)
                return;
            Block box = d.map.Cells[unit.pos.x, unit.pos.y].Box;
            if (box != null)
                return;
            box = unit.box;
            if (box == null)
                return;
            if (box.transport != null)
            {
                // Dropping renews the claim, so the transport stays reserved for this user for
                // timeFree seconds after being left.
                box.transport.userId = unit.userId;
                box.transport.timeFree = Data.serverTime + GameConst.timeTransportFree;
            }
            d.map.SetBlock(unit.pos, box.type, box);
            d.netUtil.SendAllUpdateCell(unit.pos, d.map.Cells[unit.pos.x, unit.pos.y]);
            unit.box = null;
            d.netUtil.SendAllVisibleUnit(unit, true, false);
            // unit.box is already null here, so the message tells the owner the unit now carries
            // nothing.
            d.SendMsg(unit.userId, new MsgServerUnitBox(unit.userId, unit.id, unit.box));
        }

        /// <summary>
        /// Entry point for a player's move request. It passes user.rect, so the target must lie
        /// inside the user's current map window, and it never trims the final cell.
        /// </summary>
        public void UnitMove(uint userId, Vector2w pos)
        {
            User user = d.GetUser(userId);
            if (user == null)
                return;
            Unit unit = d.GetUnit(user);
            if (unit.IsBlockMove())
                return;
            UnitMove(pos, unit, user.rect, false);
        }

        /// <summary>
        /// Returns true only when a non-empty path was handed to SetUnitMove. deleteLastRoad stops
        /// the unit next to the target instead of on it. isMoveOneCell keeps only the first step.
        /// isLongRoad uses FindLong and skips the window check.
        /// </summary>
        public bool UnitMove(Vector2w pos, Unit unit, WRect rect, bool deleteLastRoad, bool isMoveOneCell = false, bool isLongRoad = false)
        {
            if (!d.map.IsMap(pos))
                return false;
            if (!isLongRoad && !rect.Contains(pos))
                return false;
            UnitParam paramMove = unit.GetParam(UnitParamType.speedMove);
            // A speedMove value below 0.1 means the unit cannot move at all, and the request is
            // refused.
            if (paramMove.val < 0.1f)
                return false;
            bool isLand = unit.IsMoveLand();
            bool isWater = unit.IsMoveWater();
            // UpdateUnitMove derives isLink the same way for its per-step IsMove check, so the
            // path finder and each step test the same rule.
            bool isLink = unit.userId != 0 && unit.box == null;
            List<Vector2w> road = new List<Vector2w>();
            bool findRoadResult = false;
            if (isLongRoad)
            {
                findRoadResult = d.findRoad.FindLong(unit.pos, pos, d.map, road, isLand, isWater, isLink);
            }
            else
                findRoadResult = d.findRoad.Find(unit.pos, pos, rect, d.map, GameData.blockInfo, road, isLand, isWater, isLink);

            if (findRoadResult)
            {
                if (road.Count > 0)
                {
                    if (deleteLastRoad)
                    {
                        // Example: road [A, B, T] with pos T becomes [A, B]. The last cell is
                        // removed only when it equals the target.
                        if (road[road.Count - 1] == pos)
                            road.RemoveAt(road.Count - 1);
                    }
                }
                if (road.Count > 0)
                {
                    // If the final cell fails IsMove, only that one cell is dropped, so the unit
                    // stops one step short of it.
                    if (!d.map.IsMove(road[road.Count - 1], GameData.blockInfo, isLand, isWater, isLink))
                        road.RemoveAt(road.Count - 1);
                }
                if (isMoveOneCell)
                {
                    if (road.Count > 1)
                    {
                        // RemoveRange(1, Count - 1) keeps road[0] alone. For example, [A, B, C]
                        // becomes [A].
                        road.RemoveRange(1, road.Count - 1);
                    }
                }
                if (road.Count > 0)
                {
                    // Any running action is cancelled before the unit is given a new path.
                    d.actionManager.BreakAction(unit);
                    SetUnitMove(unit, road);
                    return true;
                }
                else if (unit.pos.GetR(pos) == 1 && unit.box != null && d.map.IsMove(pos, GameData.blockInfo, true, false, true))
                {
                    // The path is empty, but the target is one cell away and land-walkable. A unit
                    // carrying a box drops the box on its current cell and steps onto the target
                    // directly.
                    d.actionManager.BreakAction(unit);
                    DettachBox(unit);
                    road.Add(pos);
                    SetUnitMove(unit, road);
                }
            }
            else
            {
                // Set only when the path finder itself fails, not when trimming leaves an empty
                // path.
                unit.isLastMoveFailed = true;
            }
            return false;
        }

        /// <summary>
        /// If the unit is already moving, only the waypoint in progress (road[0]) is kept, and the
        /// new path's times chain from its arrival time. Otherwise the unit is placed on road[0] at
        /// once, and moss and gas damage apply to non-robots. If CarMove stops the vehicle, the
        /// method returns before adding any waypoints.
        /// </summary>
        public void SetUnitMove(Unit unit, List<Vector2w> road)
        {
            double time = Data.serverTime;
            Vector2w oldPos = new Vector2w(unit.pos);
            if (unit.road.Count > 0)
            {
                time = unit.road[0].time;
                // Keeps road[0], so the step already under way is not cut off.
                unit.road.RemoveRange(1, unit.road.Count - 1);
            }
            else
            {
                float en = 0;
                // The energy value set by CarMove is not used here. Only its stop result matters.
                if (CarMove(unit, ref en))
                    return;
                d.map.RemoveUnitPos(unit.pos);
                unit.pos = road[0];
                d.map.SetUnitPos(unit.pos);
                if (unit.robot == null)
                {
                    int dmg = d.map.GetDamageBlock(unit.pos);
                    if (dmg > 0)
                    {
                        d.actionManager.DamageUnitMoss(unit, dmg);
                    }

                    if (d.map.IsGas(unit.pos))
                    {
                        DamageUnitGas(unit, d.map.GetGasDamage(unit.pos));
                    }
                }
            }

            List<Vector2wTime> moves = new List<Vector2wTime>();
            // On a fresh start prevCell equals road[0], so the first waypoint costs one straight
            // step. Example: speed 2, no grass or block, road [A, then B diagonal from A]. A gets
            // now+0.5 and B gets now+0.5+0.707.
            Vector2w prevCell = unit.pos;
            for (int i = 0; i < road.Count; i++)
            {
                // Speed is read again for every step. Flying species skip the terrain factors
                // inside CalcMoveTime.
                double ft = CalcMoveTime(prevCell, road[i], GetSpeedMove(unit), unit.species.isFly);
                time += ft;
                moves.Add(new Vector2wTime(road[i], time));
                prevCell = road[i];
            }
            unit.road.AddRange(moves);
            d.netUtil.SendAllMoveUnit(unit, oldPos);
        }

        /// <summary>
        /// Speed is chosen in this order. A robot whose car_engine has carEngine data uses the
        /// engine speed. A unit without a box uses species speed times the speedMove param times
        /// the buff. A box transport with an engine uses engine speed minus body speed. Any other
        /// box uses its boxSpeed. A robot without a usable engine falls through to the species
        /// formula.
        /// </summary>
        public float GetSpeedMove(Unit unit)
        {
            if (unit.robot != null)
            {
                Item engine = Util.GetItemEquipmentRobot(unit.robot.robotType, unit.robot, "car_engine");
                if (engine != null)
                {
                    if (GameData.itemInfo[engine.type].carEngine != null)
                    {
                        return GameData.itemInfo[engine.type].carEngine.speed;
                    }
                }
            }
            if (unit.box == null)
                return unit.species.speedMove * unit.GetParam(UnitParamType.speedMove).val * unit.GetSpeedMoveBuff();
            else
            {
                if (unit.box.transport != null)
                {
                    Item engine = Util.GetItemEquipment(unit.box.type, unit.box.transport, "car_engine");
                    if (engine != null)
                    {
                        if (GameData.itemInfo[engine.type].carEngine != null)
                        {
                            float carSpeed = GameData.itemInfo[engine.type].carEngine.speed - GameData.blockInfo[unit.box.type].transport.bodySpeed;
                            // Example: engine 3 and body 1.5 give 1.5. Engine 1 and body 2 would
                            // give -1, which is raised to 0.1.
                            if (carSpeed < 0.1f)
                                carSpeed = 0.1f;
                            return carSpeed;
                        }
                    }
                }
                return GameData.blockInfo[unit.box.type].boxSpeed;
            }
        }

        /// <summary>
        /// A straight step costs 1/speed and a diagonal 1.414/speed. The time is then divided by
        /// the product of the target cell's grass and block moveSpeed factors. Example: speed 2,
        /// diagonal step, grass factor 0.5 gives 0.707 / 0.5 = 1.414.
        /// </summary>
        double CalcMoveTime(Vector2w p1, Vector2w p2, float speedMove, bool isFly)
        {
            double time;
            // This test also holds when p1 equals p2, which is how SetUnitMove's first waypoint
            // gets the straight cost.
            if (p1.x == p2.x || p1.y == p2.y)
                time = 1.0f / speedMove;
            else
                time = 1.414 / speedMove;
            float k = 1;
            if (!isFly)
            {
                if (d.map.Cells[p2.x, p2.y].Grass != null)
                    k *= GameData.blockInfo[d.map.Cells[p2.x, p2.y].Grass.type].moveSpeed;
                if (d.map.Cells[p2.x, p2.y].Block != null)
                    k *= GameData.blockInfo[d.map.Cells[p2.x, p2.y].Block.type].moveSpeed;
            }
            return time / k;
        }

        /// <summary>
        /// Energy per step keeps the same straight-to-diagonal ratio as time: 0.1 versus 0.1414.
        /// </summary>
        float CalcMoveEnergy(Vector2w p1, Vector2w p2)
        {
            float en = 0.1414f;
            if (p1.x == p2.x || p1.y == p2.y)
                en = 0.1f;
            return en;
        }

        /// <summary>
        /// Refreshes the user's map window and nearby visible units when the unit comes within the
        /// threshold of the window's x or y edge. The refresh happens only while the unit is still
        /// at least that far from the world edge on the same axis, so nearness to the world border
        /// alone does not trigger it.
        /// </summary>
        void UpdateUserRect(Unit unit)
        {
            User user = d.GetUser(unit.userId);
            int ex = user.rect.GetDistanceToEdgeX(unit.pos.x);
            int ey = user.rect.GetDistanceToEdgeY(unit.pos.y);
            WRect wrect = new WRect(0, 0, d.map.Size.x, d.map.Size.y);
            int ewx = wrect.GetDistanceToEdgeX(unit.pos.x);
            int ewy = wrect.GetDistanceToEdgeY(unit.pos.y);
            if ((ex <= GameConst.maxDistanceToEdgeRectUpdateX && ewx >= GameConst.maxDistanceToEdgeRectUpdateX) ||
                (ey <= GameConst.maxDistanceToEdgeRectUpdateY && ewy >= GameConst.maxDistanceToEdgeRectUpdateY))
            {
                d.netUtil.UpdateUserMap(user, d.GetUserRect(user));
                d.netUtil.UpdateVisibleUnitAround(user);
            }
        }

        /// <summary>
        /// Needs a non-empty road. Each step first moves unit.pos onto the next cell, and that
        /// cell's time marks when the step ends. So once road[0]'s time passes, the finished
        /// waypoint is removed and the unit occupies the next one.
        /// </summary>
        public void UpdateUnitMove(Unit unit)
        {
            if (unit.road[0].time <= Data.serverTime)
            {
                if (!d.map.IsMap(unit.road[0]))
                {
                    // An off-map waypoint ends the path without a stop message.
                    unit.road.Clear();
                }
                else
                {
                    float en = CalcMoveEnergy(unit.pos, unit.road[0]);
                    // Units without an owner and robots spend no unit energy. Vehicles have their
                    // energy set to zero inside CarMove.
                    if (unit.userId == 0 || unit.robot != null)
                        en = 0;
                    // When CarMove returns true it has already cleared the road, so returning here
                    // avoids RemoveAt(0) on an empty list.
                    if (CarMove(unit, ref en))
                        return;
                    // The result replaces en and is tested below: the unit enters the next cell
                    // only when it is above zero.
                    en = d.paramManager.ChangeUnitEnergy(unit, -en, true);
                    unit.road.RemoveAt(0);

                    // Picking up a box on the reached cell ends the path, and the client is told
                    // where the unit stopped.
                    if (d.map.IsBox(unit.pos) && IsAttachBox(unit, unit.pos))
                    {
                        d.moveManager.AttachBox(unit);
                        d.SendMsg(unit.userId, new MsgServerStopMove(unit.userId, unit.id,  unit.pos));
                        unit.road.Clear();
                    }

                    if (unit.road.Count > 0)
                    {
                        bool isLink = unit.userId != 0 && unit.box == null;
                        // Walkability is checked again on every step, because the map can change
                        // after the path was found.
                        if (en > 0 && d.map.IsMove(unit.road[0], GameData.blockInfo, unit.IsMoveLand(), unit.IsMoveWater(), isLink))
                        {
                            d.map.RemoveUnitPos(unit.pos);
                            unit.pos = unit.road[0].ToVector2w();
                            d.map.SetUnitPos(unit.pos);
                            if (unit.robot == null)
                            {
                                int dmg = d.map.GetDamageBlock(unit.pos);
                                if (dmg > 0)
                                {
                                    d.actionManager.DamageUnitMoss(unit, dmg);
                                }
                                if (d.map.IsGas(unit.pos))
                                {
                                    DamageUnitGas(unit, d.map.GetGasDamage(unit.pos));
                                }
                            }
                        }
                        else
                        {
                            // The path is blocked or energy is spent, so the unit stays on its
                            // cell and the rest of the road is dropped.
                            d.SendMsg(unit.userId, new MsgServerStopMove(unit.userId, unit.id,  unit.pos));
                            unit.road.Clear();
                        }
                    }
                    else
                    {
                        if (unit.userId != 0)
                        {
                            // A player unit that finishes its path on a portal cell uses the
                            // portal.
                            if (d.map.IsBlockType(unit.pos, BlockType.Portal))
                            {
                                d.actionManager.UsePortal(unit);
                            }
                        }
                    }
                    // The map window is checked after every step that was processed, including one
                    // that ended the path.
                    if (unit.userId != 0)
                        UpdateUserRect(unit);
                }
            }
        }

        /// <summary>
        /// Returns true when the vehicle must stop; the road is then cleared and a stop message
        /// sent. A robot, or a unit carrying a transport box of a car type, needs a car_engine with
        /// carEngine data and at least kEnergyMove energy. Moving pays that energy and sets en to
        /// 0, so the unit's own energy is untouched. Any other unit returns false with en
        /// unchanged.
        /// </summary>
        bool CarMove(Unit unit, ref float en)
        {
            if (unit.robot != null)
            {
                Item engine = Util.GetItemEquipmentRobot(unit.robot.robotType, unit.robot, "car_engine");
                if (engine == null)
                {
                    d.SendMsg(unit.userId, new MsgServerStopMove(unit.userId, unit.id, unit.pos));
                    unit.road.Clear();
                    return true;
                }
                else if (GameData.itemInfo[engine.type].carEngine == null)
                {
                    d.SendMsg(unit.userId, new MsgServerStopMove(unit.userId, unit.id, unit.pos));
                    unit.road.Clear();
                    return true;
                }
                else
                {
                    float kEn = GameData.itemInfo[engine.type].carEngine.kEnergyMove;
                    if (unit.robot.energy < kEn)
                    {
                        d.SendMsg(unit.userId, new MsgServerStopMove(unit.userId, unit.id, unit.pos));
                        unit.road.Clear();
                        return true;
                    }
                    else
                    {
                        unit.robot.energy -= kEn;

                        // Each paid step has a random chance to wear 0.01 durability off the
                        // engine. Example: at durability 0.02, two wear rolls remove the engine,
                        // and the next step then stops for lack of one.
                        if (d.Range(0, 100) < 50)
                        {
                            engine.durability -= 0.01f;
                            if (engine.durability <= 0)
                            {
                                ItemInfoItem itemMod = GameData.itemInfo[unit.robot.robotType];
                                // The slot index is the position of "car_engine" in the item
                                // definition's equipment list. It indexes the robot's Equipment
                                // slots the same way.
                                int index = itemMod.robot.equipment.FindIndex(f => f.type == "car_engine");
                                unit.robot.Equipment[index].Remove(engine);
                            }
                        }

                        d.map.AddPollution(GameConst.pollutionAutoMove);

                        en = 0;
                        return false;
                    }
                }
            }
            else
            {
                if (unit.box != null && unit.box.transport != null && GameData.blockInfo[unit.box.type].isCar)
                {
                    Item engine = Util.GetItemEquipment(unit.box.type, unit.box.transport, "car_engine");
                    if (engine == null)
                    {
                        d.SendMsg(unit.userId, new MsgServerStopMove(unit.userId, unit.id, unit.pos));
                        unit.road.Clear();
                        return true;
                    }
                    if (GameData.itemInfo[engine.type].carEngine == null)
                    {
                        d.SendMsg(unit.userId, new MsgServerStopMove(unit.userId, unit.id, unit.pos));
                        unit.road.Clear();
                        return true;
                    }
                    float kEn = GameData.itemInfo[engine.type].carEngine.kEnergyMove;
                    if (unit.box.transport.energy < kEn)
                    {
                        d.SendMsg(unit.userId, new MsgServerStopMove(unit.userId, unit.id, unit.pos));
                        unit.road.Clear();
                        return true;
                    }
                    else
                    {
                        unit.box.transport.energy -= kEn;

                        if (d.Range(0, 100) < 50)
                        {
                            engine.durability -= 0.01f;
                            if (engine.durability <= 0)
                            {
                                BlockInfoItem blockMod = GameData.blockInfo[unit.box.type];
                                // The slot index comes from the box type's transport equipment
                                // list, the same way the robot branch does it.
                                int index = blockMod.transport.equipment.FindIndex(f => f.type == "car_engine");
                                unit.box.transport.Equipment[index].Remove(engine);
                            }
                        }

                        d.map.AddPollution(GameConst.pollutionAutoMove);

                        // The owner is sent the transport's new energy and equipment after every
                        // paid step.
                        d.SendMsg(unit.userId, new MsgServerTransportInfo(unit.userId, unit.id, unit.box.transport));
                        d.SendMsg(unit.userId, new MsgServerTransportEquipment(unit.userId, unit.id, unit.box.transport));

                        en = 0;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A box without a transport, or one whose transport is unowned or owned by this user, can
        /// always be taken. Otherwise the take is refused while another non-zero user holds the
        /// cell. It is allowed only once timeFree has passed. Example: owned by user 5 with
        /// timeFree one second ago and cell user 0, so user 7 may take it.
        /// </summary>
        public bool IsAttachBox(Unit unit, Vector2w pos)
        {
            Block box = d.map.Cells[pos.x, pos.y].Box;
            if (box != null)
            {
                if (box.transport != null)
                {
                    if (box.transport.userId == 0)
                        return true;
                    if (box.transport.userId == unit.userId)
                        return true;
                    if (d.map.GetUser(pos) != 0 && d.map.GetUser(pos) != unit.userId)
                        return false;
                    if (box.transport.timeFree < Data.serverTime)
                        return true;
                    return false;
                }
                else
                    return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Each territory covers an 8x8 block starting at pos*8; for example, pos (2,3) covers x
        /// 16..23 and y 24..31. The first pass returns the first land-walkable cell with floor 115,
        /// in territory order. Otherwise up to 1001 random picks are tried, and the last pick is
        /// returned even if the check fails.
        /// </summary>
        public Vector2w GetRandomLandingPos(List<UserTerritory> userLands)
        {
            Vector2w p;
            int countIter = 0;
            for (int l = 0; l < userLands.Count; l++)
            {
                for (int x = 0; x < 8; x++)
                {
                    for (int y = 0; y < 8; y++)
                    {
                        p = new Vector2w(x + userLands[l].pos.x * 8, y + userLands[l].pos.y * 8);
                        if (d.map.IsMove(p, GameData.blockInfo, true, false, false) && d.map.IsFloor(p) && d.map.GetFloor(p) == 115)
                            return p;
                    }
                }
            }
            do
            {
                int li = d.Range(0, userLands.Count);
                p = new Vector2w(d.Range(0, 8) + userLands[li].pos.x * 8, d.Range(0, 8) + userLands[li].pos.y * 8);
                countIter++;
                if (countIter > 1000)
                {
                    break;
                }
            } while (!d.map.IsMove(p, GameData.blockInfo, true, false, false));
            return p;
        }
        /// <summary>
        /// Same search over the whole map: a full scan for floor 115, then at most 101 random
        /// picks.
        /// </summary>
        public Vector2w GetRandomLandingPosStation()
        {
            Vector2w p;
            int countIter = 0;
            for (int x = 0; x < d.map.Size.x; x++)
            {
                for (int y = 0; y < d.map.Size.y; y++)
                {
                    p = new Vector2w(x, y);
                    if (d.map.IsMove(p, GameData.blockInfo, true, false, false) && d.map.IsFloor(p) && d.map.GetFloor(p) == 115)
                        return p;
                }
            }
            do
            {
                p = new Vector2w(d.Range(0, d.map.Size.x), d.Range(0, d.map.Size.y));
                countIter++;
                if (countIter > 100)
                {
                    break;
                }
            } while (!d.map.IsMove(p, GameData.blockInfo, true, false, false));
            return p;
        }

        /// <summary>
        /// Except on acid or fire lands, a positive clan battle factor cancels all gas effects,
        /// including the buffs. A negative one doubles the maximum damage. Damage is a random value
        /// from 1 to maxDmg. Poison and frostbite each get their own independent roll, and each
        /// lasts 60 to 300 seconds with a strength of 0.3 to 0.6.
        /// </summary>
        public void DamageUnitGas(Unit unit, float maxDmg)
        {
            if (d.spaceObject.landType != LandType.acid && d.spaceObject.landType != LandType.fire)
            {
                if (d.GetClanFactorPositive(unit.userId, ClanSlotType.battle))
                    return;
                if (d.GetClanFactorNegative(unit.userId, ClanSlotType.battle))
                    maxDmg *= 2;
            }
            d.battleManager.DamageUnit(unit, d.Range(1f, maxDmg), "gas");
            double timeN;
            if (d.Range(0, 100) < 20)
            {
                timeN = d.Range(60, 300);
                unit.AddForceBuff(new Buff() { state = BuffType.poison, val = d.Range(0.3f, 0.6f), time = Data.serverTime + timeN }, timeN);
            }
            if (d.Range(0, 100) < 20)
            {
                timeN = d.Range(60, 300);
                unit.AddForceBuff(new Buff() { state = BuffType.frostBite, val = d.Range(0.3f, 0.6f), time = Data.serverTime + timeN }, timeN);
            }
            // The buff list is sent even when no new buff was added.
            d.SendMsg(unit.userId, new MsgServerBuffs(unit.userId, unit.buffs));
        }
    }
}
