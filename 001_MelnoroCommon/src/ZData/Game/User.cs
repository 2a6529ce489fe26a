/*
 * Holds a player's account and the per-session state of a login. Write and Read put the persisted
 * fields into a binary stream in one fixed order, ending with the inventory, and MsgGameSaveUser
 * calls Write on the game's thread to build its bytes. The fields under the runtime mark are never
 * written, so they start fresh after each load. Sending and unloading go through the INetUser set
 * by SetNet; while none is set, SendMsg does nothing.
 */
using System.Collections.Generic;
using System.IO;
using Lidgren.Network;
using Newtonsoft.Json;

namespace ZData
{
    // A player's account; Write/Read hold what persists (not the connection nor runtime state).
    public class User
    {
        public uint id;
        public string name = string.Empty;
        public string code = string.Empty;
        public uint mapId;
        public ulong unitId;
        public uint spaceUnitId;
        public UserRole role;
        public uint clanId;
        public bool isBlock;
        public bool isPremium;
        public double timeBan;
        public double timeGame;
        public double lastTimeGame;
        public long addRating;
        public double timeAddRating;
        public List<string> techList = new List<string>();
        public string researchTech = string.Empty;
        public double timeResearchTech;
        public int techBooster;
        public int currentMission;
        public int missionMonth;
        public List<Mission> missions = new List<Mission>();
        public List<UserTerritory> userTerritories = new List<UserTerritory>();
        public Inventory Inventory = new Inventory();

        // runtime only
        public NetConnection netConnection;
        public Dictionary<uint, Friend> friends = new Dictionary<uint, Friend>();
        public ClanSlot clanSlot;
        public uint inviteClanId; // the clan whose invitation this user may confirm
        public long unitLevel;
        public WRect rect = new WRect(0, 0, 0, 0);
        public Vector2w screenSize;
        public string country;
        public string videoCard;
        public List<double> timeMsgs = new List<double>();
        public float timeDisconnect;
        public float curTimeGame;
        /// <summary>
        /// Set by SetNet; while null, messages to this user are dropped and UnloadUser only clears
        /// the flag.
        /// </summary>
        INetUser netUser;
        bool isConnection;

        public void SetNet(INetUser netUser)
        {
            this.netUser = netUser;
        }

        public INetUser GetNet()
        {
            return netUser;
        }

        public void SetConnection(bool isConnection)
        {
            this.isConnection = isConnection;
        }

        public bool IsConnection()
        {
            return isConnection;
        }

        // The message carries this user's id: the network thread sends it to the connection bound to it
        // (bound at login before the game manager's first messages, before SetConnection(true)), or drops it.
        public void SendMsg(MsgNetServer msg)
        {
            if (netUser != null) netUser.SendMsg(msg);
        }

        public void UnloadUser()
        {
            // The flag is cleared before the network side is told, so IsConnection already reads
            // false during and after the unload.
            isConnection = false;
            if (netUser != null) netUser.UnloadUser(id);
        }

        public bool IsTech(string tech)
        {
            // A null or empty tech stands for no requirement and always counts as known.
            return string.IsNullOrEmpty(tech) || techList.Contains(tech);
        }

        public int CalcTerritoryes(uint? territoryMapId = null)
        {
            // Null counts territories on all maps; otherwise only those on the given map.
            return territoryMapId == null ? userTerritories.Count : userTerritories.FindAll(f => f.mapId == territoryMapId).Count;
        }

        public void DelTerritoryes(uint territoryMapId, Vector2w pos)
        {
            // Removes every entry on that map at that block position, so duplicates go together.
            userTerritories.RemoveAll(f => f.mapId == territoryMapId && f.pos.x == pos.x && f.pos.y == pos.y);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(id);
            // BinaryWriter cannot write a null string, so null text is written as empty and reads
            // back as empty.
            writer.Write(name == null ? string.Empty : name);
            writer.Write(code == null ? string.Empty : code);
            writer.Write(mapId);
            writer.Write(unitId);
            writer.Write(spaceUnitId);
            writer.Write((int)role);
            writer.Write(clanId);
            writer.Write(isBlock);
            writer.Write(isPremium);
            writer.Write(timeBan);
            writer.Write(timeGame);
            writer.Write(lastTimeGame);
            writer.Write(addRating);
            writer.Write(timeAddRating);
            // Lists go as a count followed by the elements; Read follows this same order field by
            // field, so an added field must go into both at the same place.
            writer.Write(techList.Count);
            foreach (string tech in techList) writer.Write(tech);
            writer.Write(researchTech == null ? string.Empty : researchTech);
            writer.Write(timeResearchTech);
            writer.Write(techBooster);
            writer.Write(currentMission);
            writer.Write(missionMonth);
            // Missions go as one JSON string inside the binary stream.
            writer.Write(JsonConvert.SerializeObject(missions));
            writer.Write(userTerritories.Count);
            foreach (UserTerritory t in userTerritories)
            {
                writer.Write(t.mapId);
                GameUtil.WriteVector2w(writer, t.pos);
                writer.Write(t.time);
            }
            Inventory.Write(writer);
        }

        // version: GameConst.mapVersion at the time of writing (for the inventory)
        public void Read(BinaryReader reader, int version)
        {
            // Reads in exactly the order Write wrote.
            id = reader.ReadUInt32();
            name = reader.ReadString();
            code = reader.ReadString();
            mapId = reader.ReadUInt32();
            unitId = reader.ReadUInt64();
            spaceUnitId = reader.ReadUInt32();
            role = (UserRole)reader.ReadInt32();
            clanId = reader.ReadUInt32();
            isBlock = reader.ReadBoolean();
            isPremium = reader.ReadBoolean();
            timeBan = reader.ReadDouble();
            timeGame = reader.ReadDouble();
            lastTimeGame = reader.ReadDouble();
            addRating = reader.ReadInt64();
            timeAddRating = reader.ReadDouble();
            int count = reader.ReadInt32();
            // Tech and territory entries are appended to the lists already there, so reading into
            // a User that already holds entries keeps the old ones alongside.
            for (int i = 0; i < count; i++) techList.Add(reader.ReadString());
            researchTech = reader.ReadString();
            timeResearchTech = reader.ReadDouble();
            techBooster = reader.ReadInt32();
            currentMission = reader.ReadInt32();
            missionMonth = reader.ReadInt32();
            missions = JsonConvert.DeserializeObject<List<Mission>>(reader.ReadString());
            // A stored JSON null gives a null list, which is replaced here so missions is never
            // null after Read.
            if (missions == null) missions = new List<Mission>();
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                userTerritories.Add(new UserTerritory
                {
                    mapId = reader.ReadUInt32(),
                    pos = GameUtil.ReadVector2w(reader),
                    time = reader.ReadDouble()
                });
            }
            // Unlike the lists above, the inventory is replaced wholesale before being read.
            Inventory = new Inventory();
            Inventory.Read(reader, version);
        }
    }
}
