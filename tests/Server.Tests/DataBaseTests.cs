using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lidgren.Network;
using Xunit;
using ZData;
using ZServer;
using ZServer.Game;
using ZServer.Game.Global;

namespace Server.Tests
{
    // The database thread (ServerDataBase) in-process, spoken to through its channels as the games do.
    public class DataBaseTests : IDisposable
    {
        ServerDataBase dataBase;
        Thread thread;

        // Records what the database sends to a client (MsgGamePass).
        class NetUser : INetUser
        {
            public readonly List<MsgNetServer> sent = new List<MsgNetServer>();
            public void SendMsg(MsgNetServer msg) => SendMsg(msg, null);
            public void SendMsg(MsgNetServer msg, NetConnection address) { lock (sent) sent.Add(msg); }
            public void UnloadUser(uint userId) { }
            public int GetPort() => 0;
            public void GameMsg(MsgGame msg) { }
        }

        public DataBaseTests()
        {
            TestWorld.Enter();
            Data.t.gameToDataBase.GetWork();
            Data.t.dataBaseToGame.GetWork();
            Start();
        }

        public void Dispose()
        {
            Stop();
        }

        void Start()
        {
            dataBase = new ServerDataBase(1, "DataBase");
            thread = new Thread(dataBase.Run);
            thread.Start();
        }

        void Stop()
        {
            dataBase.Terminate();
            Assert.True(thread.Join(10000), "database thread did not stop");
        }

        void Restart()
        {
            Stop();
            Start();
        }

