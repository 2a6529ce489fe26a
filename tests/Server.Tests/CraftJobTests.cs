/*
 * Runs a real server process shared by every test in the class and drives it over the network,
 * with one client per seeded player. CraftWorld seeds the map with a cleared 3x3 spot per player,
 * ringed by work blocks. It then writes a product balance file into the server's directory, seeds
 * each player's unit at its spot with the items and params its test needs, and starts the server.
 * Each test logs in as its own player, sends client messages and reads the server's answers in
 * order through Next, which skips any message of the wanted type that doesn't match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Xunit;
using ZData;

namespace Server.Tests
{
    // One server for the class: the start map gets a cleared spot per player with the work blocks around it.
    public class CraftWorld : IDisposable
    {
        /// <summary>
        /// One process for all the tests of the class; Dispose stops it.
        /// </summary>
        public readonly ServerProcess server = new ServerProcess();
        /// <summary>
        /// The action speed that Quick sets; CraftAtHandAndAtWorkbench expects a recipe's unit
        /// action time to be its craft time divided by this, so a craft time of 20 is reported as
        /// 2.
        /// </summary>
        public const float speed = 10;
        /// <summary>
        /// Each player's centre cell, filled inside the map seed in seeds order; the player seeds
        /// and the tests read it back, so the map callback must have run before them.
        /// </summary>
        public readonly Dictionary<string, Vector2w> spots = new Dictionary<string, Vector2w>();
        // blocks around each spot: workbench W, furnace E, culinary_table N, lab_table S, recycler NE, quantum_server SE
        public static readonly Dictionary<string, Vector2w> offsets = new Dictionary<string, Vector2w>
        {
            { "workbench", new Vector2w(-1, 0) }, { "furnace", new Vector2w(1, 0) }, { "culinary_table", new Vector2w(0, 1) },
            { "lab_table", new Vector2w(0, -1) }, { "recycler", new Vector2w(1, 1) }, { "quantum_server", new Vector2w(1, -1) }
        };
        /// <summary>
        /// Per player name, the changes made to its unit before the server starts; the key order
        /// also fixes each player's spot. Give takes name and count pairs in order: Inv starts with
        /// 30 wood, 3 apples, 5 coin_10, an axe and 10 stone, and InventoryJobs treats stack 0 as
        /// the wood.
        /// </summary>
        static readonly Dictionary<string, Action<Unit>> seeds = new Dictionary<string, Action<Unit>>
        {
            { "Inv", u => { Give(u, "wood", 30, "apple", 3, "coin_10", 5, "axe", 1, "stone", 10); Half(u, UnitParamType.satiety); } },
            { "Crafter", u => { Give(u, "wood", 10, "stone", 10); Quick(u); } },
            { "Tired", u => u.GetParam(UnitParamType.energy).val = 0 },
            { "Researcher", u => { Give(u, "iron", 10, "coal", 5, "tech_booster", 1); Quick(u); } },
            { "Cook", u => { Give(u, "wheat", 1, "apple", 1, "berry", 1, "meat", 1, "wood", 1, "stone", 1, "coal", 1, "brain", 1);
                Half(u, UnitParamType.satiety); Quick(u); } },
            { "Recycler", u => { Give(u, "axe", 1, "qubit", 20); Quick(u); } },
            { "Skiller", u => { u.GetParam(UnitParamTypeLong.distributionPoints).val = 1; u.GetParam(UnitParamType.genetic).val = 1; } },
            { "Smelter", u => Give(u, "iron_ore", 2, "coal", 2) },
        };

        /// <summary>
        /// The map seed, the balance file and the player seeds must all be in place before Start
        /// launches the process.
        /// </summary>
        public CraftWorld()
        {
            server.SeedMap(map =>
            {
                foreach (string player in seeds.Keys)
                {
                    // Spots run along the map's middle row from x 10, 6 apart: the first player at
                    // 10, the second at 16, and so on. With every block at most one cell out,
                    // neighbouring 3x3 areas never touch.
                    Vector2w c = new Vector2w(10 + 6 * spots.Count, map.Size.y / 2);
                    spots[player] = c;
                    // Changes the ground of the 3x3 square around the centre, which holds the spot
                    // and all six blocks.
                    for (int x = -1; x <= 1; x++)
                        for (int y = -1; y <= 1; y++)
                            map.ChangeGround(new Vector2w(c.x + x, c.y + y), true);
                    // Each work block goes at its offset and is looked up by the same name in
                    // blockInfo, so every offsets key must also be a block name.
                    foreach (KeyValuePair<string, Vector2w> o in offsets)
                        map.AddBlock(At(c, o.Key), GameData.blockInfo[o.Key].id, null, true);
                }
            });
            // The balance file is written by a relative path, so the working directory is switched
            // to the server's directory, and finally restores it even if the write fails.
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(server.dir);
            try
            {
                // every pair of products goes well together: a cooked dish is always eatable
                Directory.CreateDirectory("data/product");
                // Keys are the two item ids joined smaller first, so ids 7 and 3 give 3_7 either
                // way round. A product paired with itself is included too, and the 16 passes set
                // 10 distinct keys.
                Dictionary<string, float> balance = new Dictionary<string, float>();
                foreach (string a in products)
                    foreach (string b in products)
                        balance[Math.Min(Id(a), Id(b)) + "_" + Math.Max(Id(a), Id(b))] = 2;
                File.WriteAllText("data/product/product_balance.json", JsonConvert.SerializeObject(balance));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            // Each player's unit is placed at its spot and then gets its own seed; Play checks
            // this position after login.
            foreach (KeyValuePair<string, Action<Unit>> s in seeds)
                server.SeedPlayer(s.Key, "12345", u => { u.pos = new Vector2w(spots[s.Key].x, spots[s.Key].y); s.Value(u); });
            server.Start();
        }

        /// <summary>
        /// The four culinary ingredients, used both for the balance pairs and as the dish in
        /// CookADishAndMixAMixture.
        /// </summary>
        public static readonly string[] products = { "wheat", "apple", "berry", "meat" };

        static int Id(string item) => GameData.itemInfo[item].id;

        /// <summary>
        /// The cell of the named work block beside a spot; the name must be an offsets key.
        /// </summary>
        public static Vector2w At(Vector2w spot, string block)
        {
            return new Vector2w(spot.x + offsets[block].x, spot.y + offsets[block].y);
        }

        /// <summary>
        /// Reads the items as alternating name and count, so the array must have an even length,
        /// with strings at even indexes and ints at odd ones.
        /// </summary>
        static void Give(Unit unit, params object[] items)
        {
            for (int i = 0; i < items.Length; i += 2)
                unit.AddItem(Id((string)items[i]), (int)items[i + 1], 1e9);
        }

        /// <summary>
        /// Sets a param to half its maximum, so a maximum of 100 gives 50.
        /// </summary>
        static void Half(Unit unit, UnitParamType type)
        {
            UnitParam p = unit.GetParam(type);
            p.val = p.valMax / 2;
        }

        // a skilled worker: actions take a tenth of their time
        static void Quick(Unit unit)
        {
            unit.GetParam(UnitParamType.speedAction).val = speed;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// Every test below runs against the one CraftWorld instance.
    /// </summary>
    public class CraftJobTests : IClassFixture<CraftWorld>
    {
        readonly CraftWorld world;

        public CraftJobTests(CraftWorld world)
        {
            this.world = world;
        }

        static int Id(string item) => GameData.itemInfo[item].id;

        static int Count(Inventory inv, string item) => inv.GetItemCount(Id(item));

        /// <summary>
        /// Index of the first stack of the item, or -1 when there is none.
        /// </summary>
        static int Index(Inventory inv, string item) => inv.items.FindIndex(f => f.type == Id(item));

        // the next message of a type that is the one wanted
        static T Next<T>(GameClient client, EMsgNetServer type, Func<T, bool> which) where T : MsgNetServer, new()
        {
            // Each message of the type that fails the predicate is read and dropped, so later
            // waits never see it.
            T msg;
            do msg = client.Wait<T>(type);
            while (!which(msg));
            return msg;
        }

        /// <summary>
        /// Only unit inventory messages count, not those of other inventory types.
        /// </summary>
        static Inventory Inv(GameClient client) =>
            Next<MsgServerInventory>(client, EMsgNetServer.inventory, m => m.inventoryType == InventoryType.unit).inventory;

        static UnitParam Param(GameClient client, UnitParamType type) =>
            Next<MsgServerUnitParam>(client, EMsgNetServer.unitParam, m => m.unitParam.type == type).unitParam;

        static UserData User(GameClient client, Func<UserData, bool> which) =>
            Next<MsgServerUser>(client, EMsgNetServer.user, m => which(m.user)).user;

        /// <summary>
        /// Counts of each stack of the item in inventory order: 30 wood split by 10 gives [20, 10].
        /// </summary>
        static List<int> Stacks(Inventory inv, string item) => inv.items.FindAll(f => f.type == Id(item)).ConvertAll(f => f.count);

        /// <summary>
        /// Logs in with the seeded password and checks that the unit stands on its spot, which
        /// shows the seed was applied.
        /// </summary>
        GameClient Play(string name, out Unit unit, out Vector2w spot)
        {
            GameClient client = new GameClient(world.server.port);
            unit = client.Login(name, "12345", out _);
            spot = world.spots[name];
            Assert.Equal(spot, unit.pos);
            return client;
        }

        // The inventory jobs one after another: split, union, normalize, equip, item up, eat, coins, drop and pick up, delete.
        [Fact]
        public void InventoryJobs()
        {
            using GameClient client = Play("Inv", out Unit unit, out Vector2w spot);
            // Stack 0 is the 30 wood; splitting off 10 leaves 20 there and puts the 10 in a new
            // stack at the end.
            client.Send(EMsgNetClient.splitItem, new MsgClientSplitItem { indexItem = 0, count = 10 });
            Inventory inv = Inv(client);
            Assert.Equal(new[] { 20, 10 }, Stacks(inv, "wood"));
            // Joins stack 0 with the new last stack, back to a single stack of 30.
            client.Send(EMsgNetClient.unionItems, new MsgClientUnionItems { items = new List<int> { 0, inv.items.Count - 1 } });
            inv = Inv(client);
            Assert.Equal(new[] { 30 }, Stacks(inv, "wood"));
            client.Send(EMsgNetClient.splitItem, new MsgClientSplitItem { indexItem = 0, count = 5 });
            // Reads away the split's inventory message, so the next read is the normalized one.
            Inv(client);
            // Normalizing merges the 25 and the 5 back into a single 30.
            client.Send(EMsgNetClient.signal, new MsgClientSignal { signal = ClientSignal.normalizeInventory });
            inv = Inv(client);
            Assert.Equal(new[] { 30 }, Stacks(inv, "wood"));

            int axe = Index(inv, "axe");
            client.Send(EMsgNetClient.equipItem, new MsgClientEquipItem { itemIndex = axe, isEquip = true });
            Assert.Equal(axe, Inv(client).equipItem);
            // Moving the equipped axe up one place shifts it to the index before, and equipItem
            // must follow it.
            client.Send(EMsgNetClient.itemUp, new MsgClientItemUp { inventoryType = InventoryType.unit, itemIndex = axe, pos = spot });
            inv = Inv(client);
            Assert.Equal(axe - 1, Index(inv, "axe"));
            Assert.Equal(axe - 1, inv.equipItem);

            // Satiety as seeded at login, half its maximum.
            float satiety = unit.GetParam(UnitParamType.satiety).val;
            client.Send(EMsgNetClient.useItem, new MsgClientUseItem { itemIndex = Index(inv, "apple") });
            float eat = GameData.itemInfo["apple"].eat;
            Assert.InRange(Param(client, UnitParamType.satiety).val, satiety + eat - 1, satiety + eat); // it wanes meanwhile
            Assert.Equal(2, Count(Inv(client), "apple"));

            // Uses the inventory read after the axe move; five coin_10 give 50 cytoplasm, 10 each.
            client.Send(EMsgNetClient.coinConvert, new MsgClientCoinConvert { itemIndex = Index(inv, "coin_10") });
            inv = Inv(client);
            Assert.Equal(0, Count(inv, "coin_10"));
            Assert.Equal(50, Count(inv, "cytoplasm"));

            // Drops the 10 stone on the ground at the spot, then takes them back from ground index
            // 0, which assumes the stone is the first ground item there.
            client.Send(EMsgNetClient.moveItems, new MsgClientMoveItems { items = new List<int> { Index(inv, "stone") },
                inventoryTypeSource = InventoryType.unit, inventoryTypeTarget = InventoryType.ground, isDrop = true, pos = spot });
            Assert.Equal(0, Count(Inv(client), "stone"));
            client.Send(EMsgNetClient.moveItems, new MsgClientMoveItems { items = new List<int> { 0 },
                inventoryTypeSource = InventoryType.ground, inventoryTypeTarget = InventoryType.unit, pos = spot });
            inv = Inv(client);
            Assert.Equal(10, Count(inv, "stone"));

            // Deleting the whole stack leaves no stone.
            client.Send(EMsgNetClient.itemDelete, new MsgClientItemDelete { inventoryType = InventoryType.unit, pos = spot,
                itemIndex = new List<int> { Index(inv, "stone") } });
            Assert.Equal(0, Count(Inv(client), "stone"));
        }

        // A recipe without a tech is made at hand and at its workbench; one needing a tech the player lacks, one at
        // another block, and one without energy for it are refused.
        [Fact]
        public void CraftAtHandAndAtWorkbench()
        {
            using GameClient client = Play("Crafter", out _, out Vector2w spot);
            Vector2w workbench = CraftWorld.At(spot, "workbench");
            // The engine is refused at the workbench because this player has no tech for it, so
            // the first unit action awaited is the axe's, made at hand on the player's own spot.
            client.Send(EMsgNetClient.craft, new MsgClientCraft { itemId = Id("engine"), count = 1, pos = workbench });
            client.Send(EMsgNetClient.craft, new MsgClientCraft { itemId = Id("axe"), count = 1, pos = spot });
            Assert.Equal(GameData.craftInfo["axe"].time / CraftWorld.speed, client.Wait<MsgServerUnitAction>(EMsgNetServer.unitAction).time);
            Inventory inv = Inv(client);
            // The axe takes 2 wood and 2 stone: 10 less 2 leaves 8 of each.
            Assert.Equal(new[] { 1, 8, 8 }, new[] { Count(inv, "axe"), Count(inv, "wood"), Count(inv, "stone") });

            // The wall is refused at the furnace, so the one unit action that follows is at the
            // workbench.
            client.Send(EMsgNetClient.craft, new MsgClientCraft { itemId = Id("wood_wall"), count = 1, pos = CraftWorld.At(spot, "furnace") });
            client.Send(EMsgNetClient.craft, new MsgClientCraft { itemId = Id("wood_wall"), count = 2, pos = workbench });
            Assert.Equal(workbench, client.Wait<MsgServerUnitAction>(EMsgNetServer.unitAction).pos);
            // The first inventory message is skipped; the second shows both walls made, taking 4
            // of the 8 wood, 2 per wall.
            Inv(client);
            inv = Inv(client);
            Assert.Equal(new[] { 2, 4 }, new[] { Count(inv, "wood_wall"), Count(inv, "wood") });
            // a chest needs 5 wood: the work is done (experience) but nothing is made nor taken
            client.Send(EMsgNetClient.craft, new MsgClientCraft { itemId = Id("chest"), count = 1, pos = workbench });
            // The experience message shows that the chest's work finished; the inventory after the
            // shovel, made at hand, holds no chest, one shovel and 2 wood.
            Next<MsgServerUnitParamLong>(client, EMsgNetServer.unitParamLong, m => m.unitParam.type == UnitParamTypeLong.exp);
            client.Send(EMsgNetClient.craft, new MsgClientCraft { itemId = Id("shovel"), count = 1, pos = spot });
            inv = Inv(client);
            Assert.Equal(new[] { 0, 1, 2 }, new[] { Count(inv, "chest"), Count(inv, "shovel"), Count(inv, "wood") });

            using GameClient tired = Play("Tired", out _, out spot);
            // The Tired player's energy was seeded to 0, so the car is refused with a
            // notification.
            tired.Send(EMsgNetClient.craft, new MsgClientCraft { itemId = Id("car"), count = 1, pos = CraftWorld.At(spot, "workbench") });
            Assert.Equal("not_enough_energy", tired.Wait<MsgServerNotification>(EMsgNetServer.notification).notification);
        }

        // A tech is researched (a child tech not before its parent), a tech booster finishes it, then its recipe crafts.
        [Fact]
        public void ResearchTechThenCraftItsRecipe()
        {
            using GameClient client = Play("Researcher", out Unit unit, out Vector2w spot);
            // Robotics is asked for before rocketry and refused; the first user message with a
            // research running names rocketry.
            client.Send(EMsgNetClient.researchTech, new MsgClientResearchTech { tech = "robotics" });
            client.Send(EMsgNetClient.researchTech, new MsgClientResearchTech { tech = "rocketry" });
            Assert.Equal("rocketry", User(client, u => u.researchTech != "").researchTech);
            // Finds the booster in the inventory from login. The first user message listing a tech
            // shows rocketry done and no research running.
            client.Send(EMsgNetClient.useItem, new MsgClientUseItem { itemIndex = Index(unit.Inventory, "tech_booster") });
            UserData user = User(client, u => u.techList.Count > 0);
            Assert.Equal(new[] { "rocketry" }, user.techList);
            Assert.Equal("", user.researchTech);

            // With rocketry known, the engine crafts at the workbench and uses all 10 iron and 5
            // coal.
            client.Send(EMsgNetClient.craft, new MsgClientCraft { itemId = Id("engine"), count = 1, pos = CraftWorld.At(spot, "workbench") });
            client.Wait<MsgServerUnitAction>(EMsgNetServer.unitAction);
            Inventory inv = Inv(client);
            Assert.Equal(new[] { 1, 0, 0 }, new[] { Count(inv, "engine"), Count(inv, "iron"), Count(inv, "coal") });
        }

        // Four products at the culinary table make a dish that feeds; four materials at the lab table make a mixture.
        [Fact]
        public void CookADishAndMixAMixture()
        {
            using GameClient client = Play("Cook", out Unit unit, out Vector2w spot);
            int[] products = Array.ConvertAll(CraftWorld.products, Id);
            // Sends the four products in their declared order; the eat value of 5 is checked both
            // in the culinary result and on the dish item, and all four products must be used up.
            client.Send(EMsgNetClient.culinary, new MsgClientCulinary { itemId = products, count = 1, pos = CraftWorld.At(spot, "culinary_table") });
            Assert.Equal(5f, client.Wait<MsgServerCulinaryResult>(EMsgNetServer.culinaryResult).eat);
            Inventory inv = Inv(client);
            Item dish = inv.items.Find(f => f.type == Id("dish"));
            Assert.Equal(5f, dish.ext.dish.eat);
            Assert.All(products, p => Assert.Equal(0, inv.GetItemCount(p)));

            // Satiety from login; after eating the dish it must lie within 1 below the full gain
            // of 5.
            float satiety = unit.GetParam(UnitParamType.satiety).val;
            client.Send(EMsgNetClient.useItem, new MsgClientUseItem { itemIndex = inv.items.IndexOf(dish) });
            Assert.InRange(Param(client, UnitParamType.satiety).val, satiety + 4, satiety + 5);

            int[] materials = { Id("wood"), Id("stone"), Id("coal"), Id("brain") };
            // The buff result lists the materials in the order sent, the mixture item carries
            // mixture data, and all four materials are used up.
            client.Send(EMsgNetClient.mixture, new MsgClientMixture { itemId = materials, count = 1, pos = CraftWorld.At(spot, "lab_table") });
            Assert.Equal(materials, client.Wait<MsgServerBuffResult>(EMsgNetServer.buffResult).items);
            inv = Inv(client);
            Assert.NotNull(inv.items.Find(f => f.type == Id("mixture")).ext.mixture);
            Assert.All(materials, m => Assert.Equal(0, inv.GetItemCount(m)));
        }

        // The recycler gives back the resources of an item; the quantum server turns qubits into an item (too few for
        // one item: refused).
        [Fact]
        public void RecycleAnItemAndCraftQuantum()
        {
            using GameClient client = Play("Recycler", out Unit unit, out Vector2w spot);
            // Recycling the only axe gives back 2 wood and 2 stone to a player who had none.
            client.Send(EMsgNetClient.recyclingItem, new MsgClientRecyclingItem { itemIndex = Index(unit.Inventory, "axe"),
                pos = CraftWorld.At(spot, "recycler") });
            client.Wait<MsgServerUnitAction>(EMsgNetServer.unitAction);
            Inventory inv = Inv(client);
            Assert.Equal(new[] { 0, 2, 2 }, new[] { Count(inv, "axe"), Count(inv, "wood"), Count(inv, "stone") });

            // 5 qubits are too few for one iron ore and change nothing; 10 make one and leave 10
            // of the 20, and the first inventory read already shows this.
            client.Send(EMsgNetClient.craftQuantum, new MsgClientCraftQuantum { itemType = Id("iron_ore"), itemCount = 5,
                pos = CraftWorld.At(spot, "quantum_server") });
            client.Send(EMsgNetClient.craftQuantum, new MsgClientCraftQuantum { itemType = Id("iron_ore"), itemCount = 10,
                pos = CraftWorld.At(spot, "quantum_server") });
            inv = Inv(client);
            Assert.Equal(new[] { 10, 1 }, new[] { Count(inv, "qubit"), Count(inv, "iron_ore") });
        }

        // Distribution points buy a skill level (not one they can't pay); genetic points buy an ability (not one
        // whose parent is missing): cargo1 widens the inventory.
        [Fact]
        public void BuySkillAndAbility()
        {
            using GameClient client = Play("Skiller", out Unit unit, out _);
            // Max energy at login, before the skill is bought.
            float energyMax = unit.GetParam(UnitParamType.energy).valMax;
            // The single distribution point buys energy level 1 and leaves 0.
            client.Send(EMsgNetClient.buySkill, new MsgClientBuySkill { paramType = UnitParamType.energy });
            Assert.Equal(1, client.Wait<MsgServerUnitSkillLevel>(EMsgNetServer.unitSkillLevel).unitSkillLevel.val);
            Assert.Equal(0, Next<MsgServerUnitParamLong>(client, EMsgNetServer.unitParamLong,
                m => m.unitParam.type == UnitParamTypeLong.distributionPoints).unitParam.val);
            // With no points left, this second buy is refused; cargo3 is refused too, and cargo1
            // spends the one genetic point.
            client.Send(EMsgNetClient.buySkill, new MsgClientBuySkill { paramType = UnitParamType.energy });
            client.Send(EMsgNetClient.getAbility, new MsgClientGetAbility { abilityId = GameData.abilityInfo["cargo3"].uid });
            client.Send(EMsgNetClient.getAbility, new MsgClientGetAbility { abilityId = GameData.abilityInfo["cargo1"].uid });
            // The unit message shows only cargo1, an inventory of 21 slots, energy level 1 and 20
            // more max energy.
            unit = client.Wait<MsgServerUnit>(EMsgNetServer.unit).unit;
            Assert.Equal(new[] { GameData.abilityInfo["cargo1"].uid }, unit.ability);
            Assert.Equal(21, unit.Inventory.size);
            Assert.Equal(1, unit.GetSkill(UnitParamType.energy).val);
            Assert.Equal(energyMax + 20, unit.GetParam(UnitParamType.energy).valMax);
            Assert.Equal(0, unit.GetParam(UnitParamType.genetic).val);
        }

        // Ore and fuel dropped into a furnace become iron over time; the product is taken out.
        [Fact]
        public void FurnaceSmeltsOre()
        {
            using GameClient client = Play("Smelter", out _, out Vector2w spot);
            Vector2w furnace = CraftWorld.At(spot, "furnace");
            // The machine at the furnace cell must report itself as a furnace before any item goes
            // in.
            client.Send(EMsgNetClient.requestMachine, new MsgClientRequestMachine { pos = furnace });
            Assert.Equal(MachineType.furnace, client.Wait<MsgServerMachine>(EMsgNetServer.machine).machine.machineType);
            // Slot 0 holds the iron ore, given first, and it goes in as material.
            client.Send(EMsgNetClient.machineItemDrop, new MsgClientMachineItemDrop { itemIndex = 0, pos = furnace, machineItemType = MachineItemType.material });
            // the coal moved up to slot 0
            client.Send(EMsgNetClient.machineItemDrop, new MsgClientMachineItemDrop { itemIndex = 0, pos = furnace, machineItemType = MachineItemType.fuel });
            // Machine updates are read until one holds a product, which must be iron; taking it
            // adds exactly that count to the inventory.
            Machine machine = Next<MsgServerMachine>(client, EMsgNetServer.machine, m => m.machine.itemProduct != null).machine;
            Assert.Equal(Id("iron"), machine.itemProduct.type);
            client.Send(EMsgNetClient.machineItemTake, new MsgClientMachineItemTake { pos = furnace, machineItemType = MachineItemType.product });
            Assert.Equal(machine.itemProduct.count, Count(Inv(client), "iron"));
        }
    }
}
