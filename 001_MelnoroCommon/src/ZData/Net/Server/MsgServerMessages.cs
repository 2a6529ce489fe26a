/*
 * Server-to-client message payloads, each a subclass of MsgNetServer. A typed constructor passes
 * an EMsgNetServer code to the base, puts its userId argument into the inherited id, fills the
 * payload fields, and then serializes the whole object with JsonConvert into the inherited json
 * field. Four messages skip the JSON step and override Write and Read to encode their fields in
 * binary on Lidgren messages: rating, map block update, clan flag and clusters. Each of those Read
 * methods consumes exactly the fields its Write added after base.Write, in the same order and
 * widths. Parameterless constructors leave every field at its default.
 */
using Lidgren.Network;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZData
{
    /// <summary>
    /// Carries one 64-bit unit id and a damage amount. Both start at zero, so an instance built
    /// without arguments serializes as zeros.
    /// </summary>
    public class MsgServerUnitDamage : MsgNetServer
    {
        public UInt64 unitId = 0;
        public float damage = 0;

        public MsgServerUnitDamage()
        {
        }

        public MsgServerUnitDamage(
            uint userId,
            UInt64 unitId,
            float damage) : base(EMsgNetServer.unitDamage)

        {
            id = userId;
            this.unitId = unitId;
            this.damage = damage;
            // Serialization runs last because SerializeObject snapshots the object when it is
            // called. Moving this line above any assignment would freeze that field's default
            // value into json.
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Same layout as the damage message plus a second 64-bit unit id, unitTargetId, for the unit
    /// on the receiving side.
    /// </summary>
    public class MsgServerUnitAttack : MsgNetServer
    {
        public UInt64 unitId = 0;
        public UInt64 unitTargetId = 0;
        public float damage = 0;

        public MsgServerUnitAttack()
        {
        }

        public MsgServerUnitAttack(
            uint userId,
            UInt64 unitId,
            UInt64 unitTargetId,
            float damage) : base(EMsgNetServer.unitAttack)

        {
            id = userId;
            this.unitId = unitId;
            this.unitTargetId = unitTargetId;
            this.damage = damage;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Like the attack message, but the target is a Vector2w map position instead of a unit id.
    /// </summary>
    public class MsgServerUnitAttackPos : MsgNetServer
    {
        public UInt64 unitId = 0;
        /// <summary>
        /// Vector2w is a reference type, since another message here initializes one to null. This
        /// pos stays null until the typed constructor or a reader assigns it.
        /// </summary>
        public Vector2w pos;
        public float damage = 0;

        public MsgServerUnitAttackPos()
        {
        }

        public MsgServerUnitAttackPos(
            uint userId,
            UInt64 unitId,
            Vector2w pos,
            float damage) : base(EMsgNetServer.unitAttackPos)

        {
            id = userId;
            this.unitId = unitId;
            this.pos = pos;
            this.damage = damage;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Wraps a single UnitParamLong for one unit. The parameter object is nested in json as it
    /// stands when the constructor runs.
    /// </summary>
    public class MsgServerUnitParamLong : MsgNetServer
    {
        public UInt64 unitId = 0;
        public UnitParamLong unitParam;

        public MsgServerUnitParamLong()
        {
        }

        public MsgServerUnitParamLong(
            uint userId,
            UInt64 unitId,
            UnitParamLong unitParam) : base(EMsgNetServer.unitParamLong)

        {
            id = userId;
            this.unitId = unitId;
            this.unitParam = unitParam;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Carries two user ids. The userId argument goes into the inherited id, and the user argument
    /// goes into its own field next to name.
    /// </summary>
    public class MsgServerUserName : MsgNetServer
    {
        public uint user = 0;
        public string name;

        public MsgServerUserName()
        {
        }

        public MsgServerUserName(
            uint userId,
            uint user,
            string name) : base(EMsgNetServer.userName)

        {
            id = userId;
            this.user = user;
            this.name = name;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerUserTerritory : MsgNetServer
    {
        /// <summary>
        /// The MapUserInfo object is embedded whole; the delete message below identifies its target
        /// only by position.
        /// </summary>
        public MapUserInfo mapUserInfo;

        public MsgServerUserTerritory() { }
        public MsgServerUserTerritory(
            uint userId,
            MapUserInfo mapUserInfo) : base(EMsgNetServer.userTerritory)
        {
            id = userId;
            this.mapUserInfo = mapUserInfo;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerUserTerritoryDel : MsgNetServer
    {
        /// <summary>
        /// Removal is keyed by this Vector2w position alone; no other field travels with it.
        /// </summary>
        public Vector2w pos;

        public MsgServerUserTerritoryDel() { }
        public MsgServerUserTerritoryDel(
            uint userId,
            Vector2w pos) : base(EMsgNetServer.userTerritoryDel)
        {
            id = userId;
            this.pos = pos;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerUnitSkillLevel : MsgNetServer
    {
        public UInt64 unitId = 0;
        /// <summary>
        /// Pairs a 64-bit unit id with one UnitSkillLevel object, which is serialized nested inside
        /// json.
        /// </summary>
        public UnitSkillLevel unitSkillLevel;

        public MsgServerUnitSkillLevel()
        {
        }

        public MsgServerUnitSkillLevel(
            uint userId,
            UInt64 unitId,
            UnitSkillLevel unitSkillLevel) : base(EMsgNetServer.unitSkillLevel)
        {
            id = userId;
            this.unitId = unitId;
            this.unitSkillLevel = unitSkillLevel;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerChat : MsgNetServer
    {
        /// <summary>
        /// isChannel and chatId are sent together and read as a pair. userName and text travel as
        /// plain strings inside the JSON.
        /// </summary>
        public bool isChannel;
        public uint chatId;
        public string userName;
        public string text;
        public MsgServerChat()
        {
        }

        public MsgServerChat(
            uint userId,
            bool isChannel,
            uint chatId,
            string userName,
            string text) : base(EMsgNetServer.chat)
        {
            id = userId;
            this.isChannel = isChannel;
            this.chatId = chatId;
            this.userName = userName;
            this.text = text;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Plain row type with no message code or json field of its own. MsgServerUserList serializes
    /// these rows as a nested JSON array.
    /// </summary>
    public class MsgServerUserListUser
    {
        public uint userId;
        public long level;
        public uint clanId;
        public bool isPremium;

        public MsgServerUserListUser()
        {
        }
    }

    public class MsgServerUserList : MsgNetServer
    {
        /// <summary>
        /// The list reference is stored without copying, so the caller's list contents at
        /// construction time are what ends up in json.
        /// </summary>
        public List<MsgServerUserListUser> userList;

        public MsgServerUserList()
        {
        }

        public MsgServerUserList(
            uint userId,
            List<MsgServerUserListUser> userList) : base(EMsgNetServer.userList)
        {
            id = userId;
            this.userList = userList;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Carries one user's row fields plus an isAdd flag. MsgServerUserList, by contrast, carries a
    /// whole list of rows.
    /// </summary>
    public class MsgServerChangeUserList : MsgNetServer
    {
        public bool isAdd;
        public uint changeUserId;
        /// <summary>
        /// The level value here is a long, the same width as level in MsgServerUserListUser.
        /// </summary>
        public long unitLevel;
        public uint clanId;
        public bool isPremium;

        public MsgServerChangeUserList()
        {
        }

        public MsgServerChangeUserList(
            uint userId,
            bool isAdd,
            uint changeUserId,
            long unitLevel,
            uint clanId,
            bool isPremium) : base(EMsgNetServer.changeUserList)
        {
            id = userId;
            this.changeUserId = changeUserId;
            this.isAdd = isAdd;
            this.unitLevel = unitLevel;
            this.clanId = clanId;
            this.isPremium = isPremium;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerUnitBox : MsgNetServer
    {
        public UInt64 unitId = 0;
        /// <summary>
        /// Nests one Block object for the given unit in json.
        /// </summary>
        public Block box;

        public MsgServerUnitBox()
        {
        }

        public MsgServerUnitBox(
            uint userId,
            UInt64 unitId,
            Block box) : base(EMsgNetServer.unitBox)
        {
            id = userId;
            this.unitId = unitId;
            this.box = box;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerMapInfo : MsgNetServer
    {
        /// <summary>
        /// Describes a map by id, name, object type, Vector2w size, land type and an int color. All
        /// of them are captured into json at construction.
        /// </summary>
        public uint mapId = 0;
        public string name;
        public SpaceObjectType spaceObjectType;
        public Vector2w size;
        public LandType landType;
        public int color = 0;

        public MsgServerMapInfo()
        {
        }

        public MsgServerMapInfo(
            uint userId,
            uint mapId,
            string name,
            SpaceObjectType spaceObjectType,
            Vector2w size,
            LandType landType,
            int color) : base(EMsgNetServer.mapInfo)

        {
            id = userId;
            this.mapId = mapId;
            this.name = name;
            this.spaceObjectType = spaceObjectType;
            this.size = size;
            this.landType = landType;
            this.color = color;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerSpaceUnit : MsgNetServer
    {
        /// <summary>
        /// Nests a whole SpaceUnit. isPlayer defaults to false and is only set true through the
        /// typed constructor.
        /// </summary>
        public SpaceUnit spaceUnit;
        public bool isPlayer = false;

        public MsgServerSpaceUnit()
        {
        }

        public MsgServerSpaceUnit(
            uint userId,
            SpaceUnit spaceUnit,
            bool isPlayer) : base(EMsgNetServer.spaceUnit)
        {
            id = userId;
            this.spaceUnit = spaceUnit;
            this.isPlayer = isPlayer;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerSpaceModel : MsgNetServer
    {
        /// <summary>
        /// Sends a full SpaceModel object. The hide message below refers to a model only by its
        /// 32-bit id.
        /// </summary>
        public SpaceModel spaceModel;

        public MsgServerSpaceModel()
        {
        }

        public MsgServerSpaceModel(
            uint userId,
            SpaceModel spaceModel) : base(EMsgNetServer.spaceModel)
        {
            id = userId;
            this.spaceModel = spaceModel;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerSpaceModelHide : MsgNetServer
    {
        /// <summary>
        /// Only the id is sent, so the receiver must already know this model id to act on it.
        /// </summary>
        public uint spaceModelId = 0;

        public MsgServerSpaceModelHide()
        {
        }

        public MsgServerSpaceModelHide(
            uint userId,
            uint spaceModelId) : base(EMsgNetServer.spaceModelHide)
        {
            id = userId;
            this.spaceModelId = spaceModelId;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
    public class MsgServerSpaceObjectModel : MsgNetServer
    {
        /// <summary>
        /// The field is named spaceModel as in MsgServerSpaceModel, but it holds a
        /// SpaceObjectModel. The two messages therefore share a JSON property name with different
        /// shapes.
        /// </summary>
        public SpaceObjectModel spaceModel;

        public MsgServerSpaceObjectModel()
        {
        }

        public MsgServerSpaceObjectModel(
           uint userId,
           SpaceObjectModel spaceModel) : base(EMsgNetServer.spaceObjectModel)
        {
            id = userId;
            this.spaceModel = spaceModel;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerSpaceObjects : MsgNetServer
    {
        /// <summary>
        /// Two separate Vector2d lists, listDeep and listMiddle, are kept apart in json. Each is
        /// stored by reference and may be null if the caller passes null.
        /// </summary>
        public List<Vector2d> listDeep;
        public List<Vector2d> listMiddle;

        public MsgServerSpaceObjects()
        {
        }

        public MsgServerSpaceObjects(
            uint userId,
            List<Vector2d> listDeep,
            List<Vector2d> listMiddle) : base(EMsgNetServer.spaceObjects)
        {
            id = userId;
            this.listDeep = listDeep;
            this.listMiddle = listMiddle;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerUnitInfo : MsgNetServer
    {
        public UInt64 unitId = 0;
        /// <summary>
        /// info is created by the field initializer, so the constructor fills an existing object
        /// and an argument-free instance still has a non-null info.
        /// </summary>
        public UnitInfo info = new UnitInfo();

        public MsgServerUnitInfo()
        {
        }

        public MsgServerUnitInfo(
            uint userId,
            UInt64 unitId,
            Unit unit) : base(EMsgNetServer.unitInfo)
        {
            id = userId;
            this.unitId = unitId;

            // Takes a Unit rather than ready-made values and copies species, gender, computed
            // damage, child flag and health into info before serializing.
            info.speciesId = unit.speciesId;
            info.gender = unit.gender;
            info.damage = unit.GetDamage();
            // isChild is true only when childInfo exists and has at least one entry; null and
            // empty both give false. The null test must stay first so Count is never read on null.
            info.isChild = (unit.childInfo != null && unit.childInfo.Count > 0);

            // The health parameter is looked up twice, once for its maximum and once for its
            // current value. Both are copied as numbers, so json is a snapshot that later unit
            // changes do not reach.
            info.healthMax = unit.GetParam(UnitParamType.health).valMax;
            info.health = unit.GetParam(UnitParamType.health).val;

            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerUnitFly : MsgNetServer
    {
        public UInt64 unitId = 0;
        /// <summary>
        /// isUp defaults to false and is the only payload besides the 64-bit unit id.
        /// </summary>
        public bool isUp = false;

        public MsgServerUnitFly()
        {
        }

        public MsgServerUnitFly(
            uint userId,
            UInt64 unitId,
            bool isUp) : base(EMsgNetServer.unitFly)
        {
            id = userId;
            this.unitId = unitId;
            this.isUp = isUp;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerStop : MsgNetServer
    {
        /// <summary>
        /// A single float time value is the whole payload besides the inherited id.
        /// </summary>
        public float time;

        public MsgServerStop()
        {
        }

        public MsgServerStop(
            uint userId,
            float time) : base(EMsgNetServer.stop)
        {
            id = userId;
            this.time = time;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Entry type for MsgServerRating. Read rebuilds entries with only userId and val.
    /// </summary>
    public class RatingInfo
    {
        public uint userId;
        /// <summary>
        /// [JsonIgnore] keeps type out of any JSON made from this object. MsgServerRating's binary
        /// Write also skips it, so a received entry keeps type at its default.
        /// </summary>
        [JsonIgnore]
        public RatingType type;
        public long val = 0;
        public RatingInfo()
        {

        }
    }
    /// <summary>
    /// Rating travels in binary: the constructor never fills json. Write sends the rating type,
    /// then a count-prefixed list of userId and val pairs.
    /// </summary>
    public class MsgServerRating : MsgNetServer
    {
        public RatingType ratingType;
        public List<RatingInfo> rating;

        public MsgServerRating()
        {
        }

        public MsgServerRating(
            uint userId,
            RatingType ratingType,
            List<RatingInfo> rating) : base(EMsgNetServer.rating)
        {
            id = userId;
            this.ratingType = ratingType;
            this.rating = rating;
        }

        public override void Write(NetOutgoingMessage outMsg)
        {
            base.Write(outMsg);
            // The enum goes out as an int and Read casts it back, so both ends need the same
            // numeric values for RatingType.
            outMsg.Write((int)ratingType);
            // The count prefix tells Read how many entries follow. For two entries the stream
            // after the base part is int type, int 2, uint, long, uint, long.
            outMsg.Write(rating.Count);
            for(int i = 0; i < rating.Count; i++)
            {
                outMsg.Write(rating[i].userId);
                outMsg.Write(rating[i].val);
            }
        }

        /// <summary>
        /// Reads only the fields Write added after base.Write, in the same order. It builds a new
        /// list instead of adding to an existing one.
        /// </summary>
        public override void Read(NetIncomingMessage inMsg)
        {
            ratingType = (RatingType)inMsg.ReadInt32();
            int count = inMsg.ReadInt32();
            rating = new List<RatingInfo>();
            for(int i = 0; i < count; i++)
            {
                // Each entry is read as UInt32 then Int64, matching the uint userId and long val
                // written above. Changing either field's type would misalign every later entry.
                uint userId = inMsg.ReadUInt32();
                long val = inMsg.ReadInt64();
                rating.Add(new RatingInfo() { userId = userId, val=val });
            }
        }
    }

    /// <summary>
    /// This is the one message here whose constructor leaves id unassigned. It sets only pass
    /// before serializing.
    /// </summary>
    public class MsgServerPass : MsgNetServer
    {
        public string pass;

        public MsgServerPass()
        {
        }

        public MsgServerPass(
            string pass) : base(EMsgNetServer.pass)
        {
            this.pass = pass;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
    public class MsgServerMapName : MsgNetServer
    {
        /// <summary>
        /// A map id paired with its name string, both captured into json.
        /// </summary>
        public uint mapId = 0;
        public string name;

        public MsgServerMapName()
        {
        }

        public MsgServerMapName(
            uint userId,
            uint mapId,
            string name) : base(EMsgNetServer.mapName)

        {
            id = userId;
            this.mapId = mapId;
            this.name = name;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerShopList : MsgNetServer
    {
        /// <summary>
        /// The ShopInfo list is stored by reference and serialized as a JSON array.
        /// </summary>
        public List<ShopInfo> shops;

        public MsgServerShopList()
        {
        }

        public MsgServerShopList(
            uint userId,
            List<ShopInfo> shops) : base(EMsgNetServer.shopList)

        {
            id = userId;
            this.shops = shops;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerShop : MsgNetServer
    {
        /// <summary>
        /// Nests a single Shop object in json.
        /// </summary>
        public Shop shop;

        public MsgServerShop()
        {
        }

        public MsgServerShop(
            uint userId,
            Shop shop) : base(EMsgNetServer.shop)

        {
            id = userId;
            this.shop = shop;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
    /// <summary>
    /// Sent in binary rather than JSON: the constructor sets the fields but never json, and Write
    /// and Read carry pos, level, resCount and health.
    /// </summary>
    public class MsgServerMapBlockUpdate : MsgNetServer
    {
        public Vector2w pos;
        public int level = 0;
        public int resCount;
        public float health = 0;

        public MsgServerMapBlockUpdate()
        {
        }

        public MsgServerMapBlockUpdate(
            uint userId,
            Vector2w pos,
            int level,
            int resCount,
            float health) : base(EMsgNetServer.blockUpdate)

        {
            id = userId;
            this.pos = pos;
            this.level = level;
            this.resCount = resCount;
            this.health = health;
        }

        public override void Write(NetOutgoingMessage outMsg)
        {
            base.Write(outMsg);
            // The order is x, y, level, resCount, health, and Read must pull them back in exactly
            // this sequence.
            outMsg.Write(pos.x);
            outMsg.Write(pos.y);
            outMsg.Write(level);
            outMsg.Write(resCount);
            outMsg.Write(health);
        }

        public override void Read(NetIncomingMessage inMsg)
        {
            // Coordinates come back as two Int16 values, so pos.x and pos.y must be written as
            // 16-bit values for the following fields to line up. C# evaluates arguments left to
            // right, so x is read before y.
            pos = new Vector2w(inMsg.ReadInt16(), inMsg.ReadInt16());
            level = inMsg.ReadInt32();
            resCount = inMsg.ReadInt32();
            // health is read as a float, matching the float field written last.
            health = inMsg.ReadFloat();
        }
    }

    public class MsgServerSpaceActionTime : MsgNetServer
    {
        /// <summary>
        /// A single float time value makes up the payload.
        /// </summary>
        public float time;

        public MsgServerSpaceActionTime()
        {
        }

        public MsgServerSpaceActionTime(
            uint userId,
            float time) : base(EMsgNetServer.spaceActionTime)
        {
            id = userId;
            this.time = time;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerSpaceShot : MsgNetServer
    {
        /// <summary>
        /// Shooter and target are 32-bit uint ids, unlike the 64-bit unit ids used by the attack
        /// messages.
        /// </summary>
        public uint shooterId;
        public uint targetId;
        public float damage;

        public MsgServerSpaceShot()
        {
        }

        public MsgServerSpaceShot(
            uint userId,
            uint shooterId,
            uint targetId,
            float damage) : base(EMsgNetServer.spaceShot)
        {
            id = userId;
            this.shooterId = shooterId;
            this.targetId = targetId;
            this.damage = damage;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerCulinaryResult : MsgNetServer
    {
        /// <summary>
        /// Combines a float eat amount, a GroupGenes object and an int array of item ids into one
        /// json.
        /// </summary>
        public float eat;
        public GroupGenes genes;
        public int[] items;

        public MsgServerCulinaryResult()
        {
        }

        public MsgServerCulinaryResult(
            uint userId,
            float eat,
            GroupGenes genes,
            int[] items) : base(EMsgNetServer.culinaryResult)
        {
            id = userId;
            this.eat = eat;
            this.genes = genes;
            this.items = items;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
    public class MsgServerBuffs : MsgNetServer
    {
        /// <summary>
        /// buffs starts as an empty list, but the typed constructor replaces it with the caller's
        /// reference. A null argument therefore leaves it null.
        /// </summary>
        public List<Buff> buffs = new List<Buff>();

        public MsgServerBuffs()
        {
        }

        public MsgServerBuffs(
            uint userId,
            List<Buff> buffs) : base(EMsgNetServer.buffs)
        {
            id = userId;
            this.buffs = buffs;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
    public class MsgServerBuffResult : MsgNetServer
    {
        /// <summary>
        /// Carries a float time, a list of BuffInfo and an item id array, all captured into json at
        /// construction.
        /// </summary>
        public float time;
        public List<BuffInfo> buffs = new List<BuffInfo>();
        public int[] items;

        public MsgServerBuffResult()
        {
        }

        public MsgServerBuffResult(
            uint userId,
            float time,
            List<BuffInfo> buffs,
            int[] items) : base(EMsgNetServer.buffResult)
        {
            id = userId;
            this.time = time;
            this.buffs = buffs;
            this.items = items;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerSpecies : MsgNetServer
    {
        public Species species;
        /// <summary>
        /// life is a double while energy and satiety are floats, so the JSON numbers differ in
        /// precision.
        /// </summary>
        public double life;
        public float energy;
        public float satiety;
        public MsgServerSpecies()
        {
        }

        public MsgServerSpecies(
            uint userId,
            Species species,
            double life,
            float energy,
            float satiety) : base(EMsgNetServer.species)
        {
            id = userId;
            this.species = species;
            this.life = life;
            this.energy = energy;
            this.satiety = satiety;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
    public class MsgServerFriendList : MsgNetServer
    {
        /// <summary>
        /// Nests the whole FriendList object.
        /// </summary>
        public FriendList friendList;
        public MsgServerFriendList()
        {
        }

        public MsgServerFriendList(
            uint userId,
            FriendList friendList) : base(EMsgNetServer.friendList)
        {
            id = userId;
            this.friendList = friendList;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerStars : MsgNetServer
    {
        /// <summary>
        /// A StarInfo list together with one Vector2d position.
        /// </summary>
        public List<StarInfo> list;
        public Vector2d pos;
        public MsgServerStars()
        {
        }

        public MsgServerStars(
            uint userId,
            List<StarInfo> list,
            Vector2d pos) : base(EMsgNetServer.stars)
        {
            id = userId;
            this.list = list;
            this.pos = pos;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerStarInfo : MsgNetServer
    {
        /// <summary>
        /// Carries only a name string besides the inherited id.
        /// </summary>
        public string name;
        public MsgServerStarInfo()
        {
        }

        public MsgServerStarInfo(
            uint userId,
            string name) : base(EMsgNetServer.starInfo)
        {
            id = userId;
            this.name = name;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerSpaceObject : MsgNetServer
    {
        /// <summary>
        /// Nests a whole SpaceObject in json.
        /// </summary>
        public SpaceObject spaceObject;
        public MsgServerSpaceObject()
        {
        }

        public MsgServerSpaceObject(
            uint userId,
            SpaceObject spaceObject) : base(EMsgNetServer.spaceObject)
        {
            id = userId;
            this.spaceObject = spaceObject;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
    public class MsgServerTransportInfo : MsgNetServer
    {
        /// <summary>
        /// Holds copies of the transport's values rather than a reference to the Transport itself.
        /// </summary>
        public UInt64 unitId = 0;
        public float energy = 0;
        public float health = 0;
        public double timeFree = 0;

        public MsgServerTransportInfo()
        {
        }

        public MsgServerTransportInfo(
            uint userId,
            UInt64 unitId,
            Transport transport) : base(EMsgNetServer.transportInfo)
        {
            id = userId;
            this.unitId = unitId;
            // energy, health and timeFree are copied as plain numbers, so later changes to the
            // transport do not reach this message or its json.
            this.energy = transport.energy; 
            this.health = transport.health;
            this.timeFree = transport.timeFree;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerTransportEquipment : MsgNetServer
    {
        public UInt64 unitId = 0;
        public List<Inventory> equipment = new List<Inventory>();

        public MsgServerTransportEquipment()
        {
        }

        public MsgServerTransportEquipment(
            uint userId,
            UInt64 unitId,
            Transport transport) : base(EMsgNetServer.transportEquipment)
        {
            id = userId;
            this.unitId = unitId;
            // The equipment sequence is copied into a new list. Adding to or removing from the
            // transport's collection afterwards does not change this message's list.
            this.equipment = new List<Inventory>(transport.Equipment);
            this.json = JsonConvert.SerializeObject(this);
        }
    }
    public class MsgServerStarName : MsgNetServer
    {
        /// <summary>
        /// A star id paired with its name string.
        /// </summary>
        public uint starId = 0;
        public string name;

        public MsgServerStarName()
        {
        }

        public MsgServerStarName(
            uint userId,
            uint starId,
            string name) : base(EMsgNetServer.starName)

        {
            id = userId;
            this.starId = starId;
            this.name = name;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    //EMsgNetServer.drawingTableState
    public class MsgServerDrawingTableState : MsgNetServer
    {
        /// <summary>
        /// Defaults of null and -1 mark an instance that no typed constructor has filled. Note that
        /// the constructor takes drawingIndex before pos.
        /// </summary>
        public Vector2w pos = null;
        public int drawingIndex = -1;

        public MsgServerDrawingTableState()
        {
        }

        public MsgServerDrawingTableState(
            uint userId,
            int drawingIndex,
            Vector2w pos) : base(EMsgNetServer.drawingTableState)
        {
            id = userId;
            this.drawingIndex = drawingIndex;
            this.pos = pos;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerMapInfoData : MsgNetServer
    {
        /// <summary>
        /// Nests one MapInfoMessage object in json.
        /// </summary>
        public MapInfoMessage mapInfo;

        public MsgServerMapInfoData()
        {
        }

        public MsgServerMapInfoData(
            uint userId,
            MapInfoMessage mapInfo) : base(EMsgNetServer.mapInfoData)
        {
            id = userId;
            this.mapInfo = mapInfo;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerClan : MsgNetServer
    {
        /// <summary>
        /// Nests the whole Clan object.
        /// </summary>
        public Clan clan;
        public MsgServerClan()
        {
        }

        public MsgServerClan(
            uint userId,
            Clan clan) : base(EMsgNetServer.clan)
        {
            id = userId;
            this.clan = clan;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerClanInvite : MsgNetServer
    {
        /// <summary>
        /// A clan id paired with a name string.
        /// </summary>
        public uint clanId;
        public string name;
        public MsgServerClanInvite()
        {
        }

        public MsgServerClanInvite(
            uint userId,
            uint clanId,
            string name) : base(EMsgNetServer.clanInvite)
        {
            id = userId;
            this.clanId = clanId;
            this.name = name;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerClanName : MsgNetServer
    {
        /// <summary>
        /// Same layout as the invite message, a clan id and a name, but sent under the clanName
        /// code.
        /// </summary>
        public uint clanId;
        public string name;
        public MsgServerClanName()
        {
        }

        public MsgServerClanName(
            uint userId,
            uint clanId,
            string name) : base(EMsgNetServer.clanName)
        {
            id = userId;
            this.clanId = clanId;
            this.name = name;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerTerminalList : MsgNetServer
    {
        /// <summary>
        /// The payload is a list of 32-bit ids stored by reference.
        /// </summary>
        public List<UInt32> shops;
        public MsgServerTerminalList()
        {
        }

        public MsgServerTerminalList(
            uint userId,
            List<UInt32> shops) : base(EMsgNetServer.terminalList)
        {
            id = userId;
            this.shops = shops;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerTerminalPlace : MsgNetServer
    {
        /// <summary>
        /// A single int place value makes up the payload.
        /// </summary>
        public int place;
        public MsgServerTerminalPlace()
        {
        }

        public MsgServerTerminalPlace(
            uint userId,
            int place) : base(EMsgNetServer.terminalPlace)
        {
            id = userId;
            this.place = place;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerUserZones : MsgNetServer
    {
        /// <summary>
        /// Nests one MapUserZoneInfo object.
        /// </summary>
        public MapUserZoneInfo info;
        public MsgServerUserZones()
        {
        }

        public MsgServerUserZones(
            uint userId,
            MapUserZoneInfo info) : base(EMsgNetServer.userZones)
        {
            id = userId;
            this.info = info;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    //EMsgNetServer.robot
    public class MsgServerRobot : MsgNetServer
    {
        /// <summary>
        /// unitId has no initializer but still defaults to zero as a UInt64.
        /// </summary>
        public UInt64 unitId;
        public Robot robot;

        public MsgServerRobot()
        {
        }

        public MsgServerRobot(
            uint userId,
            UInt64 unitId,
            Robot robot) : base(EMsgNetServer.robot)
        {
            id = userId;
            this.unitId = unitId;
            this.robot = robot;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerRobotInfoData : MsgNetServer
    {
        /// <summary>
        /// Nests one RobotInfoMessage object.
        /// </summary>
        public RobotInfoMessage info;
        public MsgServerRobotInfoData()
        {
        }

        public MsgServerRobotInfoData(
            uint userId,
            RobotInfoMessage info) : base(EMsgNetServer.robotInfoData)
        {
            id = userId;
            this.info = info;
            this.json = JsonConvert.SerializeObject(this);
        }
    }

    //EMsgNetServer.clanFlag
    public class MsgServerClanFlag : MsgNetServer
    {
        /// <summary>
        /// Sent in binary: the constructor never fills json, and the flag bytes go out with a
        /// length prefix.
        /// </summary>
        public uint clanId;
        public byte[] flag;

        public MsgServerClanFlag()
        {
        }

        public MsgServerClanFlag(
            uint userId,
            uint clanId,
            byte[] flag) : base(EMsgNetServer.clanFlag)
        {
            id = userId;
            this.clanId = clanId;
            this.flag = flag;
        }

        public override void Write(NetOutgoingMessage outMsg)
        {
            base.Write(outMsg);
            outMsg.Write(clanId);
            // The length is written before the bytes so Read knows how many to take. An empty flag
            // writes 0 and no bytes, and Read then asks ReadBytes for 0.
            outMsg.Write(flag.Length);
            outMsg.Write(flag);
        }

        public override void Read(NetIncomingMessage inMsg)
        {
            clanId = inMsg.ReadUInt32();
            int size = inMsg.ReadInt32();
            // Reads exactly size bytes, so the Int32 length must match what Write sent or every
            // later field shifts.
            flag = inMsg.ReadBytes(size);
        }
    }
    //EMsgNetServer.clusters
    public class MsgServerClusters : MsgNetServer
    {
        public List<ClusterInfo> list;


        public MsgServerClusters()
        {
        }

        public MsgServerClusters(
            uint userId,
            List<ClusterInfo> list) : base(EMsgNetServer.clusters)
        {
            id = userId;
            this.list = list;
        }
        public override void Write(NetOutgoingMessage outMsg)
        {
            base.Write(outMsg);
            outMsg.Write(list.Count);
            for(int i = 0; i < list.Count; i++)
            {
                // For each cluster the order is id, pos.x, pos.y. Read takes them as UInt32,
                // double and double, so these members must be written with those widths.
                outMsg.Write(list[i].id);
                outMsg.Write(list[i].pos.x);
                outMsg.Write(list[i].pos.y);
            }
        }

        public override void Read(NetIncomingMessage inMsg)
        {
            // The list is replaced rather than appended to, and each entry is rebuilt as a new
            // ClusterInfo with a new Vector2d.
            list = new List<ClusterInfo>();
            int count = inMsg.ReadInt32();
            for(int i = 0; i < count; i++)
            {
                uint clusterId = inMsg.ReadUInt32();
                double x = inMsg.ReadDouble();
                double y = inMsg.ReadDouble();
                list.Add(new ClusterInfo {  id = clusterId, pos = new Vector2d(x,y)});
            }
        }
    }

    public class MsgServerUserAccess : MsgNetServer
    {
        /// <summary>
        /// time is a long, wider than the float times used by the stop and action-time messages.
        /// </summary>
        public long time;
        public uint userId;

        public MsgServerUserAccess()
        {
        }

        public MsgServerUserAccess(
            uint userId,
            long time) : base(EMsgNetServer.userAccess)
        {
            id = userId;
            this.time = time;
            // userId is written both to the inherited id and to this public field, so the JSON
            // output carries it as userId.
            this.userId = userId;
            json = JsonConvert.SerializeObject(this);
        }
    }

    public class MsgServerMission : MsgNetServer
    {
        /// <summary>
        /// Nests one Mission object in json.
        /// </summary>
        public Mission mission;
        public MsgServerMission()
        {
        }

        public MsgServerMission(
            uint userId,
            Mission mission) : base(EMsgNetServer.mission)
        {
            id = userId;
            this.mission = mission;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
}