        static void Until(Func<bool> condition, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < 10000, "timeout: " + what);
                Thread.Sleep(5);
            }
        }

        // Sends a request; returns everything the database answered up to its first answer of type T.
        static List<object> AnswersUntil<T>(MsgGame request)
        {
            Data.t.gameToDataBase.Add(request);
            List<object> got = new List<object>();
            Until(() =>
            {
                if (Data.t.dataBaseToGame.ToWorkFast()) got.AddRange(Data.t.dataBaseToGame.GetWork());
                return got.Exists(o => o is T);
            }, typeof(T).Name);
            return got;
        }

        static T Ask<T>(MsgGame request) where T : class => AnswersUntil<T>(request).Find(o => o is T) as T;

        static MsgGameLoadUser Login(string name, string code) =>
            Ask<MsgGameLoadUser>(new MsgGameLoginUserCode(0, 0, name, code, null, null));

        // A new user, named by its client as ZGame.SetUserName does.
        static User NamedUser(string name, string code)
        {
            User user = Login("", "").user;
            user.name = name;
            user.code = code;
            Data.t.gameToDataBase.Add(new MsgGameSaveUser(user.id, user.mapId, user));
            return user;
        }

        [Fact]
        public void NewUserIsSavedAndLogsInAgainByNameAndCodeAfterRestart()
        {
            MsgGameLoadUser created = Login("", "");
            User user = created.user;
            Assert.NotEqual(0u, user.id);
            Assert.Equal(SpaceGameInfo.data.startMapId, user.mapId);
            Assert.Equal(user.unitId, created.unit.id);
            Assert.Equal(user.id, created.unit.userId);
            Assert.Equal(user.mapId, created.unit.mapId);

            Restart();
            Assert.Equal(user.id, Ask<MsgGameLoadUnit>(new MsgGameGetUnit(user.id, user.unitId)).unit.userId);

            user.name = "Ace";
            user.code = "12345";
            Data.t.gameToDataBase.Add(new MsgGameSaveUser(user.id, user.mapId, user));
            created.unit.pos = new Vector2w(12, 34);
            Data.t.gameToDataBase.Add(new MsgGameSaveUnit(user.id, user.mapId, created.unit));
            Restart();

            MsgGameLoadUser again = Login("Ace", "12345");
            Assert.Equal(user.id, again.Id);
            Assert.Equal(user.id, again.user.id);
            Assert.Equal("Ace", again.user.name);
            Assert.Equal(user.mapId, again.user.mapId);
            Assert.Equal(user.unitId, again.unit.id);
            Assert.Equal(12, again.unit.pos.x);
            Assert.Equal(34, again.unit.pos.y);
        }

        [Fact]
        public void WrongCodeLoadsNobody()
        {
            User user = NamedUser("Ace", "12345");
            // the name request is answered after the logins: everything they answered has arrived by then
            Data.t.gameToDataBase.Add(new MsgGameLoginUserCode(0, 0, "Ace", "99999", null, null));
            Data.t.gameToDataBase.Add(new MsgGameLoginUserCode(0, 0, "Ace", "", null, null));
            List<object> got = AnswersUntil<MsgGameRequestUserName>(new MsgGameRequestUserName(0, 0, user.id));
            Assert.DoesNotContain(got, o => o is MsgGameLoadUser);
        }

        [Fact]
        public void MapBotsSavedWithTheListComeBackAfterRestart()
        {
            Species species = ZSpeciesManager.GetWildSpecies()[0];
            List<Unit> bots = new List<Unit>();
            for (int i = 0; i < 2; i++)
            {
                Unit bot = new Unit
                {
                    id = dataBase.data.CreateUnitId(), mapId = 7, speciesId = species.id, species = species,
                    gender = i, isGrown = true, life = 100 + i, pos = new Vector2w(5 + i, 9)
                };
                bot.PostInit();
                bots.Add(bot);
            }
            Data.t.gameToDataBase.Add(new MsgGameSaveUnitList(0, 7, bots));
            Restart();

            MsgGameLoadUnits loaded = Ask<MsgGameLoadUnits>(new MsgGameLoadAllBots(0, 7, 7));
            Assert.Equal(7u, loaded.MapId);
            Assert.Equal(bots.ConvertAll(b => b.id), loaded.units.ConvertAll(b => b.id));
            Assert.Equal(new[] { 5, 6 }, loaded.units.ConvertAll(b => (int)b.pos.x));
            Assert.Equal(new[] { 0, 1 }, loaded.units.ConvertAll(b => b.gender));
            Assert.All(loaded.units, b => Assert.Equal(species.id, b.species.id));
            Assert.Empty(Ask<MsgGameLoadUnits>(new MsgGameLoadAllBots(0, 8, 8)).units);
        }

        [Fact]
        public void UnitAndUserIdsNeverRepeatAcrossRestarts()
        {
            HashSet<ulong> unitIds = new HashSet<ulong>();
            HashSet<uint> userIds = new HashSet<uint>();
            for (int run = 0; run < 3; run++)
            {
                for (int i = 0; i < 3; i++) Assert.True(unitIds.Add(ServerDataBase.dataBasePointer.data.CreateUnitId()));
                MsgGameLoadUser created = Login("", "");
                Assert.True(userIds.Add(created.user.id));
                Assert.True(unitIds.Add(created.unit.id));
                if (run == 1)
                {
                    // a server killed now: the store as the files leave it hands out no id already given
                    ZServer.Game.DataBase.GameDataBase killed = new ZServer.Game.DataBase.GameDataBase();
                    killed.Load();
                    Assert.True(unitIds.Add(killed.CreateUnitId()));
                }
                Restart();
            }
        }

        // Logged in: sets the pass (unique among users); not logged in: the pass gives "name\ncode".
        [Fact]
        public void PassIsSetOnceAndLeadsBackToTheAccount()
        {
            User ace = NamedUser("Ace", "12345");
            User bob = NamedUser("Bob", "54321");
            NetUser net = new NetUser();
            string Pass(uint userId, string pass)
            {
                int count;
                lock (net.sent) count = net.sent.Count;
                Data.t.gameToDataBase.Add(new MsgGamePass(userId, pass, null, net));
                MsgServerPass answer = null;
                Until(() =>
                {
                    lock (net.sent) answer = net.sent.Count > count ? (MsgServerPass)net.sent[count] : null;
                    return answer != null;
                }, "MsgServerPass");
                Assert.Equal(userId, answer.id);
                return answer.pass;
            }

            Assert.Equal("swordfish", Pass(ace.id, "swordfish"));
            Assert.Equal("", Pass(bob.id, "swordfish"));
            Restart();
            Assert.Equal("Ace\n12345", Pass(0, "swordfish"));
            Assert.Equal("", Pass(0, "unknown"));
        }

        [Fact]
        public void RequestUserNameAnswersTheName()
        {
            User user = NamedUser("Ace", "12345");
            MsgGameRequestUserName answer = Ask<MsgGameRequestUserName>(new MsgGameRequestUserName(3, 9, user.id));
            Assert.Equal("Ace", answer.name);
            Assert.Equal(user.id, answer.user);
            Assert.Equal(9u, answer.MapId);
        }
    }
}
