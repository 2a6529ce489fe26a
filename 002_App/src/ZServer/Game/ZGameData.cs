/*
 * Holds the live state of one game instance, either a planet-like space object with its cell map
 * or the shared space layer, selected by the constructor used. Users and units are kept in
 * dictionaries and parallel lists, and every manager gets a reference back to this object. Loading
 * takes the highest-numbered legacy file present for the map or space units, reads it with that
 * file's version, deletes it and rewrites the data in the current format. Saves, unloads and
 * transitions are not written directly but posted as messages onto the Data.threads queues for the
 * database and game-manager threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using ZData;

namespace ZServer.Game
{
	public class ZGameData
	{
		/// <summary>
		/// Shared random source for both Range overloads, the random position searches and engine
		/// wear rolls.
		/// </summary>
		public Random rnd = new Random();
		public Dictionary<uint, User> users = new Dictionary<uint, User>();
		/// <summary>
		/// Units are stored twice, by id here and in unitList; AddUnit, DeleteUnit and
		/// TransitionUser change both so lookups and scans agree.
		/// </summary>
		public Dictionary<ulong, Unit> units = new Dictionary<ulong, Unit>();
		public List<Unit> unitList = new List<Unit>();
		/// <summary>
		/// Space units are likewise kept both in this list and in spaceUnits by id; SaveSpace
		/// writes them in list order.
		/// </summary>
		public List<SpaceUnit> spaceUnitsList = new List<SpaceUnit>();
		public Dictionary<uint, SpaceUnit> spaceUnits = new Dictionary<uint, SpaceUnit>();
		public FindRoad findRoad = new FindRoad();
		public SpaceObject spaceObject = null;
		public Map map = null;
		public ZResourceManager resourceManager;
		public ZSeedManager seedManager;
		public UnitMgr.ZUnitManager unitManager = null;
		public ZMachineManager machineManager;
		public ZBotManager botManager;
		public ZMapManager mapManager;
		public ZNetUtil netUtil = null;
		public ZStatistics statistics;
		public UnitMgr.ZInventoryManager inventoryManager = null;
		public UnitMgr.ZActionManager actionManager = null;
		public UnitMgr.ZParamManager paramManager = null;
		public UnitMgr.ZMoveManager moveManager = null;
		public UnitMgr.ZBattleManager battleManager = null;
		public UnitMgr.ZRobotManager robotManager = null;
		public OreResources oreResources = null;
		public UnitMgr.ZSpaceManager spaceManager = null;
        public Global.StarSystem star = null;
		public Global.ZWorld world = null;
		/// <summary>
		/// False after the space-object constructor and true after the space constructor; map and
		/// spaceObject stay null in the space instance, and IsSpace gates the map work in unload
		/// and transition.
		/// </summary>
		public bool IsSpace { get; private set; }
		
		/// <summary>
		/// oreResources must be initialized before InitSpaceObject, because LoadMap hands it to the
		/// Map constructor when loading or generating the map.
		/// </summary>
		public ZGameData(SpaceObject spaceObject, Global.StarSystem star, Global.ZWorld world)
		{
			this.star = star;
			this.spaceObject = spaceObject;
			this.world = world;
			statistics = new ZStatistics(spaceObject.id);
			oreResources = new OreResources();
			oreResources.Init(spaceObject.resources, spaceObject.landType);
			InitSpaceObject();
			IsSpace = false;
		}
		/// <summary>
		/// Builds only the managers the space layer uses; spaceManager must exist before LoadSpace,
		/// since an upgrade from a legacy file calls SaveSpace, which ends with
		/// spaceManager.SaveAll.
		/// </summary>
		public ZGameData(Global.ZWorld world)
		{
			this.world = world;
			statistics = new ZStatistics(0);
			netUtil = new ZNetUtil(this);

			unitManager = new UnitMgr.ZUnitManager(this);
			inventoryManager = new UnitMgr.ZInventoryManager(this);
			paramManager = new UnitMgr.ZParamManager(this);
			spaceManager = new UnitMgr.ZSpaceManager(this);

            LoadSpace();
			IsSpace = true;
		}

		/// <summary>
		/// Later checks overwrite earlier ones, so the highest legacy file wins: with units.dt1 and
		/// units.dt3 present, version 3 and units.dt3 are used. With no legacy file, units.dt is
		/// read at GameConst.spaceMapVersion.
		/// </summary>
		void LoadSpace()
		{
			string fileName = "data/space/units.dat";
			string fileName1 = "data/space/units.dt1";
			string fileName2 = "data/space/units.dt2";
			string fileName3 = "data/space/units.dt3";
			string fileName4 = "data/space/units.dt4";
			string fileName5 = "data/space/units.dt";
			int version = GameConst.spaceMapVersion;
			string fName = fileName5;
			if (File.Exists(fileName)) { version = 0; fName = fileName; }
			if (File.Exists(fileName1)) { version = 1; fName = fileName1; }
			if (File.Exists(fileName2)) { version = 2; fName = fileName2; }
			if (File.Exists(fileName3)) { version = 3; fName = fileName3; }
			if (File.Exists(fileName4)) { version = 4; fName = fileName4; }
			if (File.Exists(fName))
			{
				using BinaryReader reader = new BinaryReader(File.Open(fName, FileMode.Open));
				// A leading version int is read only when the chosen version exceeds 6; SaveSpace
				// writes such an int before the count, while legacy files start with the count and
				// get their version from the file name.
				if (version > 6) version = reader.ReadInt32();
				int count = reader.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					var u = new SpaceUnit();
					// Stops when the stream ends before count records have been read, so a short
					// file still yields the units it holds.
					if (reader.BaseStream.Position == reader.BaseStream.Length) { break; }
					u.Read(reader, version);
					// Units without a box are skipped; passing true queues a database fetch for
					// each inner unit id.
					if (u.box != null) AddUnitSpace(u, true);
				}
				// Closed explicitly so the legacy file can be deleted just below; the using
				// declaration would only dispose it at method end.
				reader.Close();
				if (version == 0) { File.Delete(fileName); SaveSpace(); }
				if (version == 1) { File.Delete(fileName1); SaveSpace(); }
				if (version == 2) { File.Delete(fileName2); SaveSpace(); }
				if (version == 3) { File.Delete(fileName3); SaveSpace(); }
				if (version == 4) { File.Delete(fileName4); SaveSpace(); }
			}
		}
		/// <summary>
		/// A first pass counts boxed units so the count written matches the records written by the
		/// second pass, which skips the same unboxed units. FileMode.Create truncates any existing
		/// units.dt.
		/// </summary>
		public void SaveSpace()
		{
			string fileName = "data/space/units.dt";
			using BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Create));
			writer.Write(GameConst.spaceMapVersion);
			int count = 0;
			for (int j = 0; j < spaceUnitsList.Count; j++)
				if (spaceUnitsList[j].box != null) count++;
			writer.Write(count);
			for (int j = 0; j < spaceUnitsList.Count; j++)
				if (spaceUnitsList[j].box != null) spaceUnitsList[j].Write(writer);
			writer.Close();
			spaceManager.SaveAll();
		}
		/// <summary>
		/// Space unit ids must be unique, since Dictionary.Add throws on a repeated key.
		/// </summary>
		public void AddUnitSpace(SpaceUnit unit, bool isLoadUnit)
		{
			spaceUnitsList.Add(unit);
			spaceUnits.Add(unit.id, unit);
			if (isLoadUnit)
			{
				for (int i = 0; i < unit.units.Count; i++)
				{
					// Inner units are requested asynchronously from the database thread rather
					// than read here.
					Data.threads.gameToDataBase.Add(new MsgGameGetUnit(0, unit.units[i]));
				}
			}
		}
		/// <summary>
		/// The map is loaded or generated before any manager is built. Only a freshly generated map
		/// gets the initial setup: twenty seed updates, oil, and, except on asteroids, mountains
		/// and resources. The bot load request is queued in both cases.
		/// </summary>
		void InitSpaceObject()
		{
			netUtil = new ZNetUtil(this);
			bool loadMap = LoadMap();
			resourceManager = new ZResourceManager(this);
			seedManager = new ZSeedManager(this);
			unitManager = new UnitMgr.ZUnitManager(this);
			machineManager = new ZMachineManager(this);
			botManager = new ZBotManager(this);
			mapManager = new ZMapManager(this);
			inventoryManager = new UnitMgr.ZInventoryManager(this);
			actionManager = new UnitMgr.ZActionManager(this);
			paramManager = new UnitMgr.ZParamManager(this);
			moveManager = new UnitMgr.ZMoveManager(this);
			battleManager = new UnitMgr.ZBattleManager(this);
			robotManager = new UnitMgr.ZRobotManager(this);
			
			if (!loadMap)
			{
				for (int i = 0; i < 20; i++) seedManager.UpdateSeeds();
				resourceManager.PreInitOil();
                if (spaceObject.landType != LandType.asteroid)
                {
                    resourceManager.PreInitMountains();
                    resourceManager.PreInitResources();
                }
            }
            Data.threads.gameToDataBase.Add(new MsgGameLoadAllBots(0, spaceObject.id, spaceObject.id));
		}
		/// <summary>
		/// Same naming scheme as LoadSpace but per object id: .dat and .dt1 to .dt6 map to versions
		/// 0 to 6, and the highest present wins. For id 5 with only map5.dt4, version 4 is loaded,
		/// map5.dt4 is deleted and SaveMap writes map5.dt. Returns false only when a new map had to
		/// be generated.
		/// </summary>
		bool LoadMap()
		{
			string fileName = "data/maps/map" + spaceObject.id.ToString() + ".dat";
			string fileName1 = "data/maps/map" + spaceObject.id.ToString() + ".dt1";
			string fileName2 = "data/maps/map" + spaceObject.id.ToString() + ".dt2";
			string fileName3 = "data/maps/map" + spaceObject.id.ToString() + ".dt3";
			string fileName4 = "data/maps/map" + spaceObject.id.ToString() + ".dt4";
			string fileName5 = "data/maps/map" + spaceObject.id.ToString() + ".dt5";
			string fileName6 = "data/maps/map" + spaceObject.id.ToString() + ".dt6";
            string fileName7 = "data/maps/map" + spaceObject.id.ToString() + ".dt";
			int version = GameConst.mapVersion;
			string fName = fileName7;
			if (File.Exists(fileName)) { version = 0; fName = fileName; }
			if (File.Exists(fileName1)) { version = 1; fName = fileName1; }
			if (File.Exists(fileName2)) { version = 2; fName = fileName2; }
			if (File.Exists(fileName3)) { version = 3; fName = fileName3; }
			if (File.Exists(fileName4)) { version = 4; fName = fileName4; }
			if (File.Exists(fileName5)) { version = 5; fName = fileName5; }
			if (File.Exists(fileName6)) { version = 6; fName = fileName6; }
			if (!File.Exists(fName))
			{
				// With no file at all, a new map is generated from the object's size, water
				// percent and land type, then saved at once so the next start loads it.
				map = new Map(spaceObject.size, Data.serverTime, spaceObject.waterPercent, spaceObject.landType, oreResources, spaceObject.userId);
				// A negative LastTimeUpdateMap is replaced with the current server time.
				if (map.LastTimeUpdateMap < 0) map.LastTimeUpdateMap = Data.serverTime;
				SaveMap();
				return false;
			}
			else
			{
				Console.WriteLine("Load map = " + spaceObject.id.ToString());
				map = new Map(spaceObject.id, fName, spaceObject.landType, oreResources, version, spaceObject.userId);
				Console.WriteLine("Complete load map = " + spaceObject.id.ToString());
				if (map.LastTimeUpdateMap < 0) map.LastTimeUpdateMap = Data.serverTime;
				if (version == 0) { File.Delete(fileName); SaveMap(); }
				if (version == 1) { File.Delete(fileName1); SaveMap(); }
				if (version == 2) { File.Delete(fileName2); SaveMap(); }
				if (version == 3) { File.Delete(fileName3); SaveMap(); }
				if (version == 4) { File.Delete(fileName4); SaveMap(); }
				if (version == 5) { File.Delete(fileName5); SaveMap(); }
				if (version == 6) { File.Delete(fileName6); SaveMap(); }
				return true;
			}
		}
		/// <summary>
		/// Renders one pixel per map cell to a PNG next to the map files. Rows are flipped with
		/// map.Size.y - y - 1 so cell y = 0 lands on the bottom image row. Later SetPixel calls
		/// overwrite earlier ones, so a mountain block beats floor grass, which beats the blue or
		/// gray ground colour.
		/// </summary>
		public void TestCreateImage(int index)
		{
			using Bitmap newImg = new Bitmap(map.Size.x, map.Size.y);
			for (int x = 0; x < map.Size.x; x++)
			{
				for (int y = 0; y < map.Size.y; y++)
				{
					if (map.Cells[x,y].Ground == 0)
					{
						newImg.SetPixel(x, map.Size.y - y - 1, Color.Blue);
					}
					else newImg.SetPixel(x, map.Size.y - y - 1, Color.Gray);
					if (map.Cells[x, y].Grass != null && map.Cells[x, y].Grass.type != 33 && GameData.blockInfo[map.Cells[x, y].Grass.type].isFloor)
					{
						newImg.SetPixel(x, map.Size.y - y - 1, Color.Yellow);
					}
					if (map.Cells[x, y].Block != null && GameData.blockInfo[map.Cells[x, y].Block.type].isMountain)
					{
						newImg.SetPixel(x, map.Size.y - y - 1, Color.Coral);
					}
				}
			}
			var list = map.GetUserList();
			for (int i = 0; i < list.Count; i++)
			{
				// Each user-list entry is scaled by 8 and outlined as an 8 by 8 red square: entry
				// (2, 3) gives corner cell (16, 24) and edges over x 16 to 23 and y 24 to 31.
				int x = list[i].x * 8;
				int y = list[i].y * 8;
				for (int j = 0; j < 8; j++)
				{
					newImg.SetPixel(j + x, map.Size.y - y - 1, Color.Red);
					newImg.SetPixel(j + x, map.Size.y - (y + 7) - 1, Color.Red);
				}
				for (int j = 0; j < 8; j++)
				{
					newImg.SetPixel(x, map.Size.y - y - 1 - j, Color.Red);
					newImg.SetPixel(x + 7, map.Size.y - y - 1 - j, Color.Red);
				}
			}
			newImg.Save("data/maps/map" + spaceObject.id.ToString() + "_" + index.ToString() + ".png", ImageFormat.Png);
		}

		/// <summary>
		/// Always writes the current .dt name with the server time. On an exception it logs, sleeps
		/// ten seconds and calls itself again, so the calling thread blocks until a save succeeds.
		/// </summary>
		public void SaveMap()
		{
			try
			{
				string fileName = "data/maps/map" + spaceObject.id.ToString() + ".dt";
				map.Save(spaceObject.id, fileName, Data.serverTime);
			}
			catch (Exception)
			{
				Tools.Log("logs/error_game" + GetMapId().ToString() + ".txt", "error save map");
				Thread.Sleep(10000);
				SaveMap();
			}
		}
		
		/// <summary>
		/// A user whose id is already registered is ignored, so the first registered object stays.
		/// </summary>
		public void AddUser(User user)
		{
			if (!users.ContainsKey(user.id)) 
			{
				users.Add(user.id, user);
			}
		}
		public User GetUser(uint userId)
		{
			if (users.ContainsKey(userId)) return users[userId];
			return null;
		}
		
		/// <summary>
		/// Returns 0 for the space instance; the value tags outgoing messages and log file names.
		/// </summary>
		public uint GetMapId()
		{
            if (IsSpace) return 0;
            return spaceObject.id;
        }
		public bool IsUser(uint userId)
		{
			return users.ContainsKey(userId);
		}
		/// <summary>
		/// Disconnected users accumulate dt in timeDisconnect and are unloaded once it reaches
		/// GameConst.timeDisconnectUnload. Their keys are collected and removed after the loop,
		/// because changing a Dictionary while enumerating it throws. Connected users reset the
		/// timer and add dt to both play-time counters.
		/// </summary>
		public void UpdateDisconnect(float dt)
		{
			List<uint> list = new List<uint>();
			foreach (KeyValuePair<uint,User> user in users)
			{
				if (!user.Value.IsConnection())
				{
					user.Value.timeDisconnect += dt;
					if (user.Value.timeDisconnect >= GameConst.timeDisconnectUnload)
					{
						list.Add(user.Key);
						TerminalManager.UpdateLastTimeGame(user.Key);
						UnloadUser(user.Value);
					}
				}
				else
				{
					user.Value.timeDisconnect = 0;
					user.Value.timeGame += dt;
					user.Value.curTimeGame += dt;
					user.Value.lastTimeGame = Data.serverTime;
				}
			}
			foreach (uint userId in list)
			{
				users.Remove(userId);
			}
		}
		/// <summary>
		/// The user's unit must be in units, since the indexer throws otherwise. On a planet map
		/// the unit is announced as gone to clients that see it, its cell is freed and it leaves
		/// both unit collections; in space it stays in them.
		/// </summary>
		void UnloadUser(User user)
		{
			Console.WriteLine("Unload user=" + user.id);
			Data.threads.gameToGameManager.Add(new MsgGameUnloadUser(user.id, GetMapId(), user.id));
			Data.threads.gameToDataBase.Add(new MsgGameSaveUser(user.id, GetMapId(), user));
			Data.threads.gameToDataBase.Add(new MsgGameSaveUnit(user.id, GetMapId(), units[user.unitId]));
			Unit unit = GetUnit(user);
			Global.ZGlobalUser.UpdateInfo(user.id, Data.serverTime, GetUserLevel(unit), user.userTerritories);
			if (!IsSpace)
			{
				netUtil.SendAllVisibleUnit(unit, false, false);
				map.RemoveUnitPos(unit.pos);
				units.Remove(unit.id);
				unitList.Remove(unit);
			}
			user.UnloadUser();
			Tools.SaveAnalytics("exit " + user.id + " " + user.curTimeGame);
		}
		/// <summary>
		/// Without a respawn point the user goes to map 1 at (-1, -1); otherwise to the stored map
		/// and position. Nothing happens if the user has no unit here.
		/// </summary>
		public void RespawnUser(User user)
		{
			var unit = GetUnit(user);
			if (unit != null)
			{
				if (unit.respawnPoint == null)
				{
					TransitionUser(user, 1, new Vector2w(-1, -1), false);
				}
				else
				{
					TransitionUser(user, unit.respawnPoint.mapId, new Vector2w(unit.respawnPoint.pos), false);
				}
			}
		}
		/// <summary>
		/// Saves are queued first, then the user and unit leave this instance entirely before the
		/// game manager receives them. Planet maps pass their own id and space position as the
		/// source; space passes 0 and an empty vector.
		/// </summary>
		public void TransitionUser(User user, uint targetMapId, Vector2w mapPos, bool isTeleport)
		{
			Unit unit = GetUnit(user);
			
			Data.threads.gameToDataBase.Add(new MsgGameSaveUser(user.id, GetMapId(), user));
			Data.threads.gameToDataBase.Add(new MsgGameSaveUnit(user.id, GetMapId(), units[user.unitId]));
			if (!IsSpace)
			{
				netUtil.SendAllVisibleUnit(unit, false, false);
				map.RemoveUnitPos(unit.pos);
			}
			units.Remove(unit.id);
			unitList.Remove(unit);
			users.Remove(user.id);
			if (!IsSpace)
				Data.threads.gameToGameManager.Add(new MsgGameTransitionUser(user.id, spaceObject.id, user, targetMapId, unit, spaceObject.position, mapPos, isTeleport));
			else
				Data.threads.gameToGameManager.Add(new MsgGameTransitionUser(user.id, 0, user, targetMapId, unit, new Vector2d(), mapPos, isTeleport));
		}
		
		public WRect GetUserRect(User user)
		{
			Unit unit = GetUnit(user);
			return GetRectCenterPos(unit.pos);
		}
		/// <summary>
		/// A map that fits inside GameConst.viewSize is returned whole. Otherwise a view-sized
		/// rectangle is centred on pos without clamping: for a 40 by 30 view and pos (10, 5) it
		/// starts at (-10, -10).
		/// </summary>
		public WRect GetRectCenterPos(Vector2w pos)
		{
			if (map.Size.x <= GameConst.viewSize.x && map.Size.y <= GameConst.viewSize.y)
				return new WRect(0, 0, map.Size.x, map.Size.y);
			else
				return new WRect(pos.x - GameConst.viewSize.x / 2, pos.y - GameConst.viewSize.y / 2, GameConst.viewSize.x, GameConst.viewSize.y);
		}
		/// <summary>
		/// Linear scan; returns the first user matching both name and code, or null.
		/// </summary>
		public User GetUserNameCode(string name, string code)
		{
			foreach (KeyValuePair<uint, User> user in users)
			{
				if (user.Value.name == name && user.Value.code == code) return user.Value;
			}
			return null;
		}
		/// <summary>
		/// Uniform in [minValue, maxValue).
		/// </summary>
		public float Range(float minValue, float maxValue)
		{
			return (float)(rnd.NextDouble() * (maxValue - minValue) + minValue);
		}
		/// <summary>
		/// Random.Next excludes maxValue, so Range(0, 100) yields 0 to 99.
		/// </summary>
		public int Range(int minValue, int maxValue)
		{
			return rnd.Next(minValue, maxValue);
		}
		public void AddUnit(Unit unit)
		{
			if (!units.ContainsKey(unit.id)) 
			{
				units.Add(unit.id, unit);
				unitList.Add(unit);
			}
		}
		/// <summary>
		/// Throws if the user's unit is not registered; the uint overload returns null only for an
		/// unknown user.
		/// </summary>
		public Unit GetUnit(User user)
		{
			return units[user.unitId];
		}
		public Unit GetUnit(uint userId)
		{
			var user = GetUser(userId);
			if (user == null) return null;
			return GetUnit(user);
		}
		/// <summary>
		/// Searches by owner rather than by unit id, so the user need not be registered; returns
		/// the first match or null.
		/// </summary>
		public Unit FindUnit(uint userId)
		{
			return unitList.Find(f => f.userId == userId);
		}
		/// <summary>
		/// A user whose unit is not in units gets only the user record saved.
		/// </summary>
		public void SavePlayers()
		{
			foreach (KeyValuePair<uint, User> user in users)
			{
				Data.threads.gameToDataBase.Add(new MsgGameSaveUser(user.Key, GetMapId(), user.Value));
				if (units.ContainsKey(user.Value.unitId))
					Data.threads.gameToDataBase.Add(new MsgGameSaveUnit(user.Key, GetMapId(), units[user.Value.unitId]));
			}
		}
		/// <summary>
		/// Units with userId 0 are treated as bots here and sent in a single batch message.
		/// </summary>
		public void SaveBots()
		{
			List<Unit> list = new List<Unit>();
			foreach (KeyValuePair<ulong, Unit> unit in units)
			{
				if (unit.Value.userId == 0)
				{
					list.Add(unit.Value);
				}
			}
			Data.threads.gameToDataBase.Add(new MsgGameSaveUnitList(0, spaceObject.id, list));
		}

		public void SendMsg(uint userId, MsgNetServer msg)
		{
			if (users.ContainsKey(userId)) 
			{
				users[userId].SendMsg(msg);
			}
		}

		/// <summary>
		/// The user must be registered, since a null user makes GetUnit fail.
		/// </summary>
		public int UserDistance(uint userId, Vector2w pos)
		{
			Unit unit = GetUnit(GetUser(userId));
			return unit.pos.GetR(pos);
		}
		/// <summary>
		/// Up to 100 random cells are tried for one that is passable for this unit and owned by its
		/// userId, which means an unowned cell when userId is 0. After that SetRandomUnitPosSafe
		/// drops the ownership test.
		/// </summary>
		public void SetRandomUnitPos(Unit unit)
		{
			Vector2w pos;
			int tryCount = 0;
			while (true)
			{
				pos = new Vector2w(rnd.Next(0, map.Size.x), rnd.Next(0, map.Size.y));
				tryCount++;
				if (tryCount > 100) { SetRandomUnitPosSafe(unit); return; }

				bool isMove = map.IsMove(pos, GameData.blockInfo, unit.IsMoveLand(), unit.IsMoveWater(), false);
				if (isMove && map.GetUser(pos) == unit.userId) break;
			}
			map.SetUnitPos(pos);
			unit.pos = pos;
		}
		/// <summary>
		/// After 10000 failed tries the last random cell is used whether passable or not.
		/// </summary>
		public void SetRandomUnitPosSafe(Unit unit)
		{
			Vector2w pos;
			int tryCount = 0;
			while (true)
			{
				pos = new Vector2w(rnd.Next(0, map.Size.x), rnd.Next(0, map.Size.y));
				tryCount++;
				if (tryCount > 10000) { map.SetUnitPos(pos); unit.pos = pos; return; }

				bool isMove = map.IsMove(pos, GameData.blockInfo, unit.IsMoveLand(), unit.IsMoveWater(), false);
				if (isMove) break;
			}
			map.SetUnitPos(pos);
			unit.pos = pos;
		}
		/// <summary>
		/// Samples random cells in a square of radius r around pos, accepting passable cells that
		/// are unowned or owned by userId. Each radius gets eleven samples before r grows; past 10
		/// it resets to 1 and other users' land becomes acceptable. After 1000 samples it logs and
		/// returns (0, 0).
		/// </summary>
		public Vector2w GetAroundPos(Vector2w pos, bool isMoveLand, bool isMoveWater, uint userId, bool isMoveBox)
		{
			int r = 1;
			Vector2w newPos;
			int count = 0;
			bool noUserPos = false;
			int countError = 0;
			while (true)
			{
				newPos = new Vector2w(Range(pos.x - r, pos.x + r + 1), Range(pos.y - r, pos.y + r + 1));

				count++;
				if (count > 10)
				{
					count = 0;
					r++;
					if (r > 10) { count = 0; r = 1; noUserPos = true; }
				}
				countError++;
				if (countError > 1000) { Tools.Log("logs/exit0_" + GetMapId() + ".txt", userId.ToString()); return new Vector2w(0, 0); }

				if (map.IsMap(newPos))
				{
					bool isMove = map.IsMove(newPos, GameData.blockInfo, isMoveLand, isMoveWater, isMoveBox);
					bool isOtherUserLand = map.GetUser(newPos) != 0 && map.GetUser(newPos) != userId;
					if (isMove && !(isOtherUserLand && !noUserPos)) break;
				}
			}
			return newPos;
		}
		/// <summary>
		/// Scans the 3 by 3 block including pos column by column from (x-1, y-1) and returns the
		/// first passable unowned cell, or any passable cell when isPet. Returns (-1, -1) when none
		/// qualifies.
		/// </summary>
		public Vector2w GetAroundPosR1(Vector2w pos, bool isMoveLand, bool isMoveWater, uint userId, bool isMoveBox, bool isPet)
		{
			Vector2w newPos;
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					newPos = new Vector2w(pos.x + i - 1, pos.y + j - 1);
					if (map.IsMap(newPos))
					{
						if (map.IsMove(newPos, GameData.blockInfo, isMoveLand, isMoveWater, isMoveBox) && ((map.GetUser(newPos) == 0) | isPet))
						{
							return newPos;
						}
					}
				}
			}
			return new Vector2w(-1, -1);
		}
		/// <summary>
		/// Unknown ids are ignored; units with userId 0 are also deleted from the database.
		/// </summary>
		public void DeleteUnit(ulong unitId)
		{
			if (units.ContainsKey(unitId))
			{
				Unit unit = units[unitId];
				units.Remove(unitId);
				unitList.Remove(unit);
				
				if (unit.userId == 0) 
					Data.threads.gameToDataBase.Add(new MsgGameDeleteBot(0, spaceObject.id, unitId));
			}
		}

		public long GetUserLevel(Unit unit)
		{
			return unit.GetParam(UnitParamTypeLong.level).val;
		}

		/// <summary>
		/// Drops each territory on this map whose corner cell, the territory position times 8, is
		/// no longer owned by the user; i-- keeps the index on the element that moved into the
		/// removed slot. Territories on other maps are left alone.
		/// </summary>
		public void UpdateUserLand(User user)
		{
			for (int i = 0; i < user.userTerritories.Count; i++)
			{
				if (user.userTerritories[i].mapId == spaceObject.id)
				{
					Vector2w cornerCell = new Vector2w(user.userTerritories[i].pos.x * 8, user.userTerritories[i].pos.y * 8);
					if (map.GetUser(cornerCell) != user.id)
					{
						user.userTerritories.RemoveAt(i);
						i--;
					}
				}
			}
		}

        /// <summary>
        /// Wraps the unit and its box in a new space unit but does not register it; the id is only
        /// taken once AddUnitSpace adds it.
        /// </summary>
        public SpaceUnit CreateSpaceUnit(Unit unit, Vector2d pos, uint starId)
		{
			SpaceUnit u = new SpaceUnit();
			u.id = GetSpaceUnitId();
			u.userId = unit.userId;
			u.box = unit.box;
			u.pos = pos;
			u.rotate = 0;
			u.velocity = new Vector2d();
			u.units.Add(unit.id);
			u.starId = starId;
			return u;
		}
		/// <summary>
		/// Returns the smallest unused id from 1 upward: with 1, 2 and 4 taken it returns 3.
		/// </summary>
		public uint GetSpaceUnitId()
		{
			uint id = 0;
			do 
			{ 
				id++;
			}
			while (spaceUnits.ContainsKey(id));
			return id;
		}
		/// <summary>
		/// The id must exist, since the indexer throws otherwise.
		/// </summary>
		public void RemoveSpaceUnit(uint spaceUnitId)
		{
			spaceUnitsList.Remove(spaceUnits[spaceUnitId]);
			spaceUnits.Remove(spaceUnitId);
		}
		public bool IsOxygenMap()
		{
			if (spaceObject.landType == LandType.moderate) return true;
			if (spaceObject.landType == LandType.jungle) return true;
			if (spaceObject.landType == LandType.asteroid) return true;
			if (spaceObject.landType == LandType.station) return true;
			return false;
		}

		/// <summary>
		/// True only when the unit is connected to the machine at pos and stands at distance 1 from
		/// it.
		/// </summary>
		public bool UserConnectMachine(uint userId, Vector2w pos)
		{
			Unit unit = GetUnit(userId);
			if (unit == null) return false;
			if (unit.machineConnect != pos) return false;
			return unit.pos.GetR(pos) == 1;
		}

		/// <summary>
		/// With a 50 of 100 chance the engine loses wear durability; at zero or below it is removed
		/// from the engine slot, found by the slot's index in the block's equipment list. Returns
		/// true only when wear was applied.
		/// </summary>
		public bool RocketEngineUse(Unit unit, float wear)
		{
			Item eng = Util.GetItemEquipment(unit.box.type, unit.box.transport, "engine");
			if (eng == null) return false;
			if (Range(0, 100) < 50)
			{
				eng.durability -= wear;
				if (eng.durability <= 0)
				{
					var bi = GameData.blockInfo[unit.box.type];
					var index = bi.transport.equipment.FindIndex(f => f.type == "engine");
					unit.box.transport.Equipment[index].Remove(eng);
				}
				SendMsg(unit.userId, new MsgServerTransportEquipment(unit.userId, unit.id, unit.box.transport));
				return true;
			}
			return false;
		}

		public float GetActionExp(Unit unit)
		{
			return GameConst.GetActionExp(unit.GetParam(UnitParamTypeLong.level).val);
		}

		/// <summary>
		/// Replaces the list with a fresh one from FriendBase.
		/// </summary>
		public void UserUpdateFriend(User user)
		{
			user.friends.Clear();
			user.friends = Global.FriendBase.GetFriendList(user.id);
		}

		public void UpdateFriendUsers()
		{
			foreach (var u in users)
				UserUpdateFriend(u.Value);
		}

		/// <summary>
		/// Tries up to 100 random cells for an unowned one, then returns a further random cell
		/// without checking ownership.
		/// </summary>
		public Vector2w GetRandomPosNoPrivate()
		{
			Vector2w pos;
			int countTry = 0;
			do
			{
				pos = new Vector2w(Range(0, map.Size.x), Range(0, map.Size.y));
				countTry++;
				if(countTry > 100)
				return new Vector2w(Range(0, map.Size.x), Range(0, map.Size.y));
			}
			while (map.GetUser(pos) != 0);
			return pos;
		}

		/// <summary>
		/// userId 0, an unknown user or a missing clan slot gives false.
		/// </summary>
		public bool GetClanFactorPositive(uint userId, ClanSlotType clanSlotType)
		{
			if (userId != 0)
			{
				User user = GetUser(userId);
				if (user != null && user.clanSlot != null)
				{
					return user.clanSlot.positive == clanSlotType;
				}
			}
			return false;
		}
		public bool GetClanFactorNegative(uint userId, ClanSlotType clanSlotType)
		{
			if (userId != 0)
			{
				User user = GetUser(userId);
				if (user != null && user.clanSlot != null)
				{
					return user.clanSlot.negative == clanSlotType;
				}
			}
			return false;
		}

		/// <summary>
		/// True only for the experimental land type.
		/// </summary>
		public bool IsNoRobotMap()
		{
			if (spaceObject.landType == LandType.experimental) return true;
			if (spaceObject.landType == LandType.experimental) return true;
			return false;
		}

		/// <summary>
		/// Missions advance through the shared MissionManager list by index. Only a call with the
		/// current mission's type completes it, adding its reward to techBooster and sending the
		/// updated user; once the index passes the list end nothing more happens.
		/// </summary>
		public void CheckMission(User user, MissionType missionType)
		{
			if (user.currentMission >= MissionManager.missions.Count) return;
			if (MissionManager.missions[user.currentMission].type != missionType) return;

			user.techBooster += MissionManager.missions[user.currentMission].reward;
			SendMsg(user.id, new MsgServerNotification(user.id, "mission_complete"));
			user.currentMission++;
			SendMsg(user.id, new MsgServerUser(user.id, new UserData(user)));
		}

		/// <summary>
		/// Only the first daily mission is active, and its item type must match unless it is a
		/// kill-bot mission. Reaching its count pays the reward and removes it. Every matching call
		/// ends by sending the next mission, or a mission-complete signal when none remain.
		/// </summary>
		public void CheckDayMissing(uint userId, MissionType missionType, int itemType)
		{
			User user = GetUser(userId);
			if (user == null) return;
			if (user.missions.Count == 0) return;
			if (user.missions[0].type != missionType) return;
			if (missionType != MissionType.killBot)
				if (user.missions[0].itemType != itemType) return;

			user.missions[0].countDone++;
			if (user.missions[0].countDone >= user.missions[0].count)
			{
				user.techBooster += user.missions[0].reward;
				user.missions.RemoveAt(0);
				SendMsg(user.id, new MsgServerNotification(user.id, "mission_complete"));
				SendMsg(user.id, new MsgServerUser(user.id, new UserData(user)));
			}
			if (user.missions.Count > 0)
				SendMsg(user.id, new MsgServerMission(user.id, user.missions[0]));
			else
				SendMsg(user.id, new MsgServerSignal(userId, ServerSignalType.missionComplete));
		}
	}
	/// <summary>
	/// Pairs a server message with the Lidgren connection it is meant for.
	/// </summary>
	public class SpecialMsg
	{
		public MsgNetServer msg;
		public Lidgren.Network.NetConnection address;
	}
}
