/*
 * Design data for one kind of block read from blocks.json: its map layer, per-level health and
 * resources, timings, movement and transport data and its role flags; the JsonIgnore fields are
 * filled later by BlockInfo.Init from their text counterparts.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZData
{
    public class BlockInfoItem
    {
        public int id;
        public string name;
        public int mapLevel; // 0 grass/floor, 1 block, 2 box
        public List<BlockInfoLevel> levels = new List<BlockInfoLevel>();

        public float buildTime;
        public float miningTime;
        public int miningDamage;
        public int moveDamage;
        /// <summary>
        /// Defaults to 1 when the JSON omits it, while the other numbers default to 0.
        /// </summary>
        public float moveSpeed = 1f;
        public float boxSpeed;
        public float addEnergy;
        public int container;
        public string workbench;
        public string machine;
        [JsonIgnore]
        public MachineType machineType;
        public TransportInfo transport;

        public float growthRnd;
        public float oreRnd;
        [JsonIgnore]
        public int seedId = -1;

        public bool isPlant;
        public bool isMountain;
        public bool isOre;
        public bool isFloor;
        public bool isWall;
        public bool isBed;
        public bool isCar;
        public bool isEngine;
        public bool isShop;
        public bool isSwitch;
        public bool isFeeder;
        public bool isFreezing;
        public bool isMixer;
        public bool isCollector;
        public bool isAnnihilator;
        public bool isOxygen;
        public bool isOxygenBlock;
        public bool isGroundMove;
        public bool isWaterMove;
        public bool lockDown;

        public List<string> landTypes = new List<string>();
        [JsonIgnore]
        public List<LandType> landTypesId = new List<LandType>();

        /// <summary>
        /// Reads landTypesId, so it returns false for every land type until BlockInfo.Init has
        /// filled that list.
        /// </summary>
        public bool IsLandType(LandType landType)
        {
            return landTypesId.Contains(landType);
        }

        public float GetLandscaping()
        {
            return isPlant ? 1f : 0f;
        }
    }

    public class BlockInfoLevel
    {
        public float health;
        public bool isMove;
        /// <summary>
        /// Defaults to true when the JSON omits it.
        /// </summary>
        public bool isVisible = true;
        public List<BlockInfoRes> res = new List<BlockInfoRes>();
    }

    // a resource a block level holds: `count` of item `item`, mined with `tool`
    public class BlockInfoRes
    {
        public string item;
        public int count;
        public Tool tool;
        [JsonIgnore]
        public int id;
    }
}
