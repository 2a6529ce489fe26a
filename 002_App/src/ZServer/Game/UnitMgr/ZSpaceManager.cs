/*
 * Runs the space layer of the game server: player ships, meteorites, floating item containers and
 * mobile stations, all kept in the shared collections on d (spaceUnitsList and spaceUnits) plus a
 * local stations list. Periodic calls advance the world: UpdateSpace moves units, applies star
 * damage, auto-fires and expires ownerless units; UpdateSpaceUnits broadcasts changes and recounts
 * reward containers, which UpdateSpaceReward then tops up; UpdateMeteorites and UpdateUnitsAround
 * spawn rocks and rebuild neighbour lists. Player commands (landing, speed, rotation, shooting,
 * looting, boosting, dropping cargo, creating stations) pass through matching guard chains that
 * read and change the same SpaceUnit state. Stations enter the local list only through
 * UpdateStations, and SaveAll writes their positions back to the world.
 */
using System;
using System.Collections.Generic;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game.UnitMgr
{
    /// <summary>
    /// Keeps its own cursor, reward counter and stations list between calls, so one instance must
    /// serve all periodic updates for these counters to stay meaningful.
    /// </summary>
    public class ZSpaceManager : BaseGameManager
    {
        // ресурс 
        private List<MeteoriteOre> meteoriteOres = new List<MeteoriteOre>();
        // весовой 
        private float allRndOres = 0f;
        // количество юнитов вокруг в update
        private int curUnitAroundUpdate = 0;
        // максимально обновлять 
        private int maxUnitAroundUpdate = 100;
        //  количество "плюшек"
        private int rewardItemCount = 0;
        //  максимум "плюшек"
        private int rewardItemCountMax = 50;
        // доступные станции
        private List<SpaceObject> stations = new List<SpaceObject>();

        /// <summary>
        /// Builds a weighted ore table from block info: each meteorite-type block adds one entry
        /// whose weight is its oreRnd, and the weights are then turned into cumulative fractions of
        /// their total for GetRandomOre.
        /// </summary>
        public ZSpaceManager(ZGameData d)
            : base(d)
        {
            for (int i = 0; i < GameData.blockInfo.items.Count; i++)
            {
                BlockInfoItem item = GameData.blockInfo.items[i];
                if (item.IsLandType(LandType.meteorite))
                {
                    // Only the first resource of the first level is taken as the ore an entry
                    // yields, so every meteorite block item needs at least one level with one
                    // resource.
                    var itemId = item.levels[0].res[0].id;
                    var rnd = item.oreRnd;
                    meteoriteOres.Add(new MeteoriteOre
                    {
                        itemId = itemId,
                        rnd = rnd
                    });
                    allRndOres += rnd;
                }
            }

            // обсчет  
            double startPos = 0;
            // Each rndPos is the running sum of weight/total, so the last entry ends at 1.0 up to
            // rounding. Example: weights 1 and 3 give a total of 4 and rndPos values 0.25 and 1.0.
            // If every weight is zero, each division is 0/0 and every rndPos becomes NaN.
            for (int i = 0; i < meteoriteOres.Count; i++)
            {
                double f = meteoriteOres[i].rnd/allRndOres;
                startPos += f;
                meteoriteOres[i].rndPos = startPos;
            }
        }

        // random ore 
        public int GetRandomOre(double val)
        {
            // Returns the first entry whose cumulative rndPos is at least val, with val expected
            // in [0, 1) from NextDouble. With rndPos 0.25 and 1.0, val 0.1 picks the first ore and
            // 0.6 the second. The last entry is taken whatever val is, which absorbs rounding
            // below 1.0 and NaN positions; -1 comes back only when the table is empty.
            for (int i = 0; i < meteoriteOres.Count; i++)
            {
                if (val <= meteoriteOres[i].rndPos || i == meteoriteOres.Count - 1)
                {
                    return meteoriteOres[i].itemId;
                }
            }
            return -1;
        }
        /// <summary>
        /// update with space 
        /// </summary>
        public void UpdateSpace(float dt)
        {
            // обновление всех юнитов 
            for (int i = 0; i < d.spaceUnitsList.Count; i++)
            {
                // Units without a box are skipped completely: no reload countdown, no movement, no
                // star damage and no expiry check.
                if (d.spaceUnitsList[i].box == null)
                {
                    continue;
                }
                // reload type 
                d.spaceUnitsList[i].timeReload -= dt;
                // движение 
                UpdateMove(dt, d.spaceUnitsList[i]);

                // auto reload 
                if (d.spaceUnitsList[i].userId != 0 && d.spaceUnitsList[i].action == ZData.SpaceAction.shot && d.spaceUnitsList[i].timeReload <= 0f)
                {
                    // Auto-fire: a player unit whose last completed action was a shot fires again
                    // at its stored target as soon as its reload runs out. SpaceShot clears the
                    // action at its start and sets it back to shot only after a full shot, so a
                    // shot that fails its checks ends the repetition.
                    SpaceUnit shooter = d.spaceUnitsList[i];
                    SpaceAction(shooter.userId, shooter.targetId, ZData.SpaceAction.shot);
                    // The shooter has a nonzero userId and SpaceShot rejects targets with one, so
                    // the shooter itself is never the unit removed and IndexOf still finds it.
                    i = d.spaceUnitsList.IndexOf(shooter); // a destroyed target before it shifts the list
                }


                // обновление звезд 
                d.spaceUnitsList[i].timeUpdateStar -= dt;
                // Star damage is checked every 30 seconds per unit: anything within 200 of the
                // system origin loses 50 health. Example: a unit with 120 health parked at (50,
                // 50) drops to 70, then 20, and is destroyed on the third check.
                if (d.spaceUnitsList[i].timeUpdateStar < 0f)
                {
                    d.spaceUnitsList[i].timeUpdateStar = 30f;
                    // урон от звезды в радиусе 200 единиц от центра системы
                    Vector2d p0 = new Vector2d(0,0);
                    if (d.spaceUnitsList[i].pos.IsDistance(p0, 200))
                    {
                        float damageStar = 50;
                        d.spaceUnitsList[i].box.health -= damageStar;
                        if (d.spaceUnitsList[i].box.health <= 0f)
                        {
                            // The loop treats DestroyUnit as taking this entry out of the list, so
                            // i steps back to avoid skipping the unit that moves into this slot,
                            // and continue avoids reading the removed entry for the expiry check.
                            DestroyUnit(d.spaceUnitsList[i]);
                            i--;
                            continue;
                        }
                        else
                        {
                            d.netUtil.SendAllUpdateSpaceUnit(d.spaceUnitsList[i]);
                        }
                    }

                }

                // check delete 
                if (d.spaceUnitsList[i].userId == 0)
                {
                    // Only ownerless units (userId 0, such as meteorites and item containers)
                    // expire here, once their deadTime is earlier than the server time; player
                    // ships never do.
                    if (d.spaceUnitsList[i].deadTime < Data.serverTime)
                    {
                        DeleteSpaceUnit(d.spaceUnitsList[i]);
                        // remove is 
                        i--;
                    }
                }
            }

            // обновление станций
            for (int i = 0; i < stations.Count; i++)
            {
                // Stations drift by velocity × dt while timeStopMove is still ahead. After that
                // their velocity is zeroed once, and the length check keeps the visible-objects
                // broadcast for that star to a single send per stop.
                if (stations[i].timeStopMove > Data.serverTime)
                {
                    stations[i].position += stations[i].velocity * dt;
                }
                else
                {
                    if (stations[i].velocity.Lenght() > 0)
                    {
                        stations[i].velocity = new Vector2d();
                        d.netUtil.SendAllVisibleSpaceObjects(stations[i].starId);
                    }
                }
            }

        }

        /// <summary>
        /// Обновление юнита в космосе
        /// </summary>
        private void UpdateMove(float dt, SpaceUnit spaceUnit)
        {

            // Plain Euler step: velocity (3, 4) with dt 0.5 moves the unit by (1.5, 2).
            spaceUnit.pos += spaceUnit.velocity * dt;
            // The boost timer counts down only while boosting; StopBooster takes the boost back
            // out of the speed when it runs out.
            if (spaceUnit.isBoost)
            {
                spaceUnit.timeBoost -= dt;
                if (spaceUnit.timeBoost <= 0f)
                {
                    StopBooster(spaceUnit);
                }
            }
        }

        /// <summary>
        /// коллизия 
        /// </summary>
        private void CollisionDetect(SpaceUnit unit)
        {
            // Walks the neighbour ids gathered by UpdateUnitsAround, skipping ids that are no
            // longer in d.spaceUnits, and tests each neighbour against a range of 0.3.
            for (int i = 0; i < unit.aroundUnits.Count; i++)
            {
                if (d.spaceUnits.ContainsKey(unit.aroundUnits[i]))
                {
                    if (unit.pos.IsRange(d.spaceUnits[unit.aroundUnits[i]].pos, 0.3))
                    {
                        // столкновение 
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Приземление
        /// </summary>
        public void Landing(uint userId, ulong unitId)
        {
            // Landing runs a series of guards, finds a landing target near the ship, checks
            // ownership, blocking and energy, and only then moves the user off the space unit and
            // onto the target.
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (unit.box == null) return;
            // A box of type 178 sets isBooster; such boxes skip the transport and engine checks
            // and pay no landing energy, but the box is cleared on landing.
            bool isBooster = unit.box.type == 178;
            if (!isBooster && unit.box.transport == null) return;
            if (!isBooster && !Util.IsEngine(unit.box)) return;
            if (!d.spaceUnits.ContainsKey(user.spaceUnitId)) return;

            // space unit 
            SpaceUnit spaceUnit = d.spaceUnits[user.spaceUnitId];


            // find station 
            int stationSize = 0;
            // The target is searched in two stages: first the world's station lookup for this star
            // and position, then a scan of all space objects in the current star system.
            SpaceObject station = null;

            // ищем планету
            if (station == null)
            {
                // stationSize is taken from whatever the lookup returns and later sets the landing
                // energy cost.
                station = d.world.FindStation(spaceUnit.starId, spaceUnit.pos);
                if (station != null) stationSize = station.GetSize();
            }
             

            // проверяем если ли положение
            if (station == null)
            {
                // Uses a capture radius of size/100, with sizes below 32 raised to 32. Example:
                // size 8 becomes 32 and gives radius 0.32, while size 500 gives 5.0. The unclamped
                // size is kept as stationSize.
                StarSystem curStar = d.world.GetStar(spaceUnit.starId);
                for (int i = 0; i < curStar.data.spaceObjects.Count; i++)
                {
                    int size = curStar.data.spaceObjects[i].GetSize();
                    if (size < 32)
                    {
                        size = 32;
                    }
                    // Dividing by 1d first forces floating-point arithmetic, so size 50 gives 0.5
                    // and not 0.
                    double distance = (size/1d)/100d;
                    if (spaceUnit.pos.IsDistance(curStar.data.spaceObjects[i].position, distance))
                    {
                        stationSize = curStar.data.spaceObjects[i].GetSize();
                        station = curStar.data.spaceObjects[i];
                        break;
                    }
                }
            }
            // не нашли никого
            if (station == null)  return;


            // владелец
            if (station.isBlockLanding)
            {
                if (station.userId != userId) return;
            }
            // проверка на блок
            if (station.blockTime > Data.serverTime)
            {
                // During a block period the user may land only with at least one territory counted
                // on this target's id; otherwise a "planet_blocked" notification is sent.
                int countTerritoryes = user.CalcTerritoryes(station.id);
                if (countTerritoryes == 0)
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "planet_blocked"));
                    return;
                }
            }

            // For engine ships the cost comes from Util.GetEnergyLanding on the box and target
            // size. Energy is checked before the engine is used and before anything is deducted,
            // so a refusal changes nothing.
            if (!isBooster)
            {
                // calc energy for landing 
                float energy = Util.GetEnergyLanding(unit.box, stationSize);
                if (unit.box.transport.energy < energy)
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                    return;
                }

                // use 
                d.RocketEngineUse(unit, 0.1f);
                // reduce energy
                unit.box.transport.energy -= energy;
            }
            else
            {
                // A booster-type box does not survive landing: the unit ends up without a box.
                unit.box = null;
            }

            // update 
            uint newStarId = station.id;
            Vector2w station_position = new Vector2w(-1, -1);


            // The space unit is removed first, clients then hide it at its last position and star,
            // and finally the user is transferred with the target's id passed as the new star id.
            d.RemoveSpaceUnit(user.spaceUnitId);
            d.netUtil.SendAllUpdateSpaceUnitHide(spaceUnit.pos, spaceUnit.id, spaceUnit.starId);
            d.TransitionUser(user, newStarId, station_position, false);

        }

        /// <summary>
        /// корректировка скорости
        /// </summary>
        public void RocketSpeed(uint userId, ulong unitId, float speed)
        {
            // Sets a new cruising speed along the current heading. The guard chain matches
            // RocketRotate: a user, a unit with a box, a live space unit, and for non-booster
            // boxes a transport with an engine.
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (!d.spaceUnits.ContainsKey(user.spaceUnitId)) return;
            if (unit.box == null) return;
            bool isBooster = unit.box.type == 178;
            if (!isBooster && unit.box.transport == null) return;
            if (!isBooster && !Util.IsEngine(unit.box)) return;

            // space unit 
            SpaceUnit spaceUnit = d.spaceUnits[user.spaceUnitId];
            // Speed changes are refused while a boost runs, because StopBooster subtracts
            // speedBoost from whatever speed is current at the end of the boost.
            if (spaceUnit.isBoost) return;

            // check speed 
            if (speed < 0) return;
            // Maximum speed for engine ships = engine maxSpeed − cargoSpeed × cargo fill fraction
            // − bodySpeed. Example: maxSpeed 10, cargoSpeed 4, 5 of 20 slots used (0.25) and
            // bodySpeed 2 give a limit of 7.
            if (!isBooster)
            {
                // cargo speed 
                RocketEngineInfo rocketEngineInfo = Util.GetRocketEngineInfo(unit.box);
                float cargoSpeed = GameData.blockInfo[unit.box.type].transport.cargoSpeed;
                // The cast to float keeps the slot fraction from being truncated by integer
                // division.
                float factorY = ((float) unit.box.transport.Inventory.items.Count/unit.box.transport.Inventory.size);
                float cargoSpeedY = cargoSpeed*factorY;

                float bodySpeed = GameData.blockInfo[unit.box.type].transport.bodySpeed;
                float maxSpeed = rocketEngineInfo.maxSpeed - cargoSpeedY - bodySpeed;

                if (speed < 0 || speed > maxSpeed)
                {
                    return;
                }

                // consumption of energy

                // изменение скорости 
                double deltaSpeed = System.Math.Abs(spaceUnit.speed - speed);
                // The cost depends on the absolute change in speed, so braking from 8 to 2 costs
                // the same as speeding up from 2 to 8.
                float energy = Util.GetEnergySpeed(unit.box, (float)deltaSpeed);

                // Clan pilot factors halve the cost, double it, or cancel each other out when both
                // apply (6 → 3 → 6).
                if (d.GetClanFactorPositive(unit.userId, ClanSlotType.pilot))
                {
                    energy /= 2;
                }

                if (d.GetClanFactorNegative(unit.userId, ClanSlotType.pilot))
                {
                    energy *= 2;
                }

                // The energy check comes before any deduction or velocity change, so a refused
                // request leaves the ship untouched.
                if (unit.box.transport.energy < energy)
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "not_enough_energy"));
                    return;
                }

                // reduce energy
                unit.box.transport.energy -= energy;
            }

            // velocity 
            spaceUnit.velocity = GetDirection(speed, spaceUnit.rotate);
            // Booster-type boxes skip the maximum-speed limit and the energy cost, so any
            // non-negative speed is accepted for them.
            spaceUnit.speed = speed;

            // send update
            if (!isBooster && !d.RocketEngineUse(unit, 0.01f)) d.SendMsg(unit.userId, new MsgServerTransportInfo(unit.userId, unit.id, unit.box.transport));
            // The owner gets a transport info message only when RocketEngineUse returns false for
            // an engine ship; the unit update always goes out to everyone.
            d.netUtil.SendAllUpdateSpaceUnit(spaceUnit);
        }

        /// <summary>
        /// Turns a speed and a heading in degrees into a velocity: the factor is π/180, so 0° gives
        /// (r, 0) and 90° gives (0, r).
        /// </summary>
        private Vector2d GetDirection(double r, double angle)
        {
            double inRadians = 0.01745329251994329500 * angle;
            double x = r * System.Math.Cos(inRadians);
            double y = r * System.Math.Sin(inRadians);
            return new Vector2d(x, y);
        }

        /// <summary>
        /// виктор поворотов 
        /// </summary>
        public void RocketRotate(uint userId, ulong unitId, int rotate)
        {
            // Changes heading for a flat energy cost and scales the speed down according to how
            // sharp the turn is.
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (!d.spaceUnits.ContainsKey(user.spaceUnitId)) return;
            if (unit.box == null) return;
            bool isBooster = unit.box.type == 178;
            if (!isBooster && unit.box.transport == null) return;
            if (!isBooster && !Util.IsEngine(unit.box)) return;

            // space unit 
            SpaceUnit spaceUnit = d.spaceUnits[user.spaceUnitId];
            // Turns are refused while boosting, for the same reason as speed changes: the boost
            // accounting in StopBooster has to stay intact.
            if (spaceUnit.isBoost) return;

            // потребление энергии 

            if (!isBooster)
            {
                // Turning costs a flat kEnergyRotation per command, whatever the angle, with the
                // same clan pilot halving and doubling as speed changes.
                RocketEngineInfo rocketEngineInfo = Util.GetRocketEngineInfo(unit.box);
                float energy = rocketEngineInfo.kEnergyRotation;
                if (d.GetClanFactorPositive(unit.userId, ClanSlotType.pilot))
                {
                    energy /= 2;
                }

                if (d.GetClanFactorNegative(unit.userId, ClanSlotType.pilot))
                {
                    energy *= 2;
                }

                if (unit.box.transport.energy < energy)
                {
                    d.SendMsg(unit.userId, new MsgServerNotification(unit.userId,
                        "not_enough_energy"));
                    return;
                }

                // reduce energy
                unit.box.transport.energy -= energy;
            }

            // The turn is folded to the shorter way round, which holds when both headings lie in
            // 0..359. The speed factor is max(0, 120 − turn)/120. Example: 350 → 10 is a 20° turn,
            // giving a factor of 100/120, so speed 12 becomes 10; a turn of 120° or more stops the
            // ship.
            int deltaRotate = System.Math.Abs(spaceUnit.rotate - rotate);
            if (deltaRotate > 180) deltaRotate = 360 - deltaRotate;
            int diffRotate = 120 - deltaRotate;
            if (diffRotate < 0) diffRotate = 0;
            float factorSpeed = diffRotate/120f;


            // The new velocity is rebuilt from the reduced speed and the new heading, so direction
            // and magnitude change together.
            spaceUnit.rotate = rotate;
            // change speed
            spaceUnit.speed = spaceUnit.speed*factorSpeed;
            // velocity 
            spaceUnit.velocity = GetDirection(spaceUnit.speed, spaceUnit.rotate);


            // send update all 
            if (!isBooster && !d.RocketEngineUse(unit, 0.01f)) d.SendMsg(unit.userId, new MsgServerTransportInfo(unit.userId, unit.id, unit.box.transport));
            d.netUtil.SendAllUpdateSpaceUnit(spaceUnit);
        }

        /// <summary>
        /// обновление уникальных unit 
        /// </summary>
        public void UpdateSpaceUnits()
        {
            //  количество приза
            int rewardCount = 0;
            // Each call recounts reward containers from scratch, and at the end rewardItemCount is
            // overwritten with the fresh count that UpdateSpaceReward relies on.
            for (int i = 0; i < d.spaceUnitsList.Count; i++)
            {
                SpaceUnit unit = d.spaceUnitsList[i];

                // rward unit 
                if (IsRewardUnit(unit)) rewardCount++;

                // флаг юнита
                bool isUser = unit.userId != 0 && d.users.ContainsKey(unit.userId);

                // обновляем окружение 
                if (isUser && unit.timeUpdateAround < Data.serverTime || !unit.pos.IsDistance(unit.lastPosSpace, GameConst.spaceDistanceUpdate))
                {
                    // && binds tighter than ||, so any unit, player or not, that has moved beyond
                    // spaceDistanceUpdate since its last broadcast is sent again, and player units
                    // are also sent once their 10-second timer runs out. Storing a copy of pos
                    // makes the next distance test compare against this broadcast.
                    unit.lastPosSpace = new Vector2d(unit.pos);
                    d.netUtil.SendAllUpdateSpaceUnit(unit);

                    if (isUser)
                    {
                        // Only players get their surroundings pushed: visible objects, visible
                        // units and radar objects for their current star and position.
                        unit.timeUpdateAround = Data.serverTime + 10;
                        // send around
                        User user = d.users[unit.userId];
                        d.netUtil.SendVisibleSpaceObjects(user, unit);
                        d.netUtil.SendVisibleSpaceUnits(user, unit);
                        d.netUtil.SendRadarSpaceObjects(user, unit.starId, unit.pos);
                    }
                }
            }
            // обновляем количество приза в космосе
            rewardItemCount = rewardCount;
        }

        /// <summary>
        /// обновление метеоритов
        /// </summary>
        public void UpdateMeteorites()
        {
            // Stops spawning once the world holds more than 100000 space units of any kind.
            if (d.spaceUnitsList.Count > 100000) return;

            // Every user with a live space unit may add at most one meteorite per call: when fewer
            // than maxMeteoritesCount lie nearby, a d.Range(0, 100) roll below 10 spawns one.
            // Users close together count the same rocks.
            foreach (var u in d.users)
            { 
                if (d.spaceUnits.ContainsKey(u.Value.spaceUnitId))
                {
                    SpaceUnit curSpaceUnit = d.spaceUnits[u.Value.spaceUnitId];
                    // метеоритов в диапазоне
                    int curCount = CalcMeteoritesAround(curSpaceUnit.pos, curSpaceUnit.starId);
                    // если не хватает
                    if (curCount < GameConst.maxMeteoritesCount)
                    {
                        // просчет шанса
                        int rnd = d.Range(0, 100);
                        if (rnd < 10)
                        {
                            CreateMeteorite(curSpaceUnit.pos, curSpaceUnit.starId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Подсчет  метеоритов вокруг
        /// </summary>
        private int CalcMeteoritesAround(Vector2d pos, uint starId)
        {
            // Counts units with box type 106 in the same star system within
            // spaceDistanceMeteoriteMax of pos; this is a full scan, so UpdateMeteorites costs
            // users × units.
            int countMeteorites = 0;
            for (int i = 0; i < d.spaceUnitsList.Count; i++)
            {
                // если в той же звездной системе
                if (d.spaceUnitsList[i].starId == starId)
                {
                    if (d.spaceUnitsList[i].box != null && d.spaceUnitsList[i].box.type == 106)
                    {
                        // диапазон 
                        if (pos.IsRange(d.spaceUnitsList[i].pos, GameConst.spaceDistanceMeteoriteMax))
                        {
                            countMeteorites++;
                        }
                    }
                }
            }
            return countMeteorites;
        }

        private void CreateMeteorite(Vector2d startPos, uint starId)
        {
            // Meteorites are ownerless (userId 0), so UpdateSpace deletes them once deadTime
            // passes. rndSize is 1, or 2 on a roll below 10, and it doubles health, the number of
            // ore stacks and the reward count.
            SpaceUnit spaceUnit = new SpaceUnit();
            spaceUnit.id = d.GetSpaceUnitId();
            spaceUnit.userId = 0;
            // 1 - small 2 - medium 
            int rndSize = 1;
            // 10%
            int rnd = d.Range(0, 100);
            if (rnd < 10)
            {
                rndSize = 2;
            }
            // medium

            BlockInfoItem blockInfoItem = GameData.blockInfo["meteorite"];
            spaceUnit.box = new Block
            {
                type = blockInfoItem.id,
                health = blockInfoItem.levels[0].health*rndSize

            };
            // Placed at a random radius between the min and max meteorite distances and a random
            // angle around startPos; the radius is drawn uniformly, so points are denser per area
            // near the inner edge.
            spaceUnit.pos = GetRandomPos(GameConst.spaceDistanceMeteoriteMin, GameConst.spaceDistanceMeteoriteMax,
                startPos);
            spaceUnit.starId = starId;
            spaceUnit.rotate = 0;
            spaceUnit.velocity = GetRandomVelocity(GameConst.spaceSpeedMeteoriteMin, GameConst.spaceSpeedMeteoriteMax);

            // инвентарь 50
            // 5-10 ore 

            spaceUnit.inventory = new Inventory()
            {
                isLimit = false,
                isLimitStack = true,
                size = 50
            };

            // Ore stack count is d.Range(5, 11) × rndSize. Example: a roll of 7 on a size-2 rock
            // gives 14 stacks, each of a type picked from the weighted table, holding d.Range(20,
            // 101) units and expiring after that item's Life().
            int countOre = d.Range(5, 11)*rndSize;
            for (int i = 0; i < countOre; i++)
            {

                int oreType = GetRandomOre(d.rnd.NextDouble());

                int count = d.Range(20, 101);
                Item item = new Item(oreType, count, Data.serverTime + GameData.itemInfo[oreType].Life());
                spaceUnit.inventory.AddItem(item);
            }

            // 20% шанс приза 

            if (d.Range(0, 100) < 20)
            {
                // On a roll below 20, adds item 224 with a count equal to rndSize, so 1 or 2.
                Item item = new Item(224, rndSize, Data.serverTime + GameData.itemInfo[224].Life());
                spaceUnit.inventory.AddItem(item);
            }

            // dead time 
            spaceUnit.deadTime = Data.serverTime + d.Range(30.0f*60.0f, 60.0f*60.0f);

            // add to space unit list 
            d.AddUnitSpace(spaceUnit, false);
            // update all 
            d.netUtil.SendAllUpdateSpaceUnit(spaceUnit);

        }
        /// <summary>
        /// Gives a random point in the ring between min and max around startPos; GetRandomVelocity
        /// uses the same polar sampling without the offset.
        /// </summary>
        private Vector2d GetRandomPos(double min, double max, Vector2d startPos)
        {
            var r = GetRnd(min, max);
            var t = GetRnd(0, Math.PI*2);

            double x = r*Math.Cos(t);
            double y = r*Math.Sin(t);
            return new Vector2d(x, y) + startPos;
        }

        /// <summary>
        /// Создание случайного вектора 
        /// </summary>
        /// <param name="min">Минимум</param>
        /// <param name="max">Максимум</param>
        /// <returns>Вектор</returns>
        private Vector2d GetRandomVelocity(double min, double max)
        {
            var r = GetRnd(min, max);
            var t = GetRnd(0, Math.PI*2);

            double x = r*Math.Cos(t);
            double y = r*Math.Sin(t);

            return new Vector2d(x, y);
        }

        /// <summary>
        /// Получить рандом от минимума до максимума
        /// </summary>
        private double GetRnd(double min, double max)
        {
            // Maps NextDouble's [0, 1) linearly onto [min, max); for min 5 and max 15, 0.3 becomes
            // 8.
            return d.rnd.NextDouble()*(max - min) + min;
        }


        private void DeleteSpaceUnit(SpaceUnit unit)
        {
            // Hides the unit on clients at its last position and star, then removes it through d.
            // Unlike DestroyUnit, this creates no drop and never respawns a user.
            d.netUtil.SendAllUpdateSpaceUnitHide(unit.pos, unit.id, unit.starId);
            d.RemoveSpaceUnit(unit.id);
        }

        /// <summary>
        /// Обновление юнитов вокруг
        /// </summary>
        public void UpdateUnitsAround()
        {
            // просчитать вокруг
            for (int i = 0; i < maxUnitAroundUpdate; i++)
            {
                // Rebuilds neighbour lists round-robin, up to 100 loop steps per call, keeping the
                // cursor between calls. A step that finds the cursor past the end only resets it
                // to 0. Example with 250 units: call 1 handles 0..99, call 2 handles 100..199, and
                // call 3 handles 200..249, spends one step on the reset, then handles 0..48. An
                // empty list spends every step resetting.
                if (curUnitAroundUpdate < d.spaceUnitsList.Count)
                {
                    SpaceUnit spaceUnit = d.spaceUnitsList[curUnitAroundUpdate];
                    spaceUnit.aroundUnits.Clear();
                    for (int j = 0; j < d.spaceUnitsList.Count; j++)
                    {
                        if (d.spaceUnitsList[j].id != spaceUnit.id)
                        {
                            if (d.spaceUnitsList[j].starId == spaceUnit.starId)
                            {
                                // A neighbour is any other unit in the same star system within
                                // spaceDistanceAround; each rebuild scans the whole list.
                                if (d.spaceUnitsList[j].pos.IsRange(spaceUnit.pos, GameConst.spaceDistanceAround))
                                {
                                    spaceUnit.aroundUnits.Add(d.spaceUnitsList[j].id);
                                }
                            }
                        }
                    }
                    curUnitAroundUpdate++;
                }
                else
                {
                    curUnitAroundUpdate = 0;
                }
            }
        }



        #region Действие для юнита   

        /// <summary>
        /// Действие юнита в космосе
        /// </summary>
        public void SpaceAction(uint userId, uint targetId, SpaceAction action)
        {
            // Single entry point for shot, loot and booster. One reload timer is shared, so any of
            // them blocks the others until timeReload reaches 0.
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (!d.spaceUnits.ContainsKey(user.spaceUnitId)) return;
            if (unit.box == null) return;
            if (unit.box.transport == null) return;

            SpaceUnit spaceUnit = d.spaceUnits[user.spaceUnitId];
            if (spaceUnit.timeReload > 0)
            {
                return;
            }

            // ищем цель
            SpaceUnit targetUnit = null;
            // Every action except booster needs a target id that exists in d.spaceUnits, including
            // the no-op action; with no target the request is dropped silently.
            if (action != ZData.SpaceAction.booster)
            {
                if (!d.spaceUnits.ContainsKey(targetId))
                {
                    // тут нужна цель
                    return;
                }
                targetUnit = d.spaceUnits[targetId];
            }


            // Values outside the handled enum members throw ArgumentOutOfRangeException and do not
            // return quietly.
            switch (action)
            {
                case(ZData.SpaceAction.not):
                    break;
                // Hit chance comes from the unit's accuracy. Equipment is sent back to the owner
                // afterwards because ammo counts and gun durability may have changed.
                case(ZData.SpaceAction.shot):
                    // рандом
                    SpaceShot(unit, spaceUnit, unit.GetAccuracy(), targetUnit);
                    // personal update 
                    d.SendMsg(unit.userId, new MsgServerTransportEquipment(unit.userId, unit.id, unit.box.transport));
                    break;
                // After looting, the whole box is resent so the owner sees the new cargo.
                case(ZData.SpaceAction.loot):
                    // собрать/получить
                    Loot(unit, spaceUnit, targetUnit);
                    d.SendMsg(unit.userId, new MsgServerUnitBox(unit.userId, unit.id, unit.box));
                    break;
                case (ZData.SpaceAction.booster):
                    // ускоритель 
                    UseBooster(unit, spaceUnit);
                    d.SendMsg(unit.userId, new MsgServerTransportEquipment(unit.userId, unit.id, unit.box.transport));
                    break;
                default:
                    throw new ArgumentOutOfRangeException("action", action, null);
            }
        }

        /// <summary>
        /// Подбор
        /// </summary>
        private void Loot(Unit unit, SpaceUnit spaceUnit, SpaceUnit targetUnit)
        {
            // Clearing the action first stops any auto-fire that was running.
            spaceUnit.action = ZData.SpaceAction.not;

            // Only boxes of type 107 can be looted, and the ship needs an "item_collector" in its
            // equipment.
            if (targetUnit.box.type != 107) return;

            // есть подбиралка 
            Item lootItem = Util.GetItemEquipment(unit.box.type, unit.box.transport, "item_collector");
            if (lootItem == null) return;

            // та же система 
            if (spaceUnit.starId != targetUnit.starId) return;

            // проверка дистанции 
            if (!targetUnit.pos.IsDistance(spaceUnit.pos, GameData.itemInfo[lootItem.type].rangeSpace))
            {
                return;
            }
            // Free cargo slots cap how many items move in one action.
            int freeSlotCount = unit.box.transport.Inventory.size - unit.box.transport.Inventory.items.Count;
            if (freeSlotCount <= 0) return;

            // reload 
            spaceUnit.timeReload = GameData.itemInfo[lootItem.type].speedAttack;
            if (unit.userId != 0) d.SendMsg(unit.userId, new MsgServerSpaceActionTime(unit.userId, spaceUnit.timeReload));

            // speed loot 
            if (targetUnit.inventory.items.Count < freeSlotCount) freeSlotCount = targetUnit.inventory.items.Count;

            while (freeSlotCount > 0)
            {
                // Always takes slot 0 and removes it, so the next pass sees the following item at
                // the front.
                Item item = targetUnit.inventory.GetItem(0);
                if (item == null)
                {
                    break;
                }
                unit.box.transport.Inventory.AddItem(item);
                targetUnit.inventory.Remove(item);
                freeSlotCount--;
            }

            // An emptied container is deleted without a drop.
            if (targetUnit.inventory.items.Count == 0)
            {
                DeleteSpaceUnit(targetUnit);
            }


            // 50% шанс что идет снос усранения
            if (d.Range(0, 100) < 50)
            {
                // уменьшаем прочность у орудия 
                lootItem.durability -= 1;
                // Durability falls by 1 on about half the actions. At 0 or below the collector is
                // removed from the equipment slot whose index matches "item_collector" in the
                // block's transport blueprint, so runtime slots must follow the blueprint order.
                if (lootItem.durability <= 0)
                {
                    // удаляем его
                    BlockInfoItem blockInfo = GameData.blockInfo[unit.box.type];
                    int i = blockInfo.transport.equipment.FindIndex(x => x.type == "item_collector");
                    unit.box.transport.Equipment[i].Remove(lootItem);
                }
            }
        }


        /// <summary>
        /// Выстрелить
        /// </summary>
        /// <param name="unit"></param>
        /// <param name="targetUnit"></param>
        private void SpaceShot(Unit unit, SpaceUnit spaceUnit, float accuracy, SpaceUnit targetUnit)
        {
            // Clearing the action first means only a shot that completes re-arms auto-fire below.
            spaceUnit.action = ZData.SpaceAction.not;

            // user 
            if (targetUnit.userId != 0)
            {
                // Targets owned by a user are rejected, so only ownerless units can be shot.
                return;
            }

            // есть оружие 
            Item gun = Util.GetItemEquipment(unit.box.type, unit.box.transport, "ship_gun");
            // A shot needs both a "ship_gun" and "ship_ammo" in the equipment, the same star
            // system, and range within the gun's rangeSpace.
            if (gun == null) return;

            // есть боеприпасы 
            Item ammo = Util.GetItemEquipment(unit.box.type, unit.box.transport, "ship_ammo");
            if (ammo == null) return;

            // та же система 
            if (spaceUnit.starId != targetUnit.starId) return;

            // проверка дистанции 
            if (!targetUnit.pos.IsDistance(spaceUnit.pos, GameData.itemInfo[gun.type].rangeSpace))
            {
                return;
            }

            // reload 
            spaceUnit.timeReload = GameData.itemInfo[gun.type].speedAttack;
            // Reload is the gun's speedAttack, and the owner is told how long to wait.
            if (unit.userId != 0) d.SendMsg(unit.userId, new MsgServerSpaceActionTime(unit.userId, spaceUnit.timeReload));
            // damage 
            float damage = GameData.itemInfo[gun.type].damage + GameData.itemInfo[ammo.type].damage;

            // res stays 0 on a miss. A hit happens when a roll in [0, 100) falls below accuracy,
            // so accuracy acts as a percentage. On a hit, damage lies between 0.5 and 1.5 times
            // gun plus ammo damage: with a combined 20, between 10 and 30, and the clan factors
            // double or halve it.
            float res = 0f;

            // попал 
            if (d.Range(0f, 100f) < accuracy)
                res = d.Range(damage*0.5f, damage*1.5f);
            if (d.GetClanFactorPositive(unit.userId, ClanSlotType.pilot))
            {
                res *= 2;
            }

            if (d.GetClanFactorNegative(unit.userId, ClanSlotType.pilot))
            {
                res /= 2;
            }

            // show shot 
            SendAllShot(spaceUnit, targetUnit, res);

            // The shot animation is broadcast even on a miss, with damage 0; health and experience
            // change only when res is positive. Experience is res × GetActionExp, truncated to
            // long.
            if (res > 0f)
            {
                // variant 
                targetUnit.box.health -= res;
                if (targetUnit.box.health <= 0f)
                {
                    // деструкция
                    DestroyUnit(targetUnit);
                }
                else
                {
                    d.netUtil.SendAllUpdateSpaceUnit(targetUnit);
                }


                // add point for personal
                long exp = (long)(res * d.GetActionExp(unit));
                // The target is already removed by this point if it died, but its data is still
                // readable for the lines below.
                d.paramManager.UnitAddExp(unit, exp);
            }


            // reduce ammo
            ammo.count -= 1;

            // remove ammo
            if (ammo.count <= 0)
            {
                // Ammo is consumed on misses as well; an emptied stack is removed from the slot
                // matching "ship_ammo" in the blueprint order.
                BlockInfoItem blockInfo = GameData.blockInfo[unit.box.type];
                int i = blockInfo.transport.equipment.FindIndex(x => x.type == "ship_ammo");
                unit.box.transport.Equipment[i].Remove(ammo);
            }


            // 50% шанс что идет снос усранения
            if (d.Range(0, 100) < 50)
            {
                // уменьшаем прочность у орудия 
                gun.durability -= 1;
                // Gun wear works like collector wear: about a 50% chance per shot, with removal at
                // 0 durability.
                if (gun.durability <= 0)
                {
                    // удаляем его
                    BlockInfoItem blockInfo = GameData.blockInfo[unit.box.type];
                    int i = blockInfo.transport.equipment.FindIndex(x => x.type == "ship_gun");
                    unit.box.transport.Equipment[i].Remove(gun);
                }
            }


            // параметры 
            spaceUnit.targetId = targetUnit.id;
            // Stored only after a completed shot; UpdateSpace reads these two fields to fire again
            // automatically once reload ends.
            spaceUnit.action = ZData.SpaceAction.shot;
        }

        /// <summary>
        /// Уничтожить юнит
        /// </summary>
        /// <param name="spaceUnit"></param>
        public void DestroyUnit(SpaceUnit spaceUnit)
        {
            // создать дроп
            if (spaceUnit.box.type != 107) DropUnit(spaceUnit);

            // Boxes of type 107 leave no drop; everything else drops its contents before removal
            // and the hide broadcast.
            d.RemoveSpaceUnit(spaceUnit.id);
            d.netUtil.SendAllUpdateSpaceUnitHide(spaceUnit.pos, spaceUnit.id, spaceUnit.starId);

            // For player ships the unit loses its box. Respawn happens only while the user still
            // points at this space unit and the unit itself was found.
            if (spaceUnit.userId != 0)
            {
                // смерть для юнита 
                Unit unit = d.FindUnit(spaceUnit.userId);
                if (unit != null)
                {
                    unit.box = null;
                }

                // смерть для пользователя 
                User user = d.GetUser(spaceUnit.userId);
                if (user != null && user.spaceUnitId == spaceUnit.id)
                {
                    // если юнит найден, то респаун
                    if (unit != null)
                    {
                        d.RespawnUser(user);
                    }
                }
            }
        }

        /// <summary>
        /// дроп юнита 
        /// </summary>
        public void DropUnit(SpaceUnit unit)
        {
            // Gathers the unit's own inventory, its cargo hold and the first item of each
            // equipment slot into one list, then spawns a single container from them at the unit's
            // position and velocity that lasts 30×60 to 120×60 time units.
            List<Item> items = new List<Item>();
            if (unit.inventory != null)
            {
                for (int i = 0; i < unit.inventory.items.Count; i++)
                {
                    items.Add(unit.inventory.items[i]);
                }
            }
            // если транспорт, то все есть 
            if (unit.box != null && unit.box.transport != null)
            {
                // ресы из трюма 
                if (unit.box.transport.Inventory != null)
                {
                    for (int i = 0; i < unit.box.transport.Inventory.items.Count; i++)
                    {
                        items.Add(unit.box.transport.Inventory.items[i]);
                    }
                }

                // оборудование
                for (int i = 0; i < unit.box.transport.Equipment.Count; i++)
                {

                    Item item = unit.box.transport.Equipment[i].GetItem(0);
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }
            // создать

            CreateItem(unit.pos, unit.velocity, items, 30.0f*60.0f, 120.0f*60.0f, unit.starId);
        }

        /// <summary>
        /// send all shot 
        /// </summary>
        private void SendAllShot(SpaceUnit spaceUnit, SpaceUnit targetUnit, float damage)
        {
            // Goes to each user whose space unit lies within distance 10 of the target; the check
            // compares positions only.
            foreach (var user in d.users)
            {
                uint spaceUnitUserId = user.Value.spaceUnitId;
                if (d.spaceUnits.ContainsKey(spaceUnitUserId))
                {
                    if (d.spaceUnits[spaceUnitUserId].pos.IsDistance(targetUnit.pos, 10.0f))
                    {
                        d.SendMsg(user.Key, new MsgServerSpaceShot(user.Key, spaceUnit.id, targetUnit.id, damage));
                    }
                }
            }
        }

        /// <summary>
        /// Создание предметов на карте
        /// </summary>
        private void CreateItem(Vector2d startPos, Vector2d direction, List<Item> items, float minTime, float maxTime, uint starId)
        {
            // Builds an ownerless "space_item" container that holds up to 1000 items and expires
            // after a random time between minTime and maxTime.
            SpaceUnit spaceUnit = new SpaceUnit();
            spaceUnit.id = d.GetSpaceUnitId();
            spaceUnit.userId = 0;

            BlockInfoItem blockInfoItem = GameData.blockInfo["space_item"];
            spaceUnit.box = new Block
            {
                type = blockInfoItem.id,
                health = blockInfoItem.levels[0].health

            };
            // direction is the source's velocity, so the container starts one time unit behind and
            // moves at 90% of that speed. Example: a source at (100, 0) moving (10, 0) leaves a
            // container at (90, 0) moving (9, 0).
            spaceUnit.pos = startPos - direction;
            spaceUnit.starId = starId;
            spaceUnit.rotate = 0;
            spaceUnit.velocity = direction * 0.9;

            // инвентарь 
            spaceUnit.inventory = new Inventory()
            {
                isLimit = false,
                isLimitStack = true,
                size = 1000
            };

            // список итемов
            for (int i = 0; i < items.Count; i++)
            {
                spaceUnit.inventory.AddItem(items[i]);
            }

            // время 
            spaceUnit.deadTime = Data.serverTime + d.Range(minTime, maxTime);

            // add to space unit list 
            d.AddUnitSpace(spaceUnit, false);
            // update all 
            d.netUtil.SendAllUpdateSpaceUnit(spaceUnit);

        }

        /// <summary>
        /// Выбросить предметы
        /// </summary>
        public void ItemsDrop(uint userId, List<int> itemIndex)
        {
            // Drops chosen cargo slots into space as one container; an active reload blocks this,
            // though dropping does not set one.
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (!d.spaceUnits.ContainsKey(user.spaceUnitId)) return;
            if (unit.box == null) return;
            if (unit.box.transport == null) return;

            SpaceUnit spaceUnit = d.spaceUnits[user.spaceUnitId];
            if (spaceUnit.timeReload > 0)
            {
                // пауза 
                return;
            }
            // Invalid indexes (null items) and repeated indexes are skipped. Items are collected
            // before any removal because removing inside this loop could shift the slots later
            // indexes refer to.
            List<Item> newItems = new List<Item>();
            for (int i = 0; i < itemIndex.Count; i++)
            {
                var item = unit.box.transport.Inventory.GetItem(itemIndex[i]);
                if (item != null && !newItems.Contains(item))
                    newItems.Add(item);
            }

            // удалить 
            for (int i = 0; i < newItems.Count; i++)
            {
                // With no valid indexes, an empty container is still created below.
                unit.box.transport.Inventory.Remove(newItems[i]);
            }


            // создать 
            // минимум 30 минут, максимум 120 минут
            CreateItem(spaceUnit.pos, spaceUnit.velocity, newItems, 30.0f*60.0f, 120.0f*60.0f, spaceUnit.starId);
            // The whole box is resent so the owner's client drops the removed cargo.
            d.SendMsg(unit.userId, new MsgServerUnitBox(unit.userId, unit.id, unit.box));
        }

        #endregion

        #region Награды случайные 

        public void UpdateSpaceReward()
        {
            // Tops the reward count up to rewardItemCountMax in one call. Example: 46 counted by
            // the last UpdateSpaceUnits gives 4 new containers. Since the count is only refreshed
            // there, that method has to run between calls for picked-up rewards to be replaced.
            while (rewardItemCount < rewardItemCountMax)
            {
                CreateRewardTechBooster();
                rewardItemCount++;
            }
        }


        /// <summary>
        /// создать приз
        /// </summary>
        private void CreateRewardTechBooster()
        {
            // Each reward is exactly one stack of item 224 with count 50, which is the pattern
            // IsRewardUnit recognises.
            List<Item> items = new List<Item>();
            int count = 50;
            items.Add(new Item(224, count, Data.serverTime + GameData.itemInfo[224].Life()));
            // случай
            Vector2d pos = new Vector2d(GetRnd(-20000, 20000), GetRnd(-20000, 20000));

            // Rewards appear at a random point in a ±20000 square of the start map's star system,
            // drifting at meteorite speeds and lasting 180×60 to 360×60 time units.
            uint starId = d.world.FindStarSystemId(SpaceGameInfo.data.startMapId);
            CreateItem(pos, GetRandomVelocity(GameConst.spaceSpeedMeteoriteMin, GameConst.spaceSpeedMeteoriteMax), items, 180.0f*60.0f,360.0f*60.0f, starId);
        }

        private bool IsRewardUnit(SpaceUnit unit)
        {
            // A unit counts as a reward only if its box is type 107 and its first inventory slot
            // holds item 224 with count exactly 50. Looting moves whole items, so a reward keeps
            // matching until it is collected.
            if (unit.box == null) return false;
            if (unit.box.type != 107) return false;

            // проверка предметов 
            Item item = unit.inventory.GetItem(0);
            if (item != null)
            {
                // группа 
                if (item.type == 224 && item.count == 50)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Ускоритель

        /// <summary>
        /// Использование ускорителя
        /// </summary>
        /// <param name="unit"></param>
        /// <param name="spaceUnit"></param>
        public void UseBooster(Unit unit, SpaceUnit spaceUnit)
        {
            // Boosts do not stack: a second activation during a boost does nothing, though the
            // action is still cleared.
            spaceUnit.action = ZData.SpaceAction.not;
            if (spaceUnit.isBoost)
            {
                return;
            }

            // есть ускоритель 
            Item curItem = Util.GetItemEquipment(unit.box.type, unit.box.transport, "rocket_booster");
            if (curItem == null) return;

            // reload 
            spaceUnit.timeReload = GameData.itemInfo[curItem.type].speedAttack;
            // The reload and the owner notification come from the booster item's speedAttack, as
            // with guns and collectors.
            if (unit.userId != 0) d.SendMsg(unit.userId, new MsgServerSpaceActionTime(unit.userId, spaceUnit.timeReload));

            // The speed bonus and its duration come from the equipped booster item's info; one
            // charge is used per activation, and the stack is removed at zero.
            float speedBosstAdd = GameData.itemInfo[curItem.type].rocketBooster;
            float timeBoost = GameData.itemInfo[curItem.type].rocketBoosterTime;

            // reduce ammo
            curItem.count -= 1;

            // remove ammo
            if (curItem.count <= 0)
            {
                BlockInfoItem blockInfo = GameData.blockInfo[unit.box.type];
                int i = blockInfo.transport.equipment.FindIndex(x => x.type == "rocket_booster");
                unit.box.transport.Equipment[i].Remove(curItem);
            }

            // boost add speed apply
            spaceUnit.isBoost = true;
            // speedBoost is stored so StopBooster can subtract exactly this amount. Example: speed
            // 5 with a bonus of 15 for 3 seconds runs at 20, then returns to 5.
            spaceUnit.speedBoost = speedBosstAdd;
            spaceUnit.timeBoost = timeBoost;

            spaceUnit.speed += speedBosstAdd;
            // velocity 
            spaceUnit.velocity = GetDirection(spaceUnit.speed, spaceUnit.rotate);

            d.netUtil.SendAllUpdateSpaceUnit(spaceUnit);

        }

        /// <summary>
        /// Остановка ускорителя
        /// </summary>
        /// <param name="spaceUnit"></param>
        private void StopBooster(SpaceUnit spaceUnit)
        {
            // The bonus is subtracted from the current speed, which stays unchanged during a boost
            // because speed and rotation commands are refused then.
            spaceUnit.isBoost = false;
            spaceUnit.speed -= spaceUnit.speedBoost;

            // velocity 
            spaceUnit.velocity = GetDirection(spaceUnit.speed, spaceUnit.rotate);

            d.netUtil.SendAllUpdateSpaceUnit(spaceUnit);
        }

        #endregion

        #region Корректировка персонажей при входе в систему

        public void UpdateSpaceUnitsStarId()
        {
            // Converts each unit's local position into global space (star origin + local), asks
            // which star is nearest, and rebases the unit when that star differs. A result of 0
            // means no star claimed the point, so the unit stays where it is.
            for (int i = 0; i < d.spaceUnitsList.Count; i++)
            {
                // смотри в какой системе был 
                StarSystem starSystemOld = d.world.GetStar(d.spaceUnitsList[i].starId);

                // потенциальная позиция в космосе 

                Vector2d pos = Util.StarPosToSpace(starSystemOld.data.pos)+d.spaceUnitsList[i].pos;

                // ищем возможную систему, может он переполз
                uint starId = d.world.FindNearStar(pos);

                // если  -0 то он еще не точно не перешел никуда, 
                // оставляем его до дальнейшего перехода 

                if (starId == 0) continue;

                // если тот же то продолжаем 
                if (d.spaceUnitsList[i].starId == starId) continue;

                // если отличается
                StarSystem newStarSystem = d.world.GetStar(starId);



                // если новая то поместить 
                Vector2d offsetP = Util.StarPosToSpace(starSystemOld.data.pos) - Util.StarPosToSpace(newStarSystem.data.pos);
                // new local = old local + old origin − new origin, so the global position stays
                // the same. Example: old origin (1000, 0), new origin (1500, 0), local (480, 0):
                // global 1480 becomes local (−20, 0).
                d.spaceUnitsList[i].pos = d.spaceUnitsList[i].pos + offsetP;
                d.spaceUnitsList[i].starId = starId;
                d.netUtil.SendAllUpdateSpaceUnit(d.spaceUnitsList[i]);

                // если пользователь то переключить ему звезды, координаты и прочее 

                if (d.spaceUnitsList[i].userId != 0)
                {
                    // Players who change systems also get the radar stars for their new system.
                    User user = d.GetUser(d.spaceUnitsList[i].userId);
                    if (user != null)
                        d.netUtil.SendRadarStars(user, d.spaceUnitsList[i].starId);
                }
            }


            // станции 
            // тут нельзя получать доступ к объекту 
            // проверять только в списке stations
            for (int i = 0; i < stations.Count; i++)
            {
                // смотри в какой системе был 
                StarSystem starSystemOld = d.world.GetStar(stations[i].starId);

                

                // потенциальная позиция в космосе 

                Vector2d pos = Util.StarPosToSpace(starSystemOld.data.pos) + stations[i].position;

                // ищем возможную систему, может он переполз
                uint starId = d.world.FindNearStar(pos);

                // если  -0 то он еще не точно не перешел никуда, 
                // оставляем его до дальнейшего перехода 

                if (starId == 0) continue;

                // если тот же то продолжаем 
                if (stations[i].starId == starId) continue;

                // если отличается
                StarSystem newStarSystem = d.world.GetStar(starId);



                // если новая то поместить 
                Vector2d offsetP = Util.StarPosToSpace(starSystemOld.data.pos) - Util.StarPosToSpace(newStarSystem.data.pos);
                // Stations are rebased with the same formula; the visible-objects broadcast goes
                // only to the new star.
                stations[i].position = stations[i].position + offsetP;
                stations[i].starId = starId;
                d.netUtil.SendAllVisibleSpaceObjects(starId);

            }
        }

        #endregion

        #region Станции 

        /// <summary>
        /// Создание станции в открытом космосе
        /// </summary>
        public void CreateStation(uint userId)
        {
            // Places a station at the ship's position by consuming one item 344 from the unit's
            // own inventory, not from the ship's cargo.
            User user = d.GetUser(userId);
            if (user == null) return;
            Unit unit = d.GetUnit(userId);
            if (unit == null) return;
            if (!d.spaceUnits.ContainsKey(user.spaceUnitId)) return;


            Item station = unit.Inventory.FindFirstItem(344);
            if (station == null) return;

            // количество 1
            station.count--;
            // An emptied stack is removed, and the updated inventory is sent to the owner before
            // the station is built.
            if (station.count <= 0) unit.Inventory.Remove(station);

            d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));



            // создаем и размещаем
            SpaceUnit spaceUnit = d.spaceUnits[user.spaceUnitId];
            uint starId = spaceUnit.starId;
            StarSystem starSystem = d.world.GetStar(starId);

            

            // The new station is 8×8, owned by the creator, named after the current star system,
            // and given a random color value.
            SpaceObject so = new SpaceObject
            {
                id = SpaceGameInfo.GetCurObjectId(),
                name = starSystem.GetName(),
                type = SpaceObjectType.station,
                landType = LandType.station,
                size = new Vector2w(8, 8),
                constantlyActive = false,
                position = new Vector2d(spaceUnit.pos),
                waterPercent = 0f,
                typeView = starSystem.GetTypeView(LandType.station),
                color = d.Range(0, 100),
                starId = starId,
                userId = userId
            };

            // It enters the world here but is moved by UpdateSpace only after UpdateStations
            // copies it into the local list.
            d.world.AddStation(so);

            // Only the creator gets the visible-objects refresh at this point.
            d.netUtil.SendVisibleSpaceObjects(user, spaceUnit);
        }

        /// <summary>
        /// Обновление список станций  
        /// </summary>
        public void UpdateStations()
        {
            // Adds world stations whose id is not yet in the local list; entries are never removed
            // here, and each lookup is a linear search.
            List<SpaceObject> listStations = d.world.GetStations();
            for (int i = 0; i < listStations.Count; i++)
            {
                if (stations.Find(f => f.id == listStations[i].id) == null)
                {
                    stations.Add(listStations[i]);

                }
            }
        }

        public void UpdateStationsPos()
        {
            for (int i = 0; i < stations.Count; i++)
            {
                // Writes each locally moved station position back to the world by id.
                d.world.SetStationPos(stations[i].id, stations[i].position);
            }
        }


        public void SaveAll()
        {
            // Saving currently consists of syncing station positions into the world.
            UpdateStationsPos();
        }

        #endregion
    }
}
