/*
 * Checks that the world builds the same start star on each load and that station changes and map
 * resizes persist. The constructor gives each test a fresh temporary working directory, so
 * relative paths such as "data/maps/..." resolve there. LoadWorld rebuilds a ZWorld from disk, and
 * tests call it again to see what was saved. Changing the process-wide current directory works
 * only because test parallelization is disabled for the assembly.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Xunit;
using ZData;
using ZServer.Game;
using ZServer.Game.Global;

namespace Server.Tests
{
    // The world and its game threads, loaded in a fresh working directory as Program.Main and ZGameManager do.
    public class WorldTests
    {
        public WorldTests()
        {
            TestWorld.Enter();
            FrameTests.Drain();
        }

        // as ZGameManager.LoadWorld
        static ZWorld LoadWorld()
        {
            // Each cluster gets a StarSystem generated from its star id and a new Random; the
            // first test asserts that two loads yield identical star data.
            ZWorld world = new ZWorld();
            foreach (StarCluster cluster in world.clusters)
            {
                foreach (uint starId in cluster.GetStarsSystemList())
                    cluster.AddStar(starId, new StarSystem(starId, new Random(), cluster.data.clusterId));
            }
            world.CheckComplete();
            return world;
        }

        [Fact]
        public void StartMapIsAPlanetOfAStarOfTheFirstCluster()
        {
            ZWorld world = LoadWorld();
            uint start = SpaceGameInfo.data.startMapId;
            SpaceObject planet = world.FindSpaceObject(start);
            StarSystem star = world.FindStarSystem(start);
            Assert.Equal(SpaceObjectType.planet, planet.type);
            Assert.Contains(planet, star.data.spaceObjects);
            // The planet's own starId must lead back to the very same StarSystem instance held by
            // the first cluster.
            Assert.Same(star, world.clusters[0].GetStar(planet.starId));
            // planets are not saved: the next start must generate the same star
            Assert.Equal(JsonConvert.SerializeObject(star.data), JsonConvert.SerializeObject(LoadWorld().FindStarSystem(start).data));
        }

        // The start planet's game runs until its schedule has updated its state; terminated, it must save its map.
        [Fact]
        public void StartMapGameCreatesItsMapAndSavesOnTerminate()
        {
            ZWorld world = LoadWorld();
            uint start = SpaceGameInfo.data.startMapId;
            ServerGame game = new ServerGame(10, "Game" + start, world.FindSpaceObject(start), world.FindStarSystem(start), world);
            string saved = "data/maps/map" + start + ".dt";
            Thread thread = new Thread(game.Run);
            thread.Start();
            // The schedule has run once the state string contains "map=<id> land="; first runs get
            // up to 60 seconds.
            TestWorld.Until(() => game.GetGameState().Contains("map=" + start + " land="), "game state", 60000);
            // Deleting the map file the game has already made means its presence after Terminate
            // can only come from the terminate save.
            File.Delete(saved);
            game.Terminate();
            // Join returns false if the game thread is still running after 60 seconds.
            Assert.True(thread.Join(60000));
            Assert.True(File.Exists(saved));
            Assert.False(File.Exists("logs/exception_" + start + ".txt"), "exception in game " + start);
        }

        [Fact]
        public void StationSurvivesReload()
        {
            ZWorld world = LoadWorld();
            uint id = SpaceGameInfo.GetCurObjectId();
            world.AddStation(new SpaceObject
            {
                id = id, name = world.GetStar(1).GetName(), type = SpaceObjectType.station, landType = LandType.station,
                size = new Vector2w(8, 8), position = new Vector2d(500, 300), starId = 1
            });
            // each change on a reloaded world: each must have been saved
            LoadWorld().SetStationName(id, "Haven");
            // Each LoadWorld is a new instance, so the rename and resize reach `again` only if
            // they were written to disk.
            LoadWorld().ResizeMap(id, new Vector2w(16, 16));

            ZWorld again = LoadWorld();
            // The asserts below fix the position match: 0.2 away finds the station, while 1 away
            // or star id 2 does not.
            SpaceObject station = again.FindStation(1, new Vector2d(500.2, 300));
            Assert.Equal("Haven", station.name);
            Assert.Equal(16, station.size.x);
            Assert.Same(station, again.FindSpaceObject(id));
            Assert.Null(again.FindStation(1, new Vector2d(501, 300)));
            Assert.Null(again.FindStation(2, new Vector2d(500, 300)));
        }

        // A resized map keeps its land owners and, on an airless land, its air.
        [Fact]
        public void ResizedMapKeepsLandAndAir()
        {
            Map map = new Map(new Vector2w(16, 16), 0, 0f, LandType.desert, new OreResources(), 0);
            map.SetUser(new Vector2w(1, 1), 7);
            map.SetOxygen(new Vector2w(3, 3), 0.5f);
            // After growing from 16x16 to 24x24, the owner set at (1,1) is read at (9,9), the
            // oxygen stays at (3,3), and new cells such as (20,20) have none.
            map.ResizeMap(new Vector2w(24, 24));
            Assert.Equal(7u, map.GetUser(new Vector2w(9, 9)));
            Assert.Equal(0.5f, map.GetOxygen(new Vector2w(3, 3)));
            Assert.Equal(0f, map.GetOxygen(new Vector2w(20, 20)));
        }
    }
}
