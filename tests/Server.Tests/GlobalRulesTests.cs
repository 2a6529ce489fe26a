/*
 * Tests that call the server's global rules directly, in process and without a network: rating
 * lists, road finding, line of sight and shots, species creation, land expiry, missions, product
 * balance and inventory payment. Most tests build a small map or an object, call the rule, and
 * check its result. Species, land and product-balance tests also check what survives a save and
 * reload or what lands on disk, so they rely on the data directory the constructor enters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZData;
using ZServer.Game;
using ZServer.Game.Global;

namespace Server.Tests
{
    // The global game rules, called as the game calls them, in a working directory holding the shipped data.
    public class GlobalRulesTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so TestWorld.Enter runs before
        /// every test.
        /// </summary>
        public GlobalRulesTests()
        {
            TestWorld.Enter();
        }

        /// <summary>
        /// Each call builds a new 10 by 10 map. The tests change it only through Wall, so every
        /// cell they don't wall is expected to be passable and not block the view.
        /// </summary>
        static Map OpenMap() => new Map(new Vector2w(10, 10), 0, 0, LandType.station, new OreResources(), 0);

        /// <summary>
        /// Wall uses the first block type in GameData.blockInfo that has isWall set. First throws
        /// if the loaded data holds no such type.
        /// </summary>
        static void Wall(Map map, int x, int y) => map.Cells[x, y].Block = new Block { type = GameData.blockInfo.items.First(b => b.isWall).id };

        static List<uint> Users(List<RatingInfo> rating) => rating.ConvertAll(r => r.userId);

        // Several players: the lists order them by value (added up) and by level; the month's higher place earns more.
        [Fact]
        public void RatingOrdersUsersByValueAndMonthRewardsTheTop()
        {
            // User 101 gets two additions, 50 and 20. The list later shows 70 for it, so values
            // add up per user.
            ZRating.AddRating(101, 50);
            ZRating.AddRating(102, 300);
            ZRating.AddRating(103, 120);
            ZRating.AddRating(101, 20);
            // GetRatingLevel lists 101 (level 9) before 102 (level 2). User 103 has no level and
            // does not appear in that list.
            ZRating.SetLevel(101, 9);
            ZRating.SetLevel(102, 2);
            Assert.Equal(new uint[] { 102, 103, 101 }, Users(ZRating.GetRating()));
            Assert.Equal(new long[] { 300, 120, 70 }, ZRating.GetRating().ConvertAll(r => r.val));
            Assert.Equal(new uint[] { 101, 102 }, Users(ZRating.GetRatingLevel()));

            // After Month, GetRatingOrder keeps the value order 102, 103, 101. First place gets a
            // larger reward than second place.
            ZRating.Month();
            Assert.Equal(new uint[] { 102, 103, 101 }, Users(ZRating.GetRatingOrder()));
            Assert.True(ZRating.GetReward(102) > ZRating.GetReward(103));
        }

        [Fact]
        public void RoadGoesAroundAWallAndNotThroughIt()
        {
            Map map = OpenMap();
            // Walls fill column 5 for y 0 to 8, so y = 9 is the only gap in that column. The road
            // from (2,2) to (8,2) must detour through it.
            for (int y = 0; y < 9; y++) Wall(map, 5, y);
            List<Vector2w> road = new List<Vector2w>();
            Vector2w start = new Vector2w(2, 2), end = new Vector2w(8, 2);
            // FindLong gets the same three flags that IsMove gets below, so each road cell is
            // checked under the same movement rules. The road holds the steps after start, and its
            // last cell is end.
            Assert.True(new FindRoad().FindLong(start, end, map, road, true, false, true));
            Vector2w prev = start;
            foreach (Vector2w p in road)
            {
                Assert.Equal(1, prev.GetR(p));
                Assert.True(map.IsMove(p, GameData.blockInfo, true, false, true));
                prev = p;
            }
            Assert.Equal(end, prev);

            // Walling (5,9) closes the last gap, so FindLong returns false.
            Wall(map, 5, 9);
            Assert.False(new FindRoad().FindLong(start, end, map, road, true, false, true));
        }

        [Fact]
        public void WallHidesTheView()
        {
            Map map = OpenMap();
            // The sight line from (1,5) to (8,7) crosses cell (4,6). A wall there hides the far
            // point.
            Assert.True(VisiblePoint.IsVisible(new Vector2w(1, 5), new Vector2w(8, 7), map));
            Wall(map, 4, 6);
            Assert.False(VisiblePoint.IsVisible(new Vector2w(1, 5), new Vector2w(8, 7), map));
            Assert.True(VisiblePoint.IsVisible(new Vector2w(1, 5), new Vector2w(4, 6), map)); // the wall itself is seen
        }

        [Fact]
        public void ShotStopsAtTheFirstWall()
        {
            Map map = OpenMap();
            // The shot runs along y = 5.5 from x = 1.5 to x = 8.5. With no walls, its last point
            // lies in cell (8,5).
            VisiblePoint.TraceRayShot(new Vector2f(1.5f, 5.5f), new Vector2f(8.5f, 5.5f), 7, out List<Vector2f> points, false, map, false, true);
            Assert.Equal((8, 5), ((int)points.Last().x, (int)points.Last().y));
            Wall(map, 4, 5);
            Wall(map, 6, 5);
            // With walls at x = 4 and x = 6, points holds only one point, in cell (4,5). The trace
            // stops at the first wall and never reaches the second.
            VisiblePoint.TraceRayShot(new Vector2f(1.5f, 5.5f), new Vector2f(8.5f, 5.5f), 7, out points, false, map, false, true);
            Assert.Equal((4, 5), ((int)points.Single().x, (int)points.Single().y));
        }

        [Fact]
        public void NewSpeciesIsAChildOfItsParentAndKept()
        {
            ZSpeciesManager.Init();
            Species parent = ZSpeciesManager.GetWildSpecies()[0];
            int count = ZSpeciesManager.GetSpeciesCount();
            // GetChildSpecies must return exactly the new id after the reload. This holds only if
            // the parent had no children in the data the test starts with.
            uint id = ZSpeciesManager.CreateNewSpecies(parent);

            ZSpeciesManager.Init(); // from the saved file
            Assert.Equal(count + 1, ZSpeciesManager.GetSpeciesCount());
            Assert.Equal(new List<uint> { id }, ZSpeciesManager.GetChildSpecies(parent.id));
            Assert.Equal(parent.generation + 1, ZSpeciesManager.GetSpecies(id).generation);
        }

        [Fact]
        public void LandDiesWhenItsTimeRunsOutOrTheOwnerIsAwayTooLong()
        {
            const uint user = 401;
            double away = GameConst.month * 3; // level 3: three months for the main land
            List<UserTerritory> land = new List<UserTerritory>
            {
                new UserTerritory { mapId = 1, pos = new Vector2w(1, 1), time = 0 },
                new UserTerritory { mapId = 1, pos = new Vector2w(2, 1), time = 500 }
            };
            // The land is saved and then reloaded, so the checks run on data read back from disk.
            // The base time 100 passed here is where the main land's three-month limit starts
            // counting.
            ZGlobalUser.UpdateInfo(user, 100, 3, land);
            ZGlobalUser.Save();
            ZGlobalUser.Init();

            // The main land (time 0) dies only once now is past 100 plus three months. The second
            // land dies once now is past its own time, 500.
            Assert.False(ZGlobalUser.CheckDeadUserLand(user, 1, new Vector2w(1, 1), 100 + away - 1));
            Assert.True(ZGlobalUser.CheckDeadUserLand(user, 1, new Vector2w(1, 1), 100 + away + 1));
            Assert.False(ZGlobalUser.CheckDeadUserLand(user, 1, new Vector2w(2, 1), 499));
            Assert.True(ZGlobalUser.CheckDeadUserLand(user, 1, new Vector2w(2, 1), 501));
            Assert.True(ZGlobalUser.CheckDeadUserLand(user, 2, new Vector2w(2, 1), 0)); // not held on that map
        }

        [Fact]
        public void MissionChainHoldsEachStepOnceThenMonthlyMissionsAreFreshCopies()
        {
            MissionManager.Init();
            // Init must hold one mission for each type below mining, and no other types.
            Assert.Equal(Enum.GetValues<MissionType>().Where(t => t < MissionType.mining), MissionManager.missions.Select(m => m.type).OrderBy(t => t));
            Assert.All(MissionManager.missions, m => Assert.True(m.count > 0 && m.reward > 0));

            // The fixed seed makes the 20 random missions the same on every run.
            Random rnd = new Random(1);
            for (int i = 0; i < 20; i++)
            {
                Mission m = MissionManager.GetRandomMission(rnd);
                // Every mission arrives with countDone 0, even though each earlier pass set
                // countDone to count on the one it got. So each call returns a new copy.
                Assert.True(m.type >= MissionType.mining && m.count > 0 && m.reward > 0 && m.countDone == 0);
                m.countDone = m.count; // as CheckDayMissing counts it
            }
        }

        [Fact]
        public void ProductBalanceIsKeptPerPairUntilReset()
        {
            // The pairs are (i, 100 + i). The next line asks for the reversed pairs and expects
            // the same values, so the balance does not depend on argument order.
            float[] before = Enumerable.Range(0, 20).Select(i => ZProductBalance.GetBalance(i, 100 + i)).ToArray();
            Assert.Equal(before, Enumerable.Range(0, 20).Select(i => ZProductBalance.GetBalance(100 + i, i)));
            // Every balance is one of the five steps from 0 to 2 in halves.
            Assert.All(before, b => Assert.Contains(b, new[] { 0f, 0.5f, 1f, 1.5f, 2f }));
            Assert.True(File.Exists("data/product/product_balance.json"));

            ZProductBalance.Reset();
            // After Reset, the 20 values taken together must differ from before.
            Assert.NotEqual(before, Enumerable.Range(0, 20).Select(i => ZProductBalance.GetBalance(i, 100 + i)));
        }

        // A price paid into a full storage stays with the payer.
        [Fact]
        public void PaymentIntoAFullStorageStaysWithThePayer()
        {
            Inventory payer = new Inventory();
            payer.items.Add(new Item(191, 20, 0));
            // The storage has one slot, already holding a type-2 item, and stack limits are on. So
            // there is no room for the 20 items of type 191, and the payer keeps them all.
            Inventory storage = new Inventory { isLimit = true, isLimitStack = true, size = 1 };
            storage.items.Add(new Item(2, 1, 0));
            payer.MoveItemsQualitative(storage, 191, 20);
            Assert.Equal(20, payer.GetItemCount(191));
        }
    }
}
