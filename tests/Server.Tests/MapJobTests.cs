using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZData;

namespace Server.Tests
{
    // One server for the map jobs. The start map's content is random (Util.Range), so the world writes it
    // before the start as the server creates it (size and land type of star 1's first planet), with the land,
    // blocks and items each job needs; each player stands alone in its own 8x8 land cell at y = 20.
    public class MapJobWorld : IDisposable
    {
        public readonly ServerProcess server = new ServerProcess();
        public const int Y = 20;

        public MapJobWorld()
        {
            server.SeedMap(map =>
            {
                Land(map, 0, Y, map.Size.x, 1);    // the players' row
                // The field covers x 8 to 14 and y 60 to 86. It holds the walker at (12, 64), the
                // watcher at (9, 64), the walk's target (12, 76) and the wall at (12, 79).
                Land(map, 8, 60, 7, 27);           // the walker's field
                // Each rock holds 10 of resource 2, the count the mining test checks against. 13
                // is beside the miner, 21 beside Handy and 85 beside Tired.
                Rock(map, 13); Rock(map, 21); Rock(map, 85);
                map.AddBlock(new Vector2w(12, 79), 20, null);             // wall on the walker's way
                map.AddBlock(new Vector2w(53, Y), 35, null);              // closed door
                map.AddBlock(new Vector2w(61, Y), 36, null).health = 50; // damaged car
                map.AddBlock(new Vector2w(69, Y), 145, null);             // drawing table
            });
            Seed("Walker", 12, 64);
            Seed("Watcher", 9, 64);
            // The dropper carries stone x5 and wood x3. The drop test moves both and takes the
            // wood back.
            Seed("Dropper", 4, Y, 2, 5, 1, 3);
            Seed("Miner", 12, Y, 21, 1);
            Seed("Handy", 20, Y);
            // The hoe 23 is equipped first. Seed 9 x2 is equipped later for planting, and the
            // harvest returns type 9.
            Seed("Farmer", 28, Y, 23, 1, 9, 2);
            // The equipped 30 builds the wall (block 20). The hammer 24 sits at index 1 and is
            // equipped for breaking.
            Seed("Builder", 36, Y, 30, 2, 24, 1);
            Seed("Digger", 44, Y, 207, 1);
            Seed("Doorman", 52, Y);
            // The repair kit 283 is equipped, with iron 6 x2. The repair test expects none of the
            // iron left.
            Seed("Mechanic", 60, Y, 283, 1, 6, 2);
            Seed("Drawer", 68, Y, 359, 1);
            Seed("Planner", 76, Y);
            // Tired has the same pick as the miner but energy 0, so the notice is about energy,
            // not the tool. Its rock at 85 is its own, which leaves rock 13's count to the miner.
            Seed("Tired", 84, Y, u => u.GetParam(UnitParamType.energy).val = 0, 21, 1);
            server.Start();
        }

        // land over the rectangle (x0, y0, w, h)
        public static void Land(Map map, int x0, int y0, int w, int h)
        {
            for (int x = x0; x < x0 + w; x++)
                for (int y = y0; y < y0 + h; y++) map.ChangeGround(new Vector2w(x, y), true);
        }

        static void Rock(Map map, int x)
        {
            map.AddBlock(new Vector2w(x, Y), 12, null, true).AddRes(2, 10); // sand rock: mountains grow from stone rocks and ores
        }

        // the player at (x, y) with pairs (item type, count); the first item is equipped
        void Seed(string name, int x, int y, params int[] items) => Seed(name, x, y, null, items);

        void Seed(string name, int x, int y, Action<Unit> more, params int[] items) =>
            server.SeedPlayerAt(name, new Vector2w(x, y), more, items);

        public void Dispose() => server.Dispose();
    }

    /// <summary>
    /// One MapJobWorld server serves every test here. Each test plays its own player and touches
    /// only cells near it, so no test relies on another having run first.
    /// </summary>
    public class MapJobTests : IClassFixture<MapJobWorld>
    {
        const int Y = MapJobWorld.Y;
        readonly MapJobWorld world;

