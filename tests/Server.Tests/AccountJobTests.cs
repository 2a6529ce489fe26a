/*
 * Drives a real server process through TCP game clients to check accounts and moderation: login
 * codes, a pass that leads back to its account across a restart, chat relay and spam autoban,
 * role-gated commands, name lookups, address blocking and operator control files. Each test seeds
 * users into a fresh ServerProcess before Start, logs clients in, then asserts on the typed
 * replies that Wait returns. Where the server sends no reply, the test matches a line of the
 * server's console output with WaitOutput instead. Barrier relies on the game manager answering
 * one client's messages in order.
 */
using System;
using System.IO;
using Lidgren.Network;
using Newtonsoft.Json;
using Xunit;
using ZData;

namespace Server.Tests
{
    public class AccountJobTests
    {
        // The game manager answers in the order it gets a client's messages: after this, the earlier ones are done.
        static void Barrier(GameClient client)
        {
            // The map-name request is used only for its answer; what it says is ignored.
            client.Send(EMsgNetClient.requestMapName, new MsgClientRequestPlanetName { mapId = 1 });
            client.Wait<MsgServerMapName>(EMsgNetServer.mapName);
        }

        /// <summary>
        /// Defaults send to the channel; for a private message, chatId is the recipient's user id,
        /// and the recipient sees the sender's id there.
        /// </summary>
        static void Say(GameClient client, string text, bool isChannel = true, uint chatId = 0)
        {
            client.Send(EMsgNetClient.chat, new MsgClientChat { isChannel = isChannel, chatId = chatId, text = text });
        }

        // A wrong code loads nobody; a player sets a pass (unique), and after a restart a new client gets nothing
        // for an unknown pass, and the account's name and code by the pass and logs in with them; the same account
        // a second time is refused.
        [Fact]
        public void PassLeadsBackToTheAccountAndALoginIsOnce()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedPlayer("Alice", "11111", u => { });
            server.SeedPlayer("Bob", "22222", u => { });
            server.Start();
            UserData alice;
            using (GameClient a = new GameClient(server.port))
            using (GameClient b = new GameClient(server.port))
            {
                // A wrong code gets no reply message, so the failure shows only in the server's
                // console output, waited for up to 10 s.
                a.Send(EMsgNetClient.loginCode, new MsgClientLoginCode { name = "Alice", code = "99999" });
                server.WaitOutput("Login failed: name=Alice", 10000);
                a.Login("Alice", "11111", out alice);
                a.Send(EMsgNetClient.pass, new MsgClientPass { pass = "swordfish" });
                // Setting a free pass echoes it back in MsgServerPass.
                Assert.Equal("swordfish", a.Wait<MsgServerPass>(EMsgNetServer.pass).pass);
                b.Login("Bob", "22222", out _);
                b.Send(EMsgNetClient.pass, new MsgClientPass { pass = "swordfish" });
                // Bob asks for the pass Alice already holds and gets an empty string: that is how
                // a taken pass is refused.
                Assert.Equal("", b.Wait<MsgServerPass>(EMsgNetServer.pass).pass);
            }
            // Stopping and restarting on the same directory makes the rest of the test depend on
            // the pass having been stored.
            server.Stop();

            server.Start();
            using GameClient c = new GameClient(server.port);
            // A client that has not logged in can still send a pass; an unknown one is answered
            // with an empty string.
            c.Send(EMsgNetClient.pass, new MsgClientPass { pass = "unknown" });
            Assert.Equal("", c.Wait<MsgServerPass>(EMsgNetServer.pass).pass);
            c.Send(EMsgNetClient.pass, new MsgClientPass { pass = "swordfish" });
            // A known pass comes back as "name\ncode", which splits into the two login fields,
            // here ["Alice", "11111"].
            string[] account = c.Wait<MsgServerPass>(EMsgNetServer.pass).pass.Split('\n');
            Assert.Equal(new[] { "Alice", "11111" }, account);
            c.Login(account[0], account[1], out UserData again);
            // The same id shows the pass led back to the existing account and did not create a new
            // one.
            Assert.Equal(alice.id, again.id);

            using GameClient d = new GameClient(server.port);
            // c is still logged in as Alice, so this correct code is refused; the refusal is seen
            // only in the console output.
            d.Send(EMsgNetClient.loginCode, new MsgClientLoginCode { name = "Alice", code = "11111" });
            server.WaitOutput("Double login; user name=Alice", 10000);
        }

