using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;
using ZData;

namespace Server.Tests
{
    // Life on a planet as a player plays it: land, friends, battle, death, bots, pets, transport, robots.
    public class LifeJobTests
    {
        // Logs in and keeps the map view the server sends with the login.
        static Unit Enter(GameClient client, string name, out UserData user, out MsgServerMap map)
        {
            // The server answers a login with the user, the map view and the unit, read in that
            // order.
            client.Send(EMsgNetClient.loginCode, new MsgClientLoginCode { name = name, code = "1" });
            user = client.Wait<MsgServerUser>(EMsgNetServer.user).user;
            map = client.Wait<MsgServerMap>(EMsgNetServer.map);
            return client.Wait<MsgServerUnit>(EMsgNetServer.unit).unit;
        }

        // The free land cells of the map view for which pick(cell pos) holds, nearest to from first.
        static List<Vector2w> FreeCells(MsgServerMap map, Vector2w from, Func<Vector2w, bool> pick)
        {
            List<Vector2w> found = new List<Vector2w>();
            for (int x = 0; x < map.rect.w; x++)
                for (int y = 0; y < map.rect.h; y++)
                {
                    MapCell c = map.cells[x, y];
                    // map.cells is indexed from the view's corner, so the rect origin is added to
                    // get map positions. Null cells, cells with a block or box, and any cell whose
                    // ground is not 1 are left out.
                    Vector2w p = new Vector2w(map.rect.x + x, map.rect.y + y);
                    if (c != null && c.Ground == 1 && c.Block == null && c.Box == null && pick(p)) found.Add(p);
                }
            // Nearest first, so callers that take the first few try the closest cells.
            return found.OrderBy(p => p.GetR(from)).ToList();
        }

        // Walks the unit to the first of the cells it finds a road to; the server answers with the road
        // and its arrival times (server seconds): waits until the unit is there.
        static Vector2w MoveTo(GameClient client, ulong unitId, List<Vector2w> cells)
        {
            // At most 10 cells are tried, each with up to 2 s for an answer.
            foreach (Vector2w pos in cells.Take(10))
            {
                client.Send(EMsgNetClient.unitMove, new MsgClientUnitMove { pos = pos });
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 2000)
                {
                    MsgServerMoveUnit m;
                    try { m = client.Wait<MsgServerMoveUnit>(EMsgNetServer.moveUnit, 2000); }
                    catch (TimeoutException) { break; }
                    // Moves of other units seen by this client are skipped.
                    if (m.unitId != unitId) continue;
                    // If the road's end (or the position, when the road is empty) is not the cell
                    // asked for, the server sent the unit elsewhere, and the next cell is tried.
                    if ((m.road.Count > 0 ? m.road[^1] : m.pos) != pos) break;
                    // Sleeps for the road's span plus 300 ms. A road ending at 12.4 answered at
                    // 10.0 waits 2700 ms.
                    if (m.road.Count > 0) Thread.Sleep((int)((m.road[^1].time - m.time) * 1000) + 300);
                    return pos;
                }
            }
            // MoveToOpenCell catches this and keeps the unit where it is.
            throw new InvalidOperationException("no road");
        }

        static void Signal(GameClient client, ClientSignal signal) =>
            client.Send(EMsgNetClient.signal, new MsgClientSignal { signal = signal });

        // Moves the unit to a near cell whose 8 neighbours are free land (room to unload beside it), if it finds
        // a road out (a vehicle may stand in a pocket among trees).
        static Vector2w MoveToOpenCell(GameClient client, Unit unit, MsgServerMap map)
        {
            // A cell qualifies when FreeCells finds all 8 of its neighbours free land.
            List<Vector2w> open = FreeCells(map, unit.pos, p => FreeCells(map, p, q => q.GetR(p) == 1).Count == 8);
            // If the unit already stands on one, no move is asked for.
            if (open.Contains(unit.pos)) return unit.pos;
            try { return MoveTo(client, unit.id, open); }
            catch (InvalidOperationException) { return unit.pos; }
        }

        static int Money(Inventory inventory) => inventory.GetItemCount(191);

