/*
 * Holds the persistent and runtime state of one unit: identity, owner, species, map position,
 * numeric parameters, skills, inventory, carried block, abilities, buffs and the current timed
 * action. Persistence goes two ways: Write and Read use a fixed binary field order in which
 * optional parts are marked by a leading boolean, while Newtonsoft JSON serializes the public
 * fields that are not marked JsonIgnore. After loading, PostLoad rebuilds the ability and buff
 * lookup dictionaries, and PostInit fills in any missing parameters. Parameter defaults read the
 * species field, so it must be assigned first. Action starters share timeEndAction,
 * lastTimeAction, actionType and actionPos, and combat, tool and build queries read the item and
 * block tables in GameData by item type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Serializable unit record; fields marked JsonIgnore are runtime-only and are rebuilt or reset
    /// rather than saved to JSON.
    /// </summary>
    public class Unit
    {
        public ulong id; //идентификатор
        public uint userId; //идентификатор игрока
        public uint speciesId = 1; //вид
        public int gender; //пол
        public double timeGrowing; //старение
        public uint mapId; //идентификатор карты
        public Vector2w pos = new Vector2w(-1, -1); //координаты на карте
        /// <summary>
        /// Base parameters (energy, health, speeds and others), created lazily by
        /// GetParam(UnitParamType) with val and valMax taken from the species.
        /// </summary>
        public List<UnitParam> paramList = new List<UnitParam>();
        /// <summary>
        /// Counters held as long values (exp, level, distributionPoints), created lazily with a
        /// value of 0 and a valMax of long.MaxValue.
        /// </summary>
        public List<UnitParamLong> paramLongList = new List<UnitParamLong>();
        public List<UnitSkillLevel> skillLevels = new List<UnitSkillLevel>();
        /// <summary>
        /// One entry per skill step bought by AddSkill, tagged with the level at which it was
        /// bought, so DecreaseLevel can undo exactly the steps of the level being lost.
        /// </summary>
        public List<UnitOrderAddSkill> orderAddSkills = new List<UnitOrderAddSkill>();
        public Inventory Inventory;
        public List<ChildInfo> childInfo;
        public double timePostpartumRecovery;
        public double timeCreateChilds;
        public bool isGrown = false;
        public float timePrepareAttack;
        public Block box;
        public UnitViewInfo viewInfo;
        public UnitRespawnPoint respawnPoint;
        public List<int> ability = new List<int>();
        public List<Buff> buffs = new List<Buff>();

        /// <summary>
        /// Lookup built from ability by PostLoad; the IsAuto and tier getters read only this
        /// dictionary, so they report nothing until PostLoad has run.
        /// </summary>
        [JsonIgnore] public Dictionary<int, bool> abilityDic = new Dictionary<int, bool>();
        /// <summary>
        /// One buff per BuffType, kept in step with buffs by AddBuff, AddForceBuff, UpdateBuff and
        /// PostLoad.
        /// </summary>
        [JsonIgnore] public Dictionary<BuffType, Buff> buffDic = new Dictionary<BuffType, Buff>();

        [JsonIgnore] public Species species;
        /// <summary>
        /// Pending path points; the unit counts as moving (IsMove) while this list is non-empty.
        /// </summary>
        [JsonIgnore] public List<Vector2wTime> road = new List<Vector2wTime>();
        [JsonIgnore] public UnitActionType actionType = UnitActionType.not;
        /// <summary>
        /// Absolute server time at which the current action finishes (serverTime plus the
        /// duration).
        /// </summary>
        [JsonIgnore] public double timeEndAction;
        /// <summary>
        /// Duration of the current action, as opposed to its end time.
        /// </summary>
        [JsonIgnore] public double lastTimeAction;
        [JsonIgnore] public Vector2w actionPos;
        [JsonIgnore] public bool isBlockReward = false;
        /// <summary>
        /// Delayed callbacks counted down by UpdateUnitActions; while any remain, IsBlockMove
        /// reports true.
        /// </summary>
        [JsonIgnore] private List<UnitAction> unitActions = new List<UnitAction>();
        public double timeUpdateEnergy = -1;
        public double life;
        [JsonIgnore] public bool isBlockDrop = false;
        /// <summary>
        /// Item id for Craft, but RecyclingItem stores an inventory index here instead.
        /// </summary>
        [JsonIgnore] public int craftItemId;
        [JsonIgnore] public int craftItemCount;
        [JsonIgnore] public bool isShiftMining = false;
        [JsonIgnore] public List<UnitDamageInfo> damageInfo = new List<UnitDamageInfo>();
        [JsonIgnore] public BotSettings botSettings;
        [JsonIgnore] public uint flockId = 0;
        [JsonIgnore] public ulong targetUnitId;
        public Robot robot = null;
        /// <summary>
        /// Holds the array reference passed to Culinary or Mixture; the array is not copied.
        /// </summary>
        [JsonIgnore] public int[] culinaryItemId;
        public bool isDomestication = false;
        public double timeDomestication = 0;
        [JsonIgnore] public bool isLastMoveFailed = false;
        [JsonIgnore] public Vector2w machineConnect;
        /// <summary>
        /// When set, GetSpeedAction doubles the action speed.
        /// </summary>
        [JsonIgnore] public bool isPremium = false;

        /// <summary>
        /// The default inventory is limited to 20 slots with stack limits; Read replaces it with a
        /// freshly read inventory, and PostInit resets the size from cargo abilities.
        /// </summary>
        public Unit()
        {
            Inventory = new Inventory()
            {
                isLimit = true,
                isLimitStack = true,
                size = 20,
            };
        }

        /// <summary>
        /// Emits the fields in a fixed order that Read mirrors. Lists are written as a count
        /// followed by their items, and nullable parts as a presence flag followed by the data.
        /// Changing the order or adding a field needs a matching change in Read.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(id);
            writer.Write(userId);
            writer.Write(speciesId);
            writer.Write(gender);
            writer.Write(timeGrowing);
            writer.Write(mapId);
            GameUtil.WriteVector2w(writer, pos);
            Inventory.Write(writer);
            writer.Write(paramList.Count);
            for (int i = 0; i < paramList.Count; i++) paramList[i].Write(writer);
            writer.Write(paramLongList.Count);
            for (int i = 0; i < paramLongList.Count; i++) paramLongList[i].Write(writer);
            writer.Write(skillLevels.Count);
            for (int i = 0; i < skillLevels.Count; i++) skillLevels[i].Write(writer);
            writer.Write(orderAddSkills.Count);
            for (int i = 0; i < orderAddSkills.Count; i++) orderAddSkills[i].Write(writer);
            writer.Write(childInfo != null);
            if (childInfo != null)
            {
                writer.Write(childInfo.Count);
                for (int i = 0; i < childInfo.Count; i++) childInfo[i].Write(writer);
            }

            writer.Write(timePostpartumRecovery);
            writer.Write(timeCreateChilds);
            writer.Write(isGrown);
            writer.Write(timePrepareAttack);
            writer.Write(box != null);
            if (box != null)
            {
                box.Write(writer);
            }

            // Writing can modify the unit: with no own view, one is created from the species,
            // which therefore must be set at this point.
            if (viewInfo == null)
                SetUnitViewInfo(GetUnitViewInfo().view.value2); // its own copy of the species' view
            viewInfo.Write(writer);
            writer.Write(respawnPoint != null);
            if (respawnPoint != null)
            {
                respawnPoint.Write(writer);
            }

            writer.Write(life);
            writer.Write(ability.Count);
            for (int i = 0; i < ability.Count; i++) writer.Write(ability[i]);
            writer.Write(flockId);
            writer.Write(robot != null);
            if (robot != null)
            {
                robot.Write(writer);
            }

            writer.Write(isDomestication);
            writer.Write(timeDomestication);
        }

        /// <summary>
        /// Reads in the same order as Write. The lists are appended to rather than replaced, so it
        /// expects a fresh unit. Fields after ability are gated by botVersion: flockId needs a
        /// value above 0, robot above 1, and domestication above 3. Write always emits all of them,
        /// so only a botVersion above 3 consumes its full output.
        /// </summary>
        public void Read(BinaryReader reader, int version, int botVersion)
        {
            id = reader.ReadUInt64();
            userId = reader.ReadUInt32();
            speciesId = reader.ReadUInt32();
            gender = reader.ReadInt32();
            timeGrowing = reader.ReadDouble();
            mapId = reader.ReadUInt32();
            pos = GameUtil.ReadVector2w(reader);
            // Replaces the inventory made by the constructor; its settings then come from
            // Inventory.Read.
            Inventory = new Inventory();
            Inventory.Read(reader, version);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                UnitParam pi = new UnitParam();
                pi.Read(reader);
                paramList.Add(pi);
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                UnitParamLong pi = new UnitParamLong();
                pi.Read(reader);
                paramLongList.Add(pi);
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                UnitSkillLevel us = new UnitSkillLevel();
                us.Read(reader);
                skillLevels.Add(us);
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                UnitOrderAddSkill os = new UnitOrderAddSkill();
                os.Read(reader);
                orderAddSkills.Add(os);
            }

            if (reader.ReadBoolean())
            {
                childInfo = new List<ChildInfo>();
                count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    ChildInfo ci = new ChildInfo();
                    ci.Read(reader);
                    childInfo.Add(ci);
                }
            }

            timePostpartumRecovery = reader.ReadDouble();
            timeCreateChilds = reader.ReadDouble();
            isGrown = reader.ReadBoolean();
            timePrepareAttack = reader.ReadSingle();
            if (reader.ReadBoolean())
            {
                box = new Block();
                box.Read(reader, version);
            }

            // Unlike box and respawnPoint, the view carries no presence flag, because Write always
            // makes sure one exists.
            viewInfo = new UnitViewInfo();
            viewInfo.Read(reader);
            if (reader.ReadBoolean())
            {
                respawnPoint = new UnitRespawnPoint();
                respawnPoint.Read(reader);
            }

            life = reader.ReadDouble();
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                ability.Add(reader.ReadInt32());
            }

            if (botVersion > 0)
            {
                flockId = reader.ReadUInt32();
            }

            if (botVersion > 1)
            {
                if (reader.ReadBoolean())
                {
                    robot = new Robot();
                    robot.Read(reader, botVersion);
                }
            }

            if (botVersion > 3)
            {
                isDomestication = reader.ReadBoolean();
                timeDomestication = reader.ReadDouble();
            }
        }

        /// <summary>
        /// Wraps the arguments in a new Item and hands it to the inventory, which decides on
        /// stacking and limits.
        /// </summary>
        public void AddItem(int itemId, int count, double life)
        {
            Inventory.AddItem(new Item(itemId, count, life));
        }

        /// <summary>
        /// The return value and item come straight from Inventory.AddItem.
        /// </summary>
        public int AddItem(int itemId, int count, double life, out Item item)
        {
            return Inventory.AddItem(new Item(itemId, count, life), out item);
        }

        /// <summary>
        /// An equipItem of -1 means nothing is equipped, and that counts as bare hand, as does an
        /// index that yields no item.
        /// </summary>
        public Tool GetTool()
        {
            if (Inventory.equipItem == -1) return Tool.hand;
            Item item = Inventory.GetEquipItem();
            if (item == null) return Tool.hand;
            return GameData.itemInfo[item.type].ToolType;
        }

        /// <summary>
        /// Wears down the equipped tool by one point and returns false for bare hand. For example,
        /// a durability of 1 drops to 0 and the item is removed from the inventory.
        /// </summary>
        public bool DecDurabilityTool()
        {
            if (Inventory.equipItem == -1) return false;
            Item item = Inventory.GetEquipItem();
            if (item == null) return false;
            if (GameData.itemInfo[item.type].ToolType == Tool.hand) return false;
            item.durability--;
            if (item.durability <= 0) Inventory.Remove(item);
            return true;
        }

        /// <summary>
        /// Equips the first inventory item, in list order, whose tool type matches. Asking for hand
        /// clears the equipped slot through Equip(null) and always succeeds.
        /// </summary>
        public bool AutoEquipTool(Tool tool)
        {
            if (tool == Tool.hand)
            {
                Inventory.Equip(null);
                return true;
            }

            for (int i = 0; i < Inventory.items.Count; i++)
            {
                if (GameData.itemInfo[Inventory.items[i].type].ToolType == tool)
                {
                    Inventory.Equip(Inventory.items[i]);
                    return true;
                }
            }

            return false;
        }

        public bool IsMove() => road.Count > 0;

        /// <summary>
        /// Multiplies the speedAction parameter by the buff value and then by 2 for premium. For
        /// example, a parameter of 1.1 with a 1.5 buff on a premium unit gives 3.3. Every action
        /// duration that uses it is divided by this value.
        /// </summary>
        public float GetSpeedAction()
        {
            float speed = GetParam(UnitParamType.speedAction).val;
            if (buffDic.ContainsKey(BuffType.speedAction))
            {
                speed *= buffDic[BuffType.speedAction].val;
            }

            if (isPremium) speed *= 2f;
            return speed;
        }

        /// <summary>
        /// Requires an equipped item. Items that place a robot take a fixed 5 seconds that is not
        /// scaled by speed. Other items take the build time of the block they build divided by the
        /// action speed: a build time of 10 at speed 2 ends the action at serverTime + 5.
        /// </summary>
        public float Build(Vector2w pos, double serverTime)
        {
            Item item = Inventory.GetEquipItem();
            if (GameData.itemInfo[item.type].robot != null)
            {
                float robotBuildTime = 5;
                timeEndAction = serverTime + robotBuildTime;
                lastTimeAction = robotBuildTime;
                actionType = UnitActionType.build;
                actionPos = pos;
                return robotBuildTime;
            }

            BlockInfoItem blockInfoItem = GameData.blockInfo[GameData.itemInfo[item.type].build];
            float speed = GetSpeedAction();
            float buildTime = blockInfoItem.buildTime / speed;
            timeEndAction = serverTime + buildTime;
            lastTimeAction = buildTime;
            actionType = UnitActionType.build;
            actionPos = pos;
            return buildTime;
        }

        /// <summary>
        /// Uses the build time of block table entry 33, scaled by action speed like Build.
        /// </summary>
        public float Arable(Vector2w pos, double serverTime)
        {
            BlockInfoItem blockInfoItem = GameData.blockInfo[33];
            float buildTime = blockInfoItem.buildTime;
            float speed = GetSpeedAction();
            buildTime /= speed;
            timeEndAction = serverTime + buildTime;
            lastTimeAction = buildTime;
            actionType = UnitActionType.arable;
            actionPos = pos;
            return buildTime;
        }

        /// <summary>
        /// Same timing pattern as Plant, starting from the GameConst terraforming time.
        /// </summary>
        public float Terraforming(Vector2w pos, double serverTime)
        {
            float buildTime = GameConst.terraformingTime;
            float speed = GetSpeedAction();
            buildTime /= speed;
            timeEndAction = serverTime + buildTime;
            lastTimeAction = buildTime;
            actionType = UnitActionType.terraforming;
            actionPos = pos;
            return buildTime;
        }

        public float Plant(Vector2w pos, double serverTime)
        {
            float buildTime = GameConst.plantTime;
            float speed = GetSpeedAction();
            buildTime /= speed;
            timeEndAction = serverTime + buildTime;
            lastTimeAction = buildTime;
            actionType = UnitActionType.plant;
            actionPos = pos;
            return buildTime;
        }

        /// <summary>
        /// The caller supplies the mining duration, so action speed is not applied here; isShift is
        /// kept for the finishing step.
        /// </summary>
        public void Mining(Vector2w pos, double serverTime, double miningTime, bool isShift)
        {
            timeEndAction = serverTime + miningTime;
            lastTimeAction = miningTime;
            actionType = UnitActionType.mining;
            actionPos = pos;
            isShiftMining = isShift;
        }

        /// <summary>
        /// The duration comes from the caller; the item and count are saved so the result can be
        /// produced when the action ends.
        /// </summary>
        public void Craft(Vector2w pos, double serverTime, double craftTime, int itemId, int count)
        {
            timeEndAction = serverTime + craftTime;
            lastTimeAction = craftTime;
            actionType = UnitActionType.craft;
            actionPos = pos;
            craftItemId = itemId;
            craftItemCount = count;
        }

        public void Research(Vector2w pos, double serverTime, double craftTime)
        {
            timeEndAction = serverTime + craftTime;
            lastTimeAction = craftTime;
            actionType = UnitActionType.research;
            actionPos = pos;
        }

        /// <summary>
        /// Only the action type is reset; the end time, position and craft fields keep their last
        /// values.
        /// </summary>
        public void StopAction()
        {
            actionType = UnitActionType.not;
        }

        /// <summary>
        /// Appends a parameter whose val and valMax both start at the species-based default, and
        /// returns that same element.
        /// </summary>
        public UnitParam AddParam(UnitParamType type)
        {
            float val = GetValueParam(type);
            paramList.Add(new UnitParam()
            {
                type = type,
                val = val,
                valMax = val,
            });
            return paramList[paramList.Count - 1];
        }

        /// <summary>
        /// Energy, satiety and health are halved for a unit that is not grown: species health 100
        /// gives 50. Accuracy uses the species value unscaled, the speeds start at 1, the gen
        /// values and genetic at 0, and oxygen at 1. Any other type throws.
        /// </summary>
        private float GetValueParam(UnitParamType type)
        {
            float val = 0;
            float growthFactor = isGrown ? 1f : 0.5f;
            switch (type)
            {
                case UnitParamType.energy:
                    val = species.energy * growthFactor;
                    break;
                case UnitParamType.satiety:
                    val = species.satiety * growthFactor;
                    break;
                case UnitParamType.health:
                    val = species.health * growthFactor;
                    break;
                case UnitParamType.accuracy:
                    val = species.accuracy;
                    break;
                case UnitParamType.speedMove:
                    val = 1f;
                    break;
                case UnitParamType.speedAction:
                    val = 1f;
                    break;
                case UnitParamType.speedAttack:
                    val = 1f;
                    break;
                case UnitParamType.genA:
                    val = 0;
                    break;
                case UnitParamType.genB:
                    val = 0;
                    break;
                case UnitParamType.genC:
                    val = 0;
                    break;
                case UnitParamType.genD:
                    val = 0;
                    break;
                case UnitParamType.oxygen:
                    val = 1;
                    break;
                case UnitParamType.genetic:
                    val = 0;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            return val;
        }

        /// <summary>
        /// Lazily creates a missing parameter. It returns null only when the parameter is absent
        /// and species is not yet set, because the default needs species values.
        /// </summary>
        public UnitParam GetParam(UnitParamType type)
        {
            var unitParam = paramList.Find(f => f.type == type);
            if (unitParam == null)
            {
                if (species == null) return null;
                unitParam = AddParam(type);
            }

            return unitParam;
        }

        /// <summary>
        /// Long counters need no species data, so this always succeeds for the three known types
        /// and throws for any other.
        /// </summary>
        public UnitParamLong AddParam(UnitParamTypeLong type)
        {
            long val = GetValueParamLong(type);
            paramLongList.Add(new UnitParamLong()
            {
                type = type,
                val = val,
                valMax = long.MaxValue,
            });
            return paramLongList[paramLongList.Count - 1];
        }

        private long GetValueParamLong(UnitParamTypeLong type)
        {
            long val = 0;
            switch (type)
            {
                case UnitParamTypeLong.exp:
                    val = 0;
                    break;
                case UnitParamTypeLong.level:
                    val = 0;
                    break;
                case UnitParamTypeLong.distributionPoints:
                    val = 0;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            return val;
        }

        /// <summary>
        /// Never returns null for a known type, because a missing counter is created at 0.
        /// </summary>
        public UnitParamLong GetParam(UnitParamTypeLong type)
        {
            var unitParamLong = paramLongList.Find(f => f.type == type);
            if (unitParamLong == null)
                unitParamLong = AddParam(type);
            return unitParamLong;
        }

        /// <summary>
        /// The order of checks decides the result: silicon species always can, and a carried block
        /// overrides both flying and habitat. Otherwise a habitat up to 0.6 allows land, so a
        /// habitat of 0.5 allows both land and water.
        /// </summary>
        public bool IsMoveLand()
        {
            if (species.isSilicon) return true;
            if (box != null)
                return GameData.blockInfo[box.type].isGroundMove;
            if (species.isFly) return true;
            return species.habitat <= 0.6f;
        }

        /// <summary>
        /// A robot comes first here and allows water regardless of species. Otherwise the checks
        /// mirror IsMoveLand, with water allowed from a habitat of 0.4 upward.
        /// </summary>
        public bool IsMoveWater()
        {
            if (robot != null) return true;
            if (species.isSilicon) return true;
            if (box != null)
                return GameData.blockInfo[box.type].isWaterMove;
            if (species.isFly) return true;
            return species.habitat >= 0.4f;
        }

        /// <summary>
        /// Makes sure every parameter and counter exists, then recomputes the inventory size. It
        /// scans cargo1 to cargo30 in ascending order against the ability list (not abilityDic), so
        /// the highest one owned wins: owning cargo3 and cargo7 gives 27 slots.
        /// </summary>
        public void PostInit()
        {
            GetParam(UnitParamType.energy);
            GetParam(UnitParamType.health);
            GetParam(UnitParamType.satiety);
            GetParam(UnitParamType.accuracy);
            GetParam(UnitParamType.speedMove);
            GetParam(UnitParamType.speedAction);
            GetParam(UnitParamType.speedAttack);
            GetParam(UnitParamType.genA);
            GetParam(UnitParamType.genB);
            GetParam(UnitParamType.genC);
            GetParam(UnitParamType.genD);
            GetParam(UnitParamType.oxygen);
            GetParam(UnitParamType.genetic);
            GetParam(UnitParamTypeLong.exp);
            GetParam(UnitParamTypeLong.level);
            GetParam(UnitParamTypeLong.distributionPoints);
            Inventory.size = 20;
            for (int c = 1; c < 31; c++)
            {
                string abilityName =  "cargo" + c;
                if (ability.IndexOf(GameData.abilityInfo[abilityName].uid) != -1)
                {
                    Inventory.size = 20 + c;
                }
            }
        }

        /// <summary>
        /// Hunger is relative to the maximum: with valMax 100, a satiety of 49 needs food and 50
        /// does not. Silicon species never need food.
        /// </summary>
        public bool IsFoodRequired()
        {
            if (species.isSilicon) return false;
            UnitParam unitParam = GetParam(UnitParamType.satiety);
            if (unitParam.val < unitParam.valMax / 2f)
                return true;
            return false;
        }

        /// <summary>
        /// Unlike IsFoodRequired, this uses an absolute threshold of 20 whatever the maximum is.
        /// </summary>
        public bool IsCriticalFood()
        {
            if (species.isSilicon) return false;
            return GetParam(UnitParamType.satiety).val < 20f;
        }

        /// <summary>
        /// A nutrition value below 0.6 counts as plant-eating, and critical hunger makes any unit
        /// both plant- and meat-eating; values between 0.4 and 0.6 are both.
        /// </summary>
        public bool IsHerbivores()
        {
            if (species.nutrition < 0.6f || IsCriticalFood())
                return true;
            return false;
        }

        public bool IsCarnivores()
        {
            if (species.nutrition > 0.4f || IsCriticalFood())
                return true;
            return false;
        }

        /// <summary>
        /// Only gender 0 of a species with more than one gender qualifies. timeGrowing is compared
        /// as a point in server time, and satiety must exceed a fifth of the species maximum: above
        /// 20 when the species satiety is 100.
        /// </summary>
        public bool IsReproduction(double serverTime)
        {
            if (species.countGender == 1) return false;
            return gender == 0 && timeGrowing < serverTime &&
                   GetParam(UnitParamType.satiety).val > species.satiety / 5f;
        }

        /// <summary>
        /// Both val and valMax are set to the GetValueParam base for each parameter, which refills
        /// current values and does not carry over increments added by AddSkill.
        /// </summary>
        public void UpdateParams()
        {
            for (int i = 0; i < paramList.Count; i++)
            {
                paramList[i].val = GetValueParam(paramList[i].type);
                paramList[i].valMax = GetValueParam(paramList[i].type);
            }
        }

        /// <summary>
        /// Picks the first inventory item that does damage and is not a machine weapon. An item
        /// that lists shell types is taken only if at least one of those shells is in the
        /// inventory; items without shell types are equipped at once.
        /// </summary>
        public bool AutoEquipWeapon()
        {
            for (int i = 0; i < Inventory.items.Count; i++)
            {
                if (!GameData.itemInfo[Inventory.items[i].type].isMachineWeapon &&
                    GameData.itemInfo[Inventory.items[i].type].damage > 0)
                {
                    if (GameData.itemInfo[Inventory.items[i].type].shellsId != null &&
                        GameData.itemInfo[Inventory.items[i].type].shellsId.Count > 0)
                    {
                        for (int s = 0; s < GameData.itemInfo[Inventory.items[i].type].shellsId.Count; s++)
                        {
                            if (Inventory.GetItemCount(GameData.itemInfo[Inventory.items[i].type].shellsId[s]) > 0)
                            {
                                Inventory.Equip(Inventory.items[i]);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        Inventory.Equip(Inventory.items[i]);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Machine weapons and an empty hand both give 0, which makes GetDamage fall back to
        /// species damage.
        /// </summary>
        public float GetEquipWeaponDamage()
        {
            Item item = Inventory.GetEquipItem();
            if (item == null) return 0;
            if (!GameData.itemInfo[item.type].isMachineWeapon)
                return GameData.itemInfo[item.type].damage;
            return 0;
        }

        /// <summary>
        /// Equipped weapon damage plus the damage of the first available shell: a 10-damage weapon
        /// with a 5-damage shell gives 15. Without a usable weapon the species damage is used and
        /// shells are ignored.
        /// </summary>
        public float GetDamage()
        {
            float weaponDamage = GetEquipWeaponDamage();
            if (weaponDamage > 0)
            {
                return weaponDamage + GetChargeDamage();
            }

            return species.damage;
        }

        /// <summary>
        /// Any equipped item, even one that is not a weapon, replaces the species range with its
        /// own.
        /// </summary>
        public int GetRangeAttack()
        {
            Item item = Inventory.GetEquipItem();
            if (item == null) return species.rangeAttack;
            return GameData.itemInfo[item.type].rangeAttack;
        }

        /// <summary>
        /// Divides the base attack time of the item (or of the species when nothing is equipped) by
        /// the speedAttack parameter times the melee or ranged buff rate. An item time of 2 with a
        /// parameter of 1 and a melee buff of 2 gives 0.5.
        /// </summary>
        public float GetTimeAttack(bool isMeleeAttack)
        {
            Item item = Inventory.GetEquipItem();
            float timeRate = isMeleeAttack ? GetMeleeSpeed() : GetRangeAttackSpeed();
            float speed = GetParam(UnitParamType.speedAttack).val * timeRate;
            if (item == null) return species.speedAttack / speed;
            return GameData.itemInfo[item.type].speedAttack / speed;
        }

        /// <summary>
        /// True only for an equipped, non-machine item that lists at least one shell type.
        /// </summary>
        public bool IsWeaponNeedShells()
        {
            Item item = Inventory.GetEquipItem();
            if (item == null) return false;
            if (GameData.itemInfo[item.type].shellsId == null ||
                GameData.itemInfo[item.type].shellsId.Count == 0) return false;
            if (GameData.itemInfo[item.type].isMachineWeapon) return false;
            return true;
        }

        /// <summary>
        /// True when an attack can go ahead: nothing equipped, a weapon without shell types, or at
        /// least one listed shell present in the inventory.
        /// </summary>
        public bool IsChargeWeapon()
        {
            Item item = Inventory.GetEquipItem();
            if (item == null) return true;
            if (GameData.itemInfo[item.type].shellsId == null ||
                GameData.itemInfo[item.type].shellsId.Count == 0) return true;
            for (int s = 0; s < GameData.itemInfo[item.type].shellsId.Count; s++)
            {
                if (Inventory.GetItemCount(GameData.itemInfo[item.type].shellsId[s]) > 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Shell types are tried in list order and the first one present in the inventory supplies
        /// the damage, so listing order sets which ammunition is used.
        /// </summary>
        public float GetChargeDamage()
        {
            Item item = Inventory.GetEquipItem();
            if (item == null) return 0;
            if (GameData.itemInfo[item.type].shellsId == null ||
                GameData.itemInfo[item.type].shellsId.Count == 0) return 0;
            for (int s = 0; s < GameData.itemInfo[item.type].shellsId.Count; s++)
            {
                if (Inventory.GetItemCount(GameData.itemInfo[item.type].shellsId[s]) > 0)
                    return GameData.itemInfo[GameData.itemInfo[item.type].shellsId[s]].damage;
            }

            return 0;
        }

        /// <summary>
        /// Requires an equipped item whose shell list is not null. It takes up to countAttack units
        /// from the first shell type present and returns how many were removed: with countAttack 3
        /// and 2 in stock, 2 are deleted and 2 is returned.
        /// </summary>
        public int DecChargeWeapon()
        {
            Item item = Inventory.GetEquipItem();
            int countDec = GameData.itemInfo[item.type].countAttack;
            for (int s = 0; s < GameData.itemInfo[item.type].shellsId.Count; s++)
            {
                int count = Inventory.GetItemCount(GameData.itemInfo[item.type].shellsId[s]);
                if (count > 0)
                {
                    if (count < countDec) countDec = count;
                    Inventory.DeleteItem(GameData.itemInfo[item.type].shellsId[s], countDec);
                    return countDec;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns -1 when nothing is carried, otherwise the block type.
        /// </summary>
        public int GetBoxIndex()
        {
            if (box == null) return -1;
            return box.type;
        }

        /// <summary>
        /// The mapId argument shadows the field. Experience is refused only at level 30 or above on
        /// map 1; every other case allows it.
        /// </summary>
        public bool IsAddExp(uint mapId)
        {
            UnitParamLong level = GetParam(UnitParamTypeLong.level);
            if (level.val >= 30)
            {
                if (mapId == 1) return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the experience multiplier only when it is positive (0 means no ability): 100 exp
        /// with a 1.10 multiplier adds 110. Exp is cumulative and is compared with the threshold
        /// for the next level, so one call raises at most one level even if several thresholds are
        /// passed. The return value reports that rise.
        /// </summary>
        public bool AddExp(long exp)
        {
            UnitParamLong level = GetParam(UnitParamTypeLong.level);
            UnitParamLong unitExp = GetParam(UnitParamTypeLong.exp);
            double speed = GetSpeedExp();
            if (speed > 0) exp = (long) (exp * speed);
            unitExp.val += exp;
            long nextLevel = GameConst.GetLevelExp(level.val + 1);
            if (unitExp.val >= nextLevel)
            {
                level.val++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes its duration from the caller, like Mining, with no speed scaling.
        /// </summary>
        public void Break(Vector2w pos, double serverTime, float time)
        {
            timeEndAction = serverTime + time;
            lastTimeAction = time;
            actionType = UnitActionType.breakBlock;
            actionPos = pos;
        }

        public void BreakRobot(Vector2w pos, double serverTime, float time)
        {
            timeEndAction = serverTime + time;
            lastTimeAction = time;
            actionType = UnitActionType.breakRobot;
            actionPos = pos;
        }

        /// <summary>
        /// Stores the inventory index in craftItemId for the finishing step.
        /// </summary>
        public void RecyclingItem(Vector2w pos, double serverTime, float time, int itemIndex)
        {
            timeEndAction = serverTime + time;
            lastTimeAction = time;
            actionType = UnitActionType.recyclingItem;
            craftItemId = itemIndex;
            actionPos = pos;
        }

        /// <summary>
        /// Each step costs the current level plus one in distribution points, so going from level 2
        /// to 3 costs 3. The level must also be below the skill's cap. Both valMax and val grow by
        /// the per-step amount, and the purchase is recorded with the current unit level so
        /// DecreaseLevel can undo it.
        /// </summary>
        public bool AddSkill(UnitParamType type)
        {
            UnitSkillLevel unitSkillLevel = GetSkill(type);
            int costSkill = unitSkillLevel.val + 1;
            UnitParamLong dp = GetParam(UnitParamTypeLong.distributionPoints);
            if (dp.val < costSkill) return false;
            int maxSkill = 0;
            float newMax = 0;
            maxSkill = GetMaxValSkills(type, out newMax);
            if (unitSkillLevel.val >= maxSkill) return false;
            UnitParam unitParam = GetParam(type);
            unitParam.valMax += newMax;
            unitParam.val += newMax;
            unitSkillLevel.val++;
            dp.val -= costSkill;
            UnitParamLong ul = GetParam(UnitParamTypeLong.level);
            orderAddSkills.Add(new UnitOrderAddSkill()
            {
                type = type,
                level = ul.val,
            });
            return true;
        }

        /// <summary>
        /// Reverses one AddSkill step. The refund equals the level before the decrement, which is
        /// what that step cost: undoing level 3 refunds 3 points and leaves level 2.
        /// </summary>
        private void DecSkill(UnitParamType type)
        {
            UnitSkillLevel unitSkillLevel = GetSkill(type);
            int costSkill = unitSkillLevel.val;
            UnitParamLong dp = GetParam(UnitParamTypeLong.distributionPoints);
            int maxSkill = 0;
            float addMax = 0;
            maxSkill = GetMaxValSkills(type, out addMax);
            UnitParam unitParam = GetParam(type);
            unitParam.valMax -= addMax;
            unitParam.val -= addMax;
            unitSkillLevel.val--;
            dp.val += costSkill;
        }

        /// <summary>
        /// Returns the level cap and, through addMax, the per-step increase: for example, energy
        /// has 20 steps of +20 each. Other types, such as the gen values and oxygen, throw, so they
        /// cannot be raised by skills.
        /// </summary>
        public int GetMaxValSkills(UnitParamType type, out float addMax)
        {
            int maxSkill = 0;
            switch (type)
            {
                case UnitParamType.energy:
                    maxSkill = 20;
                    addMax = 20f;
                    break;
                case UnitParamType.satiety:
                    maxSkill = 40;
                    addMax = 10f;
                    break;
                case UnitParamType.health:
                    maxSkill = 20;
                    addMax = 10f;
                    break;
                case UnitParamType.accuracy:
                    maxSkill = 50;
                    addMax = 1f;
                    break;
                case UnitParamType.speedMove:
                    maxSkill = 50;
                    addMax = 0.02f;
                    break;
                case UnitParamType.speedAction:
                    maxSkill = 50;
                    addMax = 0.02f;
                    break;
                case UnitParamType.speedAttack:
                    maxSkill = 50;
                    addMax = 0.02f;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            return maxSkill;
        }

        /// <summary>
        /// Lazily adds a skill entry at level 0, so GetSkill never returns null.
        /// </summary>
        public UnitSkillLevel GetSkill(UnitParamType type)
        {
            UnitSkillLevel skill = skillLevels.Find(f => f.type == type);
            if (skill == null)
            {
                skill = new UnitSkillLevel()
                {
                    type = type,
                    val = 0
                };
                skillLevels.Add(skill);
            }

            return skill;
        }

        /// <summary>
        /// Overwrites the stored accuracy with species accuracy plus skill level (one point per
        /// level, matching addMax 1). The buff is then added on top rather than multiplied, unlike
        /// the speed buffs.
        /// </summary>
        public float GetAccuracy()
        {
            UnitParam unitParamAccuracy = paramList.Find(f => f.type == UnitParamType.accuracy);
            if (unitParamAccuracy == null) unitParamAccuracy = AddParam(UnitParamType.accuracy);
            UnitSkillLevel skill = GetSkill(UnitParamType.accuracy);
            unitParamAccuracy.val = species.accuracy + skill.val;
            float accuracy = unitParamAccuracy.val;
            if (buffDic.ContainsKey(BuffType.accuracy))
            {
                accuracy += buffDic[BuffType.accuracy].val;
            }

            return accuracy;
        }

        /// <summary>
        /// Undoes every skill step bought at the current level; the index steps back after each
        /// RemoveAt so that no entry is skipped. It then takes GameConst.distributionPoints away
        /// from the pool and lowers the level by one, returning the reverted types in the order
        /// they were bought.
        /// </summary>
        public List<UnitParamType> DecreaseLevel()
        {
            List<UnitParamType> decreasedSkills = new List<UnitParamType>();
            UnitParamLong ul = GetParam(UnitParamTypeLong.level);
            for (int i = 0; i < orderAddSkills.Count; i++)
            {
                if (orderAddSkills[i].level == ul.val)
                {
                    DecSkill(orderAddSkills[i].type);
                    decreasedSkills.Add(orderAddSkills[i].type);
                    orderAddSkills.RemoveAt(i);
                    i--;
                }
            }

            UnitParamLong dp = GetParam(UnitParamTypeLong.distributionPoints);
            dp.val -= GameConst.distributionPoints;
            ul.val--;
            return decreasedSkills;
        }

        /// <summary>
        /// Removes exp with a floor of 0 and returns true when what remains is below the threshold
        /// for the current level; the level itself is left to the caller.
        /// </summary>
        public bool DelExp(long exp)
        {
            UnitParamLong unitExp = GetParam(UnitParamTypeLong.exp);
            unitExp.val -= exp;
            if (unitExp.val < 0) unitExp.val = 0;
            UnitParamLong level = GetParam(UnitParamTypeLong.level);
            long thresholdCurrent = GameConst.GetLevelExp(level.val);
            if (unitExp.val < thresholdCurrent)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without an own view, the species' shared view object is returned.
        /// </summary>
        public UnitViewInfo GetUnitViewInfo()
        {
            if (viewInfo == null) return species.viewInfo;
            return viewInfo;
        }

        /// <summary>
        /// The first call copies the species colour and view into a new Pair, so changing clothes
        /// never touches the species data. The return value is true only when value2 actually
        /// changes, so it can be false even on the call that creates the copy.
        /// </summary>
        public bool SetUnitViewInfo(int clothes)
        {
            bool changed = false;
            if (viewInfo == null)
            {
                viewInfo = new UnitViewInfo();
                viewInfo.color = species.viewInfo.color;
                viewInfo.view = new Pair(species.viewInfo.view.value1, species.viewInfo.view.value2);
            }

            if (viewInfo.view.value2 != clothes)
                changed = true;
            viewInfo.view.value2 = clothes;
            return changed;
        }

        /// <summary>
        /// The item id array reference and count are kept for the finishing step; Mixture uses the
        /// same two fields.
        /// </summary>
        public void Culinary(Vector2w pos, double serverTime, double time, int[] itemId, int count)
        {
            timeEndAction = serverTime + time;
            lastTimeAction = time;
            actionType = UnitActionType.culinary;
            actionPos = pos;
            culinaryItemId = itemId;
            craftItemCount = count;
        }

        public void Mixture(Vector2w pos, double serverTime, double time, int[] itemId, int count)
        {
            timeEndAction = serverTime + time;
            lastTimeAction = time;
            actionType = UnitActionType.mixture;
            actionPos = pos;
            culinaryItemId = itemId;
            craftItemCount = count;
        }

        /// <summary>
        /// Rebuilds runtime state after JSON loading. If an ability or buff state appears twice,
        /// the first one wins in the dictionaries, while the lists keep both. For a carried
        /// transport it resets the cargo size from the block table, caps health at the transport
        /// value, and adds single-slot equipment inventories until there are as many as the block
        /// table lists.
        /// </summary>
        public void PostLoad()
        {
            abilityDic.Clear();
            if (ability != null)
            {
                for (int i = 0; i < ability.Count; i++)
                {
                    if (!abilityDic.ContainsKey(ability[i])) abilityDic.Add(ability[i], true);
                }
            }

            buffDic.Clear();
            if (buffs != null)
            {
                for (int i = 0; i < buffs.Count; i++)
                {
                    if (!buffDic.ContainsKey(buffs[i].state)) buffDic.Add(buffs[i].state, buffs[i]);
                }
            }

            if (box != null && box.transport != null)
            {
                box.transport.Inventory.size = GameData.blockInfo[box.type].transport.cargoSize;
                if (box.health > box.transport.health)
                    box.health = box.transport.health;
                if (GameData.blockInfo[box.type].transport.equipment.Count >
                    box.transport.Equipment.Count)
                {
                    while (GameData.blockInfo[box.type].transport.equipment.Count > box.transport.Equipment.Count)
                    {
                        box.transport.Equipment.Add(new Inventory()
                            {isLimit = true, isLimitStack = true, size = 1});
                    }
                }
            }
        }

        /// <summary>
        /// The automatic checks below test for one ability id each in abilityDic.
        /// </summary>
        public bool IsAutoEat()
        {
            if (abilityDic.ContainsKey(0)) return true;
            return false;
        }

        public bool IsAutoCure()
        {
            if (abilityDic.ContainsKey(59)) return true;
            return false;
        }

        public bool IsAutoEnergy()
        {
            if (abilityDic.ContainsKey(60)) return true;
            return false;
        }

        public bool IsAutoOxygen()
        {
            if (abilityDic.ContainsKey(61)) return true;
            return false;
        }

        /// <summary>
        /// Tiers are checked from the highest first, so the best owned tier decides the value. The
        /// other tiered getters below follow the same pattern.
        /// </summary>
        public int GetCrit()
        {
            if (abilityDic.ContainsKey(35)) return 5;
            if (abilityDic.ContainsKey(34)) return 4;
            if (abilityDic.ContainsKey(3)) return 3;
            if (abilityDic.ContainsKey(2)) return 2;
            if (abilityDic.ContainsKey(1)) return 1;
            return 0;
        }

        public int GetSpeedMining()
        {
            if (abilityDic.ContainsKey(16)) return 30;
            if (abilityDic.ContainsKey(15)) return 20;
            if (abilityDic.ContainsKey(14)) return 10;
            return 0;
        }

        public int GetSpeedCraft()
        {
            if (abilityDic.ContainsKey(19)) return 30;
            if (abilityDic.ContainsKey(18)) return 20;
            if (abilityDic.ContainsKey(17)) return 10;
            return 0;
        }

        public int GetDurabilityItem()
        {
            if (abilityDic.ContainsKey(33)) return 25;
            if (abilityDic.ContainsKey(32)) return 20;
            if (abilityDic.ContainsKey(22)) return 15;
            if (abilityDic.ContainsKey(21)) return 10;
            if (abilityDic.ContainsKey(20)) return 5;
            return 0;
        }

        public int GetLevelRegeneration()
        {
            if (abilityDic.ContainsKey(25)) return 3;
            if (abilityDic.ContainsKey(24)) return 2;
            if (abilityDic.ContainsKey(23)) return 1;
            return 0;
        }

        public int GetSpeedAttack()
        {
            if (abilityDic.ContainsKey(28)) return 15;
            if (abilityDic.ContainsKey(27)) return 10;
            if (abilityDic.ContainsKey(26)) return 5;
            return 0;
        }

        /// <summary>
        /// Returns 0 rather than 1 when no tier is owned, which AddExp treats as no multiplier.
        /// </summary>
        public double GetSpeedExp()
        {
            if (abilityDic.ContainsKey(31)) return 1.15;
            if (abilityDic.ContainsKey(30)) return 1.10;
            if (abilityDic.ContainsKey(29)) return 1.05;
            return 0;
        }

        public int GetDoubleItem()
        {
            if (abilityDic.ContainsKey(39)) return 4;
            if (abilityDic.ContainsKey(38)) return 3;
            if (abilityDic.ContainsKey(37)) return 2;
            if (abilityDic.ContainsKey(36)) return 1;
            return 0;
        }

        public int GetSurvival()
        {
            if (abilityDic.ContainsKey(42)) return 10;
            if (abilityDic.ContainsKey(41)) return 5;
            if (abilityDic.ContainsKey(40)) return 2;
            return 0;
        }

        public int GetBoostTech()
        {
            if (abilityDic.ContainsKey(45)) return 10;
            if (abilityDic.ContainsKey(44)) return 5;
            if (abilityDic.ContainsKey(43)) return 2;
            return 0;
        }

        /// <summary>
        /// Bare-hand mining starts at 1 rather than 0 when no tier is owned.
        /// </summary>
        public int GetHandMining()
        {
            if (abilityDic.ContainsKey(62)) return 5;
            if (abilityDic.ContainsKey(58)) return 4;
            if (abilityDic.ContainsKey(57)) return 3;
            if (abilityDic.ContainsKey(56)) return 2;
            return 1;
        }

        public void AddAction(UnitAction unitAction)
        {
            unitActions.Add(unitAction);
        }

        /// <summary>
        /// Counts every pending action down by dt. Any that reach zero or below are invoked with
        /// userId and removed in list order, and stepping the index back keeps the next entry from
        /// being skipped.
        /// </summary>
        public void UpdateUnitActions(float dt)
        {
            for (int i = 0; i < unitActions.Count; i++)
            {
                unitActions[i].time -= dt;
                if (unitActions[i].time <= 0)
                {
                    unitActions[i].action.Invoke(userId);
                    unitActions.RemoveAt(i);
                    i--;
                }
            }
        }

        public bool IsBlockMove()
        {
            if (unitActions.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Clears only the parameter, skill and ability lists; inventory, buffs and abilityDic are
        /// untouched, and PostInit can rebuild the parameters afterwards.
        /// </summary>
        public void Reset()
        {
            paramList.Clear();
            paramLongList.Clear();
            skillLevels.Clear();
            orderAddSkills.Clear();
            ability.Clear();
        }

        /// <summary>
        /// Counts the inventory items of type 191.
        /// </summary>
        public int GetMoney()
        {
            return Inventory.GetItemCount(191);
        }

        /// <summary>
        /// Deletes nothing when the amount held is less than requested; it never removes part of
        /// the amount.
        /// </summary>
        public void DeleteMoney(int money)
        {
            int countMoney = Inventory.GetItemCount(191);
            if (countMoney < money) return;
            Inventory.DeleteItem(191, money);
        }

        /// <summary>
        /// A buff of a state that is already active is ignored entirely, neither replacing nor
        /// extending it.
        /// </summary>
        public void AddBuff(Buff buff)
        {
            if (buffDic.ContainsKey(buff.state)) return;
            buffs.Add(buff);
            buffDic.Add(buff.state, buff);
        }

        /// <summary>
        /// For an active state, the values are averaged and the time is extended: an existing 1.5
        /// with an incoming 2.5 becomes 2.0, and time grows by addTime. The incoming buff object
        /// itself is not stored in that case.
        /// </summary>
        public void AddForceBuff(Buff buff, double addTime)
        {
            if (buffDic.ContainsKey(buff.state))
            {
                buffDic[buff.state].val = (buffDic[buff.state].val + buff.val) / 2;
                buffDic[buff.state].time += addTime;
                return;
            }
            else
            {
                buffs.Add(buff);
                buffDic.Add(buff.state, buff);
            }
        }

        /// <summary>
        /// A buff's time is an expiry moment compared with the given time. Only the first expired
        /// buff is removed per call, so the true result lets a caller repeat until the call returns
        /// false.
        /// </summary>
        public bool UpdateBuff(double time)
        {
            for (int i = 0; i < buffs.Count; i++)
            {
                if (buffs[i].time < time)
                {
                    buffDic.Remove(buffs[i].state);
                    buffs.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The buff getters return the buff value as a multiplier, with 1.0 meaning no effect.
        /// </summary>
        public float GetSpeedMoveBuff()
        {
            if (buffDic.ContainsKey(BuffType.speedMove)) return buffDic[BuffType.speedMove].val;
            return 1.0f;
        }

        public float GetMeleeStrength()
        {
            if (buffDic.ContainsKey(BuffType.strengthMelee)) return buffDic[BuffType.strengthMelee].val;
            return 1.0f;
        }

        public float GetRangeStrength()
        {
            if (buffDic.ContainsKey(BuffType.strengthRangeAttack)) return buffDic[BuffType.strengthRangeAttack].val;
            return 1.0f;
        }

        public float GetShieldBuff()
        {
            if (buffDic.ContainsKey(BuffType.shield)) return buffDic[BuffType.shield].val;
            return 1.0f;
        }

        public float GetMeleeSpeed()
        {
            if (buffDic.ContainsKey(BuffType.speedMelee)) return buffDic[BuffType.speedMelee].val;
            return 1.0f;
        }

        public float GetRangeAttackSpeed()
        {
            if (buffDic.ContainsKey(BuffType.speedRangeAttack)) return buffDic[BuffType.speedRangeAttack].val;
            return 1.0f;
        }

        /// <summary>
        /// True when the equipped item is marked isPiercing.
        /// </summary>
        public bool IsGas()
        {
            Item item = Inventory.GetEquipItem();
            if (item == null) return false;
            if (GameData.itemInfo[item.type].isPiercing) return true;
            return false;
        }

        /// <summary>
        /// Same action timing pattern, with the duration supplied by the caller.
        /// </summary>
        public void Teleport(Vector2w pos, double serverTime, float time)
        {
            timeEndAction = serverTime + time;
            lastTimeAction = time;
            actionType = UnitActionType.teleport;
            actionPos = pos;
        }
    }
}