        // A channel message and a private one reach the other player; three messages within 1.5 s autoban
        // the sender: everyone is told, and the third message is dropped.
        [Fact]
        public void ChatReachesPlayersAndSpamIsAutobanned()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedPlayer("Alice", "11111", u => { });
            server.SeedPlayer("Bob", "22222", u => { });
            server.Start();
            using GameClient a = new GameClient(server.port);
            using GameClient b = new GameClient(server.port);
            a.Login("Alice", "11111", out UserData alice);
            b.Login("Bob", "22222", out UserData bob);

            Say(a, "hello");
            MsgServerChat chat = b.Wait<MsgServerChat>(EMsgNetServer.chat);
            Assert.Equal(("Alice", "hello", true), (chat.userName, chat.text, chat.isChannel));
            Say(a, "psst", false, bob.id);
            chat = b.Wait<MsgServerChat>(EMsgNetServer.chat);
            Assert.Equal(("psst", false, alice.id), (chat.text, chat.isChannel, chat.chatId));

            // This is Alice's third message after "hello" and "psst". The test assumes all three
            // arrive within the 1.5 s window, so this one triggers the autoban.
            Say(a, "spam");
            chat = b.Wait<MsgServerChat>(EMsgNetServer.chat);
            Assert.Equal(("Server", "Autoban: Alice"), (chat.userName, chat.text));
            // The next chat b receives after the notice is "next", so "spam" was never relayed.
            Say(b, "next");
            Assert.Equal("next", b.Wait<MsgServerChat>(EMsgNetServer.chat).text);
        }

        // chatBan/chatUnBan/setRole/blockUser and the server test phrase from a plain user change nothing; from an admin
        // they work (the phrase, which loads the world's planets, is not tried).
        [Fact]
        public void ModerationNeedsTheRole()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedUser("Admin", "11111", (u, unit) => u.role = UserRole.admin);
            foreach (string name in new[] { "Bob", "Carol", "Dave" }) server.SeedPlayer(name, "11111", u => { });
            server.Start();
            using GameClient admin = new GameClient(server.port);
            using GameClient bob = new GameClient(server.port);
            using GameClient carol = new GameClient(server.port);
            using GameClient dave = new GameClient(server.port);
            admin.Login("Admin", "11111", out _);
            bob.Login("Bob", "11111", out _);
            carol.Login("Carol", "11111", out UserData carolUser);
            dave.Login("Dave", "11111", out UserData daveUser);

            // Bob, a plain user, tries every moderation command on Carol plus the test phrase;
            // Barrier makes sure all of them are processed before Carol's checks run.
            bob.Send(EMsgNetClient.chatBan, new MsgClientChatBan { indexBan = 0, userId = carolUser.id });
            bob.Send(EMsgNetClient.setRole, new MsgClientSetRole { userId = carolUser.id, role = UserRole.moderator });
            bob.Send(EMsgNetClient.blockUser, new MsgClientBlockUser { userId = carolUser.id });
            Say(bob, "asdlhbfbsdlanjiirmjdudmhljeel", false, 0);
            Barrier(bob);
            // Carol's message reaching the admin shows Bob's ban did not apply; her name lookup
            // below shows his block did not either.
            Say(carol, "c1");
            Assert.Equal("c1", admin.Wait<MsgServerChat>(EMsgNetServer.chat).text);
            carol.Send(EMsgNetClient.requestUserName, new MsgClientRequestUserName { user = daveUser.id });
            Assert.Equal("Dave", carol.Wait<MsgServerUserName>(EMsgNetServer.userName).name);
            admin.Send(EMsgNetClient.setRole, new MsgClientSetRole { userId = carolUser.id, role = UserRole.master });
            // The admin's role change reaches Carol as a user update carrying the new role.
            Assert.Equal(UserRole.master, carol.Wait<MsgServerUser>(EMsgNetServer.user).user.role);

            admin.Send(EMsgNetClient.chatBan, new MsgClientChatBan { indexBan = 0, userId = daveUser.id });
            Barrier(admin);
            Say(dave, "d1");
            // Barrier on Dave makes sure "d1" is handled while the ban is still in force, before
            // the unban is sent.
            Barrier(dave);
            admin.Send(EMsgNetClient.chatUnBan, new MsgClientChatUnBan { userId = daveUser.id });
            Barrier(admin);
            Say(dave, "d2");
            // The first chat the admin gets is "d2", so "d1" was dropped during the ban.
            Assert.Equal("d2", admin.Wait<MsgServerChat>(EMsgNetServer.chat).text);

            admin.Send(EMsgNetClient.blockUser, new MsgClientBlockUser { userId = daveUser.id });
            Barrier(admin);
            dave.Send(EMsgNetClient.requestUserName, new MsgClientRequestUserName { user = carolUser.id });
            // Barrier on Dave makes sure his name request was processed. Carol's later answer then
            // proves the game reached it, so the 1 s timeout means no reply and not a slow one.
            Barrier(dave);
            carol.Send(EMsgNetClient.requestUserName, new MsgClientRequestUserName { user = daveUser.id });
            carol.Wait<MsgServerUserName>(EMsgNetServer.userName); // the game took Dave's request before this one
            Assert.Throws<TimeoutException>(() => dave.Wait<MsgServerUserName>(EMsgNetServer.userName, 1000));

            server.Stop(); // only the start planet's game ran
            // Exactly one .dt map file after Stop shows that Bob's test phrase did not load the
            // other planets.
            Assert.Single(Directory.GetFiles(Path.Combine(server.dir, "data/maps"), "*.dt"));
        }

        // Names by id (a user online or only in the database, a planet, a star, a clan); userInfo; getUnitInfo
        // shows another unit's species to a player holding the analyzer (item 281).
        [Fact]
        public void NamesAndUnitInfo()
        {
            using ServerProcess server = new ServerProcess();
            Directory.CreateDirectory(Path.Combine(server.dir, "data/game"));
            // Clan 7 named "Wolves" is written before Start so that the clan-name request for id 7
            // can resolve it.
            File.WriteAllText(Path.Combine(server.dir, "data/game/clans.json"), "{\"curId\":7,\"clans\":[{\"id\":7,\"name\":\"Wolves\"}]}");
            server.SeedPlayer("Alice", "11111", u =>
            {
                u.Inventory.items.Add(new Item(281, 1, 0) { durability = 100 });
                // items[^1] is the item just added, so that item is the one equipped.
                u.Inventory.Equip(u.Inventory.items[^1]);
            });
            server.SeedPlayer("Bob", "22222", u => { });
            // Carol never logs in, so her name must come from stored user data, not from an online
            // session.
            uint carolId = server.SeedUser("Carol", "33333", (u, unit) => { }).id;
            server.Start();
            using GameClient a = new GameClient(server.port);
            using GameClient b = new GameClient(server.port);
            a.Login("Alice", "11111", out UserData alice);
            // Login returns Bob's unit; its id and speciesId are what Alice's getUnitInfo is
            // checked against.
            Unit bobUnit = b.Login("Bob", "22222", out UserData bob);

            a.Send(EMsgNetClient.requestUserName, new MsgClientRequestUserName { user = bob.id });
            Assert.Equal("Bob", a.Wait<MsgServerUserName>(EMsgNetServer.userName).name);
            a.Send(EMsgNetClient.requestUserName, new MsgClientRequestUserName { user = carolId });
            MsgServerUserName offline = a.Wait<MsgServerUserName>(EMsgNetServer.userName);
            Assert.Equal((carolId, "Carol"), (offline.user, offline.name));
            a.Send(EMsgNetClient.requestMapName, new MsgClientRequestPlanetName { mapId = 1 });
            MsgServerMapName map = a.Wait<MsgServerMapName>(EMsgNetServer.mapName);
            Assert.Equal(1u, map.mapId);
            Assert.NotEmpty(map.name);
            a.Send(EMsgNetClient.requestStarName, new MsgClientRequestStarName { starId = 1 });
            MsgServerStarName star = a.Wait<MsgServerStarName>(EMsgNetServer.starName);
            Assert.Equal(1u, star.starId);
            Assert.NotEmpty(star.name);
            a.Send(EMsgNetClient.requestClanName, new MsgClientRequestClanName { clanId = 7 });
            Assert.Equal("Wolves", a.Wait<MsgServerClanName>(EMsgNetServer.clanName).name);

            b.Send(EMsgNetClient.getUnitInfo, new MsgClientGetUnitInfo { targetUnitId = alice.unitId });
            // Bob holds no analyzer; the barrier ensures his request was handled, so the timeout
            // at the end means he got no species reply.
            Barrier(b);
            // userInfo expects no answer; it is sent just before Alice's getUnitInfo, whose reply
            // still arrives.
            a.Send(EMsgNetClient.userInfo, new MsgClientUserInfo { screenSize = new Vector2w { x = 800, y = 600 }, country = "NZ", videoCard = "gpu" });
            a.Send(EMsgNetClient.getUnitInfo, new MsgClientGetUnitInfo { targetUnitId = bobUnit.id });
            Assert.Equal(bobUnit.speciesId, a.Wait<MsgServerSpecies>(EMsgNetServer.species).species.id);
            Assert.Throws<TimeoutException>(() => b.Wait<MsgServerSpecies>(EMsgNetServer.species, 1000));
        }

        // With data/block_ip.txt a second player from the same address is disconnected at login.
        [Fact]
        public void BlockIpRefusesASecondPlayerFromTheSameAddress()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedPlayer("Alice", "11111", u => { });
            server.SeedPlayer("Bob", "22222", u => { });
            // The file only has to exist; its content is empty.
            File.WriteAllText(Path.Combine(server.dir, "data/block_ip.txt"), "");
            server.Start();
            using GameClient a = new GameClient(server.port);
            a.Login("Alice", "11111", out _);

            // A raw NetClient is used because the expected outcome is a closed connection, not a
            // reply; the login is written by hand as an int message type followed by the JSON
            // text.
            NetClient b = new NetClient();
            b.Connect("127.0.0.1", server.port);
            NetOutgoingMessage msg = b.CreateMessage();
            msg.Write((int)EMsgNetClient.loginCode);
            msg.Write(JsonConvert.SerializeObject(new MsgClientLoginCode { name = "Bob", code = "22222" }));
            b.SendMessage(msg);
            // The reader thread enqueues a StatusChanged message when the connection closes. A
            // Data message arriving first would fail the type check.
            NetIncomingMessage got = b.WaitMessage(30000);
            Assert.NotNull(got);
            Assert.Equal(NetIncomingMessageType.StatusChanged, got.MessageType);
        }

        // data/save_map.txt writes the map image; exit5.txt/exit1.txt announce the stop to the players online
        // and to those who come later; exit.txt then stops at once.
        [Fact]
        public void OperatorFilesSaveTheMapImageAndAnnounceTheStop()
        {
            using ServerProcess server = new ServerProcess();
            server.SeedPlayer("Alice", "11111", u => { });
            server.SeedPlayer("Bob", "22222", u => { });
            // The trigger file is created before Start.
            File.WriteAllText(Path.Combine(server.dir, "data/save_map.txt"), "");
            server.Start();
            string image = Path.Combine(server.dir, "data/maps/map1_0.png");
            // Until polls for the image file for up to 30 s; the trigger file is expected to be
            // deleted once the image is written.
            TestWorld.Until(() => File.Exists(image), image, 30000);
            Assert.False(File.Exists(Path.Combine(server.dir, "data/save_map.txt")));

            using GameClient a = new GameClient(server.port);
            a.Login("Alice", "11111", out _);
            File.WriteAllText(Path.Combine(server.dir, "exit5.txt"), "");
            // exit5.txt announces 300 s and exit1.txt announces 60 s; each file brings one stop
            // message to the client already online.
            Assert.Equal(300f, a.Wait<MsgServerStop>(EMsgNetServer.stop).time);
            File.WriteAllText(Path.Combine(server.dir, "exit1.txt"), "");
            Assert.Equal(60f, a.Wait<MsgServerStop>(EMsgNetServer.stop).time);
            using GameClient b = new GameClient(server.port);
            b.Send(EMsgNetClient.loginCode, new MsgClientLoginCode { name = "Bob", code = "22222" });
            // Bob sends a login after exit1.txt and is told the remaining time. Part of the minute
            // has passed by then, hence a range rather than exactly 60.
            Assert.InRange(b.Wait<MsgServerStop>(EMsgNetServer.stop).time, 1f, 60f);
            server.Stop();
        }
    }
}
