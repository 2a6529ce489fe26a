/*
 * Broadcasts server-side game events to connected users as messages. Most map methods walk
 * d.users, keep only users whose rect contains the affected position, and address each message
 * with that user's dictionary key. Space methods instead pick users whose own space unit, found by
 * spaceUnitId in d.spaceUnits, is in the same star and within GameConst.spaceDistanceView.
 * UpdateUserMap is the one method that changes user state: it replaces the rect the map filters
 * read, so it decides which later broadcasts a user receives. The resource and seed managers reach
 * this class as d.netUtil.
 */
using System.Collections.Generic;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game
{
    public class ZNetUtil: BaseGameManager
    {

        public ZNetUtil(ZGameData d): base(d)
        {
        }
        /// <summary>
        /// Both the new and the old position are tested, so a user who saw the unit only before the
        /// move still learns that it left their view. Each matching user gets the move message and
        /// then the full unit info. The bool argument is true once unit.timeGrowing is earlier than
        /// the server time.
        /// </summary>
        public void SendAllMoveUnit(Unit unit, Vector2w oldPos)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(unit.pos)|| item.Value.rect.Contains(oldPos))
                {
                    item.Value.SendMsg(new MsgServerMoveUnit(item.Key, unit.id, unit.pos, unit.road, unit.GetUnitViewInfo(), unit.timeGrowing<Data.serverTime, unit.GetBoxIndex(), unit.userId, unit.isDomestication, Data.serverTime));
                    item.Value.SendMsg(new MsgServerUnitInfo(item.Key, unit.id, unit));
                }
            }
        }

        /// <summary>
        /// Only the current position is tested here, unlike the move broadcast; isUp is passed to
        /// the message unchanged.
        /// </summary>
        public void SendAllVisibleUnit(Unit unit, bool isVisible, bool isUp = false)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(unit.pos))
                {
                    item.Value.SendMsg(new MsgServerVisibleUnit(item.Key, unit.id, unit.pos, isVisible, unit.GetUnitViewInfo(), unit.timeGrowing < Data.serverTime, unit.GetBoxIndex(), unit.userId, isUp, unit.isDomestication));
                }
            }
        }

        /// <summary>
        /// Works in the reverse direction of the broadcasts: it sends one user every unit inside
        /// that user's rect, skipping the unit whose id equals user.unitId. Each unit goes out as
        /// visible and not up, followed by its info. The loop scans all of d.units, so its cost
        /// grows with the total unit count rather than with the size of the rect.
        /// </summary>
        public void UpdateVisibleUnitAround(User user)
        {
            foreach (KeyValuePair<ulong, Unit> item in d.units)
            {
                if (user.unitId != item.Key && user.rect.Contains(item.Value.pos))
                {
                    user.SendMsg(new MsgServerVisibleUnit(user.id, item.Key, item.Value.pos, true, item.Value.GetUnitViewInfo(), item.Value.timeGrowing < Data.serverTime, item.Value.GetBoxIndex(), item.Value.userId, false, item.Value.isDomestication));
                    user.SendMsg(new MsgServerUnitInfo(user.id, item.Key, item.Value));
                }
            }
        }

        /// <summary>
        /// The whole cell is sent, so recipients get every layer of it in one message.
        /// </summary>
        public void SendAllUpdateCell(Vector2w pos, MapCell cell)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(pos))
                {
                    item.Value.SendMsg(new MsgServerMapCell(item.Key, pos, cell));
                }
            }
        }

        /// <summary>
        /// Resource count and health are read once before the loop, so every recipient gets the
        /// same values and GetResCount runs only once.
        /// </summary>
        public void SendAllUpdateBlock(Vector2w pos, int level, Block block)
        {
            var resCount = block.GetResCount();
            var health = block.health;
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(pos))
                {
                    item.Value.SendMsg(new MsgServerMapBlockUpdate(item.Key, pos, level, resCount, health));
                }
            }
        }

        public void SendAllDeleteBlock(Vector2w pos, int mapLevel)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(pos))
                {
                    item.Value.SendMsg(new MsgServerDeleteBlock(item.Key, pos, mapLevel));
                }
            }
        }


        /// <summary>
        /// The requested rect is clipped to the map bounds first, so a rect that is partly off the
        /// map keeps only its in-map part. If the clipped rect equals the current one, nothing is
        /// sent. The old rect is captured before user.rect is overwritten because the message is
        /// built from both areas. From then on, the rect filters in the other methods use the new
        /// area.
        /// </summary>
        public void UpdateUserMap(User user, WRect newRect)
        {
            newRect.Clip(new WRect(0, 0, d.map.Size.x, d.map.Size.y));
            if (user.rect == newRect)
                return;

            WRect oldRect = new WRect(user.rect);
            user.SendMsg(new MsgServerMap(user.id, d.map, oldRect, newRect, d.map.GetUserInfo(newRect)));
            user.rect = new WRect(newRect);
        }

        public void SendAllUnitDamage(ulong unitId, Vector2w pos, float damage)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(pos))
                {
                    item.Value.SendMsg(new MsgServerUnitDamage(item.Key, unitId, damage));
                }
            }
        }

        public void SendAllUnitAttack(ulong unitId, Vector2w pos,  ulong unitTargetId, float damage)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(pos))
                {
                    item.Value.SendMsg(new MsgServerUnitAttack(item.Key, unitId, unitTargetId, damage));
                }
            }
        }

        /// <summary>
        /// Recipients are chosen by pos, the attacker's position, while the message carries
        /// attackPos. A user who sees only the target point is not told.
        /// </summary>
        public void SendAllUnitAttackPos(ulong unitId, Vector2w pos, Vector2w attackPos, float damage)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(pos))
                {
                    item.Value.SendMsg(new MsgServerUnitAttackPos(item.Key, unitId, attackPos, damage));
                }
            }
        }

        /// <summary>
        /// Uses the WRect overload of Contains, passing the territory rect instead of a point.
        /// </summary>
        public void SendAllUpdateUserTerritory(WRect rect, MapUserInfo mapUserInfo)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(rect))
                {
                    item.Value.SendMsg(new MsgServerUserTerritory(item.Key, mapUserInfo));
                }
            }
        }

        /// <summary>
        /// delPos goes into the message, but posMap alone chooses the recipients.
        /// </summary>
        public void SendAllUpdateUserTerritoryDel(Vector2w delPos, Vector2w posMap)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(posMap))
                {
                    item.Value.SendMsg(new MsgServerUserTerritoryDel(item.Key, delPos));
                }
            }
        }

        public void SendPlayerSpaceUnit(User user, SpaceUnit spaceUnit)
        {
            user.SendMsg(new MsgServerSpaceUnit(user.id, spaceUnit, true));
        }

        /// <summary>
        /// Units without a box are not broadcast. The SpaceModel is built once and shared by every
        /// message. Users whose spaceUnitId has no entry in d.spaceUnits are skipped, and range is
        /// tested with IsRange against spaceDistanceView.
        /// </summary>
        public void SendAllUpdateSpaceUnit(SpaceUnit spaceUnit)
        {
            if (spaceUnit.box == null)
                return;
            var spaceModel = new SpaceModel(spaceUnit);
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (!d.spaceUnits.ContainsKey(item.Value.spaceUnitId))
                    continue;
                var spaceUnitPlayer = d.spaceUnits[item.Value.spaceUnitId];
                if (spaceUnit.starId == spaceUnitPlayer.starId && spaceUnitPlayer.pos.IsRange(spaceUnit.pos, GameConst.spaceDistanceView))
                {
                    item.Value.SendMsg(new MsgServerSpaceModel(item.Key, spaceModel));
                }
            }
        }

        /// <summary>
        /// Works from a position and ids instead of a SpaceUnit object. Recipients are users in
        /// starId whose space unit is within spaceDistanceView by IsDistance.
        /// </summary>
        public void SendAllUpdateSpaceUnitHide(Vector2d pos, uint spaceModelId, uint starId)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (!d.spaceUnits.ContainsKey(item.Value.spaceUnitId))
                    continue;
                var spaceUnitPlayer = d.spaceUnits[item.Value.spaceUnitId];

                if (starId == spaceUnitPlayer.starId && spaceUnitPlayer.pos.IsDistance(pos, GameConst.spaceDistanceView))
                {
                    item.Value.SendMsg(new MsgServerSpaceModelHide(item.Key, spaceModelId));
                }
            }
        }

        /// <summary>
        /// Builds one user's view of other ships: every boxed space unit in the same star within
        /// view distance, excluding spaceUnit itself by id, each sent as its own message.
        /// </summary>
        public void SendVisibleSpaceUnits(User user, SpaceUnit spaceUnit)
        {
            for (int i = 0; i < d.spaceUnitsList.Count; i++)
            {
                var s = d.spaceUnitsList[i];
                if (s.starId == spaceUnit.starId && s.box != null)
                {
                    if (s.id != spaceUnit.id && s.pos.IsDistance(spaceUnit.pos, GameConst.spaceDistanceView))
                    {
                        user.SendMsg(new MsgServerSpaceModel(user.id, new SpaceModel(s)));
                    }
                }
            }
        }

        /// <summary>
        /// No distance filter is applied here; every user in starId is refreshed, and
        /// SendVisibleSpaceObjects applies the distance test per object.
        /// </summary>
        public void SendAllVisibleSpaceObjects(uint starId)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (!d.spaceUnits.ContainsKey(item.Value.spaceUnitId))
                    continue;
                var spaceUnitPlayer = d.spaceUnits[item.Value.spaceUnitId];

                if (spaceUnitPlayer.starId == starId)
                {
                    SendVisibleSpaceObjects(item.Value, spaceUnitPlayer);
                }
            }
        }

        /// <summary>
        /// Sends the star system's space objects first, then that star's stations, keeping only
        /// those within spaceDistanceView of the unit, one message per object.
        /// </summary>
        public void SendVisibleSpaceObjects(User user, SpaceUnit spaceUnit)
        {
            var starSystem = d.world.GetStar(spaceUnit.starId);
            for (int i = 0; i < starSystem.data.spaceObjects.Count; i++)
            {
                if (starSystem.data.spaceObjects[i].position.IsDistance(spaceUnit.pos, GameConst.spaceDistanceView))
                {
                    user.SendMsg(new MsgServerSpaceObjectModel(user.id, new SpaceObjectModel(starSystem.data.spaceObjects[i])));                    
                }
            }

            List<SpaceObject> stations = d.world.GetStations(spaceUnit.starId);
            for (int i = 0; i < stations.Count; i++)
            {
                if (stations[i].position.IsDistance(spaceUnit.pos, GameConst.spaceDistanceView))
                {
                    user.SendMsg(new MsgServerSpaceObjectModel(user.id, new SpaceObjectModel(stations[i])));
                }
            }
        }

        /// <summary>
        /// Builds two position lists. deeps holds asteroids within the deep radar range. objs holds
        /// asteroids, enemies and energy objects within the middle radar range, plus stations in
        /// that range, so one asteroid can appear in both lists. Nothing is sent when both lists
        /// are empty.
        /// </summary>
        public void SendRadarSpaceObjects(User user, uint starId, Vector2d pos)
        {
            var starSystem = d.world.GetStar(starId);
            List<Vector2d> deeps = new List<Vector2d>();
            List<Vector2d> objs = new List<Vector2d>();

            for (int i = 0; i < starSystem.data.spaceObjects.Count; i++)
            {
                var t = starSystem.data.spaceObjects[i].type;
                if (t==SpaceObjectType.asteroid && starSystem.data.spaceObjects[i].position.IsDistance(pos, GameConst.spaceDistanceDeepRadar))
                {
                    deeps.Add(starSystem.data.spaceObjects[i].position);
                }
                if ((t== SpaceObjectType.asteroid || t == SpaceObjectType.enemy || t == SpaceObjectType.energy) 
                    && starSystem.data.spaceObjects[i].position.IsDistance(pos, GameConst.spaceDistanceMiddleRadar))
                {
                    objs.Add(starSystem.data.spaceObjects[i].position);
                }
            }
            List<SpaceObject> stations = d.world.GetStations(starId);
            for (int i = 0; i < stations.Count; i++)
            {
                if (stations[i].position.IsDistance(pos, GameConst.spaceDistanceMiddleRadar))
                {
                    objs.Add(stations[i].position);
                }
            }

            if (deeps.Count>0||objs.Count>0)
                user.SendMsg(new MsgServerSpaceObjects(user.id, deeps, objs));
        }

        public void SendAllUnitInfo(Unit unit)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(unit.pos))
                {
                    item.Value.SendMsg(new MsgServerUnitInfo(item.Key, unit.id, unit));
                }
            }
        }

        public void SendAllUnitFly(Unit unit, bool isUp)
        {
            foreach (KeyValuePair<uint, User> item in d.users)
            {
                if (item.Value.rect.Contains(unit.pos))
                {
                    item.Value.SendMsg(new MsgServerUnitFly(item.Key, unit.id, isUp));
                }
            }
        }

        /// <summary>
        /// Sends three messages in order: the cluster's star positions together with this star's
        /// position converted by Util.StarPosToSpace, then the star's name, then info for all
        /// clusters.
        /// </summary>
        public void SendRadarStars(User user, uint starId)
        {
            StarCluster cluster = d.world.GetCluster(starId);
            var starsPos = cluster.GetStarsPos();
            var starPos = Util.StarPosToSpace(d.world.GetStar(starId).data.pos);
            user.SendMsg(new MsgServerStars(user.id, starsPos, starPos));

            StarSystem starSystem = d.world.GetStar(starId);
            user.SendMsg(new MsgServerStarInfo(user.id, starSystem.data.name));

            var clusters = d.world.GetClustersInfo();
            user.SendMsg(new MsgServerClusters(user.id, clusters));
        }
    }
}