        public MapJobTests(MapJobWorld world)
        {
            this.world = world;
        }

        static MapCell Cell(GameClient c, int x, int y)
        {
            // Updates for other cells arrive too; only the one at (x, y) is taken.
            return c.WaitFor<MsgServerMapCell>(EMsgNetServer.mapCell, m => m.pos.x == x && m.pos.y == y).cell;
        }

        static void Click(GameClient c, int x, UnitActionType action)
        {
            c.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = new Vector2w(x, Y) });
            // This waits until the action at x has started, so the waits after a click see its
            // result. Every click is on row Y.
            c.WaitFor<MsgServerUnitAction>(EMsgNetServer.unitAction, m => m.actionType == action && m.pos.x == x);
        }

        static string Notice(GameClient c) => c.Wait<MsgServerNotification>(EMsgNetServer.notification).notification;

        // The walker goes 12 cells up: it and a client nearby see the move; near the view's edge the server
        // sends the cells of the new view. A wall on the way is not entered: the road stops before it.
        [Fact]
        public void WalkMovesTheViewAndStopsBeforeAWall()
        {
            using GameClient watcher = world.server.Play("Watcher", out _);
            using GameClient walker = world.server.Play("Walker", out Unit unit);
            // The target is 12 cells up from y 64 and still inside the field.
            walker.Send(EMsgNetClient.unitMove, new MsgClientUnitMove { pos = new Vector2w(12, 76) });
            foreach (GameClient c in new[] { walker, watcher })
            {
                MsgServerMoveUnit move = c.WaitFor<MsgServerMoveUnit>(EMsgNetServer.moveUnit, m => m.unitId == unit.id);
                // The first move message each client gets for the walker is a single step from the
                // walker's position.
                Assert.Equal(1, move.pos.GetR(unit.pos));
                Assert.Equal(new Vector2w(12, 76), move.road.Last());
            }
            MsgServerMap map = walker.Wait<MsgServerMap>(EMsgNetServer.map);
            Assert.Equal(new WRect(0, 48, 36, 32), map.oldRect);
            Assert.Equal(71 - 16, map.rect.y);
            // Row 0 of the new view is y 55, inside the old view's rows 48 to 79, so the test
            // expects that cell as null rather than sent again.
            Assert.Null(map.cells[0, 0]);
            // The test expects the new view's top row at x = 12 to be land (Ground 1; water is 0),
            // which holds only while that row stays in the walker's field, y 60 to 86.
            Assert.Equal(1, map.cells[12 - map.rect.x, map.rect.h - 1].Ground);

            walker.Send(EMsgNetClient.unitMove, new MsgClientUnitMove { pos = new Vector2w(12, 79) });
            MsgServerMoveUnit blocked = walker.WaitFor<MsgServerMoveUnit>(EMsgNetServer.moveUnit, m => m.unitId == unit.id);
            // The wall at (12, 79) is never entered; the road ends one cell short of it.
            Assert.Equal(new Vector2w(12, 78), blocked.road.Last());
            Assert.DoesNotContain(blocked.road, p => p.y == 79);
        }

        // Zones: a set zone comes back in the user's zones, a removed one is gone.
        [Fact]
        public void UserZonesAreSetAndRemoved()
        {
            using GameClient c = world.server.Play("Planner", out _);
            c.Send(EMsgNetClient.setUserZone, new MsgClientSetUserZone { rect = new WRect(70, 10, 5, 4) });
            MapUserZone zone = c.WaitFor<MsgServerUserZones>(EMsgNetServer.userZones, m => m.info != null).info.zones.Single();
            Assert.Equal(new WRect(70, 10, 5, 4), zone.rect);
            c.Send(EMsgNetClient.removeUserZone, new MsgClientRemoveUserZone { zoneId = zone.id });
            Assert.Empty(c.Wait<MsgServerUserZones>(EMsgNetServer.userZones).info.zones);
        }

        // Dropping items onto the own cell, reading the ground inventory, moving an item up, taking it back.
        [Fact]
        public void GroundInventoryDropReorderTake()
        {
            using GameClient c = world.server.Play("Dropper", out Unit unit);
            Vector2w pos = unit.pos;
            c.Send(EMsgNetClient.moveItems, new MsgClientMoveItems
                { items = new List<int> { 0, 1, 1 }, inventoryTypeTarget = InventoryType.ground, isDrop = true, pos = pos }); // an index twice: once
            Assert.Equal(2, Cell(c, pos.x, pos.y).groundInventory.items.Count);
            // The drop empties the unit's inventory: both items left it.
            Assert.Empty(c.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.unit).inventory.items);

            c.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.requestGroundInvent });
            Inventory ground = c.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.ground).inventory;
            // The ground keeps the drop order: stone (2) first, then wood (1).
            Assert.Equal(new[] { 2, 1 }, ground.items.Select(i => i.type));

            c.Send(EMsgNetClient.itemUp, new MsgClientItemUp { pos = pos, inventoryType = InventoryType.ground, itemIndex = 1 });
            Assert.Equal(new[] { 1, 2 }, Cell(c, pos.x, pos.y).groundInventory.items.Select(i => i.type));

            // Index 0 twice moves one item. After the reorder, index 0 is the wood (type 1, count
            // 3), and the stone stays on the ground.
            c.Send(EMsgNetClient.moveItems, new MsgClientMoveItems
                { items = new List<int> { 0, 0 }, inventoryTypeSource = InventoryType.ground, pos = pos });
            Assert.Equal(2, Cell(c, pos.x, pos.y).groundInventory.items.Single().type);
            Item wood = c.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.unit).inventory.items.Single();
            Assert.Equal((1, 3), (wood.type, wood.count));
        }

        // A pick on a sand rock gives stone and the rock's cell shows fewer resources;
        // bare hands get "not_tool", a pick without energy "not_enough_energy".
        [Fact]
        public void MiningARockNeedsAPickAndEnergy()
        {
            using GameClient handy = world.server.Play("Handy", out _);
            handy.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = new Vector2w(21, Y) });
            Assert.Equal("not_tool", Notice(handy));
            using GameClient tired = world.server.Play("Tired", out _);
            tired.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = new Vector2w(85, Y) });
            Assert.Equal("not_enough_energy", Notice(tired));

            using GameClient c = world.server.Play("Miner", out _);
            Click(c, 13, UnitActionType.mining);
            Item stone = c.Wait<MsgServerInventoryAddItem>(EMsgNetServer.inventoryAddItem).item;
            Assert.Equal(2, stone.type);
            MsgServerMapBlockUpdate update = c.WaitFor<MsgServerMapBlockUpdate>(EMsgNetServer.blockUpdate, m => m.pos.x == 13);
            // The rock's resources fall by exactly what was mined: 10 minus the stone count.
            Assert.Equal(10 - stone.count, update.resCount);
        }

        // Building needs own land: refused first, then the player takes its land cell and the wall stands;
        // a hammer breaks it again (the block is deleted, part of its wood drops on the ground).
        [Fact]
        public void BuildOnOwnLandThenBreak()
        {
            using GameClient c = world.server.Play("Builder", out _);
            c.Send(EMsgNetClient.rButtonClick, new MsgClientRButtonClick { pos = new Vector2w(37, Y) });
            Assert.Equal("can_build_private", Notice(c));

            c.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.selectTerritory });
            // Taking the territory gives the user exactly one; only after that does the build at
            // 37 succeed.
            Assert.Single(c.Wait<MsgServerUser>(EMsgNetServer.user).user.userTerritories);
            Click(c, 37, UnitActionType.build);
            Assert.Equal(20, Cell(c, 37, Y).Block.type);

            c.Send(EMsgNetClient.equipItem, new MsgClientEquipItem { itemIndex = 1, isEquip = true });
            Click(c, 37, UnitActionType.breakBlock);
            Assert.Equal(1, Cell(c, 37, Y).groundInventory.items.Single().type);
            Assert.Equal(1, c.WaitFor<MsgServerDeleteBlock>(EMsgNetServer.deleteBlock, m => m.pos.x == 37).mapLevel);
        }

        // A hoe makes the land arable, a seed planted there becomes a wheat plant, and the young plant gives its seed back.
        [Fact]
        public void FarmArablePlantHarvest()
        {
            using GameClient c = world.server.Play("Farmer", out _);
            Click(c, 29, UnitActionType.arable);
            Assert.Equal(33, Cell(c, 29, Y).Grass.type);

            c.Send(EMsgNetClient.equipItem, new MsgClientEquipItem { itemIndex = 1, isEquip = true });
            Click(c, 29, UnitActionType.plant);
            Assert.Equal(3, Cell(c, 29, Y).Block.type);

            Click(c, 29, UnitActionType.mining);
            Item seed = c.Wait<MsgServerInventoryAddItem>(EMsgNetServer.inventoryAddItem).item;
            Assert.Equal(9, seed.type);
        }

        // Dirt on land digs it out: the cell becomes water.
        [Fact]
        public void TerraformingWithDirtMakesWater()
        {
            using GameClient c = world.server.Play("Digger", out _);
            Click(c, 45, UnitActionType.terraforming);
            // Ground 0 is water.
            Assert.Equal(0, Cell(c, 45, Y).Ground);
        }

        // A door opens (level 1) and closes again.
        [Fact]
        public void SwitchingADoor()
        {
            using GameClient c = world.server.Play("Doorman", out _);
            c.Send(EMsgNetClient.switchBlock, new MsgClientSwitchBlock { pos = new Vector2w(53, Y) });
            // Level 1 is open and 0 is closed.
            Assert.Equal(1, Cell(c, 53, Y).Block.level);
            c.Send(EMsgNetClient.switchBlock, new MsgClientSwitchBlock { pos = new Vector2w(53, Y) });
            Assert.Equal(0, Cell(c, 53, Y).Block.level);
        }

        // A repair kit mends the half-broken car for half of the iron of its craft's damaged part.
        [Fact]
        public void RepairingACar()
        {
            using GameClient c = world.server.Play("Mechanic", out _);
            c.Send(EMsgNetClient.repair, new MsgClientRepair { pos = new Vector2w(61, Y) });
            Assert.Equal(100, c.WaitFor<MsgServerMapBlockUpdate>(EMsgNetServer.blockUpdate, m => m.pos.x == 61).health);
            Inventory inv = c.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.unit).inventory;
            Assert.Equal(0, inv.GetItemCount(6));
        }

        // The drawing table: its state, then a research that uses the paper (a drawing, when it succeeds, is taken).
        [Fact]
        public void DrawingTableResearchUsesPaper()
        {
            using GameClient c = world.server.Play("Drawer", out _);
            Vector2w pos = new Vector2w(69, Y);
            c.Send(EMsgNetClient.drawingTable, new MsgClientDrawingTable { pos = pos });
            Assert.Equal(-1, c.Wait<MsgServerDrawingTableState>(EMsgNetServer.drawingTableState).drawingIndex);

            c.Send(EMsgNetClient.drawingTable, new MsgClientDrawingTable { pos = pos, isAction = true });
            c.WaitFor<MsgServerUnitAction>(EMsgNetServer.unitAction, m => m.actionType == UnitActionType.research);
            Assert.Equal(0, c.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.unit).inventory.GetItemCount(359));
            int state = c.Wait<MsgServerDrawingTableState>(EMsgNetServer.drawingTableState).drawingIndex;
            // The research may fail: -1 means no drawing is ready, and 0 means a drawing is there
            // to take.
            Assert.InRange(state, -1, 0);
            if (state == 0)
            {
                c.Send(EMsgNetClient.drawingTable, new MsgClientDrawingTable { pos = pos, isGet = true });
                Assert.Equal(1, c.WaitFor<MsgServerInventory>(EMsgNetServer.inventory, m => m.inventoryType == InventoryType.unit).inventory.GetItemCount(361));
            }
        }
    }
}
