using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZData;
using ZServer.Game.Global;

namespace Server.Tests
{
    // One server for the parts that only the content's blocks and items open: the start map has a row of land at
    // y = 20 (water beside it), each player in its own 8x8 land cell; a player on an airless planet has a closed room.
    public class ContentJobWorld : IDisposable
    {
        public readonly ServerProcess server = new ServerProcess();
        public const int Y = 20;
        public static readonly Vector2w collider = new Vector2w(44, 28);

        public ContentJobWorld()
        {
            // Integer division puts Cosmo in land cell (6, 2): 52 / 8 = 6 and 20 / 8 = 2. That
            // cell covers x 48..55, so the capsule at x = 53 stands on Cosmo's own land.
            Vector2w cosmoLand = new Vector2w(52 / 8, Y / 8); // back from space Cosmo lands on its own land, where no other test walks
            uint cosmo = server.SeedUser("Cosmo", "1", (user, unit) =>
            {
                unit.pos = new Vector2w(52, Y);
                user.userTerritories.Add(new UserTerritory { mapId = 1, pos = cosmoLand, time = 1e12 });
            }).id;
            server.SeedMap(map =>
            {
                map.SetUser(cosmoLand, cosmo);
                // Only the row y = Y becomes land, for x 0..63. The tests that build on water use
                // y = Y + 1, so they depend on that row staying water.
                for (int x = 0; x < 64; x++) map.ChangeGround(new Vector2w(x, Y), true);
                // The portal.json written below names these two positions as the enter and exit of
                // a pair. Moving a portal means changing both places.
                map.AddBlock(new Vector2w(17, Y), 179, null, true); // a pair of portals
                map.AddBlock(new Vector2w(23, Y), 179, null, true);
                map.AddBlock(new Vector2w(29, Y), 183, null, true); // collector, a stone on the ground near it
                // The ground stone's count of 7 and its item type 2 are what
                // CollectorGathersAndAnnihilatorDestroys asserts.
                map.AddGroundItem(new Vector2w(27, Y), new Item(2, 7, 1e12));
                map.AddBlock(new Vector2w(30, Y), 184, null, true).health = 100; // annihilator with a stone in it
                map.AddContainerItem(new Vector2w(30, Y), new Item(2, 5, 1e12));
                // collider with energy, its magnets on the corners, chests of hydrogen on the sides
                map.AddBlock(collider, 163, null, true);
                // ColliderRunsOnEnergyAndHydrogen subtracts the cell's energy from this same
                // 800000. The two numbers must stay equal.
                map.Cells[collider.x, collider.y].energy = 800000;
                // The magnets sit 3 cells off the collider on each diagonal: with the collider at
                // (44, 28), they are at (41, 25), (41, 31), (47, 31) and (47, 25).
                foreach ((int x, int y) in new[] { (-3, -3), (-3, 3), (3, 3), (3, -3) }) map.AddBlock(new Vector2w(collider.x + x, collider.y + y), 164, null, true);
                // The chests sit 3 cells straight off each side, each holding 1000 of item 144.
                foreach ((int x, int y) in new[] { (0, -3), (-3, 0), (0, 3), (3, 0) })
                {
                    Vector2w p = new Vector2w(collider.x + x, collider.y + y);
                    map.AddBlock(p, 22, null, true);
                    map.AddContainerItem(p, new Item(144, 1000, 1e12));
                }
                map.AddBlock(new Vector2w(53, Y), 178, null, true); // capsule
            });
            // Each player stands on the land row in its own 8x8 cell: x = 4, 12, 20, 28, 36 and 60
            // give cells 0, 1, 2, 3, 4 and 7. Cosmo has cell 6 and the collider cell (5, 3).
            Seed("Floorer", 4, null, 77, 2);
            Seed("Boater", 12, null, 78, 1);
            // Porter is seeded before the portal file is written, because the pair is tied to
            // Porter's user id.
            User porter = Seed("Porter", 20, null);
            // The enter and exit positions here must match the portal blocks placed at (17, Y) and
            // (23, Y) on map 1.
            File.WriteAllText(Path.Combine(server.dir, "data/game/portal.json"), "{\"items\":[{\"userId\":" + porter.id +
                ",\"enter\":{\"mapId\":1,\"pos\":{\"x\":17,\"y\":20}},\"exit\":{\"mapId\":1,\"pos\":{\"x\":23,\"y\":20}}}]}");
            Seed("Keeper", 28, null);
            Seed("Physicist", 36, null);
            // Health 10 and energy 1 are low enough that the medkit and the drink show up as
            // rises. The test waits for energy >= 51 and health >= 60. The three items are used by
            // inventory index 0, 1, 2 in the order given here.
            Seed("Medic", 60, u => { u.GetParam(UnitParamType.health).val = 10; u.GetParam(UnitParamType.energy).val = 1; }, 89, 1, 82, 1, 91, 1);
            server.SeedUser("Breather", "1", (user, unit) =>
            {
                // The planet is the first desert object of a star system built with these
                // arguments. The player's mapId and the saved map file both use its id.
                SpaceObject so = new StarSystem(1, new Random(), 1).data.spaceObjects.First(p => p.landType == LandType.desert);
                user.mapId = so.id;
                unit.pos = new Vector2w(21, 21);
                OreResources ore = new OreResources();
                ore.Init(so.resources, so.landType);
                Map map = new Map(so.size, 0, 0f, so.landType, ore, 0);
                // The 7x7 square x, y = 18..24 is cleared. Its border becomes oxygen walls, which
                // leaves the 5x5 room 19..23 inside with the player at (21, 21).
                for (int x = 18; x <= 24; x++)
                    for (int y = 18; y <= 24; y++)
                    {
                        map.DeleteBlock(new Vector2w(x, y), 1);
                        if (x == 18 || x == 24 || y == 18 || y == 24) map.AddBlock(new Vector2w(x, y), 181, null); // oxygen walls
                    }
                // The oxygenator stands inside the room, next to the player.
                map.AddBlock(new Vector2w(21, 22), 180, null); // oxygenator
                map.stonePos.Clear();
                map.Save(so.id, "data/maps/map" + so.id + ".dt", 0);
            });
            server.Start();
        }

