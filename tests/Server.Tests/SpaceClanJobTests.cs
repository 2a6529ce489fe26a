/*
 * Tests space flight, stations, clans, trade terminals, shops and the calendar against a live
 * server process. Each test seeds users, maps or JSON data files through ServerProcess before
 * Start. Seed callbacks that record ids must run before the files that use those ids are written.
 * Clients then send messages and block on particular replies through Wait and WaitFor. A command
 * expected to be refused is followed by a later request whose reply shows that it changed nothing.
 * Money is counted as item 191 in the unit inventory, and several assertions trace exact balances
 * through each purchase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lidgren.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZData;
using ZServer.Game.Global;

namespace Server.Tests
{
    // Space (launch, flight, space actions, landing, stations, radar), clans, shops, trade terminals, the month.
    public class SpaceClanJobTests
    {
        // a rocket (block 37) with fuel energy, an engine and the given items in its equipment slots
        // (0 engine, 1 fuel, 2 oxygen, 3 item_collector, 4 ship_gun, 5 ship_ammo, 6 rocket_booster) and cargo
        static Block Rocket(float energy, params Item[] cargo)
        {
            // The seven equipment slots must exist before items go into them by index, and slots 1
            // and 2 are left empty.
            Transport t = new Transport { health = 200, energy = energy,
                Inventory = new Inventory { isLimit = true, isLimitStack = true, size = 20 } };
            // Each slot holds a single stack, so indexes 0 to 6 line up one to one with the slot
            // list above.
            for (int i = 0; i < 7; i++) t.Equipment.Add(new Inventory { isLimit = true, isLimitStack = true, size = 1 });
            t.Equipment[0].items.Add(new Item(42, 1, 0) { durability = 100 });
            t.Equipment[3].items.Add(new Item(50, 1, 0) { durability = 100 });
            t.Equipment[4].items.Add(new Item(47, 1, 0) { durability = 100 });
            // Ten of item 48 go in slot 5, and the single shot in LaunchFlyShootLootAndBoost is
            // expected to leave 9.
            t.Equipment[5].items.Add(new Item(48, 10, 0));
            // Two of item 49 go in slot 6, and the single boost is expected to leave 1.
            t.Equipment[6].items.Add(new Item(49, 2, 0));
            t.Inventory.items.AddRange(cargo);
            return new Block { type = 37, health = 200, transport = t };
        }

        // sends until the answer comes (space actions wait for the reload)
        static T Retry<T>(GameClient c, EMsgNetClient type, object body, EMsgNetServer answer, Func<T, bool> match = null) where T : MsgNetServer, new()
        {
            // Sends up to eleven times, waiting one second after each send. Earlier timeouts
            // resend the same body, and the eleventh is rethrown. A null match accepts the first
            // answer of the given type.
            for (int i = 0; ; i++)
            {
                c.Send(type, body);
                try { return c.WaitFor(answer, match ?? (m => true), 1000); }
                catch (TimeoutException) { if (i == 10) throw; }
            }
        }

        // Launch without enough fuel is refused. Launch from the start planet with an engine and fuel: the user is in space (map 0) in its rocket;
        // it turns and speeds up (not beyond the engine's max), turns a little over 0 (the speed falls by the turn), drops cargo,
        // shoots it, loots it back and boosts.
        [Fact]
        public void LaunchFlyShootLootAndBoost()
        {
            using ServerProcess server = new ServerProcess();
            // Pilot carries two separate cargo stacks of item 17, so that two drops can each make
            // their own space model below.
            server.SeedPlayer("Pilot", "11111", u => u.box = Rocket(100000, new Item(17, 5, 0), new Item(17, 5, 0)));
            server.SeedPlayer("Dry", "22222", u => u.box = Rocket(10));
            server.Start();
            using GameClient dry = new GameClient(server.port);
            // Login returns the unit whose id the launch names, and 10 energy is expected to bring
            // a notification instead of a launch.
            dry.Send(EMsgNetClient.launch, new MsgClientLaunch { unitId = dry.Login("Dry", "22222", out _).id });
            Assert.Equal("not_enough_energy", dry.Wait<MsgServerNotification>(EMsgNetServer.notification).notification);
            using GameClient client = new GameClient(server.port);
            Unit unit = client.Login("Pilot", "11111", out UserData user);
            client.Send(EMsgNetClient.launch, new MsgClientLaunch { unitId = unit.id });
            SpaceUnit ship = client.Wait<MsgServerSpaceUnit>(EMsgNetServer.spaceUnit).spaceUnit;
            Assert.Equal(user.id, ship.userId);
            // Energy below the seeded 100000 shows that the launch was charged to the rocket.
            Assert.True(ship.box.transport.energy < 100000);

            client.Send(EMsgNetClient.rocketRotate, new MsgClientRocketRotate { unitId = unit.id, rotate = 90 });
            // Waits for a model of this ship with the new heading, because earlier models of the
            // same ship may still be arriving.
            client.WaitFor<MsgServerSpaceModel>(EMsgNetServer.spaceModel, m => m.spaceModel.id == ship.id && m.spaceModel.rotate == 90);
            client.Send(EMsgNetClient.rocketSpeed, new MsgClientRocketSpeed { unitId = unit.id, speed = 50 });
            // Both requests go out before any wait. The first moving model is expected at exactly
            // 4, so the request for 50 must not show up as a faster speed.
            client.Send(EMsgNetClient.rocketSpeed, new MsgClientRocketSpeed { unitId = unit.id, speed = 4 });
            SpaceModel moving = client.WaitFor<MsgServerSpaceModel>(EMsgNetServer.spaceModel,
                m => m.spaceModel.id == ship.id && m.spaceModel.velocity.Lenght() > 0).spaceModel;
            Assert.Equal(4, moving.velocity.Lenght(), 3);
            client.Send(EMsgNetClient.rocketRotate, new MsgClientRocketRotate { unitId = unit.id, rotate = 10 });
            // Turning from 90 to 10 is 80 degrees. Turning from 10 to 350 crosses 0 and counts as
            // 20 degrees, not 340.
            client.Send(EMsgNetClient.rocketRotate, new MsgClientRocketRotate { unitId = unit.id, rotate = 350 }); // 20 degrees over 0
            moving = client.WaitFor<MsgServerSpaceModel>(EMsgNetServer.spaceModel, m => m.spaceModel.id == ship.id && m.spaceModel.rotate == 350).spaceModel;
            // Each turn keeps (120 − degrees)/120 of the speed: 4 × 40/120 × 100/120 ≈ 1.111.
            // Measuring the second turn the long way round would not give this value.
            Assert.Equal(4 * (40 / 120f) * (100 / 120f), moving.velocity.Lenght(), 3);
            client.Send(EMsgNetClient.rocketSpeed, new MsgClientRocketSpeed { unitId = unit.id, speed = 4 });
            // Setting 4 again brings back the full speed before the drops.
            client.WaitFor<MsgServerSpaceModel>(EMsgNetServer.spaceModel, m => m.spaceModel.id == ship.id && Math.Abs(m.spaceModel.velocity.Lenght() - 4) < 1e-3);

            uint[] dropped = new uint[2];
            for (int i = 0; i < 2; i++)
            {
                // Each drop should take out exactly one of the two cargo stacks, so the count goes
                // from 2 to 1 and then to 0.
                client.Send(EMsgNetClient.itemDrop, new MsgClientItemDrop { itemIndex = new List<int> { 0, 0 } }); // an index twice: once
                // On the first pass dropped[0] is still 0, so any new model of type 107 matches.
                // On the second pass the first drop's model is skipped.
                dropped[i] = client.WaitFor<MsgServerSpaceModel>(EMsgNetServer.spaceModel, m => m.spaceModel.type == 107 && m.spaceModel.id != dropped[0]).spaceModel.id;
                Assert.Equal(1 - i, client.Wait<MsgServerUnitBox>(EMsgNetServer.unitBox).box.transport.Inventory.items.Count);
            }

            // Shooting the first dropped model is expected to use one round from slot 5, going
            // from 10 to 9.
            client.Send(EMsgNetClient.spaceAction, new MsgClientSpaceAction { targetId = dropped[0], action = SpaceAction.shot });
            List<Inventory> equipment = client.Wait<MsgServerTransportEquipment>(EMsgNetServer.transportEquipment).equipment;
            Assert.Equal(9, equipment[5].items[0].count);

            // Space actions wait for the reload, so Retry resends the loot until a box arrives,
            // and the second drop comes back as the only cargo stack.
            Block box = Retry<MsgServerUnitBox>(client, EMsgNetClient.spaceAction,
                new MsgClientSpaceAction { targetId = dropped[1], action = SpaceAction.loot }, EMsgNetServer.unitBox).box;
            Assert.Equal(17, Assert.Single(box.transport.Inventory.items).type);

            // The booster needs no target, and the match skips models still moving at 4.
            moving = Retry<MsgServerSpaceModel>(client, EMsgNetClient.spaceAction, new MsgClientSpaceAction { action = SpaceAction.booster },
                EMsgNetServer.spaceModel, m => m.spaceModel.id == ship.id && m.spaceModel.velocity.Lenght() > 5).spaceModel;
            // Starting from 4, the boost is expected to reach 9, and slot 6 goes from 2 to 1.
            Assert.Equal(9, moving.velocity.Lenght(), 3);
            Assert.Equal(1, client.Wait<MsgServerTransportEquipment>(EMsgNetServer.transportEquipment).equipment[6].items[0].count);
        }

        // In space (map 0) next to the second planet of the start star: landing there creates its game
        // and the user arrives with the rocket, which paid the landing energy.
        [Fact]
        public void LandingOnAnotherPlanetCreatesItsGame()
        {
            using ServerProcess server = new ServerProcess();
            SpaceObject planet = null; // the star's planets depend on the content (loaded by the seeding)
            // The position lambda runs inside the seeding, after the content is loaded. It also
            // stores the planet so that its id can be checked after landing.
            SeedInSpace(server, "Pilot", () => (planet = new StarSystem(1, new Random(), 1).data.spaceObjects[1]).position,
                (user, unit) => { });
            server.Start();
            using GameClient client = new GameClient(server.port);
            Unit unit = client.Login("Pilot", "11111", out _);
            client.Wait<MsgServerSpaceUnit>(EMsgNetServer.spaceUnit);
            // Waiting for the space unit first shows that the client is in space before it asks to
            // land.
            client.Send(EMsgNetClient.landing, new MsgClientLanding { unitId = unit.id });
            MsgServerMapInfo info = client.Wait<MsgServerMapInfo>(EMsgNetServer.mapInfo);
            Assert.Equal(planet.id, info.mapId);
            Assert.NotEmpty(client.Wait<MsgServerMap>(EMsgNetServer.map).cells);
            Unit landed = client.Wait<MsgServerUnit>(EMsgNetServer.unit).unit;
            // Energy below 100000 shows that the landing was paid for out of the rocket.
            Assert.True(landed.box.transport.energy < 100000);
        }

        // a user in its rocket (100000 energy) in space (map 0), in the start star at pos
        static void SeedInSpace(ServerProcess server, string name, Func<Vector2d> pos, Action<User, Unit> prepare)
        {
            // The callback edits the new user and unit before they are stored. prepare runs after
            // the rocket is set, so it can add to the unit's inventory.
            server.SeedUser(name, "11111", (user, unit) =>
            {
                unit.box = Rocket(100000);
                user.mapId = 0;
                // Id 5 must equal the id of the SpaceUnit written below, which is what ties the
                // user to its ship.
                user.spaceUnitId = 5;
                prepare(user, unit);
                // box is the same Block object as unit.box, so the ship and the unit carry the
                // same cargo and energy when written.
                SpaceUnit ship = new SpaceUnit { id = 5, userId = user.id, starId = 1, pos = pos(), box = unit.box };
                // These relative paths resolve against the current directory at the moment the
                // callback runs.
                Directory.CreateDirectory("data/space");
                using BinaryWriter w = new BinaryWriter(File.Create("data/space/units.dt"));
                // The file layout is the space map version, then a count of 1, then the single
                // ship written by its own Write.
                w.Write(GameConst.spaceMapVersion);
                w.Write(1);
                ship.Write(w);
            });
        }

        /// <summary>
        /// Adds stacks of 100000 of item 191, the item that Money counts, so 25 stacks give
        /// 2,500,000 and 30 give 3,000,000.
        /// </summary>
        static void AddMoney(Unit unit, int stacks)
        {
            for (int i = 0; i < stacks; i++) unit.Inventory.items.Add(new Item(191, 100000, 0));
        }

        // A station module used in space makes the user's station there; the user lands on it, sees the radar
        // (stars), renames the station for money, blocks its landing and gives it to the user's clan.
        [Fact]
        public void StationIsBuiltLandedOnAndRun()
        {
            using ServerProcess server = new ServerProcess();
            SeedInSpace(server, "Pilot", () => new Vector2d(0, 30000), (user, unit) =>
            {
                // The item is inserted at index 0 so that useItem with itemIndex 0 picks it.
                unit.Inventory.items.Insert(0, new Item(344, 1, 0));
                AddMoney(unit, 25);
            });
            server.Start();
            using GameClient client = new GameClient(server.port);
            Unit unit = client.Login("Pilot", "11111", out UserData user);
            client.Wait<MsgServerSpaceUnit>(EMsgNetServer.spaceUnit);
            // Using it in space is expected to create a station model owned by this user, and
            // WaitFor skips other model messages.
            client.Send(EMsgNetClient.useItem, new MsgClientUseItem { itemIndex = 0 });
            SpaceObjectModel model = client.WaitFor<MsgServerSpaceObjectModel>(EMsgNetServer.spaceObjectModel,
                m => m.spaceModel.type == SpaceObjectType.station).spaceModel;
            Assert.Equal(user.id, model.userId);

            client.Send(EMsgNetClient.landing, new MsgClientLanding { unitId = unit.id });
            MsgServerMapInfo info = client.Wait<MsgServerMapInfo>(EMsgNetServer.mapInfo);
            // Landing on the new station is expected to report the station land type in the map
            // info.
            Assert.Equal(LandType.station, info.landType);

            client.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestSpaceMap });
            Assert.NotEmpty(client.Wait<MsgServerStars>(EMsgNetServer.stars).list);

            client.Send(EMsgNetClient.stationRename, new MsgClientStationRename { name = "Haven" });
            Assert.Equal("Haven", client.Wait<MsgServerSpaceObject>(EMsgNetServer.spaceObject).spaceObject.name);
            client.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.stationBlockLanging });
            Assert.True(client.Wait<MsgServerSpaceObject>(EMsgNetServer.spaceObject).spaceObject.isBlockLanding);

            // The clan is paid for from the same seeded money after the rename, and its id is then
            // set as the station's clan.
            client.Send(EMsgNetClient.buyClan, new MsgClientBuyClan { name = "Stars" });
            Clan clan = client.Wait<MsgServerClan>(EMsgNetServer.clan).clan;
            client.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.setStationClan });
            Assert.Equal(clan.id, client.Wait<MsgServerSpaceObject>(EMsgNetServer.spaceObject).spaceObject.clanId);
        }

        // the station's game has taken Eve's earlier messages
        static void EveDone(GameClient e)
        {
            // Used after Eve's commands that are expected to change nothing, so the test has a
            // reply to wait on before it reads the station's state.
            e.Send(EMsgNetClient.requestClanName, new MsgClientRequestClanName { clanId = 2 });
            e.Wait<MsgServerClanName>(EMsgNetServer.clanName);
        }

        // the binary clanFlag message: type, json, length, bytes
        static void SendFlag(GameClient client, byte[] flag)
        {
            // Reads GameClient's non-public net field by reflection, so that raw bytes can be
            // written after the JSON body of the message.
            NetClient net = (NetClient)typeof(GameClient).GetField("net", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            NetOutgoingMessage msg = net.CreateMessage();
            msg.Write((int)EMsgNetClient.clanFlag);
            // The empty object is the JSON body, and the length written next lets the receiver
            // tell how many flag bytes follow.
            msg.Write("{}");
            msg.Write(flag.Length);
            msg.Write(flag);
            net.SendMessage(msg);
        }

        // the next unit inventory the client gets
        static Inventory UnitInventory(GameClient c) => c.WaitFor<MsgServerInventory>(EMsgNetServer.inventory,
            m => m.inventoryType == InventoryType.unit).inventory;

        /// <summary>
        /// Waits for the next unit inventory message, so each call uses up one such message, then
        /// counts item 191 in it.
        /// </summary>
        static int Money(GameClient c) => UnitInventory(c).GetItemCount(191);

        // A buys a clan for its cost (B without the money cannot), invites B who confirms, makes B an officer,
        // B takes its own slot; A sets and serves the flag, upgrades and renames the clan, deletes B, and leaves it.
        [Fact]
        public void ClanIsBoughtJoinedRunAndLeft()
        {
            using ServerProcess server = new ServerProcess();
            // Alice starts with 3,000,000 and Bob starts with no money.
            server.SeedUser("Alice", "11111", (user, unit) => AddMoney(unit, 30));
            server.SeedUser("Bob", "22222", (user, unit) => { });
            server.Start();
            using GameClient a = new GameClient(server.port), b = new GameClient(server.port);
            a.Login("Alice", "11111", out UserData alice);
            b.Login("Bob", "22222", out UserData bob);

            b.Send(EMsgNetClient.buyClan, new MsgClientBuyClan { name = "Beta" });
            // Bob's refusal is checked before Alice buys, so the notification cannot be hers.
            Assert.Equal("not_enough_money", b.Wait<MsgServerNotification>(EMsgNetServer.notification).notification);
            a.Send(EMsgNetClient.buyClan, new MsgClientBuyClan { name = "Al" });
            // Both requests go out. The balance of 2,000,000 shows that only one clan was paid
            // for, at 1,000,000, and the clan that arrives is named Alpha.
            a.Send(EMsgNetClient.buyClan, new MsgClientBuyClan { name = "Alpha" });
            Assert.Equal(2000000, Money(a));
            Clan clan = a.Wait<MsgServerClan>(EMsgNetServer.clan).clan;
            Assert.Equal("Alpha", clan.name);
            Assert.Equal(ClanRole.leader, Assert.Single(clan.users).role);

            b.Send(EMsgNetClient.clanInviteConfirm, new MsgClientClanInviteConfirm { clanId = clan.id }); // not invited: stays out
            b.Send(EMsgNetClient.requestClanName, new MsgClientRequestClanName { clanId = clan.id }); // the game took the confirm
            b.Wait<MsgServerClanName>(EMsgNetServer.clanName);
            // Only after this invite does the same confirm add Bob, which gives two users.
            a.Send(EMsgNetClient.clanInvite, new MsgClientClanInvite { inviteId = bob.id });
            Assert.Equal(clan.id, b.Wait<MsgServerClanInvite>(EMsgNetServer.clanInvite).clanId);
            b.Send(EMsgNetClient.clanInviteConfirm, new MsgClientClanInviteConfirm { clanId = clan.id });
            Assert.Equal(2, b.Wait<MsgServerClan>(EMsgNetServer.clan).clan.users.Count);

            a.Send(EMsgNetClient.clanSetRole, new MsgClientClanSetRole { userRoleId = bob.id, role = ClanRole.officer });
            Assert.Equal(ClanRole.officer, a.Wait<MsgServerClan>(EMsgNetServer.clan).clan.users.Find(u => u.userId == bob.id).role);
            // Bob, now an officer, sends a slot move for Alice and then one for himself. The first
            // clan message Bob gets is expected to show him in slot 1.
            b.Send(EMsgNetClient.clanSetSlot, new MsgClientClanSetSlot { userSlotId = alice.id, pos = new Vector2w(1, 0) });
            b.Send(EMsgNetClient.clanSetSlot, new MsgClientClanSetSlot { userSlotId = bob.id, pos = new Vector2w(1, 0) });
            Assert.Equal(bob.id, b.Wait<MsgServerClan>(EMsgNetServer.clan).clan.slots[1].userId);

            byte[] flag = { 1, 2, 3, 250 };
            // Setting the flag costs 500,000, taking 2,000,000 down to 1,500,000.
            SendFlag(a, flag);
            Assert.Equal(1500000, Money(a));
            b.Send(EMsgNetClient.requestClanFlag, new MsgClientRequestClanFlag { clanId = clan.id });
            MsgServerClanFlag served = b.Wait<MsgServerClanFlag>(EMsgNetServer.clanFlag);
            // Bob gets back exactly the four bytes, including 250, which lies above the signed
            // byte range.
            Assert.Equal(flag, served.flag);

            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.clanUpgrade });
            // The upgrade costs 1,000,000, leaving 500,000, and raises the member limit from 2 to
            // 3. WaitFor skips clan messages that still show 2.
            Assert.Equal(500000, Money(a));
            Assert.Equal(3, a.WaitFor<MsgServerClan>(EMsgNetServer.clan, m => m.clan.maxUserCount != 2).clan.maxUserCount);
            a.Send(EMsgNetClient.renameClan, new MsgClientRenameClan { name = "Gamma" });
            // The rename takes the last 500,000.
            Assert.Equal(0, Money(a));
            Assert.Equal("Gamma", a.WaitFor<MsgServerClan>(EMsgNetServer.clan, m => m.clan.name != "Alpha").clan.name);

            a.Send(EMsgNetClient.clanDeleteUser, new MsgClientClanDeleteUser { deleteUserId = bob.id }); // an officer stays
            a.Send(EMsgNetClient.clanSetRole, new MsgClientClanSetRole { userRoleId = bob.id, role = ClanRole.user });
            // The first delete leaves Bob in place, so users[1] is still Bob, now with the user
            // role.
            Assert.Equal(ClanRole.user, a.Wait<MsgServerClan>(EMsgNetServer.clan).clan.users[1].role);
            a.Send(EMsgNetClient.clanDeleteUser, new MsgClientClanDeleteUser { deleteUserId = bob.id });
            // With Bob in the user role the delete goes through, leaving Alice alone.
            Assert.Single(a.Wait<MsgServerClan>(EMsgNetServer.clan).clan.users);
            a.Send(EMsgNetClient.clanInvite, new MsgClientClanInvite { inviteId = bob.id }); // B is out: may be invited again
            Assert.Equal(clan.id, b.Wait<MsgServerClanInvite>(EMsgNetServer.clanInvite).clanId);
            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.clanExit });
            // After the leader leaves, the clan message carries null.
            Assert.Null(a.Wait<MsgServerClan>(EMsgNetServer.clan).clan);
        }

        // A's clan (seeded with clan points) researches a clan tech and buys trading; A buys a terminal place
        // with terminal chips, lists oil for cytoplasm, lists and takes back a stone; B finds the terminal and
        // buys the oil; the price waits in A's terminal storage.
        [Fact]
        public void ClanTradingTerminalSellsToAnotherPlayer()
        {
            using ServerProcess server = new ServerProcess();
            // This is filled by the seed callback and read by the Clan below, so SeedUser must run
            // the callback before it returns.
            uint aliceId = 0;
            server.SeedUser("Alice", "11111", (user, unit) =>
            {
                aliceId = user.id;
                user.clanId = 1;
                user.Inventory.items.Add(new Item(4, 1, 0)); // in her storage
                // These go in at the front: 5 of item 17, 10 of item 346 and 7 of item 191, so
                // Money starts at 7.
                unit.Inventory.items.InsertRange(0, new[] { new Item(17, 5, 0), new Item(346, 10, 0), new Item(191, 7, 0) });
            });
            // Bob starts with 100 of item 191, enough for the 50 price.
            server.SeedUser("Bob", "22222", (user, unit) => unit.Inventory.items.Insert(0, new Item(191, 100, 0)));
            Clan seeded = new Clan { id = 1, name = "Traders", clanPoint = 700, maxUserCount = 2 };
            seeded.users.Add(new ClanUser { userId = aliceId, role = ClanRole.leader });
            // The file is written before Start, so the server loads this clan with 700 points and
            // Alice as leader.
            File.WriteAllText(Path.Combine(server.dir, "data/game/clans.json"),
                JsonConvert.SerializeObject(new ClanData { curId = 1, clans = { seeded } }));
            server.Start();
            using GameClient a = new GameClient(server.port), b = new GameClient(server.port);
            a.Login("Alice", "11111", out _);
            b.Login("Bob", "22222", out _);

            a.Send(EMsgNetClient.researchTechClan, new MsgClientResearchTechClan { tech = "clan_trading" });
            Clan clan = a.Wait<MsgServerClan>(EMsgNetServer.clan).clan;
            Assert.Contains("clan_trading", clan.tech);
            // The research costs 100 points, taking 700 to 600. Buying trading below costs 500,
            // leaving 100.
            Assert.Equal(600, clan.clanPoint);
            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.clanBuyTrading });
            clan = a.Wait<MsgServerClan>(EMsgNetServer.clan).clan;
            Assert.True(clan.isTrading);
            Assert.Equal(100, clan.clanPoint);

            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.buyTerminalPlace });
            Inventory inventory = UnitInventory(a);
            // The terminal place takes all 10 of item 346.
            Assert.Equal(0, inventory.GetItemCount(346));
            Assert.Empty(a.Wait<MsgServerTerminal>(EMsgNetServer.terminal).items);
            int oil = inventory.items.FindIndex(i => i.type == 17);
            a.Send(EMsgNetClient.terminalSetItem, new MsgClientTerminalSetItem { itemIndex = new List<int> { oil, oil }, // an index twice: refused
                costs = new List<ShopCost> { new ShopCost { itemId = 191, count = 30 } } });
            // Two costs in the same item are expected to merge into one cost of 30 + 20 = 50.
            a.Send(EMsgNetClient.terminalSetItem, new MsgClientTerminalSetItem { itemIndex = new List<int> { oil },
                costs = new List<ShopCost> { new ShopCost { itemId = 191, count = 30 }, new ShopCost { itemId = 191, count = 20 } } });
            // The inventory is fetched after the listing, so the index of item 191 comes from the
            // current item order.
            inventory = UnitInventory(a);
            TradingTerminalItem lot = Assert.Single(a.Wait<MsgServerTerminal>(EMsgNetServer.terminal).items);
            Assert.Equal(50, Assert.Single(lot.cost).count);
            // Lists the 7 of item 191 for 1 as a second lot. Taking it back by its id below
            // returns Money to 7.
            a.Send(EMsgNetClient.terminalSetItem, new MsgClientTerminalSetItem { itemIndex = new List<int> { inventory.items.FindIndex(i => i.type == 191) },
                costs = new List<ShopCost> { new ShopCost { itemId = 191, count = 1 } } });
            int second = a.Wait<MsgServerTerminal>(EMsgNetServer.terminal).items[1].id;
            a.Send(EMsgNetClient.terminalRemoveItem, new MsgClientTerminalRemoveItem { itemIndex = second });
            Assert.Equal(7, Money(a));
            Assert.Single(a.Wait<MsgServerTerminal>(EMsgNetServer.terminal).items);

            b.Send(EMsgNetClient.requestTerminalList, new MsgClientRequestTerminalList());
            // The terminal list holds the seller's user id, and that id then opens her terminal.
            Assert.Contains(aliceId, b.Wait<MsgServerTerminalList>(EMsgNetServer.terminalList).shops);
            b.Send(EMsgNetClient.requestTerminal, new MsgClientRequestTerminal { userId = aliceId });
            Assert.Equal(lot.id, Assert.Single(b.Wait<MsgServerTerminal>(EMsgNetServer.terminal).items).id);
            b.Send(EMsgNetClient.terminalBuyItem, new MsgClientTerminalBuyItem { userTerminalId = aliceId, itemId = lot.id });
            Inventory bought = b.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.unit).inventory;
            // Bob pays 50 of his 100 and receives the 5 of item 17.
            Assert.Equal(50, bought.GetItemCount(191));
            Assert.Equal(5, bought.GetItemCount(17));
            Assert.Empty(b.Wait<MsgServerTerminal>(EMsgNetServer.terminal).items);

            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestTerminalStorage });
            // The price lands in Alice's terminal storage, not in her unit inventory.
            Assert.Equal(50, a.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.terminal).inventory.GetItemCount(191));

            // A takes the price out; after a clean stop and a restart the clan keeps its tech and trading, the storage stays empty
            a.Send(EMsgNetClient.moveItems, new MsgClientMoveItems { items = new List<int> { 0 },
                inventoryTypeSource = InventoryType.terminal, inventoryTypeTarget = InventoryType.unit, pos = new Vector2w() });
            // 7 + 50 = 57.
            Assert.Equal(57, Money(a));
            Assert.Empty(a.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.terminal).inventory.items);
            // The restart reloads the clan and the storage from disk, so the checks below show
            // that both were saved.
            server.Stop();
            server.Start();
            using GameClient a2 = new GameClient(server.port);
            a2.Login("Alice", "11111", out _);
            a2.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestClan });
            clan = a2.Wait<MsgServerClan>(EMsgNetServer.clan).clan;
            Assert.Contains("clan_trading", clan.tech);
            Assert.True(clan.isTrading);
            a2.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestTerminalStorage });
            // The storage was emptied before the stop, so it is expected to read 0 after the
            // reload.
            Assert.Equal(0, a2.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.terminal).inventory.GetItemCount(191));
        }

        // A shop block between A and B: A puts oil and stone up for cytoplasm and takes the stone back;
        // B with a trade scanner sees the shop and buys the oil, its price goes to the shop's storage, which A empties.
        [Fact]
        public void ShopSellsToAnotherPlayer()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedUser("Alice", "11111", (user, unit) =>
            {
                user.Inventory.items.Add(new Item(4, 1, 0)); // in her storage
                // Alice and Bob stand on either side of the shop cell at (37, 20).
                unit.pos = new Vector2w(36, 20);
                unit.AddItem(17, 5, 1e12);
                unit.AddItem(2, 3, 1e12);
            });
            server.SeedUser("Bob", "22222", (user, unit) =>
            {
                unit.pos = new Vector2w(38, 20);
                unit.AddItem(191, 100, 1e12);
                unit.AddItem(57, 1, 1e12);
            });
            server.SeedMap(map => // the shop between them on a strip of land
            {
                // A 3 by 1 strip of land starting at (36, 20) covers both players and the shop.
                MapJobWorld.Land(map, 36, 20, 3, 1);
                // The block of type 32 at the middle cell is the shop that every message below
                // names by position.
                map.AddBlock(new Vector2w(37, 20), 32, null);
            });
            server.Start();
            Vector2w shop = new Vector2w(37, 20);
            using GameClient a = new GameClient(server.port), b = new GameClient(server.port);
            Inventory inventory = a.Login("Alice", "11111", out _).Inventory;
            b.Login("Bob", "22222", out _);

            // The index comes from the login inventory, and the price is 20 of item 191.
            a.Send(EMsgNetClient.shopSetItem, new MsgClientShopSetItem { pos = shop, itemIndex = inventory.items.FindIndex(i => i.type == 17), priceType = 191, priceCount = 20 });
            inventory = UnitInventory(a);
            Assert.Equal(0, inventory.GetItemCount(17));
            // The index is looked up again in the inventory as it stands after the first listing.
            a.Send(EMsgNetClient.shopSetItem, new MsgClientShopSetItem { pos = shop, itemIndex = inventory.items.FindIndex(i => i.type == 2), priceType = 191, priceCount = 5 });
            Assert.Equal(0, UnitInventory(a).GetItemCount(2));
            // Index 1 is the second lot, item 2, and its 3 pieces return to Alice.
            a.Send(EMsgNetClient.shopRemoveItem, new MsgClientShopRemoveItem { pos = shop, itemIndex = 1 });
            Assert.Equal(3, UnitInventory(a).GetItemCount(2));

            b.Send(EMsgNetClient.requestShop, new MsgClientRequestShop { pos = shop });
            Shop seen = b.Wait<MsgServerShop>(EMsgNetServer.shop).shop;
            Assert.Equal(17, Assert.Single(seen.inventory).type);
            Assert.Equal(20, seen.price[0].count);
            b.Send(EMsgNetClient.shopBuyItem, new MsgClientShopBuyItem { pos = shop, itemIndex = 0 });
            inventory = b.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventory.GetItemCount(17) > 0).inventory; // (the scanner wears too)
            Assert.Equal(5, inventory.GetItemCount(17));
            // 100 − 20 = 80.
            Assert.Equal(80, inventory.GetItemCount(191));
            b.Send(EMsgNetClient.requestShop, new MsgClientRequestShop { pos = shop });
            seen = b.Wait<MsgServerShop>(EMsgNetServer.shop).shop;
            Assert.Empty(seen.inventory);
            // The 20 paid goes into the shop's storage, not to Alice.
            Assert.Equal(20, seen.storage.GetItemCount(191));

            // Index 0 of the shop storage is the 20 of item 191. Alice had none before, so Money
            // reads 20.
            a.Send(EMsgNetClient.moveItems, new MsgClientMoveItems { items = new List<int> { 0 },
                inventoryTypeSource = InventoryType.shop, inventoryTypeTarget = InventoryType.unit, pos = shop });
            Assert.Equal(20, Money(a));
            Assert.Empty(a.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.shop).inventory.items);
        }

        // The server starts 3 s before the end of the first year (month 11 -> 12, year 0 -> 1): the month gives the
        // month's top players their order points and resets the month's rating, the clans lose a tenth of their
        // rating, the half year frees the clan slots, and a player done with its missions gets new ones.
        [Fact]
        public void NewMonthAndYearRewardRatingsAndGiveMissions()
        {
            using ServerProcess server = new ServerProcess();
            uint aliceId = 0;
            server.SeedUser("Alice", "11111", (user, unit) =>
            {
                aliceId = user.id;
                user.clanId = 1;
                user.currentMission = 1000;
                user.missionMonth = 11;
            });
            Clan seeded = new Clan { id = 1, name = "Old", rating = 1000, maxUserCount = 2 };
            seeded.users.Add(new ClanUser { userId = aliceId, role = ClanRole.leader });
            // Positive i/5 and negative i%5 give all 25 pairs of the first five slot types. The
            // five slots with equal parts (i = 0, 6, 12, 18, 24) are blocked.
            for (int i = 0; i < 25; i++)
                seeded.slots.Add(new ClanSlot { positive = (ClanSlotType)(i / 5), negative = (ClanSlotType)(i % 5), isBlock = i / 5 == i % 5 });
            // Slot 1 (positive 0, negative 1) is unblocked and held by Alice, and the half-year
            // reset is expected to clear it to 0.
            seeded.slots[1].userId = aliceId;
            File.WriteAllText(Path.Combine(server.dir, "data/game/clans.json"),
                JsonConvert.SerializeObject(new ClanData { curId = 1, clans = { seeded } }));
            // Alice's month rating starts at 50. After the month it is expected at 0, with 10
            // order points.
            File.WriteAllText(Path.Combine(server.dir, "data/game/rating.json"), "{\"" + aliceId + "\":{\"rating\":50}}");
            string settings = Path.Combine(server.dir, "data/settings.json");
            JObject json = JObject.Parse(File.ReadAllText(settings));
            // The clock is set 3 seconds before the end of the first year, so both the month
            // change and the year change happen soon after the start.
            json["serverTime"] = GameConst.year - 3;
            File.WriteAllText(settings, json.ToString());
            server.Start();
            using GameClient a = new GameClient(server.port);
            a.Login("Alice", "11111", out _);
            // The mission message after login shows that the month change assigned one.
            Assert.NotNull(a.Wait<MsgServerMission>(EMsgNetServer.mission).mission);
            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestClan });
            Clan clan = a.Wait<MsgServerClan>(EMsgNetServer.clan).clan;
            // A tenth is taken off, so 1000 becomes 900.
            Assert.Equal(900, clan.rating);
            Assert.Equal(0u, clan.slots[1].userId);
            // The rating is read back from disk, so the month handling must already have saved
            // rating.json.
            ZRating.UserRating rating = JsonConvert.DeserializeObject<Dictionary<uint, ZRating.UserRating>>(
                File.ReadAllText(Path.Combine(server.dir, "data/game/rating.json")))[aliceId];
            Assert.Equal(0, rating.rating);
            Assert.Equal(10, rating.order);
        }

        // Alice's station 100500 (world.json) with its 8x8 map: an engine block with energy, a hyperdrive with a terminal chip,
        // given to her clan. Its game runs without errors and pays Alice's rating reward. Eve, of another clan, can neither
        // warp, move nor stop it. Moving it sets it flying (no warp meanwhile) until stopped; a warp takes a chip and puts it
        // far away. A clean stop saves the reward taken and the global users.
        [Fact]
        public void StationMovesStopsAndWarps()
        {
            using ServerProcess server = new ServerProcess();
            // The same object is changed by Alice's callback, which sets its owner, and is then
            // written to world.json.
            SpaceObject station = new SpaceObject { id = 100500, name = "Home", type = SpaceObjectType.station, landType = LandType.station,
                size = new Vector2w(8, 8), position = new Vector2d(0, 30000), starId = 1, clanId = 1 };
            // Filled by both callbacks and written after them, and curId 2 matches the highest
            // clan id.
            ClanData clans = new ClanData { curId = 2 };
            server.SeedUser("Eve", "33333", (user, unit) =>
            {
                // Eve starts on the station's map, next to Alice at (3, 3).
                user.mapId = station.id;
                user.clanId = 2;
                unit.pos = new Vector2w(4, 3);
                clans.clans.Add(new Clan { id = 2, name = "Others", maxUserCount = 2, users = { new ClanUser { userId = user.id, role = ClanRole.leader } } });
            });
            server.SeedUser("Alice", "11111", (user, unit) =>
            {
                station.userId = user.id;
                user.clanId = 1;
                clans.clans.Add(new Clan { id = 1, name = "Home", maxUserCount = 2, users = { new ClanUser { userId = user.id, role = ClanRole.leader } } });
                user.mapId = station.id;
                unit.pos = new Vector2w(3, 3);
                OreResources ore = new OreResources();
                ore.Init(new List<SpaceObjectResource>(), LandType.station);
                // A fresh 8 by 8 station map owned by Alice, saved under the same naming as the
                // data/maps/map1.dt checked in ServerStartTests.
                Map map = new Map(station.size, 0, 0f, LandType.station, ore, user.id);
                map.AddBlock(new Vector2w(6, 6), 30, null);
                // The block at (6, 6) gets 100 energy, so the station has something to move on.
                map.Cells[6, 6].energy = 100;
                map.AddBlock(new Vector2w(6, 1), 141, null);
                // The block at (6, 1) gets one item 346 in its container, and the warp later takes
                // it.
                map.Cells[6, 1].containerInventory.AddItem(new Item(346, 1, 0));
                Directory.CreateDirectory("data/maps");
                Directory.CreateDirectory("data/map_info");
                map.Save(station.id, "data/maps/map" + station.id + ".dt", 0);
            });
            // Written after the seeding, so station.userId already holds Alice's id.
            File.WriteAllText(Path.Combine(server.dir, "data/world/world.json"), JsonConvert.SerializeObject(new { stations = new[] { station } }));
            File.WriteAllText(Path.Combine(server.dir, "data/game/clans.json"), JsonConvert.SerializeObject(clans));
            // Alice's reward of 100 is expected to arrive in her storage and to read 0 after the
            // stop.
            File.WriteAllText(Path.Combine(server.dir, "data/game/rating.json"), "{\"" + station.userId + "\":{\"reward\":100}}");
            server.Start();
            using GameClient a = new GameClient(server.port);
            a.Login("Alice", "11111", out _);
            // the station's game gives the rating reward (0.7 s in) after its oxygen update (0.4 s), which finds no oxygen map to read
            a.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.storage && m.inventory.GetItemCount(224) == 100);
            // The server output is checked right after the reward, so errors from the station's
            // game in its first second fail here.
            Assert.DoesNotContain("Error in game", server.Output);

            using GameClient e = new GameClient(server.port);
            e.Login("Eve", "33333", out _);
            // Eve is in clan 2 and the station belongs to clan 1, so both requests are expected to
            // change nothing.
            e.Send(EMsgNetClient.stationWarp, new MsgClientStationWarp { pos = new Vector2d(50000, 30000) });
            e.Send(EMsgNetClient.stationMove, new MsgClientStationMove { pos = new Vector2d(0, 30100) });
            EveDone(e);
            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestSpaceObject });
            SpaceObject still = a.Wait<MsgServerSpaceObject>(EMsgNetServer.spaceObject).spaceObject;
            // The tuple checks star, x and speed together: still star 1, x of 0, and no motion.
            Assert.Equal((1u, 0d, 0d), (still.starId, still.position.x, still.velocity.Lenght()));

            a.Send(EMsgNetClient.stationMove, new MsgClientStationMove { pos = new Vector2d(0, 30100) });
            // The warp sent while the station is moving is expected to be ignored, so x stays 0
            // while the y velocity points toward 30100.
            a.Send(EMsgNetClient.stationWarp, new MsgClientStationWarp { pos = new Vector2d(50000, 30000) });
            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestSpaceObject });
            SpaceObject moving = a.Wait<MsgServerSpaceObject>(EMsgNetServer.spaceObject).spaceObject;
            Assert.True(moving.velocity.y > 0);
            Assert.Equal(0, moving.position.x);
            // Eve's stop is expected to be ignored, and the station is still moving afterwards.
            e.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.stopStation });
            EveDone(e);
            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestSpaceObject });
            Assert.True(a.Wait<MsgServerSpaceObject>(EMsgNetServer.spaceObject).spaceObject.velocity.y > 0);
            a.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.stopStation });
            Assert.Equal(0, a.Wait<MsgServerSpaceObject>(EMsgNetServer.spaceObject).spaceObject.velocity.Lenght());

            a.Send(EMsgNetClient.stationWarp, new MsgClientStationWarp { pos = new Vector2d(50000, 30000) });
            // A warp sends the star list before the station's new state.
            Assert.NotEmpty(a.Wait<MsgServerStars>(EMsgNetServer.stars).list);
            SpaceObject warped = a.Wait<MsgServerSpaceObject>(EMsgNetServer.spaceObject).spaceObject;
            // Either the station left star 1, or it stayed in that star and sits at the requested
            // x of 50000.
            Assert.True(warped.starId != 1 || warped.position.x == 50000);

            // a clean stop keeps the reward taken and the global users
            server.Stop();
            // A clean Stop must write the taken reward back as 0.
            Assert.Equal(0, JsonConvert.DeserializeObject<Dictionary<uint, ZRating.UserRating>>(
                File.ReadAllText(Path.Combine(server.dir, "data/game/rating.json")))[station.userId].reward);
            Assert.Contains("\"" + station.userId + "\"", File.ReadAllText(Path.Combine(server.dir, "data/game/global_users.json")));
        }
    }
}
