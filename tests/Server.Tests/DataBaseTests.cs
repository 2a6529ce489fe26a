/*
 * Runs the database thread inside the test process and talks to it only through the gameToDataBase
 * and dataBaseToGame queues. Each test gets a fresh thread. Restart stops it and starts a new one,
 * so whatever a test reads after a restart must come from what the database stored. Both queues
 * are emptied first, so leftovers from earlier tests can't be taken as answers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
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

        public DataBaseTests()
        {
            TestWorld.Enter();
            Data.threads.gameToDataBase.GetWork();
            Data.threads.dataBaseToGame.GetWork();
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
            // Fails the test if the thread has not ended within 10 seconds.
            Assert.True(thread.Join(10000), "database thread did not stop");
        }

        void Restart()
        {
            Stop();
            Start();
        }

        // Sends a request; returns the database's first answer of type T.
        static T Ask<T>(MsgGame request) where T : class
        {
            // Answers are gathered across polls, and every answer of another type is dropped.
            Data.threads.gameToDataBase.Add(request);
            List<object> got = new List<object>();
            TestWorld.Until(() =>
            {
                if (Data.threads.dataBaseToGame.ToWorkFast()) got.AddRange(Data.threads.dataBaseToGame.GetWork());
                return got.Exists(o => o is T);
            }, typeof(T).Name);
            return got.Find(o => o is T) as T;
        }

        static MsgGameLoadUser Login(string name, string code) =>
            Ask<MsgGameLoadUser>(new MsgGameLoginUserCode(0, 0, name, code, null, null));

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
            // Saved without waiting for an answer, with the restart following at once, so the save
            // must be handled before the thread stops.
            Data.threads.gameToDataBase.Add(new MsgGameSaveUnitList(0, 7, bots));
            Restart();

            // The bots come back for map 7 in the order saved, with their positions, genders and
            // species; map 8 has none.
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
                // Three ids per run come from the current database instance; a repeat makes Add
                // return false and fails the test.
                for (int i = 0; i < 3; i++) Assert.True(unitIds.Add(ServerDataBase.dataBasePointer.data.CreateUnitId()));
                // An empty name and code give a new user, whose user id and unit id must both be
                // new.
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

    }
}