        // Land: the first land is free for a month (a player three cells away sees it), a second costs coins; days are bought
        // for the second land alone (one land or all: buy10land); deleting the main land costs coins, another is free.
        [Fact]
        public void LandIsBoughtExtendedAndDeleted()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedMap(map => MapJobWorld.Land(map, 40, 40, 16, 8)); // two 8x8 land cells
            // Lander starts at (44,44), land cell (5,5). Neighbour at (47,44) is three cells away,
            // in the same land cell.
            server.SeedPlayer("Lander", "1", u => { u.pos = new Vector2w(44, 44); u.AddItem(191, 500, 0); });
            server.SeedPlayer("Neighbour", "1", u => u.pos = new Vector2w(47, 44));
            server.Start();
            using GameClient client = new GameClient(server.port), neighbour = new GameClient(server.port);
            Enter(neighbour, "Neighbour", out _, out _);
            Unit unit = Enter(client, "Lander", out UserData user, out MsgServerMap map);
            uint mapId = user.mapId;

            Signal(client, ClientSignal.selectTerritory);
            // The first land costs nothing, so the money is still 500.
            Assert.Equal(500, Money(client.Wait<MsgServerInventory>(EMsgNetServer.inventory).inventory));
            user = client.Wait<MsgServerUser>(EMsgNetServer.user).user;
            UserTerritory main = Assert.Single(user.userTerritories);
            Assert.Equal(new Vector2w(unit.pos.x / 8, unit.pos.y / 8), main.pos);
            // The neighbour is told whose land it now is.
            Assert.Equal(user.id, neighbour.Wait<MsgServerUserTerritory>(EMsgNetServer.userTerritory).mapUserInfo.user);

            Signal(client, ClientSignal.selectTerritory); // the same cell again: refused, asked to select another
            Assert.Equal(ServerSignalType.selectTerritory, client.Wait<MsgServerSignal>(EMsgNetServer.signal).signalType);

            // This picks a cell in another 8-wide land column, that is, the second land cell.
            Vector2w far = MoveTo(client, unit.id, FreeCells(map, unit.pos, p => p.x / 8 != unit.pos.x / 8));
            Signal(client, ClientSignal.selectTerritory); // a second land costs coins
            // The second land costs 100: 500 - 100 = 400.
            Assert.Equal(400, Money(client.Wait<MsgServerInventory>(EMsgNetServer.inventory).inventory));
            user = client.Wait<MsgServerUser>(EMsgNetServer.user).user;
            Assert.Equal(2, user.userTerritories.Count);
            UserTerritory second = user.userTerritories[1];
            Assert.Equal(new Vector2w(far.x / 8, far.y / 8), second.pos);

            // days: not for the main land; 10 coins a day for another
            client.Send(EMsgNetClient.landAddDay, new MsgClientLandAddDay { mapId = mapId, pos = main.pos, days = 1 });
            client.Send(EMsgNetClient.landAddDay, new MsgClientLandAddDay { mapId = mapId, pos = second.pos, days = 2 });
            // The day for the main land is refused, and 2 days for the other cost 20: 400 - 20 =
            // 380.
            Assert.Equal(380, Money(client.Wait<MsgServerInventory>(EMsgNetServer.inventory).inventory));
            user = client.Wait<MsgServerUser>(EMsgNetServer.user).user;
            // The second land gains 2 days of seconds, compared to 3 decimals.
            Assert.Equal(second.time + 2 * 24 * 3600, user.userTerritories[1].time, 3);
            Signal(client, ClientSignal.buy10land);
            // buy10land costs 100 coins and adds 10 days to the second land only (12 days in all).
            // The main land is unchanged.
            Assert.Equal(280, Money(client.Wait<MsgServerInventory>(EMsgNetServer.inventory).inventory));
            user = client.Wait<MsgServerUser>(EMsgNetServer.user).user;
            Assert.Equal(second.time + 12 * 24 * 3600, user.userTerritories[1].time, 3);
            Assert.Equal(main.time, user.userTerritories[0].time, 3);