        /// <summary>
        /// Places a seeded player at (x, Y) on the land row. The remaining arguments pass straight
        /// through to SeedPlayerAt.
        /// </summary>
        User Seed(string name, int x, Action<Unit> more, params int[] items) =>
            server.SeedPlayerAt(name, new Vector2w(x, Y), more, items);

        public void Dispose() => server.Dispose();
    }

    public class ContentJobTests : IClassFixture<ContentJobWorld>
    {
        const int Y = ContentJobWorld.Y;
        readonly ContentJobWorld world;

        public ContentJobTests(ContentJobWorld world)
        {
            this.world = world;
        }

        /// <summary>
        /// Waits for the map cell message about this exact position. Updates for other cells are
        /// skipped.
        /// </summary>
        static MapCell Cell(GameClient c, Vector2w pos) => c.WaitFor<MsgServerMapCell>(EMsgNetServer.mapCell, m => m.pos == pos).cell;

        // builds the equipped item at pos on the player's land cell, taken first
        static MapCell Build(GameClient c, Vector2w pos)
        {
            // The territory is taken and its user message awaited before the click. This way the
            // build request is sent only after the claim has been answered.
            c.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.selectTerritory });
            c.Wait<MsgServerUser>(EMsgNetServer.user);
            c.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = pos });
            return Cell(c, pos);
        }

        static Vector2w MovedTo(GameClient c, ulong unitId, Vector2w pos)
        {
            c.Send(EMsgNetClient.unitMove, new MsgClientUnitMove { pos = pos });
            // The last point of the reported road is where the unit ends up. That can differ from
            // the point asked for.
            return c.WaitFor<MsgServerMoveUnit>(EMsgNetServer.moveUnit, m => m.unitId == unitId).road.Last();
        }

        static Inventory Container(GameClient c, Vector2w pos)
        {
            c.Send(EMsgNetClient.requestContainerInventory, new MsgClientRequestContainerInventory { pos = pos });
            return c.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.pos == pos).inventory;
        }

        // A floor (buildPlace 0) is built on water, and the player walks onto it.
        [Fact]
        public void FloorIsBuiltOnWaterAndWalkedOn()
        {
            using GameClient c = world.server.Play("Floorer", out Unit unit);
            Vector2w water = new Vector2w(4, Y + 1);
            // A floor is reported in the cell's Grass layer, not as a Box.
            Assert.Equal(GameData.blockInfo["floor"].id, Build(c, water).Grass.type);
            Assert.Equal(water, MovedTo(c, unit.id, water));
        }

        // A boat is built on water; the player boards it and sails.
        [Fact]
        public void BoatIsBoardedAndSails()
        {
            using GameClient c = world.server.Play("Boater", out Unit unit);
            Vector2w water = new Vector2w(12, Y + 1);
            // The boat appears as block type 14 in the Box layer. Once the player moves onto it,
            // the unit's box carries that same type 14.
            Assert.Equal(14, Build(c, water).Box.type);
            c.Send(EMsgNetClient.unitMove, new MsgClientUnitMove { pos = water });
            Assert.Equal(14, c.Wait<MsgServerUnitBox>(EMsgNetServer.unitBox).box.type);
            // The destination (12, Y + 4) is more water. Reaching it shows the player sails rather
            // than walks.
            Assert.Equal(new Vector2w(12, Y + 4), MovedTo(c, unit.id, new Vector2w(12, Y + 4)));
        }

        // Stepping on a portal teleports the player to its pair.
        [Fact]
        public void PortalTakesThePlayerToItsPair()
        {
            using GameClient c = world.server.Play("Porter", out Unit unit);
            c.Send(EMsgNetClient.unitMove, new MsgClientUnitMove { pos = new Vector2w(17, Y) });
            // The teleport action is reported at the entry portal, x = 17.
            Assert.Equal(17, c.WaitFor<MsgServerUnitAction>(EMsgNetServer.unitAction, a => a.actionType == UnitActionType.teleport).pos.x);
            // The player may land on the exit portal or on a neighbouring cell, so any distance of
            // 0 or 1 from (23, Y) is accepted.
            Assert.InRange(c.Wait<MsgServerUnit>(EMsgNetServer.unit).unit.pos.GetR(new Vector2w(23, Y)), 0, 1); // on it or beside it
        }

        // The collector takes the stone off the ground near it; the annihilator empties itself.
        [Fact]
        public void CollectorGathersAndAnnihilatorDestroys()
        {
            using GameClient c = world.server.Play("Keeper", out _);
            Inventory collected, left;
            // The collector and annihilator act over time. Both containers are polled every 200 ms
            // for up to 15 s, and polling stops once the stone is collected and the annihilator is
            // empty.
            Stopwatch sw = Stopwatch.StartNew();
            do
            {
                Thread.Sleep(200);
                collected = Container(c, new Vector2w(29, Y));
                left = Container(c, new Vector2w(30, Y));
            } while (sw.ElapsedMilliseconds < 15000 && (collected.GetItemCount(2) == 0 || left.items.Count > 0));
            Assert.Equal(7, collected.GetItemCount(2));
            Assert.Empty(left.items);
        }

        // The collider, its four magnets in place, spends 10000 energy on each run (only with 100 hydrogen in a side chest).
        [Fact]
        public void ColliderRunsOnEnergyAndHydrogen()
        {
            using GameClient c = world.server.Play("Physicist", out _);
            // Spent energy must be a positive multiple of 10000. Two runs, for example, leave
            // 780000 of the 800000, which is 20000 spent.
            float spent = 800000 - c.WaitFor<MsgServerMapCell>(EMsgNetServer.mapCell, m => m.pos == ContentJobWorld.collider).cell.energy;
            Assert.True(spent > 0 && spent % 10000 == 0, "spent " + spent);
        }

        // A capsule boarded on the planet launches the player into space (no speed below 0) and lands him, spent, back on a planet.
        [Fact]
        public void CapsuleLaunchesAndLands()
        {
            using GameClient c = world.server.Play("Cosmo", out Unit unit);
            c.Send(EMsgNetClient.unitMove, new MsgClientUnitMove { pos = new Vector2w(53, Y) });
            Assert.Equal(178, c.Wait<MsgServerUnitBox>(EMsgNetServer.unitBox).box.type);
            c.Send(EMsgNetClient.launch, new MsgClientLaunch { unitId = unit.id });
            // Map id 0 is the space the capsule is launched into.
            Assert.Equal(0u, c.Wait<MsgServerMapInfo>(EMsgNetServer.mapInfo).mapId);
            uint capsule = c.Wait<MsgServerSpaceUnit>(EMsgNetServer.spaceUnit).spaceUnit.id;
            // This negative speed is refused, so the velocity checked after the rotation must
            // still be zero.
            c.Send(EMsgNetClient.rocketSpeed, new MsgClientRocketSpeed { unitId = unit.id, speed = -3 }); // refused
            c.Send(EMsgNetClient.rocketRotate, new MsgClientRocketRotate { unitId = unit.id, rotate = 45 });
            Assert.Equal(0, c.WaitFor<MsgServerSpaceModel>(EMsgNetServer.spaceModel, m => m.spaceModel.id == capsule && m.spaceModel.rotate == 45).spaceModel.velocity.Lenght());
            c.Send(EMsgNetClient.landing, new MsgClientLanding { unitId = unit.id });
            // Landing brings the player back to map 1, and the unit no longer has a box: the
            // capsule is spent.
            Assert.Equal(1u, c.Wait<MsgServerMapInfo>(EMsgNetServer.mapInfo).mapId);
            Assert.Null(c.Wait<MsgServerUnit>(EMsgNetServer.unit).unit.box);
        }

        // The planetary scanner reports the map; a medkit heals, an energy drink gives energy.
        [Fact]
        public void ScannerMedkitAndEnergyDrinkAreUsed()
        {
            using GameClient c = world.server.Play("Medic", out _);
            c.Send(EMsgNetClient.useItem, new MsgClientUseItem { itemIndex = 0 });
            Assert.True(c.Wait<MsgServerMapInfoData>(EMsgNetServer.mapInfoData).mapInfo.unitCount > 0);
            // The drink at index 2 is used before the medkit at index 1. Using them in this order
            // keeps index 1 pointing at the medkit even if the used drink leaves the inventory.
            c.Send(EMsgNetClient.useItem, new MsgClientUseItem { itemIndex = 2 });
            c.WaitFor<MsgServerUnitParam>(EMsgNetServer.unitParam, m => m.unitParam.type == UnitParamType.energy && m.unitParam.val >= 51);
            c.Send(EMsgNetClient.useItem, new MsgClientUseItem { itemIndex = 1 });
            c.WaitFor<MsgServerUnitParam>(EMsgNetServer.unitParam, m => m.unitParam.type == UnitParamType.health && m.unitParam.val >= 60);
        }

        // On an airless planet the oxygenator fills the room closed by oxygen walls: the player breathes there.
        [Fact]
        public void OxygenatorFillsAClosedRoom()
        {
            using GameClient c = world.server.Play("Breather", out _);
            // Waits for the first positive oxygen value and requires it to lie between 0.2 and 1.
            Assert.InRange(c.WaitFor<MsgServerUnitParam>(EMsgNetServer.unitParam, m => m.unitParam.type == UnitParamType.oxygen && m.unitParam.val > 0).unitParam.val, 0.2f, 1f);
        }
    }
}
