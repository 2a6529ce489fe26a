/*
 * Stores users and units as files. ids.dat holds the two id counters and is rewritten on every new
 * id; names.dat mirrors the in-memory table of names, codes and passes and is rewritten when one
 * of them changes. Load must run first, since it creates the folders and fills the counters and
 * table that the other methods use. CreateUser allocates ids, builds the start unit and saves
 * both, and ReadUnit turns stored bytes back into a ready unit, both for player units and for a
 * map's bots.
 */
using System.Collections.Generic;
using System.IO;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game.DataBase
{
    // The database's files under data/db/: users/<id>.dat, units/<id>.dat (player units),
    // bots/<mapId>.dat, names.dat (id, name, code, pass of every user) and ids.dat (counters).
    // Users and units are stored as [int GameConst.mapVersion][their own Write].
    public class GameDataBase
    {
        const string dir = "data/db/";
        const int botVersion = 4; // Unit.Write writes every part that Unit.Read reads from botVersion 4

        class UserEntry
        {
            public string name;
            public string code;
            public string pass;
        }

        /// <summary>
        /// Guards both counters so concurrent callers of CreateUnitId and CreateUserId never
        /// receive the same id.
        /// </summary>
        readonly object lockIds = new object();
        /// <summary>
        /// Ids start at 1, which leaves 0 free to mean no user, the value FindUser and FindPass
        /// return.
        /// </summary>
        uint nextUserId = 1;
        ulong nextUnitId = 1;
        readonly Dictionary<uint, UserEntry> users = new Dictionary<uint, UserEntry>();

        public void Load()
        {
            Directory.CreateDirectory(dir + "users");
            Directory.CreateDirectory(dir + "units");
            Directory.CreateDirectory(dir + "bots");
            // Without ids.dat the counters stay at 1, and without names.dat the table stays empty.
            if (File.Exists(dir + "ids.dat"))
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(dir + "ids.dat")))
                {
                    nextUserId = reader.ReadUInt32();
                    nextUnitId = reader.ReadUInt64();
                }
            }
            if (File.Exists(dir + "names.dat"))
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(dir + "names.dat")))
                {
                    // The layout matches SaveNames: a count, then for each user a uint id and
                    // three strings. A repeated id overwrites the earlier entry.
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                        users[reader.ReadUInt32()] = new UserEntry { name = reader.ReadString(), code = reader.ReadString(), pass = reader.ReadString() };
                }
            }
        }

        public ulong CreateUnitId()
        {
            lock (lockIds)
            {
                // Post-increment hands the caller the current value and keeps the next one. With
                // nextUnitId 5, for example, the unit gets 5 and ids.dat stores 6.
                ulong id = nextUnitId++;
                // The counters are saved before the id is returned, so a restart does not reissue
                // it.
                SaveIds();
                return id;
            }
        }

        uint CreateUserId()
        {
            lock (lockIds)
            {
                uint id = nextUserId++;
                SaveIds();
                return id;
            }
        }

        void SaveIds()
        {
            // Both counters are written every time, in the order Load reads them: the uint user
            // counter, then the ulong unit counter.
            BinaryWriter writer = new BinaryWriter(File.Open(dir + "ids.dat", FileMode.Create));
            writer.Write(nextUserId);
            writer.Write(nextUnitId);
            writer.Close();
        }

        void SaveNames()
        {
            BinaryWriter writer = new BinaryWriter(File.Open(dir + "names.dat", FileMode.Create));
            writer.Write(users.Count);
            foreach (KeyValuePair<uint, UserEntry> u in users)
            {
                writer.Write(u.Key);
                writer.Write(u.Value.name);
                writer.Write(u.Value.code);
                writer.Write(u.Value.pass);
            }
            writer.Close();
        }

        // A new user with its unit on the start map, both saved; the client then names it (setUserName).
        public User CreateUser(out Unit unit)
        {
            // The user starts on SpaceGameInfo's start map, and its unit is placed on the same
            // map.
            User user = new User { id = CreateUserId(), mapId = SpaceGameInfo.data.startMapId };
            // The start unit is marked grown, and its timeGrowing lies one second before the
            // current server time.
            unit = new Unit { id = CreateUnitId(), userId = user.id, mapId = user.mapId, isGrown = true, timeGrowing = Data.serverTime - 1 };
            // The species is set from speciesId before PostInit, the same order ReadUnit keeps.
            unit.species = ZSpeciesManager.GetSpecies(unit.speciesId);
            unit.PostInit();
            user.unitId = unit.id;
            // The unit is saved before the user. SaveUser also enters the user into the names
            // table, which rewrites names.dat.
            SaveUnit(unit.id, MsgGame.ToBytes(unit.Write));
            SaveUser(user.id, user.name, user.code, MsgGame.ToBytes(user.Write));
            return user;
        }

        /// <summary>
        /// A linear scan that returns the first user whose name and code both match, or 0 when none
        /// does.
        /// </summary>
        public uint FindUser(string name, string code)
        {
            foreach (KeyValuePair<uint, UserEntry> u in users)
            {
                if (u.Value.name == name && u.Value.code == code) return u.Key;
            }
            return 0;
        }

        public string GetUserName(uint userId)
        {
            return users.TryGetValue(userId, out UserEntry u) ? u.name : null;
        }

        public string GetUserCode(uint userId)
        {
            return users.TryGetValue(userId, out UserEntry u) ? u.code : null;
        }

        public User LoadUser(uint userId)
        {
            string path = dir + "users/" + userId + ".dat";
            if (!File.Exists(path)) return null;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                User user = new User();
                // The leading int is the stored version, which is passed to User.Read; a missing
                // file returns null.
                user.Read(reader, reader.ReadInt32());
                return user;
            }
        }

        public void SaveUser(uint userId, string name, string code, byte[] data)
        {
            File.WriteAllBytes(dir + "users/" + userId + ".dat", data);
            SetNames(userId, name, code);
        }

        void SetNames(uint userId, string name, string code)
        {
            // A new entry gets an empty pass. An existing entry with the same name and code is
            // left alone, so names.dat is rewritten only on a change.
            if (!users.TryGetValue(userId, out UserEntry u)) users[userId] = u = new UserEntry { pass = string.Empty };
            else if (u.name == name && u.code == code) return;
            // Nulls are stored as empty strings because BinaryWriter.Write(string) throws on null.
            u.name = name == null ? string.Empty : name;
            u.code = code == null ? string.Empty : code;
            SaveNames();
        }

        // false when another user has this pass
        public bool SetPass(uint userId, string pass)
        {
            if (!users.ContainsKey(userId)) return false;
            foreach (KeyValuePair<uint, UserEntry> u in users)
            {
                // An empty pass never counts as taken, so any number of users can clear theirs.
                // Users 1 and 2 both holding an empty pass do not block each other.
                if (u.Key != userId && u.Value.pass == pass && pass != string.Empty) return false;
            }
            users[userId].pass = pass == null ? string.Empty : pass;
            SaveNames();
            return true;
        }

        public uint FindPass(string pass)
        {
            // A null or empty pass finds nobody, so users without a pass cannot be found this way.
            if (string.IsNullOrEmpty(pass)) return 0;
            foreach (KeyValuePair<uint, UserEntry> u in users)
            {
                if (u.Value.pass == pass) return u.Key;
            }
            return 0;
        }

        public Unit LoadUnit(ulong unitId)
        {
            string path = dir + "units/" + unitId + ".dat";
            return File.Exists(path) ? ReadUnit(File.ReadAllBytes(path)) : null;
        }

        public void SaveUnit(ulong unitId, byte[] data)
        {
            File.WriteAllBytes(dir + "units/" + unitId + ".dat", data);
        }

        // bots/<mapId>.dat: int count, then per bot: ulong id, int length, the unit's bytes
        public void SaveBots(uint mapId, List<ulong> unitIds, List<byte[]> data)
        {
            // The whole file is rewritten from the two parallel lists, which must have equal
            // lengths, with data[i] belonging to unitIds[i].
            BinaryWriter writer = new BinaryWriter(File.Open(dir + "bots/" + mapId + ".dat", FileMode.Create));
            writer.Write(unitIds.Count);
            for (int i = 0; i < unitIds.Count; i++)
            {
                writer.Write(unitIds[i]);
                // The length prefix lets ReadBots take back exactly that unit's bytes.
                writer.Write(data[i].Length);
                writer.Write(data[i]);
            }
            writer.Close();
        }

        void ReadBots(uint mapId, List<ulong> unitIds, List<byte[]> data)
        {
            string path = dir + "bots/" + mapId + ".dat";
            // With no file the lists stay empty, so LoadBots returns an empty list and DeleteBot
            // does nothing.
            if (!File.Exists(path)) return;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    unitIds.Add(reader.ReadUInt64());
                    data.Add(reader.ReadBytes(reader.ReadInt32()));
                }
            }
        }

        /// <summary>
        /// Reads the whole file, drops the first entry with this id and writes the rest back. An
        /// unknown id leaves the file untouched.
        /// </summary>
        public void DeleteBot(uint mapId, ulong unitId)
        {
            List<ulong> unitIds = new List<ulong>();
            List<byte[]> data = new List<byte[]>();
            ReadBots(mapId, unitIds, data);
            int index = unitIds.IndexOf(unitId);
            if (index == -1) return;
            unitIds.RemoveAt(index);
            data.RemoveAt(index);
            SaveBots(mapId, unitIds, data);
        }

        public List<Unit> LoadBots(uint mapId)
        {
            List<ulong> unitIds = new List<ulong>();
            List<byte[]> data = new List<byte[]>();
            ReadBots(mapId, unitIds, data);
            // Only the byte blocks become units; the stored ids serve DeleteBot.
            return data.ConvertAll(ReadUnit);
        }

        // A read unit gets what the game expects of a live one: species, ability/buff tables, params.
        static Unit ReadUnit(byte[] data)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                Unit unit = new Unit();
                // The first int is the version the unit was saved with, and botVersion is passed
                // alongside it.
                unit.Read(reader, reader.ReadInt32(), botVersion);
                // A robot takes its species from its item's robot type; any other unit takes it
                // from speciesId.
                unit.species = unit.robot != null
                    ? ZSpeciesManager.GetRobotSpecies(GameData.itemInfo[unit.robot.robotType].robotType)
                    : ZSpeciesManager.GetSpecies(unit.speciesId);
                unit.PostLoad();
                if (unit.robot == null) unit.PostInit(); // a robot's inventory size is its own
                return unit;
            }
        }
    }
}