            // deleting: another land is free, the main land costs coins
            client.Send(EMsgNetClient.delLand, new MsgClientDelLand { mapId = mapId, pos = second.pos });
            // Deleting the second land is free: the money goes from 280 to 230 only with the next
            // delete, the main land's cost of 50.
            Assert.Equal(main.pos, Assert.Single(client.Wait<MsgServerUser>(EMsgNetServer.user).user.userTerritories).pos);
            client.Send(EMsgNetClient.delLand, new MsgClientDelLand { mapId = mapId, pos = main.pos });
            Assert.Equal(230, Money(client.Wait<MsgServerInventory>(EMsgNetServer.inventory).inventory));
            Assert.Empty(client.Wait<MsgServerUser>(EMsgNetServer.user).user.userTerritories);
            double now = client.Wait<MsgServerTime>(EMsgNetServer.time).time; // a bought land lasted a month of 30 days
            // The main land's time is 30 days after it was taken, within 60 s of the time read
            // now.
            Assert.InRange(main.time - now, 30 * 24 * 3600 - 60, 30 * 24 * 3600);
        }

        // A friend builds on the owner's land only once the owner gives him the build access.
        [Fact]
        public void FriendBuildsOnLandOnlyWithAccess()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedMap(map => MapJobWorld.Land(map, 40, 40, 8, 8)); // one land cell
            server.SeedPlayer("Owner", "1", u => { u.pos = new Vector2w(44, 44); u.AddItem(191, 100, 0); });
            server.Start();
            Vector2w stand, target;
            // This first session only finds cells on the owner's land. The land is taken now, from
            // the owner's coins.
            using (GameClient a = new GameClient(server.port))
            {
                Unit first = Enter(a, "Owner", out _, out MsgServerMap map);
                Signal(a, ClientSignal.selectTerritory);
                a.Wait<MsgServerUser>(EMsgNetServer.user);
                Func<Vector2w, bool> onLand = p => p.x / 8 == first.pos.x / 8 && p.y / 8 == first.pos.y / 8 && p != first.pos;
                // stand is a free cell of the owner's land cell, other than the owner's own, with
                // at least one free neighbour on that land. target is that neighbour.
                stand = FreeCells(map, first.pos, p => onLand(p) && FreeCells(map, p, q => onLand(q) && q.GetR(p) == 1).Count > 0)[0];
                target = FreeCells(map, stand, q => onLand(q) && q.GetR(stand) == 1)[0];
            }
            // The server is stopped so the friend can be seeded at stand; players are seeded
            // before Start.
            server.Stop();
            // Item 30 is equipped at index 0, so a right click on target asks to build.
            server.SeedPlayer("Friend", "1", u => { u.pos = stand; u.AddItem(30, 5, 0); u.Inventory.equipItem = 0; });
            server.Start();
            using GameClient owner = new GameClient(server.port), friend = new GameClient(server.port);
            Enter(owner, "Owner", out UserData ownerUser, out _);
            Assert.Single(ownerUser.userTerritories);
            Unit friendUnit = Enter(friend, "Friend", out UserData friendUser, out _);
            Assert.Equal(stand, friendUnit.pos);

            friend.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = target });
            // Without build access, the build is refused.
            Assert.Equal("no_build_enemy_land", friend.Wait<MsgServerNotification>(EMsgNetServer.notification).notification);

            owner.Send(EMsgNetClient.friend, new MsgClientFriend { friendId = friendUser.id, isAdd = true });
            // A new friend has no accesses.
            Assert.Empty(Assert.Single(owner.Wait<MsgServerFriendList>(EMsgNetServer.friendList).friendList.friends).accesses);
            owner.Send(EMsgNetClient.friendAccess, new MsgClientFriendAccess { friendId = friendUser.id, accessType = FriendAccessType.build, isOn = true });
            FriendAccess access = Assert.Single(Assert.Single(owner.Wait<MsgServerFriendList>(EMsgNetServer.friendList).friendList.friends).accesses);
            Assert.True(access.isAccess);

            // the game refreshes its users' friends every 10 s
            MsgServerUnitAction action = null;
            // Up to 15 tries, a second apart, outlast that 10 s refresh.
            for (int i = 0; i < 15 && action == null; i++)
            {
                friend.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = target });
                try { action = friend.Wait<MsgServerUnitAction>(EMsgNetServer.unitAction, 1000); }
                catch (TimeoutException) { }
            }
            Assert.NotNull(action);
            Assert.Equal(UnitActionType.build, action.actionType);
            Assert.Equal(target, action.pos);

            owner.Send(EMsgNetClient.friend, new MsgClientFriend { friendId = friendUser.id, isAdd = false });
            // Removing the friend empties the list.
            Assert.Empty(owner.Wait<MsgServerFriendList>(EMsgNetServer.friendList).friendList.friends);
        }

        // The client's deadUnit signal: the unit dies and comes back at its respawn point with full health.
        [Fact]
        public void DeadUnitRespawnsAtItsPointWithFullHealth()
        {
            using ServerProcess server = new ServerProcess();
            Vector2w point = new Vector2w(20, 20);
            server.SeedPlayer("Ghost", "1", u =>
            {
                u.respawnPoint = new UnitRespawnPoint { mapId = 1, pos = point };
                // Health starts at 10 so a full-health respawn is told apart from the seeded
                // value.
                u.GetParam(UnitParamType.health).val = 10;
            });
            server.Start();
            using GameClient client = new GameClient(server.port);
            Unit unit = Enter(client, "Ghost", out _, out _);
            Assert.Equal(10, unit.GetParam(UnitParamType.health).val);

            Signal(client, ClientSignal.deadUnit);
            Assert.Equal("you_died", client.Wait<MsgServerNotification>(EMsgNetServer.notification).notification);
            unit = client.Wait<MsgServerUnit>(EMsgNetServer.unit).unit;
            // The unit is back at the respawn point, not where it died.
            Assert.Equal(point, unit.pos);
            UnitParam health = unit.GetParam(UnitParamType.health);
            Assert.Equal(health.valMax, health.val);
        }

        // A grown wild bot of that species, saved with the map's bots, in a pen of land; the player stands in the
        // pen's centre, next to it wherever it walks.
        static Unit SeedNearBot(ServerProcess server, uint species, string name, Action<Unit> prepare)
        {
            // The pen spans (44,44) to (46,46). From its centre (45,45), every pen cell is one
            // cell away.
            server.SeedMap(map => MapJobWorld.Land(map, 44, 44, 3, 3));
            Unit bot = null;
            server.SeedPlayer(name, "1", u =>
            {
                // life 259200 = 3 × 86400.
                bot = new Unit { id = 900000003, speciesId = species, species = ZServer.Game.Global.ZSpeciesManager.GetSpecies(species), isGrown = true, life = 259200, pos = new Vector2w(44, 44) };
                bot.PostInit();
                // The bot is written to map 1's bot store before Start, so the server loads it
                // with the map. It is assigned inside the callback and only returned after Start.
                new ZServer.Game.DataBase.GameDataBase().SaveBots(1, new List<ulong> { bot.id }, new List<byte[]> { ServerProcess.Bytes(bot.Write) });
                u.pos = new Vector2w(45, 45);
                prepare(u);
            });
            server.Start();
            return bot;
        }

        // A player attacks a wild bot: his hits damage it until it dies (at 0 health) and is gone from the map.
        [Fact]
        public void PlayerKillsABot()
        {
            using ServerProcess server = new ServerProcess();
            Unit bot = SeedNearBot(server, 2, "Hunter", u => u.AddItem(26, 1, 0));
            using GameClient client = new GameClient(server.port);
            Unit unit = Enter(client, "Hunter", out _, out _);
            client.Send(EMsgNetClient.attackUnit, new MsgClientAttackUnit { targetUnitId = bot.id });
            Assert.Equal(ServerSignalType.startBattle, client.Wait<MsgServerSignal>(EMsgNetServer.signal).signalType);
            // Only a hit by this player's unit with damage over 0 counts; other attack messages
            // are passed over.
            MsgServerUnitAttack hit = client.WaitFor<MsgServerUnitAttack>(EMsgNetServer.unitAttack, a => a.unitId == unit.id && a.damage > 0);
            Assert.Equal(bot.id, hit.unitTargetId);
            // The bot turning invisible marks it gone from the map.
            client.WaitFor<MsgServerVisibleUnit>(EMsgNetServer.visibleUnit, v => v.unitId == bot.id && !v.isVisible);
        }

        // Taming: the species' domesticationItem equipped, fed to a wild bot next to the player until it
        // becomes a pet; with the pet whistle the owner sends the pet to a cell.
        [Fact]
        public void PlayerTamesABotAndSendsThePet()
        {
            using ServerProcess server = new ServerProcess();
            Unit bot = SeedNearBot(server, 2, "Tamer", u =>
            {
                // Item 8 is equipped at index 0, and item 392 sits at index 1.
                u.AddItem(8, 20, 0);
                u.Inventory.equipItem = 0;
                u.AddItem(392, 1, 0);
            });
            using GameClient client = new GameClient(server.port);
            Enter(client, "Tamer", out _, out MsgServerMap map);
            MsgServerVisibleUnit pet = null;
            // Each try feeds one item, so after try i the count is 19 - i. The 20 tries never feed
            // more than is carried.
            for (int i = 0; i < 20 && pet == null; i++)
            {
                client.Send(EMsgNetClient.unitDomestication, new MsgClientUnitDomestication { targetUnitId = bot.id });
                Assert.Equal(19 - i, client.Wait<MsgServerInventory>(EMsgNetServer.inventory).inventory.GetItemCount(8));
                // Waits 300 ms for the bot to show as a pet before feeding again.
                try { pet = client.WaitFor<MsgServerVisibleUnit>(EMsgNetServer.visibleUnit, v => v.unitId == bot.id && v.isPet, 300); }
                catch (TimeoutException) { pet = null; }
            }
            Assert.NotNull(pet);

            // Equips index 1, the whistle, for the move order.
            client.Send(EMsgNetClient.equipItem, new MsgClientEquipItem { itemIndex = 1, isEquip = true });
            Assert.Equal(1, client.Wait<MsgServerInventory>(EMsgNetServer.inventory).inventory.equipItem);
            MsgServerMoveUnit sent = null;
            foreach (Vector2w target in FreeCells(map, pet.pos, p => p.GetR(pet.pos) >= 1 && p.GetR(pet.pos) <= 3).Take(12)) // the first the pet finds a road to
            {
                client.Send(EMsgNetClient.botMoveTarget, new MsgClientBotMoveTarget { unitId = bot.id, pos = target });
                // Only a road ending at the target counts. A cell with no road times out, and the
                // next cell is tried.
                try { sent = client.WaitFor<MsgServerMoveUnit>(EMsgNetServer.moveUnit, m => m.unitId == bot.id && m.road.Count > 0 && m.road[^1] == target, 3000); break; }
                catch (TimeoutException) { }
            }
            Assert.NotNull(sent);
        }

        // A vehicle block as the map makes one (ids of blocks.json: 36 car, 37 rocket).
        static Block Vehicle(int type)
        {
            TransportInfo info = GameData.blockInfo[type].transport;
            Transport t = new Transport { health = info.health, Inventory = new Inventory { isLimit = true, isLimitStack = true, size = info.cargoSize } };
            // Adds one single-item equipment inventory per equipment slot in the block's transport
            // info.
            foreach (var slot in info.equipment) t.Equipment.Add(new Inventory { isLimit = true, isLimitStack = true, size = 1 });
            return new Block { type = type, health = info.health, transport = t };
        }

        // A grown wild goat for a rocket's cargo (as the rocket's load of units is saved).
        static Unit Goat(float satiety)
        {
            Unit goat = new Unit { id = 900000001, speciesId = 2, species = ZServer.Game.Global.ZSpeciesManager.GetSpecies(2), isGrown = true, life = 259200 };
            goat.PostInit();
            goat.GetParam(UnitParamType.satiety).val = satiety;
            return goat;
        }

        // A hungry bot looks for food around it (after the operator's timeFindEat) and eats it off the ground.
        [Fact]
        public void HungryBotEatsFoodOnTheGround()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedMap(map => MapJobWorld.Land(map, 44, 44, 3, 3)); // a pen: the goat stays near the food
            server.SeedPlayer("Herder", "1", u =>
            {
                u.pos = new Vector2w(45, 45);
                u.box = Vehicle(37);
                u.box.transport.units.Add(Goat(30)); // hungry, not starving (a starving bot hunts)
                u.box.transport.unitSpecies.Add(2);
                u.AddItem(8, 5, 0);
            });
            // Written before Start, keeping the test's port. timeBotEat and timeFindEat of 1 make
            // the goat look for food and eat soon.
            System.IO.File.WriteAllText(System.IO.Path.Combine(server.dir, "data", "settings.json"), "{\"gameConfig\":{\"port\":" + server.port +
                "},\"config\":{\"timeBotEat\":1,\"timeFindEat\":{\"value1\":1,\"value2\":1}}}");
            server.Start();
            using GameClient client = new GameClient(server.port);
            Unit unit = Enter(client, "Herder", out _, out MsgServerMap map);
            // Drops inventory index 0, the 5 of item 8, onto the unit's cell.
            client.Send(EMsgNetClient.moveItems, new MsgClientMoveItems
            {
                items = new List<int> { 0 }, inventoryTypeSource = InventoryType.unit, inventoryTypeTarget = InventoryType.ground, isDrop = true, pos = unit.pos
            });
            client.WaitFor<MsgServerMapCell>(EMsgNetServer.mapCell, c => c.pos == unit.pos && c.cell.groundInventory != null);
            // one cell on: the goat is unloaded onto the first free cell from the top left, the food's cell
            MoveTo(client, unit.id, FreeCells(map, unit.pos, p => p.GetR(unit.pos) == 1).OrderBy(p => p != new Vector2w(unit.pos.x + 1, unit.pos.y + 1)).ToList());
            client.Send(EMsgNetClient.unloadUnit, new MsgClientUnloadUnit { indexes = new List<int> { 0 } });
            // Done when the food cell holds 4, meaning the goat ate one of the 5. The wait is up
            // to 120 s.
            client.WaitFor<MsgServerMapCell>(EMsgNetServer.mapCell,
                c => c.pos == unit.pos && c.cell.groundInventory != null && c.cell.groundInventory.GetItemCount(8) == 4, 120000);
        }

        // A rocket carries a car and a unit (a robot): both are unloaded beside it, once each, and loaded again.
        [Fact]
        public void RocketUnloadsAndLoadsCarAndUnit()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedMap(map => MapJobWorld.Land(map, 40, 40, 10, 10));
            server.SeedPlayer("Carrier", "1", u =>
            {
                u.pos = new Vector2w(45, 45);
                u.box = Vehicle(37);
                u.box.transport.transport.Add(Vehicle(36));
                Unit robot = new Unit { id = 900000002, speciesId = 4, species = ZServer.Game.Global.ZSpeciesManager.GetRobotSpecies(1), isGrown = true };
                robot.PostInit();
                robot.robot = new Robot { robotType = 52, userId = u.userId }; // switched off: it stays where it is put
                u.box.transport.units.Add(robot);
                u.box.transport.unitSpecies.Add(4);
            });
            server.Start();
            using GameClient client = new GameClient(server.port);
            Unit unit = Enter(client, "Carrier", out _, out MsgServerMap map);
            Assert.Single(unit.box.transport.transport);
            // The unit needs all 8 neighbours free for unloading.
            unit.pos = MoveToOpenCell(client, unit, map);

            client.Send(EMsgNetClient.unloadTransport, new MsgClientUnloadTransport { indexes = new List<int> { 0, 0 } }); // an index twice: once
            // The first cell with a box is the car. A second one within a second would mean it was
            // unloaded twice.
            Vector2w car = client.WaitFor<MsgServerMapCell>(EMsgNetServer.mapCell, c => c.cell.Box != null).pos;
            Assert.Throws<TimeoutException>(() => client.WaitFor<MsgServerMapCell>(EMsgNetServer.mapCell, c => c.cell.Box != null, 1000));
            client.Send(EMsgNetClient.requestUnitBox, new MsgClientRequestUnitBox { unitId = unit.id });
            Assert.Empty(client.Wait<MsgServerUnitBox>(EMsgNetServer.unitBox).box.transport.transport);
            // The car lands next to the unit.
            Assert.Equal(1, unit.pos.GetR(car));
            client.Send(EMsgNetClient.loadTransport, new MsgClientLoadTransport { pos = car });
            Assert.Equal(36, Assert.Single(client.Wait<MsgServerUnitBox>(EMsgNetServer.unitBox).box.transport.transport).type);

            // Index 0 is sent twice again; a second unload must find nothing.
            client.Send(EMsgNetClient.unloadUnit, new MsgClientUnloadUnit { indexes = new List<int> { 0, 0 } });
            MsgServerVisibleUnit robotOut = client.WaitFor<MsgServerVisibleUnit>(EMsgNetServer.visibleUnit, v => v.unitId == 900000002 && v.isVisible);
            // With the robot out, the rocket carries no unit species.
            Assert.Empty(client.Wait<MsgServerUnitBox>(EMsgNetServer.unitBox).box.transport.unitSpecies);

            client.Send(EMsgNetClient.loadUnit, new MsgClientLoadUnit { pos = robotOut.pos });
            // Loading the robot back restores species 4.
            Assert.Equal(4u, Assert.Single(client.Wait<MsgServerUnitBox>(EMsgNetServer.unitBox).box.transport.unitSpecies));
        }

        // Driving a car spends the energy of its engine per cell; a car without energy does not move.
        [Fact]
        public void CarDrivesOnItsEngineEnergy()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedMap(map => MapJobWorld.Land(map, 40, 40, 10, 10));
            foreach ((string name, float energy) in new[] { ("Driver", 5f), ("Stalled", 0f) })
                server.SeedPlayer(name, "1", u =>
                {
                    // Driver starts at (47,44) and Stalled at (42,44).
                    u.pos = new Vector2w(42 + (int)energy, 44);
                    u.box = Vehicle(36);
                    // Item 44 goes in the first equipment slot.
                    u.box.transport.Equipment[0].AddItem(new Item(44, 1, 0));
                    u.box.transport.energy = energy;
                });
            server.Start();
            using GameClient driver = new GameClient(server.port), stalled = new GameClient(server.port);
            Unit unit = Enter(driver, "Driver", out _, out MsgServerMap map);
            // The car drives to any cell within 3 that it finds a road to.
            MoveTo(driver, unit.id, FreeCells(map, unit.pos, p => p != unit.pos && p.GetR(unit.pos) <= 3));
            // Energy was spent on the way, so it is now below the 5 it started with.
            Assert.True(driver.Wait<MsgServerTransportInfo>(EMsgNetServer.transportInfo).energy < 5);

            unit = Enter(stalled, "Stalled", out _, out map);
            MsgServerStopMove stop = null;
            // Each cell gets 2 s to bring a stop. A stop at the unit's own position shows it did
            // not move.
            foreach (Vector2w p in FreeCells(map, unit.pos, p => p != unit.pos && p.GetR(unit.pos) <= 3).Take(10))
            {
                stalled.Send(EMsgNetClient.unitMove, new MsgClientUnitMove { pos = p });
                try { stop = stalled.Wait<MsgServerStopMove>(EMsgNetServer.stopMove, 2000); break; }
                catch (TimeoutException) { } // no road there
            }
            Assert.Equal(unit.pos, stop.pos);
        }

        // A robot item placed becomes the owner's robot; the owner equips it, programs it, parks it, sets
        // timers and switches it on (each answered with MsgServerRobot); another player may not open it.
        [Fact]
        public void PlayerPlacesAndSetsUpARobot()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedMap(map => MapJobWorld.Land(map, 40, 40, 10, 10));
            // Item 52 is equipped at index 0, with 53 behind it.
            server.SeedPlayer("Engineer", "1", u => { u.pos = new Vector2w(44, 44); u.AddItem(52, 1, 0); u.Inventory.equipItem = 0; u.AddItem(53, 1, 0); });
            server.SeedPlayer("Stranger", "1", u => { });
            server.Start();
            using GameClient client = new GameClient(server.port), stranger = new GameClient(server.port);
            Unit unit = Enter(client, "Engineer", out _, out MsgServerMap map);
            Vector2w place = FreeCells(map, unit.pos, p => p.GetR(unit.pos) == 1)[0];
            client.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = place });
            Assert.Equal(UnitActionType.build, client.Wait<MsgServerUnitAction>(EMsgNetServer.unitAction).actionType);
            // The robot's id is that of the unit seen on the placed cell.
            ulong robotId = client.WaitFor<MsgServerVisibleUnit>(EMsgNetServer.visibleUnit, v => v.pos == place && v.isVisible).unitId;

            // Each robot request is answered with a MsgServerRobot for this robot.
            Robot Answer(EMsgNetClient type, object body)
            {
                client.Send(type, body);
                MsgServerRobot m = client.Wait<MsgServerRobot>(EMsgNetServer.robot);
                Assert.Equal(robotId, m.unitId);
                return m.robot;
            }
            Robot robot = Answer(EMsgNetClient.requestRobot, new MsgClientRequestRobot { robotId = robotId });
            Assert.Equal(52, robot.robotType);
            Assert.Equal(4, robot.Equipment.Count);
            // With 52 placed, index 0 now holds 53, which is dropped into equipment slot 0.
            Assert.Equal(53, Answer(EMsgNetClient.robotItemDrop, new MsgClientRobotItemDrop { robotId = robotId, itemIndex = 0 }).Equipment[0].GetItem(0).type);
            Assert.Null(Answer(EMsgNetClient.robotItemTake, new MsgClientRobotItemTake { robotId = robotId, equipIndex = 0 }).Equipment[0].GetItem(0));
            RobotProgram program = new RobotProgram { itemType = 2, zoneSource = 1, zoneTarget = 2 };
            Assert.Equal(2, Answer(EMsgNetClient.robotProgram, new MsgClientRobotProgram { robotId = robotId, program = program }).program.itemType);
            // The robot is parked at the owner's cell.
            Assert.Equal(unit.pos, Answer(EMsgNetClient.robotParking, new MsgClientRobotParking { robotId = robotId, pos = unit.pos }).parking);
            Assert.Single(Answer(EMsgNetClient.robotAddTimer, new MsgClientRobotAddTimer { robotId = robotId, timer = new RobotTimer { time = 60 } }).timers);
            // Removing the timer at index 0 leaves none.
            Assert.Empty(Answer(EMsgNetClient.robotRemoveTimer, new MsgClientRobotRemoveTimer { robotId = robotId, index = 0 }).timers);
            Assert.True(Answer(EMsgNetClient.robotActivate, new MsgClientRobotActivate { robotId = robotId, isActivate = true }).isActivate);

            Enter(stranger, "Stranger", out _, out _);
            stranger.Send(EMsgNetClient.requestRobot, new MsgClientRequestRobot { robotId = robotId });
            // A stranger is told to close the robot instead.
            Assert.Equal(ServerSignalType.closeRobot, stranger.Wait<MsgServerSignal>(EMsgNetServer.signal).signalType);
        }

        // A switched-on robot with processor, mining module, engine and fuel mines the rock of its source zone
        // and carries the stone to the chest of its target zone, both on its owner's land; the control panel finds it.
        [Fact]
        public void RobotMinesItsZoneIntoTheChest()
        {
            using ServerProcess server = new ServerProcess();
            // The rock (block 12 with 3 of item 2) and the chest (block 22) lie on the land cell
            // (40,40) to (47,47).
            Vector2w rock = new Vector2w(46, 46), chest = new Vector2w(41, 44), place = new Vector2w(44, 45);
            server.SeedMap(map =>
            {
                MapJobWorld.Land(map, 40, 40, 8, 8);
                map.AddBlock(rock, 12, null, true).AddRes(2, 3);
                map.AddBlock(chest, 22, null);
            });
            server.SeedPlayer("Foreman", "1", u =>
            {
                u.pos = new Vector2w(44, 44);
                foreach ((int type, int count) in new[] { (52, 1), (53, 1), (54, 1), (44, 1), (17, 20), (55, 1), (191, 100) }) u.AddItem(type, count, 1e12);
                u.Inventory.equipItem = 0;
            });
            server.Start();
            using GameClient client = new GameClient(server.port);
            Enter(client, "Foreman", out _, out _);
            // The land is taken before the robot is placed, so the zones and the robot are on the
            // owner's land.
            Signal(client, ClientSignal.selectTerritory);
            client.Wait<MsgServerUser>(EMsgNetServer.user);
            client.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = place });
            ulong robotId = client.WaitFor<MsgServerVisibleUnit>(EMsgNetServer.visibleUnit, v => v.pos == place && v.isVisible).unitId;
            // Each drop takes index 0. After the robot item, 53, 54, 44 and 17 follow in that
            // order.
            for (int i = 0; i < 4; i++) // processor, module, engine, fuel: each goes to its slot
            {
                client.Send(EMsgNetClient.robotItemDrop, new MsgClientRobotItemDrop { robotId = robotId, itemIndex = 0 });
                client.Wait<MsgServerRobot>(EMsgNetServer.robot);
            }
            List<int> zones = new List<int>();
            // The source zone (45,45) 3x3 holds the rock at (46,46), and the target zone (40,43)
            // 3x3 holds the chest at (41,44).
            foreach (WRect rect in new[] { new WRect(45, 45, 3, 3), new WRect(40, 43, 3, 3) })
            {
                client.Send(EMsgNetClient.setUserZone, new MsgClientSetUserZone { rect = rect });
                // Waits for the list to grow by one; the new zone is the last.
                zones.Add(client.WaitFor<MsgServerUserZones>(EMsgNetServer.userZones, m => m.info != null && m.info.zones.Count == zones.Count + 1).info.zones.Last().id);
            }
            client.Send(EMsgNetClient.robotProgram, new MsgClientRobotProgram { robotId = robotId, program = new RobotProgram { zoneSource = zones[0], zoneTarget = zones[1] } });
            client.Send(EMsgNetClient.robotActivate, new MsgClientRobotActivate { robotId = robotId, isActivate = true });

            client.WaitFor<MsgServerDeleteBlock>(EMsgNetServer.deleteBlock, m => m.pos == rock);
            TestWorld.Until(() =>
            {
                client.Send(EMsgNetClient.requestContainerInventory, new MsgClientRequestContainerInventory { pos = chest });
                // 3 stone means all 3 of item 2 put in the rock. The wait is up to 30 s.
                return client.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.pos == chest).inventory.GetItemCount(2) == 3;
            }, "3 stone in the chest", 30000);

            for (int i = 0; i < 5; i++) // the control panel lists the owner's robots; it wears slowly
            {
                client.Send(EMsgNetClient.useItem, new MsgClientUseItem { itemIndex = 0 });
                Assert.Equal(52, Assert.Single(client.Wait<MsgServerRobotInfoData>(EMsgNetServer.robotInfoData).info.robots).speciesId);
            }
        }
    }
}
