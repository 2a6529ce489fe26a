/*
 * Each test builds an object with non-default values in as many fields as it can, including nested
 * inventories, blocks, units and robots. It writes the object, reads it into a new instance, and
 * compares the two as JSON. A field that Write skips, or that Read puts in the wrong place, then
 * shows up as a difference. The network theory takes its messages from Messages. The other two
 * tests go through the map save file and a memory stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lidgren.Network;
using Newtonsoft.Json;
using Xunit;
using ZData;

namespace Server.Tests
{
    // Binary Write/Read pairs read back what they wrote: server messages through a loopback NetServer/NetClient,
    // a map and a unit through the save files' BinaryWriter/BinaryReader.
    public class ProtocolTests
    {
        /// <summary>
        /// Newtonsoft serializes public fields and properties, so the comparison needs no Equals on
        /// the game types. Anything the JSON leaves out goes unchecked.
        /// </summary>
        static string Json(object o) => JsonConvert.SerializeObject(o);

        /// <summary>
        /// Durability, life and extData are set to non-default values, so a field that is dropped
        /// comes back as default and makes the JSON differ.
        /// </summary>
        static Item NewItem(int type, int count) => new Item { type = type, count = count, durability = 7.5f, life = 1234.5, extData = 99 };

        /// <summary>
        /// equipItemClothes = -1 checks that a negative index survives. The second item carries a
        /// nested extension with dish data.
        /// </summary>
        static Inventory NewInventory() => new Inventory
        {
            size = 5, isLimit = true, isLimitStack = true, equipItem = 1, equipItemClothes = -1,
            items = { NewItem(1, 3), new Item { type = 2, count = 1, ext = new ItemExtension { id = 42, dish = new ItemExtensionDish { eat = 2.5f } } } }
        };

        /// <summary>
        /// isRes chooses between one resource and an empty list, so both shapes get tested.
        /// </summary>
        static Block NewBlock(int type, bool isRes) => new Block
        {
            type = type, level = 1, health = 33.5f, res = isRes ? new List<BlockRes> { new BlockRes { type = 3, count = 4, tool = Tool.axe } } : new List<BlockRes>()
        };

        public static IEnumerable<object[]> Messages()
        {
            // what the wire carries: a box without its resources, a gas without its time
            MapCell cell = new MapCell
            {
                Ground = 1, Block = NewBlock(20, true), Grass = NewBlock(1, true), Box = NewBlock(30, false),
                groundInventory = NewInventory(), energy = 2.5f, gas = new Gas { type = 3 }
            };
            // The position has a negative x and a y above 255.
            yield return new object[] { new MsgServerMapCell(1, new Vector2w(-3, 300), cell) };
            yield return new object[] { new MsgServerInventory(1, NewInventory(), InventoryType.container, new Vector2w(5, 6)) };
            // 1L << 40 does not fit in 32 bits, so the rating value must travel as a 64-bit
            // number.
            yield return new object[] { new MsgServerRating(1, RatingType.level, new List<RatingInfo> { new RatingInfo { userId = 7, val = 1L << 40 }, new RatingInfo { userId = 3, val = 5 } }) };
            yield return new object[] { new MsgServerClusters(1, new List<ClusterInfo> { new ClusterInfo { id = 4, pos = new Vector2d(1.5, -2e9) }, new ClusterInfo { id = 9, pos = new Vector2d(0, 3) } }) };
        }

        [Theory]
        [MemberData(nameof(Messages))]
        public void BinaryMessageReadsBackThroughNetwork(MsgNetServer msg)
        {
            NetServer server = new NetServer(0);
            server.Start();
            NetClient client = new NetClient();
            client.Connect("127.0.0.1", server.Port);
            NetOutgoingMessage o = server.CreateMessage();
            msg.Write(o);
            // The client's connection comes from the first message the server receives; the reply
            // goes to that connection.
            server.SendMessage(o, server.WaitMessage(5000).SenderConnection);
            NetIncomingMessage i = client.WaitMessage(5000);
            server.Shutdown("");

            // The reader first takes an int type and then a string, which must be empty here,
            // before calling Read. So Write must put those two in front of the message body. The
            // new instance comes from the message's own runtime type.
            MsgNetServer back = (MsgNetServer)Activator.CreateInstance(msg.GetType());
            back.type = (EMsgNetServer)i.ReadInt32();
            Assert.Equal("", i.ReadString());
            back.Read(i);
            Assert.Equal(Json(msg), Json(back));
        }

        [Fact]
        public void MapCellReadsBackFromMapSave()
        {
            // Enter sets the working directory, and the relative data/maps path is resolved
            // against it.
            TestWorld.Enter();
            Map map = new Map(new Vector2w(8, 8), 0, 0, LandType.station, new OreResources(), 0);
            Block car = NewBlock(30, true);
            car.shop = new Shop { countUse = 2, inventory = { NewItem(4, 1) }, price = { new ShopCost { itemId = 5, count = 6 } }, storage = NewInventory() };
            car.transport = new Transport
            {
                userId = 3, health = 9, energy = 8, timeFree = 77.5, Inventory = NewInventory(), Equipment = { NewInventory() },
                transport = { NewBlock(31, true) }, units = { new Unit { id = 12, speciesId = 2, viewInfo = new UnitViewInfo() } }, unitSpecies = { 2 }
            };
            // Unlike the wire case, this cell fills every part: the box's resources, the gas time,
            // underground and container inventories and a machine. The save file is expected to
            // keep all of them.
            MapCell cell = new MapCell
            {
                Ground = 0, Grass = NewBlock(1, true), Block = NewBlock(20, false), Box = car, groundInventory = NewInventory(),
                underground = NewInventory(), containerInventory = NewInventory(), energy = 1.25f, gas = new Gas { type = 2, time = 99.5 },
                machine = new Machine { machineType = MachineType.furnace, recipe = 8, timeEnd = 55.5, itemMaterial = NewItem(1, 2), itemProduct = NewItem(8, 1) }
            };
            map.Cells[3, 5] = cell;
            map.Save(1, "data/maps/map1.dt", 10);

            // The map is loaded with the current GameConst.mapVersion. The mapServerTime passed to
            // Save (10) must come back.
            Map loaded = new Map(1, "data/maps/map1.dt", LandType.station, new OreResources(), GameConst.mapVersion, 0);
            Assert.Equal(Json(cell), Json(loaded.Cells[3, 5]));
            Assert.Equal(12ul, loaded.Cells[3, 5].Box.transport.units[0].id);
            Assert.Equal(10, loaded.mapServerTime);
        }

        [Fact]
        public void UnitReadsBackAsTheDataBaseStoresIt()
        {
            Unit unit = new Unit
            {
                id = 5, userId = 6, speciesId = 2, gender = 1, timeGrowing = 11.5, mapId = 3, pos = new Vector2w(4, 9), Inventory = NewInventory(),
                paramList = { new UnitParam { type = UnitParamType.health, val = 50, valMax = 100 } },
                paramLongList = { new UnitParamLong { type = UnitParamTypeLong.exp, val = 1L << 35, valMax = 7 } },
                skillLevels = { new UnitSkillLevel { type = UnitParamType.accuracy, val = 3 } },
                orderAddSkills = { new UnitOrderAddSkill { type = UnitParamType.energy, level = 4 } },
                childInfo = new List<ChildInfo> { new ChildInfo { speciesId = 2, gender = 1 } },
                timePostpartumRecovery = 1.5, timeCreateChilds = 2.5, isGrown = true, timePrepareAttack = 0.5f, box = NewBlock(30, true),
                viewInfo = new UnitViewInfo { color = 0xff00ff, view = new Pair(2, 3) },
                respawnPoint = new UnitRespawnPoint { mapId = 3, pos = new Vector2w(1, 2) }, life = 1e6, ability = { 1, 2 }, flockId = 8,
                robot = new Robot
                {
                    robotType = 40, userId = 6, energy = 3, isActivate = true, parking = new Vector2w(7, 7),
                    program = new RobotProgram { itemType = 1, zoneSource = 2, zoneTarget = 3 },
                    state = new RobotState { target = RobotTarget.findTarget, targetPos = new Vector2w(2, 2), processorTime = 6.5 },
                    Equipment = { NewInventory() }, timers = { new RobotTimer { time = 4.5f, isActivate = true } }, timeTimer = 3.25
                },
                isDomestication = true, timeDomestication = 44.5
            };
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            // The version is written first and read back with ReadInt32, then passed to Unit.Read
            // the way a stored record is read.
            writer.Write(GameConst.mapVersion);
            unit.Write(writer);

            BinaryReader reader = new BinaryReader(new MemoryStream(ms.ToArray()));
            Unit back = new Unit();
            back.Read(reader, reader.ReadInt32(), 4);
            Assert.Equal(Json(unit), Json(back));
            Assert.Equal(8u, back.flockId);
            // The read position must end at the stream's length, so Read consumes exactly the
            // bytes Write produced.
            Assert.Equal(ms.Length, reader.BaseStream.Position);
        }

        // A unit written with its species' look gets a look of its own: its clothes leave the species as it was.
        [Fact]
        public void SavedUnitDressesWithoutChangingItsSpecies()
        {
            Species species = new Species { viewInfo = new UnitViewInfo { color = 1, view = new Pair(2, 3) } };
            Unit unit = new Unit { species = species };
            // Write runs before the look is set. Afterwards SetUnitViewInfo must succeed while the
            // species keeps view value2 = 3.
            unit.Write(new BinaryWriter(new MemoryStream()));
            Assert.True(unit.SetUnitViewInfo(9));
            Assert.Equal(3, species.viewInfo.view.value2);
        }
    }
}
