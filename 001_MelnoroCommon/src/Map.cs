/*
 * Keeps a grid of map cells with three side layers: unit occupancy per cell, one owner id per 8x8
 * block, and per-cell oxygen on some land types. It also keeps running counters for mountains,
 * plants, landscaping, infection and gas. A map is either read from a binary file, with its
 * per-map JSON info loaded afterwards, or generated: ground fill, random-walk water, ore points,
 * then seeds. Save writes the binary layout back in the same order as Load reads it, then the JSON
 * info. AddBlock and DeleteBlock keep the counters in step with the cells, and on removal they
 * move contained items into the cell's underground inventory. The land type sets the mountain and
 * plant targets and decides whether water, seeds, pollution and the oxygen layer exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZData;

public class Map
{
    /// <summary>
    /// Width and height in cells; every per-cell array is indexed [x, y], so x must stay below
    /// size.x and y below size.y.
    /// </summary>
    private Vector2w size;
    public Vector2w Size => size;

    public MapCell[,] Cells;

    /// <summary>
    /// Nonzero marks a cell held by a unit. It is never saved: Load and both constructors allocate
    /// it zeroed, so occupancy starts empty after every load.
    /// </summary>
    private byte[,] moveMap;
    /// <summary>
    /// One owner id per 8x8 block of cells. The dimensions are size / 8 rounded down, so a
    /// 100-cell-wide map gets 12 columns.
    /// </summary>
    private uint[,] userMap;
    /// <summary>
    /// Allocated only when IsNoOxygenMap is true (asteroid, desert, fire, acid); on every other
    /// land type it stays null.
    /// </summary>
    private float[,] oxygenMap;

    /// <summary>
    /// The four orthogonal neighbour steps used by GetRandomAround; diagonals are never produced.
    /// </summary>
    private readonly Vector2w[] offset = new[]
    {
        new Vector2w(-1, 0),
        new Vector2w(1, 0), 
        new Vector2w(0, 1), 
        new Vector2w(0, -1), 
    };

    private LandType landType;

    /// <summary>
    /// Ore points. AddStonePos places each one on a land cell (Ground 1) at a position not already
    /// in the list.
    /// </summary>
    public List<MapResPoint> stonePos = new List<MapResPoint>();

    /// <summary>
    /// Index 0 counts water cells (Ground 0) and index 1 counts land cells (Ground 1).
    /// AddRandomSeed relies on the Ground value doubling as this index.
    /// </summary>
    private int[] biomCount = new int[2];

    public double mapServerTime = 0;

    /// <summary>
    /// How many land cells water generation still has to convert. It is decremented only when a
    /// land cell actually turns into water.
    /// </summary>
    private int waterCount = 0;
    private uint userId = 0;
    private OreResources oreResources;
    private int mountainCount = 0;
    /// <summary>
    /// Both constructors overwrite this default and percentPlants through UpdatePercentMountains
    /// and UpdatePercentPlants.
    /// </summary>
    private float percentMountains = 0.5f;
    private int plantCount = 0;
    private float percentPlants = 0.5f;
    /// <summary>
    /// Counts cells that held gas when the map was loaded. gasSpawnCount counts grass type 148 and
    /// is kept up to date by Load, AddBlock and DeleteBlock.
    /// </summary>
    public int gasCount = 0;
    public int gasSpawnCount = 0;

    /// <summary>
    /// Never persisted. Load rebuilds it from the cells (sum of landscaping, count of grass type
    /// 147), and a generated map starts it at zero.
    /// </summary>
    private MapInfoLocal infoLocal = new MapInfoLocal();

    /// <summary>
    /// Persisted on its own as JSON per map id through LoadInfo and SaveInfo, separately from the
    /// binary map file.
    /// </summary>
    private MapInfo info = new MapInfo(); //не удалять поля

    public MapInfo MapInfo => info;
    public double LastTimeUpdateMap { get => info.lastTimeUpdateMap; set => info.lastTimeUpdateMap = value; }

    /// <summary>
    /// Load must run first because it sets size and the cells. The percent targets depend only on
    /// landType. LoadInfo replaces info completely, so nothing written to info before it would
    /// survive.
    /// </summary>
    public Map(uint mapId, string path, LandType landType, OreResources oreResources, int version, uint userId)
    {
        this.landType = landType;
        this.userId = userId;
        this.oreResources = oreResources;
        Load(path, version);
        UpdatePercentMountains();
        UpdatePercentPlants();

        LoadInfo(mapId);
    }

    void LoadInfo(uint mapId)
    {
        // The path is relative to the working directory; for example, mapId 5 gives
        // data/map_info/map5.json.
        var path = "data/map_info/map" + mapId + ".json";
        if(File.Exists(path))
        {
            StreamReader fs = new StreamReader(path);
            var str = fs.ReadToEnd();
            fs.Close();

            // The deserialized object replaces info as a whole, including its zone list and
            // pollution.
            info = JsonConvert.DeserializeObject<MapInfo>(str);
        }
        else
        {
            // When the file is missing, a fresh info is written at once so the next load finds a
            // file. StreamWriter needs the data/map_info directory to exist.
            info = new MapInfo();
            SaveInfo(mapId);
        }
    }

    void SaveInfo(uint mapId)
    {
        var path = "data/map_info/map" + mapId + ".json";

        StreamWriter fs = new StreamWriter(path);
        fs.Write(JsonConvert.SerializeObject(info));
        fs.Close();
    }

    /// <summary>
    /// Reads, in order: an optional version int, the server time, two int16 size values, every cell
    /// in x-major order, the ore points, the biome counts, the user map, and the oxygen layer when
    /// the land type has one. The order must match Save.
    /// </summary>
    void Load(string path, int version)
    {
        using BinaryReader br = new BinaryReader(File.Open(path, FileMode.Open));
        // The header is read only when the caller passes a version above 6, and the stored version
        // then replaces the caller's. For 6 or lower nothing is read here and the caller's value
        // drives cell parsing. Save always writes a header, so reloading its output needs a caller
        // version above 6.
        if (version > 6)
            version = br.ReadInt32();
        
        mapServerTime = br.ReadDouble();
        size = new Vector2w(br.ReadInt16(), br.ReadInt16());

        Cells = new MapCell[size.x, size.y];
        moveMap = new byte[size.x, size.y];
        userMap = new uint[size.x / 8, size.y / 8];

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                Cells[i, j] = new MapCell();
                Cells[i, j].Read(br, version);

                // These counters are not stored in the file, so they are rebuilt here from every
                // cell that has a block, grass or gas.
                if (Cells[i, j].Block != null)
                {
                    if (GameData.blockInfo[Cells[i, j].Block.type].isMountain)
                        mountainCount++;

                    if (GameData.blockInfo[Cells[i, j].Block.type].isPlant)
                        plantCount++;

                    infoLocal.landscaping += GameData.blockInfo[Cells[i, j].Block.type].GetLandscaping();
                }

                if (Cells[i, j].Grass != null)
                {
                    infoLocal.landscaping += GameData.blockInfo[Cells[i, j].Grass.type].GetLandscaping();

                    if (Cells[i, j].Grass.type == 147)
                        infoLocal.infection++;

                    if (Cells[i, j].Grass.type == 148)
                        gasSpawnCount++;
                }
                
                if (Cells[i, j].gas != null)
                {
                    gasCount++;
                }
            }
        }

        var count = br.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            MapResPoint stone = new MapResPoint();
            stone.pos = new Vector2w(br.ReadInt16(), br.ReadInt16());
            stone.type = br.ReadInt32();
            stonePos.Add(stone);
        }

        // The stored count says how many biome totals follow; Save writes biomCount.Length, which
        // is 2.
        var counts = br.ReadInt32();
        for (int i = 0; i < counts; i++)
        {
           biomCount[i] = br.ReadInt32();
        }

        // The user map is read in the same x-major order that Save writes it, over the truncated
        // size / 8 extent.
        for (int i = 0; i < size.x / 8; i++)
        {
            for (int j = 0; j < size.y / 8; j++)
            {
                userMap[i, j] = br.ReadUInt32();
            }
        }

        // Whether this layer is present depends on the current landType. The land type must match
        // the one in use at save time, or the reads after this point misalign.
        if (IsNoOxygenMap())
        {
            oxygenMap = new float[size.x, size.y];

            for (int i = 0; i < size.x; i++)
            {
                for (int j = 0; j < size.y; j++)
                {
                    oxygenMap[i, j] = br.ReadSingle();
                }
            }
        }
        br.Close();
    }

    /// <summary>
    /// Writes the same layout Load reads, always starting with GameConst.mapVersion. The serverTime
    /// argument is stored, not the mapServerTime field. The JSON info is saved last, under mapId.
    /// </summary>
    public void Save(uint mapId, string path, double serverTime)
    {
        BinaryWriter bw = new BinaryWriter(File.Open(path, FileMode.Create));
        bw.Write(GameConst.mapVersion);
        bw.Write(serverTime);
        bw.Write(size.x);
        bw.Write(size.y);

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                Cells[i, j].Write(bw);
            }
        }

        bw.Write(stonePos.Count);
        for (int i = 0; i < stonePos.Count; i++)
        {
            bw.Write(stonePos[i].pos.x);
            bw.Write(stonePos[i].pos.y);
            bw.Write(stonePos[i].type);
        }

        bw.Write(biomCount.Length);
        for (int i = 0; i < biomCount.Length; i++)
        {
            bw.Write(biomCount[i]);
        }

        for (int i = 0; i < size.x / 8; i++)
        {
            for (int j = 0; j < size.y / 8; j++)
            {
                bw.Write(userMap[i, j]);
            }
        }

        if (IsNoOxygenMap())
        {
            for (int i = 0; i < size.x; i++)
            {
                for (int j = 0; j < size.y; j++)
                {
                    bw.Write(oxygenMap[i, j]);
                }
            }
        }

        bw.Close();

        SaveInfo(mapId);
    }

    /// <summary>
    /// Builds a new map. Cells are created before Generate because Generate writes Ground on each
    /// one. GenerateSeed must come after Generate because it reads the biome counts computed there.
    /// </summary>
    public Map(Vector2w size, double serverTime, float waterPercent, LandType landType, OreResources oreResources, uint userId)
    {
        this.size = size;
        this.landType = landType;
        this.userId = userId;
        this.oreResources = oreResources;

        Cells = new MapCell[size.x, size.y];
        moveMap = new byte[size.x, size.y];
        userMap = new uint[size.x / 8, size.y / 8];

        if (IsNoOxygenMap())
        {
            oxygenMap = new float[size.x, size.y];
        }

        for (int i = 0; i < size.x; i++)
            for(int j = 0; j < size.y; j++)
                Cells[i, j] = new MapCell();

        // Oxygen-less land types and stations get no water. GenerateWaterWalk also returns early
        // for these types.
        if (IsNoOxygenMap() || landType == LandType.station)
            waterPercent = 0;

        Generate(waterPercent);

        GenerateSeed(serverTime);

        UpdatePercentMountains();
        UpdatePercentPlants();
    }

    /// <summary>
    /// Sets the mountain share that IsAddMountains compares against. For example, a desert at 0.7
    /// on a 100x100 map allows mountains until mountainCount reaches 7000. An unlisted land type
    /// throws, which aborts construction.
    /// </summary>
    void UpdatePercentMountains()
    {
        switch (landType)
        {
            case LandType.moderate:
                percentMountains = 0.3f;
                break;

            case LandType.jungle:
                percentMountains = 0.2f;
                break;

            case LandType.desert:
                percentMountains = 0.7f;
                break;

            case LandType.asteroid:
                percentMountains = 0.7f;
                break;

            case LandType.station:
                percentMountains = 0f;
                break;

            case LandType.fire:
                percentMountains = 0.75f;
                break;

            case LandType.acid:
                percentMountains = 0.75f;
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Sets the plant share for IsAddPlant; station's 1 allows plants on every cell, while desert,
    /// asteroid, fire and acid allow none.
    /// </summary>
    void UpdatePercentPlants()
    {
        switch (landType)
        {
            case LandType.moderate:
                percentPlants = 0.3f;
                break;

            case LandType.jungle:
                percentPlants = 0.4f;
                break;

            case LandType.desert:
                percentPlants = 0f;
                break;

            case LandType.asteroid:
                percentPlants = 0f;
                break;

            case LandType.station:
                percentPlants = 1f;
                break;

            case LandType.fire:
                percentPlants = 0f;
                break;

            case LandType.acid:
                percentPlants = 0f;
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// The whole map becomes land first, so the water walk carves water out of land. Ore points are
    /// then placed on the remaining land, and the biome split is counted last.
    /// </summary>
    void Generate(float water)
    {
        Console.WriteLine("Start Map generate...");

        for (int j = 0; j < size.x; j++)
        {
            for (int i = 0; i < size.y; i++)
            {
                Cells[j, i].Ground = 1;
            }
        }
        GenerateWaterWalk(water);

        // One ore point per 1024 cells, by integer division. A 64x64 map gets 4096 / 1024 = 4, or
        // 16 after the fourfold increase on oxygen-less maps. Maps under 1024 cells still get 1.
        var countStone = size.x * size.y / 1024;

        if (IsNoOxygenMap())
            countStone *= 4;
        // AddStonePos retries until it finds a land cell without an ore point, so the map needs at
        // least countStone such cells.
        if(countStone == 0)
            countStone = 1;

        for (int i = 0; i < countStone; i++)
        {
            AddStonePos();
        }

        var count = 0;

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if(Cells[i, j].Ground == 0)
                    count++;
            }
        }

        biomCount[0] = count;
        biomCount[1] = size.x * size.y - count;
        // The share of water cells as a percentage, used only for the log line.
        var p = (float)count / (size.x * size.y) * 100;

        Console.WriteLine("Map generate complete; water = " + p.ToString("F2"));
    }

    private void GenerateWater(float water)
    {
        //квадратов воды на 1 ячейку 32 * 32
        var square = 32f / water;

        //количество итераций поиска квадратов
        var countWater = (int)((size.x * size.y) / square);
        
        if(countWater == 0 && water > 0)
            countWater = 1;

        waterCount = (int) (size.x * size.y * water);

        //Count water Square
        for (int i = 0; i < countWater; i++)
        {
            if(waterCount <= 0)
                break;

            var w = new Vector2w(Util.Range(0, size.x), Util.Range(0, size.y));
            if(Cells[w.x, w.y].Ground != 0)
                waterCount--;

            Cells[w.x, w.y].Ground = 0;
        }

        if (waterCount > 0)
        {
            while (FillWater()) ;
        }
    }

    /// <summary>
    /// water is a fraction of cells, not a percentage. For example, on 128x128 = 16384 cells with
    /// water 0.25, each seed covers 256 / 0.25 = 1024 cells, giving 16 seeds and a target of 4096
    /// water cells. With water 0, no seeds are placed, the target is 0, and the loop below returns
    /// on its first pass.
    /// </summary>
    private void GenerateWaterWalk(float water)
    {
        if (IsNoOxygenMap() || landType == LandType.station)
            return;

        //квадратов воды на 1 ячейку 32 * 32
        var square = 256f / water;

        //количество итераций поиска квадратов
        var countWater = (int)((size.x * size.y) / square);

        if (countWater == 0 && water > 0)
            countWater = 1;

        waterCount = (int)(size.x * size.y * water);

        var waters = new List<Vector2w>();

        //Count water Square
        for (int i = 0; i < countWater; i++)
        {
            // Seeds can land on the same cell twice; only cells that were land count toward the
            // target.
            if (waterCount <= 0)
                break;

            var w = new Vector2w(Util.Range(0, size.x), Util.Range(0, size.y));
            if (Cells[w.x, w.y].Ground != 0)
                waterCount--;

            Cells[w.x, w.y].Ground = 0;

            waters.Add(w);
        }

        // Each round moves every walker one random orthogonal step. A walker that steps onto land
        // turns it into water. Steps onto existing water cost nothing, so the loop runs until the
        // target is met.
        while (true)
        {
            for (int i = 0; i < waters.Count; i++)
            {
                waters[i] = RandomWalk(waters[i]);
                if (Cells[waters[i].x, waters[i].y].Ground != 0)
                {
                    waterCount--;
                    Cells[waters[i].x, waters[i].y].Ground = 0;

                    if (waterCount <= 0)
                        break;
                }
            }

            if (waterCount <= 0)
                return;
        }
    }

    bool FillWater()
    {
        List<Vector2w> pos0 = new List<Vector2w>();
        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].Ground == 0)
                    pos0.Add(GetRandomAround(i, j));
            }
        }

        for (int i = 0; i < pos0.Count; i++)
        {
            if (Cells[pos0[i].x, pos0[i].y].Ground != 0)
            {
                Cells[pos0[i].x, pos0[i].y].Ground = 0;
                waterCount--;
                if (waterCount <= 0)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Picks a random direction and retries until the neighbour is inside the map. This needs a map
    /// at least two cells long along some axis, or no neighbour is ever in bounds.
    /// </summary>
    Vector2w GetRandomAround(int x, int y)
    {
        Vector2w pos;
        do
        {
            pos = new Vector2w(x, y) + offset[Util.Range(0, 4)];
        } while (!IsMap(pos));

        return pos;
    }

    Vector2w RandomWalk(Vector2w pos)
    {
        return GetRandomAround(pos.x, pos.y);
    }

    /// <summary>
    /// Rejection sampling: random cells are drawn until one is land and carries no ore point. The
    /// ore type comes from oreResources with a Util.Range() roll.
    /// </summary>
    void AddStonePos()
    {
        Vector2w pos;
        do
        {
            pos = new Vector2w(Util.Range(0, size.x), Util.Range(0, size.y));
        } while (Cells[pos.x, pos.y].Ground != 1 || IsStonePos(pos));

        var mapResPoint = new MapResPoint();
        mapResPoint.pos = pos;
        mapResPoint.type = oreResources.GetRandomOre(Util.Range());
        stonePos.Add(mapResPoint);
    }

    bool IsStonePos(Vector2w pos)
    {
        for (int i = 0; i < stonePos.Count; i++)
        {
            if (stonePos[i].pos == pos)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a level-0 block with that level's health. It updates the plant counter and, unless
    /// the block is a mountain or a switch, gives it one initial resource unit. It then attaches a
    /// machine, transport, shop or container as the block info requires, updates the landscaping,
    /// infection and gas-spawn counters, and finally places the block on its map level.
    /// </summary>
    public Block AddBlock(Vector2w pos, int blockType, ZStatistics statistics, bool isMountain = false)
    {
        Block block = new Block()
        {
            type = blockType,
            health = GameData.blockInfo[blockType].levels[0].health
        };

        //---растения
        if (GameData.blockInfo[blockType].isPlant)
            ChangePlants(1);
        
        //---добыча ресурсов
        if (!isMountain && !GameData.blockInfo[blockType].isSwitch)
            AddResources(block, statistics);


        if (GameData.blockInfo[blockType].machineType != 0)
            AddMachine(pos, GameData.blockInfo[blockType].machineType);

        if (GameData.blockInfo[blockType].transport != null)
        {
            Transport transport = new Transport();
            transport.health = GameData.blockInfo[blockType].transport.health;
            transport.Inventory = new Inventory()
            {
                isLimit = true,
                isLimitStack = true,
                size = GameData.blockInfo[blockType].transport.cargoSize
            };

            // Each equipment entry of the transport gets its own single-slot inventory, in the
            // same order.
            for (int i = 0; i < GameData.blockInfo[blockType].transport.equipment.Count; i++)
            {
                Inventory st = new Inventory() {isLimit = true, isLimitStack = true, size = 1};
                transport.Equipment.Add(st);
            }

            block.transport = transport;
        }

        if (GameData.blockInfo[blockType].isShop)
        {
            Shop shop = new Shop();
            shop.storage = new Inventory()
            {
                isLimit = false, 
                isLimitStack = true, 
                size = 1000
            };
            block.shop = shop;
        }

        // The container inventory belongs to the cell, not the block; DeleteBlock at map level 1
        // moves its items underground.
        if (GameData.blockInfo[blockType].container > 0)
        {
            Cells[pos.x, pos.y].containerInventory = new Inventory()
            {
                isLimit = true,
                isLimitStack = true,
                size = GameData.blockInfo[blockType].container
            };
        }

        infoLocal.landscaping += GameData.blockInfo[blockType].GetLandscaping();

        // These type checks run whatever the map level, mirroring the grass checks in Load and
        // DeleteBlock.
        if (blockType == 147)
            infoLocal.infection++;

        if (blockType == 148)
            gasSpawnCount++;

        SetBlock(pos, blockType, block);

        return block;
    }

    /// <summary>
    /// Map level 0 stores the block as grass, 1 as the block, and 2 as the box. Any other level
    /// stores nothing. No counters change here.
    /// </summary>
    public void SetBlock(Vector2w pos, int blockType, Block block)
    {
        if (GameData.blockInfo[blockType].mapLevel == 0)
            Cells[pos.x, pos.y].Grass = block;
        else if (GameData.blockInfo[blockType].mapLevel == 1)
            Cells[pos.x, pos.y].Block = block;
        else if (GameData.blockInfo[blockType].mapLevel == 2)
            Cells[pos.x, pos.y].Box = block;
    }

    void AddMachine(Vector2w pos, MachineType machineType)
    {
        Cells[pos.x, pos.y].machine = new Machine()
        {
            machineType = machineType
        };
    }


    /// <summary>
    /// Adds one unit of the first resource in the current level's list that is still below its
    /// required count. If the block is now full but not at its maximum level, it moves up one
    /// level, takes the new level's health, and returns true. Otherwise it returns false.
    /// </summary>
    public bool AddResources(Block block, ZStatistics statistics)
    {
        if (block.IsMaxLevel() && block.IsMaxRes())
        {
            return false;
        }
        else
        {
            var blockInfo = GameData.blockInfo[block.type];

            var resType = -1;
            for (int i = 0; i < blockInfo.levels[block.level].res.Count; i++)
            {
                if (blockInfo.levels[block.level].res[i].count > block.GetResCount(blockInfo.levels[block.level].res[i].id))
                {
                    resType = blockInfo.levels[block.level].res[i].id;
                    break;
                }
            }

            if (resType != -1)
            {
                block.AddRes(resType, 1, statistics);
            }

            if (block.IsMaxRes() && !block.IsMaxLevel())
            {
                block.level++;
                block.health = blockInfo.levels[block.level].health;
                return true;
            }
            else
                return false;
        }
    }

    /// <summary>
    /// Bounds test. The cell accessors below index the arrays directly, so callers check this
    /// first, as IsNavigable does.
    /// </summary>
    public bool IsMap(Vector2w pos)
    {
        if (pos.x >= 0 && pos.y >= 0 && pos.x < size.x && pos.y < size.y)
            return true;
        return false;
    }

    public bool IsBlock(Vector2w pos)
    {
        return (Cells[pos.x, pos.y].Block != null);
    }

    public bool IsGrass(Vector2w pos)
    {
        return (Cells[pos.x, pos.y].Grass != null);
    }

    public bool IsBox(Vector2w pos)
    {
        return (Cells[pos.x, pos.y].Box != null);
    }

    /// <summary>
    /// Requires a block whose type info is marked as a wall; grass and boxes never count.
    /// </summary>
    public bool IsWall(Vector2w pos)
    {
        return (Cells[pos.x, pos.y].Block != null && GameData.blockInfo[Cells[pos.x, pos.y].Block.type].isWall);
    }

    /// <summary>
    /// Checks only grass type 147, the same value that drives the infection counter.
    /// </summary>
    public bool IsMoss(Vector2w pos)
    {
        return (Cells[pos.x, pos.y].Grass != null && Cells[pos.x, pos.y].Grass.type == 147);
    }

    /// <summary>
    /// Checks run in order: unit occupancy, then boxes, then water, then land, then whether the
    /// block's current level can be passed. For a walker that cannot cross water, water with floor
    /// grass returns true at once, skipping the block check. Water with a box falls through to the
    /// later checks, and other water refuses.
    /// </summary>
    public bool IsMove(Vector2w pos, BlockInfo blockInfo, bool isMoveLand, bool isMoveWater, bool isMoveBox)
    {
        if (IsUnitPos(pos))
            return false;

        if (!isMoveBox && Cells[pos.x, pos.y].Box != null)
            return false;

        if (!isMoveWater && Cells[pos.x, pos.y].Ground == 0)
        {
            if (Cells[pos.x, pos.y].Grass != null)
            {
                if (blockInfo[Cells[pos.x, pos.y].Grass.type].isFloor)
                    return true;
            }

            if (Cells[pos.x, pos.y].Box == null)
                return false;
        }

        if (!isMoveLand && Cells[pos.x, pos.y].Ground == 1)
            return false;

        if (Cells[pos.x, pos.y].Block != null)
        {
            if (!blockInfo[Cells[pos.x, pos.y].Block.type].levels[Cells[pos.x, pos.y].Block.level].isMove)
                return false;
        }

        

        return true;
    }

    /// <summary>
    /// Visibility depends on the block's current level; grass and boxes never hide a cell.
    /// </summary>
    public bool IsVisibleBlock(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Block != null)
        {
            if (!GameData.blockInfo[Cells[pos.x, pos.y].Block.type].levels[Cells[pos.x, pos.y].Block.level].isVisible)
                return false;
        }

        return true;
    }

    public void RemoveUnitPos(Vector2w pos)
    {
        moveMap[pos.x, pos.y] = 0;
    }

    public void SetUnitPos(Vector2w pos)
    {
        moveMap[pos.x, pos.y] = 1;
    }

    public bool IsUnitPos(Vector2w pos)
    {
        return (moveMap[pos.x, pos.y] > 0);
    }

    public bool IsMoveBlock(Vector2w pos, BlockInfo blockInfo)
    {
        return false;
    }

    /// <summary>
    /// The seed count is biomCount / 100 by integer division, times the item's generateCount. For
    /// example, 4096 land cells give 40 x generateCount. Life is the item's lifetime added to
    /// serverTime.
    /// </summary>
    public void GenerateSeed(double serverTime)
    {
        if (IsNoOxygenMap())
            return;
        
        if(landType == LandType.station)
            return;

        foreach (var item in GameData.itemInfo.items)
        {
            if (!string.IsNullOrEmpty(item.plant) && item.IsLandType(landType))
            {
                var count = (int)(biomCount[item.biom] / 100 * item.generateCount);

                AddRandomSeed(item.id, count, item.biom, GameData.itemInfo[item.id].Life() + serverTime);
            }
        }
    }

    /// <summary>
    /// Draws random cells until their Ground equals biom. When the biome has fewer than 100 cells,
    /// for example no water at all, GenerateSeed's count is 0 and this loop is never entered.
    /// </summary>
    void AddRandomSeed(int itemType, int count, int biom, double life)
    {
        for (int i = 0; i < count; i++)
        {
            Vector2w pos;
            do
            {
                pos = new Vector2w(Util.Range(0, size.x), Util.Range(0, size.y));
            } while (Cells[pos.x, pos.y].Ground != biom);

            AddUndergroundItem(pos, itemType, 1, life);
        }
    }

    /// <summary>
    /// The underground inventory is created lazily, with no size limit.
    /// </summary>
    public void AddUndergroundItem(Vector2w pos, int itemType, int count, double life)
    {
        if(Cells[pos.x, pos.y].underground == null)
            Cells[pos.x, pos.y].underground = new Inventory() {isLimit = false, isLimitStack = true};
        Cells[pos.x, pos.y].underground.AddItem(new Item(itemType, count, life));
    }

    public void AddUndergroundItem(Vector2w pos, Item item)
    {
        if (Cells[pos.x, pos.y].underground == null)
            Cells[pos.x, pos.y].underground = new Inventory() { isLimit = false, isLimitStack = true };
        Cells[pos.x, pos.y].underground.AddItem(item);
    }

    /// <summary>
    /// The ground inventory is created lazily, with no size limit, like the underground one.
    /// </summary>
    public void AddGroundItem(Vector2w pos, Item item)
    {
        if (Cells[pos.x, pos.y].groundInventory == null)
            Cells[pos.x, pos.y].groundInventory = new Inventory() { isLimit = false, isLimitStack = true };

        Cells[pos.x, pos.y].groundInventory.AddItem(item);
    }

    /// <summary>
    /// Returns false when there is no block or the block type has no container. The limits are
    /// reapplied from the current block info on every call, so an existing inventory takes the size
    /// of the block now standing there. The result is whatever AddItem reports.
    /// </summary>
    public bool AddContainerItem(Vector2w pos, Item item)
    {
        if (Cells[pos.x, pos.y].Block == null)
            return false;

        if (GameData.blockInfo[Cells[pos.x, pos.y].Block.type].container == 0)
            return false;

        var block = Cells[pos.x, pos.y].Block;

        if (Cells[pos.x, pos.y].containerInventory == null)
        {
            Cells[pos.x, pos.y].containerInventory = new Inventory()
            {
                isLimit = true,
                isLimitStack = true,
                size = GameData.blockInfo[block.type].container
            };
        }
        else
        {
            var inv = Cells[pos.x, pos.y].containerInventory;
            inv.isLimit = true;
            inv.isLimitStack = true;
            inv.size = GameData.blockInfo[block.type].container;
        }

        return Cells[pos.x, pos.y].containerInventory.AddItem(item);
    }

    /// <summary>
    /// Copies the box's transport cargo and fitted equipment onto the ground. The box stays in the
    /// cell; removing it is a separate DeleteBlock call with map level 2.
    /// </summary>
    public void DropBox(Vector2w pos)
    {
        if(Cells[pos.x, pos.y].Box != null && Cells[pos.x, pos.y].Box.transport != null)
        {
            for (int i = 0; i < Cells[pos.x, pos.y].Box.transport.Inventory.items.Count; i++)
            {
                AddGroundItem(pos, Cells[pos.x, pos.y].Box.transport.Inventory.items[i]);
            }

            for (int i = 0; i < Cells[pos.x, pos.y].Box.transport.Equipment.Count; i++)
            {
                // Each equipment inventory has a single slot, so slot 0 holds the whole fitting;
                // empty slots are skipped.
                var eq = Cells[pos.x, pos.y].Box.transport.Equipment[i].GetItem(0);
                if (eq != null)
                    AddGroundItem(pos, eq);
            }
        }
    }

    /// <summary>
    /// Level 0 clears grass and undoes its counters. Level 1 undoes the block's counters, moves
    /// container, shop and then machine items underground, and resets energy. Level 2 clears the
    /// box without dropping anything, so DropBox must run first for its contents to survive.
    /// </summary>
    public void DeleteBlock(Vector2w pos, int mapLevel)
    {
        if (mapLevel == 0)
        {
            if (Cells[pos.x, pos.y].Grass != null)
            {
                infoLocal.landscaping -= GameData.blockInfo[Cells[pos.x, pos.y].Grass.type].GetLandscaping();

                if (Cells[pos.x, pos.y].Grass.type == 147)
                    infoLocal.infection--;

                if (Cells[pos.x, pos.y].Grass.type == 148)
                    gasSpawnCount--;
            }

            Cells[pos.x, pos.y].Grass = null;
        }
        else if (mapLevel == 1)
        {
            if (Cells[pos.x, pos.y].Block != null)
            {
                infoLocal.landscaping -= GameData.blockInfo[Cells[pos.x, pos.y].Block.type].GetLandscaping();

                if (GameData.blockInfo[Cells[pos.x, pos.y].Block.type].isMountain)
                    ChangeMountains(-1);

                if (GameData.blockInfo[Cells[pos.x, pos.y].Block.type].isPlant)
                    ChangePlants(-1);
            }
            
            if(Cells[pos.x, pos.y].containerInventory != null)
            {
                for (int i = 0; i < Cells[pos.x, pos.y].containerInventory.items.Count; i++)
                {
                    AddUndergroundItem(pos, Cells[pos.x, pos.y].containerInventory.items[i]);
                }
                Cells[pos.x, pos.y].containerInventory = null;
            }

            if (Cells[pos.x, pos.y].Block != null && Cells[pos.x, pos.y].Block.shop != null)
            {
                var shop = Cells[pos.x, pos.y].Block.shop;

                for (int i = 0; i < shop.inventory.Count; i++)
                {
                    AddUndergroundItem(pos, shop.inventory[i]);
                }

                for (int i = 0; i < shop.storage.items.Count; i++)
                {
                    AddUndergroundItem(pos, shop.storage.items[i]);
                }
            }

            Cells[pos.x, pos.y].Block = null;
            Cells[pos.x, pos.y].energy = 0;
        }
        else if (mapLevel == 2)
        {
            Cells[pos.x, pos.y].Box = null;
        }

        // This runs after the block branch, so machine items land underground after the container
        // and shop items. It applies only to map level 1.
        if (mapLevel == 1 && Cells[pos.x, pos.y].machine != null)
        {
            var machine = Cells[pos.x, pos.y].machine;

            if (machine.itemFuel != null)
                AddUndergroundItem(pos, machine.itemFuel);
            if (machine.itemMaterial != null)
                AddUndergroundItem(pos, machine.itemMaterial);
            if (machine.itemProduct != null)
                AddUndergroundItem(pos, machine.itemProduct);

            Cells[pos.x, pos.y].machine = null;
        }
    }

    public bool IsBlockType(Vector2w pos, int blockType)
    {
        if (Cells[pos.x, pos.y].Block == null)
            return false;
        else
            return Cells[pos.x, pos.y].Block.type == blockType;
    }

    /// <summary>
    /// These list scans walk the whole map in x-major order, so the cost grows with the map area.
    /// </summary>
    public List<Vector2w> GetGrassList()
    {
        List<Vector2w> list = new List<Vector2w>();

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].Grass != null)
                    list.Add(new Vector2w(i, j));
            }
        }

        return list;
    }

    public List<Vector2w> GetBlockList()
    {
        List<Vector2w> list = new List<Vector2w>();

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].Block != null)
                    list.Add(new Vector2w(i, j));
            }
        }

        return list;
    }

    public List<Vector2w> GetBlockList(int blockType)
    {
        List<Vector2w> list = new List<Vector2w>();

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].Block != null && Cells[i, j].Block.type == blockType)
                    list.Add(new Vector2w(i, j));
            }
        }

        return list;
    }

    public List<Vector2w> GetGrassList(int blockType)
    {
        List<Vector2w> list = new List<Vector2w>();

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].Grass != null && Cells[i, j].Grass.type == blockType)
                    list.Add(new Vector2w(i, j));
            }
        }

        return list;
    }


    /// <summary>
    /// Prefers the block over grass; a box is never returned here.
    /// </summary>
    public Block GetBlock(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Block != null)
            return Cells[pos.x, pos.y].Block;
        else if (Cells[pos.x, pos.y].Grass != null)
            return Cells[pos.x, pos.y].Grass;

        return null;

    }
    public Block GetBox(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Box != null)
            return Cells[pos.x, pos.y].Box;

        return null;
    }

    public Block GetGrass(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Grass != null)
            return Cells[pos.x, pos.y].Grass;

        return null;
    }

    /// <summary>
    /// One pass fills all four lists. A cell can appear in several lists, since the machine check
    /// and the block-flag checks are independent.
    /// </summary>
    public List<Vector2w> GetMachineList(out List<Vector2w> listMixer, out List<Vector2w> listCollector, out List<Vector2w> listAnnihilators)
    {
        List<Vector2w> list = new List<Vector2w>();
        listMixer = new List<Vector2w>();
        listCollector = new List<Vector2w>();
        listAnnihilators = new List<Vector2w>();

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].machine != null)
                    list.Add(new Vector2w(i, j));

                if (Cells[i, j].Block != null && GameData.blockInfo[Cells[i, j].Block.type].isMixer)
                    listMixer.Add(new Vector2w(i, j));

                if (Cells[i, j].Block != null && GameData.blockInfo[Cells[i, j].Block.type].isCollector)
                    listCollector.Add(new Vector2w(i, j));

                if (Cells[i, j].Block != null && GameData.blockInfo[Cells[i, j].Block.type].isAnnihilator)
                    listAnnihilators.Add(new Vector2w(i, j));
            }
        }

        return list;
    }

    public int GetLandSquare()
    {
        return (biomCount[1]);
    }

    public int GetWaterSquare()
    {
        return (biomCount[0]);
    }

    /// <summary>
    /// Full recount over the cells, unlike mountainCount, which changes only through Load and
    /// ChangeMountains.
    /// </summary>
    public int CalcMountains()
    {
        int result = 0;

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].Block != null && GameData.blockInfo[Cells[i, j].Block.type].isMountain)
                    result++;
            }
        }

        return result;
    }

    public int CalcBlocks(int blockType)
    {
        int result = 0;

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].Block != null && Cells[i, j].Block.type == blockType)
                    result++;
            }
        }

        return result;
    }

    /// <summary>
    /// A station has a single owner for every cell. Other maps map a cell to its 8x8 block; for
    /// example, cell (17, 9) reads block (2, 1).
    /// </summary>
    public uint GetUser(Vector2w pos)
    {
        if (landType == LandType.station)
            return userId;

        return userMap[pos.x / 8, pos.y / 8];
    }

    /// <summary>
    /// Unlike GetUser, pos here is already a block coordinate and is used as an index without
    /// dividing by 8. DeleteUserMap works the same way.
    /// </summary>
    public void SetUser(Vector2w pos, uint userId)
    {
        userMap[pos.x, pos.y] = userId;
    }

    /// <summary>
    /// Samples each 8x8 step of the rect at its corner and again 4 cells in, returning unique owned
    /// blocks by block coordinate. For example, rect.x 3 and w 16 give steps i 0 and 1, sampling x
    /// = 3, 7, 11 and 15, which fall in blocks 0, 0, 1 and 1.
    /// </summary>
    public List<MapUserInfo> GetUserInfo(WRect rect)
    {
        var users = new List<MapUserInfo>();

        for (int i = 0; i < (rect.w / 8); i++)
        {
            for (int j = 0; j < (rect.h / 8); j++)
            {
                var landPos = new Vector2w(i * 8 + rect.x, j * 8 + rect.y);

                if (IsMap(landPos))
                {
                    var u = GetUser(landPos);
                    
                    if (u != 0)
                    {
                        var pLand = new Vector2w(landPos.x / 8, landPos.y / 8);

                        if (users.Find(f => f.pos == pLand) == null)
                        {
                            var mapUserInfo = new MapUserInfo();
                            mapUserInfo.pos = pLand;
                            mapUserInfo.user = u;

                            users.Add(mapUserInfo);
                        }
                    }
                }

                landPos = new Vector2w(i * 8 + rect.x + 4, j * 8 + rect.y + 4);
                if (IsMap(landPos))
                {
                    var u = GetUser(landPos);

                    if (u != 0)
                    {
                        var pLand = new Vector2w(landPos.x / 8, landPos.y / 8);

                        if (users.Find(f => f.pos == pLand) == null)
                        {
                            var mapUserInfo = new MapUserInfo();
                            mapUserInfo.pos = pLand;
                            mapUserInfo.user = u;

                            users.Add(mapUserInfo);
                        }
                    }
                }
            }
        }

        return users;
    }

    /// <summary>
    /// Returns block coordinates, not cell coordinates, for every block with a nonzero owner.
    /// </summary>
    public List<Vector2w> GetUserList()
    {
        List<Vector2w> list = new List<Vector2w>();

        for (int i = 0; i < size.x / 8; i++)
        {
            for (int j = 0; j < size.y / 8; j++)
            {
                if (userMap[i, j] != 0)
                    list.Add(new Vector2w(i, j));
            }
        }

        return list;
    }

    public void DeleteUserMap(Vector2w pos)
    {
        userMap[pos.x, pos.y] = 0;
    }

    
    public bool IsFloor(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Grass != null && GameData.blockInfo[Cells[pos.x, pos.y].Grass.type].isFloor)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Requires grass in the cell, since the type is read without a null check.
    /// </summary>
    public int GetFloor(Vector2w pos)
    {
        return Cells[pos.x, pos.y].Grass.type;
    }

    /// <summary>
    /// Grass types 33, 144 and 177 count as arable. IsHydroponics accepts only 144 and 177.
    /// </summary>
    public bool IsArable(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Grass != null && (Cells[pos.x, pos.y].Grass.type == 33 || Cells[pos.x, pos.y].Grass.type == 144 || Cells[pos.x, pos.y].Grass.type == 177))
            return true;
        else
            return false;
    }

    public bool IsHydroponics(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Grass != null && (Cells[pos.x, pos.y].Grass.type == 144 || Cells[pos.x, pos.y].Grass.type == 177))
            return true;
        else
            return false;
    }

    /// <summary>
    /// Returns 2 for grass type 144, 4 for 177, and 1 for any other grass or none.
    /// </summary>
    public int GetHydroponics(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Grass != null)
        {
            if (Cells[pos.x, pos.y].Grass.type == 144)
                return 2;
            else if (Cells[pos.x, pos.y].Grass.type == 177)
                return 4;
        }

        return 1;
    }


    /// <summary>
    /// Returns 0 whenever IsOxygen is false, that is, when infected cells make up 80 percent of the
    /// map or more.
    /// </summary>
    public float GetOxygen(Vector2w pos)
    {
        if (!IsOxygen())
            return 0;

        return oxygenMap[pos.x, pos.y];
    }

    public void SetOxygen(Vector2w pos, float val)
    {
        oxygenMap[pos.x, pos.y] = val;
    }

    /// <summary>
    /// True only at level 0 of a block type marked as an oxygen block.
    /// </summary>
    public bool IsOxygenBlock(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Block != null && GameData.blockInfo[Cells[pos.x, pos.y].Block.type].isOxygenBlock && Cells[pos.x, pos.y].Block.level == 0)
            return true;
        else
            return false;
    }

    public void ChangeMountains(int change)
    {
        mountainCount += change;
    }

    /// <summary>
    /// Compares the current mountain share with the land type's target. For example, 2900 mountains
    /// on 10000 cells is 0.29, below moderate's 0.3, so more can be added.
    /// </summary>
    public bool IsAddMountains()
    {
        var p = (float)mountainCount / (size.x * size.y);
        return p < percentMountains;
    }

    public float GetPercentMountain()
    {
        return (float)mountainCount / (size.x * size.y);
    }

    public void ChangePlants(int change)
    {
        plantCount += change;
    }

    public bool IsAddPlant()
    {
        var p = (float)plantCount / (size.x * size.y);
        return p < percentPlants;
    }

    public float GetPercentPlant()
    {
        return (float)plantCount / (size.x * size.y);
    }

    public int GetPlant()
    {
        return plantCount;
    }
    
    //---------------------------Экономика--------------------------------

    public List<ShopInfo> GetShops()
    {
        var shopsInfo = new List<ShopInfo>();

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j].Block != null && Cells[i, j].Block.shop != null)
                {
                    if(Cells[i, j].Block.shop.inventory.Count > 0)
                    {
                        var pos = new Vector2w(i, j);
                        shopsInfo.Add(new ShopInfo() { pos = pos, userId = GetUser(pos) });
                    }
                }
            }
        }

        return shopsInfo;
    }

    /// <summary>
    /// The biome counts shift whatever the cell held before, so callers must only turn water into
    /// land with isCreate true, and land into water with false.
    /// </summary>
    public void ChangeGround(Vector2w pos, bool isCreate)
    {
        if (isCreate)
        {
            biomCount[0]--;
            biomCount[1]++;
            Cells[pos.x, pos.y].Ground = 1;
        }
        else
        {
            biomCount[0]++;
            biomCount[1]--;
            Cells[pos.x, pos.y].Ground = 0;
        }
    }


    /// <summary>
    /// Copies the old cells, occupancy, owners and oxygen into the top-left corner of the new
    /// arrays, so the new size must be at least the old one on both axes. Every cell, old water
    /// included, is then set to land, and the biome counts are reset to match. Ore points and other
    /// counters are left unchanged.
    /// </summary>
    public void ResizeMap(Vector2w newSize)
    {
        Vector2w oldSize = new Vector2w(size);
        var oldCells = Cells;
        var oldMoveMap = moveMap;
        var oldUserMap = userMap;
        var oldOxygenMap = oxygenMap;

        size = newSize;
        Cells = new MapCell[size.x, size.y];
        moveMap = new byte[size.x, size.y];
        userMap = new uint[size.x / 8, size.y / 8];
        if (oldOxygenMap != null) oxygenMap = new float[size.x, size.y];

        for (int i = 0; i < oldSize.x; i++)
        {
            for (int j = 0; j < oldSize.y; j++)
            {
                Cells[i, j] = oldCells[i, j];
                moveMap[i, j] = oldMoveMap[i, j];
                if (oldOxygenMap != null) oxygenMap[i, j] = oldOxygenMap[i, j];
            }
        }

        for (int i = 0; i < oldSize.x / 8; i++)
            for (int j = 0; j < oldSize.y / 8; j++)
                userMap[i, j] = oldUserMap[i, j];

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                if (Cells[i, j] == null)
                    Cells[i, j] = new MapCell();

                Cells[i, j].Ground = 1;
            }
        }

        biomCount[0] = 0;
        biomCount[1] = size.x * size.y;
    }

    public void AddPollution(float f)
    {
        info.pollution += f;
    }

    /// <summary>
    /// Returns the pollution as a percentage of the cell count before this update. Pollution then
    /// drops by landscaping minus 0.2 per cell minus 5 per unit. For example, 100x100 cells, 3000
    /// landscaping and 10 units give 3000 - 2000 - 50 = 950 removed. A negative result adds
    /// pollution, and the value never goes below 0.
    /// </summary>
    public float UpdatePollution(int unitsCount)
    {
        if (IsNoOxygenMap() || landType == LandType.station)
        {
            info.pollution = 0;
            return 0;
        }
        else
        {
            float poll = info.pollution / (size.x * size.y) * 100f;

            var formul = size.x * size.y * 0.2f;
            var land = infoLocal.landscaping - formul - unitsCount * 5;

            info.pollution -= land;

            if (info.pollution < 0)
                info.pollution = 0;

            return poll;
        }
    }

    public float GetLandscaping()
    {
        return infoLocal.landscaping;
    }

    public float GetLandscapingPercent()
    {
        // Landscaping per cell, times 5.
        return infoLocal.landscaping / (size.x * size.y) * 5f;
    }

    public float GetPollution()
    {
        return info.pollution;
    }

    public int GetInfection()
    {
        return infoLocal.infection;
    }

    public float GetInfectionPercent()
    {
        return (float)infoLocal.infection / (size.x * size.y);
    }

    public int GetDamageBlock(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].Grass != null)
        {
            return GameData.blockInfo[Cells[pos.x, pos.y].Grass.type].moveDamage;
        }
        else if (Cells[pos.x, pos.y].Block != null)
        {
            return GameData.blockInfo[Cells[pos.x, pos.y].Block.type].moveDamage;
        }

        return 0;
    }

    public bool IsOxygen()
    {
        return GetInfectionPercent() < 0.8f;
    }

    public bool IsGas(Vector2w pos)
    {
        return Cells[pos.x, pos.y].gas != null;
    }

    /// <summary>
    /// Requires gas in the cell. Type 0 and unknown types give 100, type 1 gives 150, and type 2
    /// gives 200.
    /// </summary>
    public float GetGasDamage(Vector2w pos)
    {
        if (Cells[pos.x, pos.y].gas.type == 0)
            return 100;
        else if (Cells[pos.x, pos.y].gas.type == 1)
            return 150;
        else if (Cells[pos.x, pos.y].gas.type == 2)
            return 200;
        else
            return 100;
    }

    public int GetGasCount()
    {
        return gasCount;
    }

    public int GetGasSpawn()
    {
        return gasSpawnCount;
    }

    /// <summary>
    /// Finds or creates the user's zone entry, then returns whatever AddZone returns. The zone
    /// reaches disk only with the JSON info on the next Save.
    /// </summary>
    public int CreateZone(uint userId, WRect rect)
    {
        var mapUserZone = info.zone.Find(f => f.userId == userId);
        
        if (mapUserZone == null)
        {
            mapUserZone = new MapUserZoneInfo() {userId = userId};
            info.zone.Add(mapUserZone);
        }
        return mapUserZone.AddZone(rect);
    }

    public MapUserZoneInfo GetUserZone(uint userId)
    {
        return info.zone.Find(f => f.userId == userId);
    }

    /// <summary>
    /// Does nothing when the user has no zone entry or no zone with that id.
    /// </summary>
    public void RemoveUserZone(uint userId, int zoneId)
    {
        var mapUserZone = info.zone.Find(f => f.userId == userId);
        if (mapUserZone == null) return;

        var index = mapUserZone.zones.FindIndex(f => f.id == zoneId);
        if (index != -1)
            mapUserZone.zones.RemoveAt(index);
    }

    /// <summary>
    /// The bounds test runs first, so IsMove's direct indexing only ever sees cells inside the map.
    /// </summary>
    public bool IsNavigable(int x, int y, bool isMoveLand, bool isMoveWater, bool isMoveBox)
    {
        var p = new Vector2w(x, y);
        return IsMap(p) && IsMove(p, GameData.blockInfo, isMoveLand, isMoveWater, isMoveBox);
    }

    /// <summary>
    /// True for asteroid, desert, fire and acid. It decides whether the oxygen layer exists,
    /// quadruples the ore count, and turns off water, seeds and pollution.
    /// </summary>
    private bool IsNoOxygenMap()
    {
        return landType == LandType.asteroid || landType == LandType.desert || landType == LandType.fire ||
               landType == LandType.acid;
    }
}
