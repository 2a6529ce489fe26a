/*
 * Runs the server's coordinating thread. It builds the world, starts one game thread per loaded
 * map plus a space game under key 0, and routes client and database messages either to its own
 * handlers (login, chat, moderation, clans, name lookups) or to the game of the sender's current
 * map. Periodic callbacks registered in Init handle game unloading, memory pressure, ratings,
 * saves and control files on disk. Update advances Data.serverTime and fires month and year
 * events. OnTerminate writes the loaded map ids to a file that LoadWorld reads back on the next
 * start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Security.Cryptography;
using ZData;
using ZServer.Game.Global;
using Lidgren.Network;
using Newtonsoft.Json;

namespace ZServer.Game
{
    /// <summary>
    /// Owns the games and users dictionaries. All its handlers are reached from the scheduled
    /// callbacks or Update of this one thread.
    /// </summary>
    public class ZGameManager : GameThread
    {
        /// <summary>
        /// Built once in LoadWorld; every star, space object and name lookup goes through it.
        /// </summary>
        ZWorld world;

        /// <summary>
        /// Countdown for a delayed stop. Update subtracts dt from it only while isStopServer is
        /// true.
        /// </summary>
        float timeStopServer;

        /// <summary>
        /// Game threads keyed by map id. Key 0 is the space game from CreateSpace; the other keys
        /// are space object ids from CreateGame.
        /// </summary>
        Dictionary<uint, ZGameThreadInfo> games = new Dictionary<uint, ZGameThreadInfo>();
        /// <summary>
        /// Loaded users keyed by user id, filled by LoadUser and emptied by UnloadUser.
        /// </summary>
        Dictionary<uint, User> users = new Dictionary<uint, User>();

        bool isStopServer = false;

        /// <summary>
        /// Cached rating lists refreshed by UpdateRating and sent whole to each user on load and on
        /// broadcast.
        /// </summary>
        List<RatingInfo> ratingGeneral = new List<RatingInfo>();
        List<RatingInfo> ratingLevel = new List<RatingInfo>();
        List<RatingInfo> ratingOrder = new List<RatingInfo>();
        List<RatingInfo> ratingClans = new List<RatingInfo>();

        /// <summary>
        /// Index of the current month and year period of Data.serverTime; Update compares against
        /// these to detect a boundary.
        /// </summary>
        int curMonth = 0;
        int curYear = 0;
        /// <summary>
        /// Starts true and is then set from the presence of the block-ip file every time
        /// UpdateBlockIP runs.
        /// </summary>
        bool isBlockIp = true;

        public ZGameManager(int sleepWait, string threadName)
            : base(sleepWait, threadName, GameConst.GameManagerIndex)
        {

        }
        /// <summary>
        /// Loads the world before any callback is registered, so every scheduled handler can rely
        /// on world and the space game existing.
        /// </summary>
        protected override void Init()
        {
            LoadWorld();

            // The first argument ranges from 0.01 for the three queue pumps to 3600 for hourly
            // jobs. The third argument rises by 0.01 with each registration.
            AddSheduleCall(0.01f, UpdateInNetMsg, 0f);
            AddSheduleCall(0.01f, UpdateInGameMsgGM, 0.01f);
            AddSheduleCall(0.01f, UpdateInGameManagerMsg, 0.02f);
            AddSheduleCall(60f, UnloadEmptyGame, 0.03f);
            AddSheduleCall(5f, UpdateGameState, 0.04f);
            AddSheduleCall(1f, CheckExit, 0.05f);
            AddSheduleCall(60f, UpdateRating, 0.06f);
            AddSheduleCall(3600f, SaveRating, 0.07f);
            AddSheduleCall(10f, UpdateBlockIP, 0.08f);

            AddSheduleCall(10f, UpdateSaveMapImage, 0.09f);
            AddSheduleCall(600f, Save, 0.1f);

            AddSheduleCall(3600f, SaveMaps, 0.11f);
            AddSheduleCall(60f, MemoryControl, 0.12f);

            // Seeding the period indexes from the current serverTime means Update only fires
            // NewMonth or NewYear when a later boundary is actually crossed, even if serverTime
            // starts far from zero.
            curMonth = (int) (Data.serverTime / GameConst.month);
            curYear = (int) (Data.serverTime / GameConst.year);

            AddSheduleCall(3600f, SendSiteStatistic, 0.13f);
        }

        /// <summary>
        /// Unloads at most one game per call while private memory is above the IsMemoryAlert limit.
        /// Repeated calls then shed further games one at a time.
        /// </summary>
        void MemoryControl()
        {
            if (IsMemoryAlert())
            {
                List<uint> unl = new List<uint>();
                List<uint> unl2 = new List<uint>();
                foreach (KeyValuePair<uint, ZGameThreadInfo> keyValuePair in games)
                {
                    // Skips the space game and any game that blocks unloading.
                    if (keyValuePair.Key != 0 && !keyValuePair.Value.game.IsBlockUnload)
                    {
                        int status = keyValuePair.Value.game.StatusGame;
                        // Games with status 0 go in the first list and those with status 1 in the
                        // second. Other statuses are never unloaded here.
                        if (status == 0)
                            unl.Add(keyValuePair.Key);
                        else if (status == 1)
                            unl2.Add(keyValuePair.Key);
                    }
                }

                // A status-0 game is preferred. A status-1 game is taken only when no status-0
                // candidate exists, and in each case the first one in dictionary order is chosen.
                if (unl.Count > 0)
                {
                    Console.WriteLine("Unload game " + unl[0]);
                    RemoveGame(unl[0]);
                    Tools.LogData("logs/memory_alert.txt", "unload game " + unl[0]);
                }
                else if (unl2.Count > 0)
                {
                    Console.WriteLine("Unload game " + unl2[0]);
                    RemoveGame(unl2[0]);
                    Tools.LogData("logs/memory_alert.txt", "unload game " + unl2[0]);
                }
            }
        }

        /// <summary>
        /// Gives the games distinct TimeSave values in enumeration order, 5 for the first, 10 for
        /// the second, 15 for the third, so their saves are spread apart rather than simultaneous.
        /// </summary>
        void SaveMaps()
        {
            int c = 1;
            foreach (KeyValuePair<uint, ZGameThreadInfo> keyValuePair in games)
            {
                keyValuePair.Value.game.TimeSave = c*5;
                c++;
            }
        }

        /// <summary>
        /// Persists settings, global users, clan locks and terminals, then appends a memory
        /// snapshot. OnTerminate also calls it on shutdown.
        /// </summary>
        void Save()
        {
            Data.SaveSettings();
            ZGlobalUser.Save();
            ClanBase.SaveLock();
            TerminalManager.Save();

            MemoryLog();
        }

        /// <summary>
        /// Appends private, virtual and working-set sizes plus the two peaks, in bytes, followed by
        /// a separator line.
        /// </summary>
        static void MemoryLog()
        {
            string s = string.Empty;

            Process process = Process.GetCurrentProcess();
            s += "\n";
            s += "pm=" + process.PrivateMemorySize64 + "\n";
            s += "vm=" + process.VirtualMemorySize64 +"\n";
            s += "ws=" + process.WorkingSet64 + "\n";
            s += "pv=" + process.PeakVirtualMemorySize64 + "\n";
            s += "pw=" + process.PeakWorkingSet64 + "\n";

            s += "---------------------------------\n";
            Tools.LogData("logs/memory_log.txt", s);
        }

        /// <summary>
        /// Treats the file as a one-shot trigger. It is deleted first and then every loaded game is
        /// flagged to save its map image, so one file causes one round of saves.
        /// </summary>
        void UpdateSaveMapImage()
        {
            const string fileSaveMap = "data/save_map.txt";
            if (File.Exists(fileSaveMap))
            {
                File.Delete(fileSaveMap);

                foreach (KeyValuePair<uint, ZGameThreadInfo> keyValuePair in games)
                {
                    keyValuePair.Value.game.IsSaveMapImage = true;
                }
            }
        }

        /// <summary>
        /// Creating or deleting the file switches the same-address check in LoadUser on or off
        /// within one scheduled period.
        /// </summary>
        void UpdateBlockIP()
        {
            const string fileBlockIp = "data/block_ip.txt";
            isBlockIp = File.Exists(fileBlockIp);
        }

        /// <summary>
        /// Overwrites the state log with a dash separator plus GetGameState for each loaded game,
        /// so the file always shows the latest snapshot.
        /// </summary>
        void UpdateGameState()
        {
            string s = string.Empty;
            foreach (KeyValuePair<uint, ZGameThreadInfo> keyValuePair in games)
            {
                s += "-----------------------------";
                s += keyValuePair.Value.game.GetGameState();
            }
            Tools.LogRewrite("logs/game_state.txt", s);
        }

        /// <summary>
        /// Collects ids first and removes them afterwards, because RemoveGame changes the games
        /// dictionary and it cannot be modified while being enumerated.
        /// </summary>
        void UnloadEmptyGame()
        {
            List<uint> unl = new List<uint>();
            foreach (KeyValuePair<uint, ZGameThreadInfo> keyValuePair in games)
            {
                if (keyValuePair.Key != 0)
                {
                    SpaceObject spaceObject = FindSpaceObject(keyValuePair.Key);
                    // The start map game is kept loaded regardless of TimeUnload. It is compared
                    // by space object id, which for a game key is the key itself.
                    if (spaceObject.id != SpaceGameInfo.data.startMapId)
                    {
                        // Only games whose unload timer has run out and that are not blocked from
                        // unloading qualify.
                        if (keyValuePair.Value.game.TimeUnload <= 0f)
                        {
                            if(!keyValuePair.Value.game.IsBlockUnload)
                                unl.Add(keyValuePair.Key);
                        }
                    }
                }
            }
            for (int i = 0; i < unl.Count; i++)
            {
                Console.WriteLine("Unload game " + unl[i]);
                RemoveGame(unl[i]);
            }
        }

        /// <summary>
        /// Counts loaded users whose mapId equals the argument; each entry in users is checked
        /// once.
        /// </summary>
        int CalcUserInGame(uint mapId)
        {
            int c = 0;
            foreach (KeyValuePair<uint, User> keyValuePair in users)
            {
                if (keyValuePair.Value.mapId == mapId) c++;
            }
            return c;
        }

        /// <summary>
        /// Builds the world, writes per-land-type totals to world_info.txt, starts the space and
        /// start-map games, and restores the games listed at the last shutdown.
        /// </summary>
        void LoadWorld()
        {
            world = new ZWorld();

            Dictionary<LandType, int> land = new Dictionary<LandType, int>();

            land.Add(LandType.asteroid, 0);
            land.Add(LandType.jungle, 0);
            land.Add(LandType.moderate, 0);
            land.Add(LandType.acid, 0);
            land.Add(LandType.fire, 0);
            land.Add(LandType.desert, 0);

            foreach (StarCluster starCluster in world.clusters)
            {
                List<uint> list = starCluster.GetStarsSystemList();
                foreach (uint starSystemId in list)
                {
                    // Each star gets its own Random seeded from the current millisecond (0 to
                    // 999). Stars built within the same millisecond therefore get the same seed.
                    StarSystem star = new StarSystem(starSystemId, new Random(DateTime.Now.Millisecond), starCluster.data.clusterId);
                    starCluster.AddStar(starSystemId, star);

                    // Each star's land counts are added to the six running totals that are written
                    // out below.
                    land[LandType.asteroid] += star.GetCountLandType(LandType.asteroid);
                    land[LandType.jungle] += star.GetCountLandType(LandType.jungle);
                    land[LandType.moderate] += star.GetCountLandType(LandType.moderate);
                    land[LandType.acid] += star.GetCountLandType(LandType.acid);
                    land[LandType.fire] += star.GetCountLandType(LandType.fire);
                    land[LandType.desert] += star.GetCountLandType(LandType.desert);
                }
            }

            StreamWriter sw = new StreamWriter("world_info.txt", false);

            foreach (KeyValuePair<LandType, int> valuePair in land)
            {
                sw.WriteLine (valuePair.Key + " = " + valuePair.Value);
            }
            sw.Close();

            // The space game must exist before any message routing, since NetMsg and GameMsg fall
            // back to map 0 for users who are not loaded.
            CreateSpace(world);

            SpaceObject spaceObject = world.FindSpaceObject(SpaceGameInfo.data.startMapId);
            StarSystem star2 = world.FindStarSystem(SpaceGameInfo.data.startMapId);
            // The start map game is only created when both its space object and its star system
            // are found.
            if(spaceObject != null && star2 != null)CreateGame(spaceObject, star2);

            // Reads back the ids written by OnTerminate, one per line. uint.Parse throws on a line
            // that is not a number, and ids already loaded are skipped.
            if (File.Exists("stop_game_list.txt"))
            {
                StreamReader sr = new StreamReader("stop_game_list.txt");
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    uint id = uint.Parse(line);
                    if (!games.ContainsKey(id))
                    {
                        GetServerGameMapId(id);
                    }
                }
                sr.Close();
            }

            world.CheckComplete();
        }

        /// <summary>
        /// Advances the shared server clock by dt and checks the period indexes. For example, with
        /// a month length of 100 and serverTime moving from 199.9 to 200.1, the month index goes
        /// from 1 to 2 and NewMonth runs once.
        /// </summary>
        protected override void Update(float dt)
        {
            Data.serverTime += dt;

            int curMonth2 = (int)(Data.serverTime / GameConst.month);
            if (curMonth2 != curMonth)
            {
                curMonth = curMonth2;
                NewMonth();
            }

            int curYear2 = (int) (Data.serverTime / GameConst.year);
            if (curYear2 != curYear)
            {
                curYear = curYear2;
                NewYear();
            }

            // Handles the delayed stop started by CheckExit. When the countdown reaches zero the
            // flag is cleared and Data.stopServer is set, so this fires only once.
            if (isStopServer)
            {
                timeStopServer -= dt;
                if (timeStopServer <= 0f)
                {
                    isStopServer = false;
                    Data.stopServer = true;
                }
            }
        }

        /// <summary>
        /// Runs the monthly rating and clan rollovers and sends every user the cached ratings. It
        /// then marks every loaded game so each game can react on its own thread.
        /// </summary>
        void NewMonth()
        {
            Util.LogDate("logs/new_month.txt", curMonth.ToString());
            ZRating.Month();
            ClanBase.NewMonth();
            SendAllRatings();

            // Every sixth month index (6, 12, 18 and so on) also runs the half-year resets.
            if (curMonth%6 == 0)
            {
                NewHalfYear();
            }

            foreach (KeyValuePair<uint, ZGameThreadInfo> keyValuePair in games)
            {
                keyValuePair.Value.game.NewMonth = true;
            }
        }
        /// <summary>
        /// Resets the two buff tables and runs the clan yearly rollover; it is reached every six
        /// month periods.
        /// </summary>
        void NewHalfYear()
        {
            BuffBalance.Reset();
            BuffProduct.Reset();
            ClanBase.NewYear();
        }
        /// <summary>
        /// Resets the three product tables every year period and adds two cycles of every third
        /// year.
        /// </summary>
        void NewYear()
        {
            ZProductBalance.Reset();
            ProductGenes.Reset();
            ProductLib.Reset();

            // A new start star is created in year indexes 3, 6, 9 and so on.
            if(curYear%3 == 0)
            {
                uint starId = world.CreateStartStar();
                SpaceGameInfo.Update3Years(starId);
            }

            // Fires one year before each of those, in year indexes 2, 5, 8 and so on.
            if ((curYear + 1)%3 == 0)
            {
                SpaceGameInfo.Update5Years();
            }
        }

        /// <summary>
        /// Stops every game thread, records which maps were loaded, and then saves. The keys are
        /// copied first because RemoveGame removes entries from games while the loop runs.
        /// </summary>
        protected override void OnTerminate()
        {
            List<uint> keys = new List<uint>();
            foreach (KeyValuePair<uint, ZGameThreadInfo> keyValuePair in games)
            {
                keys.Add(keyValuePair.Key);
            }

            StreamWriter sw = new StreamWriter("stop_game_list.txt", false);

            for (int i = 0; i < keys.Count; i++)
            {
                // The space game (key 0) is stopped but not written, because LoadWorld always
                // recreates it through CreateSpace.
                if(keys[i] != 0)sw.WriteLine(keys[i]);
                RemoveGame(keys[i]);
            }

            sw.Close();

            Save();
            SaveRating();
        }

        /// <summary>
        /// Starts a game thread for one map and registers it under the space object id.
        /// Dictionary.Add throws if that id is already loaded, so callers check games first.
        /// </summary>
        ServerGame CreateGame(SpaceObject spaceObject, StarSystem star)
        {
            ServerGame game = new ServerGame(10, "Game" + spaceObject.id, spaceObject, star, world);
            Thread gameThread = new Thread(game.Run) { Name = "Game" + spaceObject.id};
            games.Add(spaceObject.id, new ZGameThreadInfo(game, gameThread));
            gameThread.Start();
            return game;
        }
        /// <summary>
        /// Same as CreateGame but for the space game, which takes the world and no map; it is
        /// always registered under key 0.
        /// </summary>
        ServerGame CreateSpace(ZWorld world)
        {
            ServerGame game = new ServerGame(10, "Game" + 0, world);
            Thread gameThread = new Thread(game.Run) { Name = "Game" + 0 };
            games.Add(0, new ZGameThreadInfo(game, gameThread));
            gameThread.Start();
            return game;
        }

        /// <summary>
        /// Blocks this thread in Join until the game thread has finished after Terminate. It then
        /// drops the entry and forces a full collection with finalizers. A mapId that is not in
        /// games throws.
        /// </summary>
        void RemoveGame(uint mapId)
        {
            games[mapId].game.Terminate();
            games[mapId].gameThread.Join();
            games.Remove(mapId);

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        #region network

        /// <summary>
        /// Drains the network-to-game queue, which holds only MsgNetClient items, and handles each
        /// in arrival order.
        /// </summary>
        void UpdateInNetMsg()
        {
            if (Data.threads.netToGame.ToWorkFast())
            {
                List<object> list = Data.threads.netToGame.GetWork();
                for (int i = 0; i < list.Count; i++)
                {
                    MsgNetClient msg = (MsgNetClient)list[i];
                    NetMsg(msg);
                }
            }
        }

        /// <summary>
        /// Login, chat, moderation, clan and lookup messages are handled here. Any other type is
        /// passed to the game of the sender's current map, which is created on demand.
        /// </summary>
        void NetMsg(MsgNetClient msg)
        {
            switch (msg.type)
            {
                case EMsgNetClient.loginCode:
                    MsgClientLoginCode msgLoginCode = JsonConvert.DeserializeObject<MsgClientLoginCode>(msg.json);
                    LoginCode(msg.id, msgLoginCode.name, msgLoginCode.code, msg.address, msg.netUser);
                    break;
                case EMsgNetClient.pass:
                    MsgClientPass msgPass = JsonConvert.DeserializeObject<MsgClientPass>(msg.json);
                    LoginPass(msg.id, msgPass.pass, msg.address, msg.netUser);
                    break;
                case EMsgNetClient.chat:
                    MsgClientChat msgChat = JsonConvert.DeserializeObject<MsgClientChat>(msg.json);
                    ChatMsg(msg.id, msgChat.isChannel, msgChat.chatId, msgChat.text);
                    break;
                case EMsgNetClient.chatBan:
                    MsgClientChatBan msgChatBan = JsonConvert.DeserializeObject<MsgClientChatBan>(msg.json);
                    ChatBan(msg.id, msgChatBan.indexBan, msgChatBan.userId);
                    break;
                case EMsgNetClient.chatUnBan:
                    MsgClientChatUnBan msgChatUnBan = JsonConvert.DeserializeObject<MsgClientChatUnBan>(msg.json);
                    ChatUnBan(msg.id, msgChatUnBan.userId);
                    break;
                case EMsgNetClient.setRole:
                    MsgClientSetRole msgSetRole = JsonConvert.DeserializeObject<MsgClientSetRole>(msg.json);
                    SetRole(msg.id, msgSetRole.userId, msgSetRole.role);
                    break;
                case EMsgNetClient.blockUser:
                    MsgClientBlockUser msgBlockUser = JsonConvert.DeserializeObject<MsgClientBlockUser>(msg.json);
                    BlockUser(msg.id, msgBlockUser.userId);
                    break;
                case EMsgNetClient.requestMapName:
                    MsgClientRequestPlanetName msgRequestPlanetName = JsonConvert.DeserializeObject<MsgClientRequestPlanetName>(msg.json);
                    RequestMapName(msg.id, msgRequestPlanetName.mapId);
                    break;
                case EMsgNetClient.requestStarName:
                    MsgClientRequestStarName msgRequestStarName = JsonConvert.DeserializeObject<MsgClientRequestStarName>(msg.json);
                    RequestStarName(msg.id, msgRequestStarName.starId);
                    break;
                case EMsgNetClient.clanInvite:
                    MsgClientClanInvite msgClanInvite = JsonConvert.DeserializeObject<MsgClientClanInvite>(msg.json);
                    ClanInvite(msg.id, msgClanInvite.inviteId);
                    break;
                case EMsgNetClient.requestTerminalList:
                    MsgClientRequestTerminalList msgRequestTerminalList = JsonConvert.DeserializeObject<MsgClientRequestTerminalList>(msg.json);
                    if (users.ContainsKey(msg.id))
                    {
                        TerminalManager.RequestTerminalList(users[msg.id]);
                    }
                    break;
                case EMsgNetClient.requestTerminal:
                    MsgClientRequestTerminal msgRequestTerminal = JsonConvert.DeserializeObject<MsgClientRequestTerminal>(msg.json);
                    if (users.ContainsKey(msg.id))
                    {
                        TerminalManager.RequestTerminal(users[msg.id], msgRequestTerminal.userId);
                    }
                    break;
                default:
                    // Unknown senders fall back to map 0, the space game.
                    ServerGame game = GetServerGameUserId(msg.id, 0);
                    game.NetMsg(msg);
                    break;
            }
        }

        /// <summary>
        /// Sends a clan invitation only when all checks pass. The inviter must be loaded, in an
        /// existing clan that is not full, and listed in it with a role other than plain user. The
        /// invitee must be loaded and in no clan.
        /// </summary>
        public void ClanInvite(uint userId, uint inviteId)
        {
            if (!users.ContainsKey(userId)) return;
            User user = users[userId];
            if (user.clanId == 0) return;

            Clan clan = ClanBase.GetClan(user.clanId);
            if (clan == null) return;
            if(clan.users.Count >= clan.maxUserCount)return;

            ClanUser clanUser = clan.users.Find(f => f.userId == userId);
            if (clanUser == null) return;
            if (clanUser.role == ClanRole.user) return;

            if (!users.ContainsKey(inviteId)) return;

            User inviteUser = users[inviteId];
            if (inviteUser == null) return;
            if (inviteUser.clanId != 0) return;

            // Records which clan invited the user, so the user's reply can be matched to this
            // invitation.
            inviteUser.inviteClanId = clan.id;
            inviteUser.SendMsg(new MsgServerClanInvite(inviteId, clan.id, clan.name));
        }

        /// <summary>
        /// Replies only to loaded users and ignores star id 0 and stars the world does not find.
        /// </summary>
        void RequestStarName(uint userId, uint starId)
        {
            if(starId == 0)return;

            StarSystem star = world.GetStar(starId);
            if (star != null)
            {
                if (users.ContainsKey(userId))
                {
                    users[userId].SendMsg(new MsgServerStarName(userId, starId, star.data.name));
                }
            }
        }

        /// <summary>
        /// Replies with the space object's name when the map exists and the requester is loaded.
        /// </summary>
        void RequestMapName(uint userId, uint mapId)
        {
            SpaceObject spaceObject = FindSpaceObject(mapId);
            if (spaceObject != null)
            {
                if (users.ContainsKey(userId))
                {
                    users[userId].SendMsg(new MsgServerMapName(userId, mapId, spaceObject.name));
                }
            }
        }

        /// <summary>
        /// Only a loaded admin can block, and only a user who is currently loaded. The block is
        /// recorded on that user's object and in the ban log.
        /// </summary>
        void BlockUser(uint userId, uint blockUserId)
        {
            if (!users.ContainsKey(userId)) return;
            if (!users.ContainsKey(blockUserId)) return;
            User admin = users[userId];
            if (admin.role != UserRole.admin) return;

            users[blockUserId].isBlock = true;
            Util.Log("logs/ban_log.txt", "block user " + blockUserId + "[" + users[blockUserId].name + "] admin=" + userId + "[" + admin.name + "]");
        }

        /// <summary>
        /// Nobody can grant admin, and plain users and moderators cannot set roles. A master cannot
        /// create masters. The role can only rise: a target whose role already compares greater
        /// than or equal to the new one is left alone.
        /// </summary>
        void SetRole(uint userId, uint roleUserId, UserRole role)
        {

            if (!users.ContainsKey(userId)) return;
            if (!users.ContainsKey(roleUserId)) return;
            if (role == UserRole.admin) return;

            User admin = users[userId];
            if (admin.role == UserRole.user || admin.role == UserRole.moderator) return;
            if (admin.role == UserRole.master && role == UserRole.master) return;

            User ruser = users[roleUserId];
            if (ruser.role >= role) return;

            ruser.role = role;
            // The target receives its updated user data, so the new role takes effect on its
            // client.
            ruser.SendMsg(new MsgServerUser(ruser.id, new UserData(ruser)));

            Util.Log("logs/user_role.txt",
                "set role user " + roleUserId + "[" + ruser.name + "] admin=" + userId + "[" + admin.name +
                "] role=" + role);
        }

        /// <summary>
        /// Any role above user can lift a chat ban, but only on plain users who are still banned.
        /// The ban is ended by setting timeBan to the current time.
        /// </summary>
        void ChatUnBan(uint userId, uint banUserId)
        {
            if (!users.ContainsKey(userId)) return;
            if (!users.ContainsKey(banUserId)) return;
            User admin = users[userId];
            if (admin.role == UserRole.user) return;

            User ruser = users[banUserId];
            if (ruser.role != UserRole.user) return;
            if(ruser.timeBan <= Data.serverTime)return;

            ruser.timeBan = Data.serverTime;

            Util.Log("logs/ban_log.txt",
                "unban user " + banUserId + "[" + ruser.name + "] admin=" + userId + "[" + admin.name + "]");
        }
        /// <summary>
        /// Moderators may use ban indexes 0 to 4, index 5 needs any role other than moderator, and
        /// indexes 6 and above need admin. Only plain users can be banned.
        /// </summary>
        void ChatBan(uint userId, int indexBan, uint banUserId)
        {
            if (!users.ContainsKey(userId)) return;
            if (!users.ContainsKey(banUserId)) return;
            User admin = users[userId];
            if (admin.role == UserRole.user) return;

            User ruser = users[banUserId];
            if (ruser.role != UserRole.user) return;
            if (admin.role == UserRole.moderator && indexBan > 4) return;
            if (indexBan > 5 && admin.role != UserRole.admin) return;

            // Indexes below 6 take a length from GameConst.timeBan multiplied by 60 and set
            // timeBan. Higher indexes set timeGame instead.
            if(indexBan < 6)ruser.timeBan = Data.serverTime + GameConst.timeBan[indexBan] * 60;
            else ruser.timeGame = Data.serverTime + 315360000d;

            Util.Log("logs/ban_log.txt",
                "ban user " + banUserId + "[" + ruser.name + "] admin=" + userId + "[" + admin.name + "] time=" + indexBan);
        }

        /// <summary>
        /// Flood control for plain users. It keeps their last 20 message times and auto-bans when
        /// three messages fall within 1.5 time units. For example, messages at 100.0, 100.6 and
        /// 101.2 give 1.2, so the user is banned until 701.2 and everyone is told.
        /// </summary>
        void ControlChatMsg(User user)
        {
            if (user.role != UserRole.user) return;
            user.timeMsgs.Add(Data.serverTime);
            if (user.timeMsgs.Count > 20)
            {
                user.timeMsgs.RemoveAt(0);
            }

            if (user.timeMsgs.Count > 2)
            {
                double dt = user.timeMsgs[user.timeMsgs.Count - 1] - user.timeMsgs[user.timeMsgs.Count - 3];
                if (dt <= 1.5)
                {
                    // An already running ban is not extended, and the broadcast goes out only when
                    // a new ban starts.
                    if (user.timeBan <= Data.serverTime)
                    {
                        user.timeBan = Data.serverTime + 10 * 60;
                        Util.LogDate("logs/spam.txt", user.id + ": " + user.name);
                        foreach (KeyValuePair<uint, User> keyValuePair in users)
                        {
                            keyValuePair.Value.SendMsg(new MsgServerChat(keyValuePair.Key, true, 0, "Server",
                                "Autoban: " + user.name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes angle brackets, runs flood control, then drops the message if the sender is
        /// banned. The message that triggers an autoban is therefore not delivered.
        /// </summary>
        void ChatMsg(uint userId, bool isChannel, uint chatId, string text)
        {
            if (!users.ContainsKey(userId)) return;
            if (String.IsNullOrEmpty(text)) return;

            text = text.Replace("<", string.Empty);
            text = text.Replace(">", string.Empty);

            // A fixed text sent by an admin starts TestServer, and the text is then handled like
            // any other message.
            if (text == "asdlhbfbsdlanjiirmjdudmhljeel" && users[userId].role == UserRole.admin)
            {
                TestServer();
            }

            ControlChatMsg(users[userId]);

            if (users[userId].timeBan > Data.serverTime)
            {
                return;
            }

            string nick = users[userId].name;

            if (isChannel)
            {
                // Channel 3 goes only to users with the sender's clan id and is dropped for
                // clanless senders; every other channel goes to every loaded user.
                if (chatId != 3)
                {
                    foreach (KeyValuePair<uint, User> keyValuePair in users)
                    {
                        keyValuePair.Value.SendMsg(new MsgServerChat(keyValuePair.Key, isChannel, chatId, nick, text));
                    }
                }
                else
                {
                    if (users[userId].clanId != 0)
                    {
                        foreach (KeyValuePair<uint, User> keyValuePair in users)
                        {
                            if(keyValuePair.Value.clanId == users[userId].clanId)
                                keyValuePair.Value.SendMsg(new MsgServerChat(keyValuePair.Key, isChannel, chatId, nick, text));
                        }
                    }
                }
                Util.LogDate("logs/chat_" + chatId + ".txt", nick + ": " + text);
            }
            else
            {
                // Private messages are echoed to the sender with the recipient's id as chatId and
                // logged, only when the recipient is loaded.
                if (users.ContainsKey(userId) && users.ContainsKey(chatId))
                {
                    users[userId].SendMsg(new MsgServerChat(userId, isChannel, chatId, nick, text));
                    Util.LogDate("logs/chat_privat.txt", nick + " > " + users[chatId].name + ": " + text);

                }

                // The recipient gets the message with the sender's id as chatId, so a reply goes
                // back to the sender; a message to oneself is not delivered twice.
                if(userId != chatId && users.ContainsKey(chatId) && users.ContainsKey(chatId))
                    users[chatId].SendMsg(new MsgServerChat(chatId, isChannel, userId, nick, text));
            }
        }

        /// <summary>
        /// Scans space object ids from 1 upward and starts games for unloaded galaxy or planet
        /// objects. It stops at the first id the world does not know, or once more than 100 such
        /// objects have been counted.
        /// </summary>
        void TestServer()
        {
            int c = 0;
            uint id = 1;
            while (true)
            {
                if (!games.ContainsKey(id))
                {
                    SpaceObject so = world.FindSpaceObject(id);
                    if (so == null) return;
                    if(so.type == SpaceObjectType.galaxy || so.type == SpaceObjectType.planet)
                    {
                        StarSystem ss = world.FindStarSystem(id);
                        if (ss != null) CreateGame(so, ss);
                        // The count rises even when no star system was found and no game was
                        // started.
                        c++;
                        if(c > 100)return;
                    }

                }
                id++;
            }
        }

        /// <summary>
        /// Rejects a login when a loaded user with the same name and code is already on a map. A
        /// match whose mapId is 0 does not block it, and the lookup continues with the database
        /// thread.
        /// </summary>
        void LoginCode(uint userId, string name, string code, NetConnection address, INetUser netUser)
        {
            foreach (KeyValuePair<uint, User> keyValuePair in users)
            {
                if (keyValuePair.Value.name == name && keyValuePair.Value.code == code)
                {
                    if (keyValuePair.Value.mapId == 0)
                    {
                        continue;
                    }
                    Console.WriteLine("Double login; user name=" + name);
                    return;
                }
            }

            Console.WriteLine("LoginCode id=" + userId);
            Data.threads.gameToDataBase.Add(new MsgGameLoginUserCode(userId, 0, name, code, address, netUser));
        }

        /// <summary>
        /// Password checks are passed straight to the database thread, which does the validation.
        /// </summary>
        void LoginPass(uint userId, string pass, NetConnection address, INetUser netUser)
        {
            Data.threads.gameToDataBase.Add(new MsgGamePass(userId, pass, address, netUser));
        }

        /// <summary>
        /// A loaded user's own mapId is used. The mapId argument is only the fallback for users not
        /// in the dictionary.
        /// </summary>
        ServerGame GetServerGameUserId(uint userId, uint mapId)
        {
            if (!users.ContainsKey(userId))
            {
                return GetServerGameMapId(mapId);
            }
            return GetServerGameMapId(users[userId].mapId);
        }

        /// <summary>
        /// Returns the loaded game or starts one. Nothing here checks that the space object and
        /// star system lookups succeed.
        /// </summary>
        ServerGame GetServerGameMapId(uint mapId)
        {
            if (games.ContainsKey(mapId)) return games[mapId].game;
            SpaceObject spaceObject = FindSpaceObject(mapId);
            return CreateGame(spaceObject, FindStarSystem(mapId));
        }

        SpaceObject FindSpaceObject(uint mapId)
        {
            return world.FindSpaceObject(mapId);
        }

        StarSystem FindStarSystem(uint mapId)
        {
            return world.FindStarSystem(mapId);
        }
        #endregion

        /// <summary>
        /// Drains the database-to-game queue; each item is a MsgGame handled by GameMsg.
        /// </summary>
        void UpdateInGameMsgGM()
        {
            if (Data.threads.dataBaseToGame.ToWorkFast())
            {
                List<object> list = Data.threads.dataBaseToGame.GetWork();
                for (int i = 0; i < list.Count; i++)
                {
                    MsgGame msg = (MsgGame)list[i];
                    GameMsg(msg);
                }
            }
        }

        /// <summary>
        /// Updates the manager's user state for load, unload and transition, then always forwards
        /// the message to a game, which is created on demand.
        /// </summary>
        void GameMsg(MsgGame msg)
        {
            switch (msg.Type)
            {
                case EMsgGame.loadUser:
                    MsgGameLoadUser msgLoadUser = (MsgGameLoadUser)msg;
                    msgLoadUser.user.SetNet(msgLoadUser.netUser);
                    LoadUser(msgLoadUser.user, msgLoadUser.address);
                    break;
                case EMsgGame.unloadUser:
                    MsgGameUnloadUser msgUnload = (MsgGameUnloadUser) msg;
                    UnloadUser(msgUnload.userId);
                    break;
                case EMsgGame.transitionUser:
                    MsgGameTransitionUser msgTransitionUser = (MsgGameTransitionUser)msg;
                    // The target map is written into the message and into the user before the
                    // lookup below, so the message reaches the destination game.
                    msg.MapId = msgTransitionUser.targetMapId;
                    TransitionUser(msgTransitionUser.user, msgTransitionUser.targetMapId);
                    break;
            }

            // After an unload the user is no longer in the dictionary, so the message's own MapId
            // decides which game receives it.
            ServerGame game = GetServerGameUserId(msg.Id, msg.MapId);
            game.GameMsg(msg);
        }

        void TransitionUser(User user, uint targetMapId)
        {
            user.mapId = targetMapId;
        }
        /// <summary>
        /// Removes the user and tells all remaining users. Removing an id that is absent changes
        /// nothing, but the broadcast still goes out.
        /// </summary>
        void UnloadUser(uint userId)
        {
            Console.WriteLine("Game manager unload user " + userId);
            users.Remove(userId);
            SendAddChangeUserList(userId, false, 0, false);
        }
        /// <summary>
        /// Registers a user the database has loaded. With IP blocking on, a second connection from
        /// an address already in use is disconnected and the user is never added.
        /// </summary>
        void LoadUser(User user, NetConnection netConnection)
        {
            user.netConnection = netConnection;

            if (isBlockIp)
            {
                foreach (KeyValuePair<uint, User> keyValuePair in users)
                {
                    if (keyValuePair.Value.netConnection.RemoteEndPoint.Address.Equals(netConnection.RemoteEndPoint.Address))
                    {
                        netConnection.Disconnect("");
                        return;
                    }
                }
            }

            Console.WriteLine("Game manager load user " + user.id);
            // A duplicate id keeps the existing entry and only logs. The load messages below are
            // still sent to the new object.
            if (!users.ContainsKey(user.id)) users.Add(user.id, user);
            else
            {
                Console.WriteLine("error user load " + user.id + " [" + user.name + "]");
            }
            // The user list is taken after the add, so it includes the new user, who also receives
            // its own add notice from the broadcast.
            user.GetNet().GameMsg(new MsgGameUserData(user.id, user.mapId, user, netConnection));
            
            List<MsgServerUserListUser> list = GetUserList();
            Console.WriteLine("Set chat list " + list.Count);
            user.SendMsg(new MsgServerUserList(user.id, list));
            SendAddChangeUserList(user.id, true, user.clanId, user.isPremium);

            user.SendMsg(new MsgServerRating(user.id, RatingType.general, ratingGeneral));
            user.SendMsg(new MsgServerRating(user.id, RatingType.level, ratingLevel));
            user.SendMsg(new MsgServerRating(user.id, RatingType.order, ratingOrder));
            user.SendMsg(new MsgServerRating(user.id, RatingType.clan, ratingClans));

            // Users who join during a delayed stop get the remaining countdown.
            if (isStopServer) user.SendMsg(new MsgServerStop(user.id, timeStopServer));
        }

        /// <summary>
        /// Sends every loaded user, the subject included, an add or remove notice for userId.
        /// </summary>
        void SendAddChangeUserList(uint userId, bool isAdd, uint clanId, bool isPremium)
        {
            foreach (KeyValuePair<uint, User> keyValuePair in users)
            {
                keyValuePair.Value.SendMsg(new MsgServerChangeUserList(keyValuePair.Key, isAdd, userId, keyValuePair.Value.unitLevel, clanId, isPremium));
            }
        }

        /// <summary>
        /// Builds one entry per loaded user with level, clan and premium flag, for the full list
        /// sent on login.
        /// </summary>
        List<MsgServerUserListUser> GetUserList()
        {
            List<MsgServerUserListUser> list = new List<MsgServerUserListUser>();
            foreach (KeyValuePair<uint, User> keyValuePair in users)
            {
                list.Add(new MsgServerUserListUser()
                {
                    userId = keyValuePair.Key,
                    level = keyValuePair.Value.unitLevel,
                    clanId = keyValuePair.Value.clanId,
                    isPremium = keyValuePair.Value.isPremium
                });
            }
            return list;
        }

        /// <summary>
        /// Messages from game threads use the same GameMsg as database messages, so they are also
        /// forwarded to a game after the manager updates its state.
        /// </summary>
        void UpdateInGameManagerMsg()
        {
            if (Data.threads.gameToGameManager.ToWorkFast())
            {
                List<object> list = Data.threads.gameToGameManager.GetWork();
                for (int i = 0; i < list.Count; i++)
                {
                    MsgGame msg = (MsgGame)list[i];
                    GameMsg(msg);
                }
            }
        }

        /// <summary>
        /// Polls for control files and deletes each one before acting, so each file triggers once.
        /// exit stops at once, exit5 and exit1 start countdowns of 300 and 60, and the last two
        /// start test actions.
        /// </summary>
        void CheckExit()
        {
            if (File.Exists("exit.txt"))
            {
                File.Delete("exit.txt");
                Data.stopServer = true;
            }

            if (File.Exists("exit5.txt"))
            {
                File.Delete("exit5.txt");
                isStopServer = true;
                // Starting a countdown replaces any running one, and every loaded user is told the
                // new time.
                timeStopServer = 300;
                SendAllStopServer();
            }

            if (File.Exists("exit1.txt"))
            {
                File.Delete("exit1.txt");
                isStopServer = true;
                timeStopServer = 60;
                SendAllStopServer();
            }

            if (File.Exists("respawn_test.txt"))
            {
                File.Delete("respawn_test.txt");
                // Creates a start star outside the normal three-year cycle, as NewYear does.
                uint starId = world.CreateStartStar();
                SpaceGameInfo.Update3Years(starId);
            }

            if (File.Exists("moss_test.txt"))
            {
                File.Delete("moss_test.txt");
                foreach (KeyValuePair<uint, ZGameThreadInfo> keyValuePair in games)
                {
                    keyValuePair.Value.game.TestMoss = true;
                }
            }
        }

        void SendAllStopServer()
        {
            foreach (KeyValuePair<uint, User> keyValuePair in users)
            {
                keyValuePair.Value.SendMsg(new MsgServerStop(keyValuePair.Key, timeStopServer));
            }
        }

        /// <summary>
        /// Refreshes the four cached lists and hands SendAllRatings to Tools.CallFunc with this
        /// thread's gameIndex rather than calling it directly.
        /// </summary>
        void UpdateRating()
        {
            ratingGeneral = ZRating.GetRating();
            ratingLevel =ZRating.GetRatingLevel();
            ratingOrder = ZRating.GetRatingOrder();
            ratingClans = ClanBase.GetRating();

            Tools.CallFunc(SendAllRatings, gameIndex);
        }

        /// <summary>
        /// Sends each loaded user all four cached lists, each as its own message.
        /// </summary>
        void SendAllRatings()
        {
            foreach (KeyValuePair<uint, User> keyValuePair in users)
            {
                keyValuePair.Value.SendMsg(new MsgServerRating(keyValuePair.Key, RatingType.general,ratingGeneral));
                keyValuePair.Value.SendMsg(new MsgServerRating(keyValuePair.Key, RatingType.level,ratingLevel));
                keyValuePair.Value.SendMsg(new MsgServerRating(keyValuePair.Key, RatingType.order, ratingOrder));
                keyValuePair.Value.SendMsg(new MsgServerRating(keyValuePair.Key, RatingType.clan, ratingClans));
            }
        }

        void SaveRating()
        {
            ZRating.Save();
        }

        /// <summary>
        /// The limit is 5120 MiB of private memory, which is 5,368,709,120 bytes.
        /// </summary>
        bool IsMemoryAlert()
        {
            Process currentProcess = Process.GetCurrentProcess();
            long totalBytesOfMemoryUsed = currentProcess.PrivateMemorySize64;
            if (totalBytesOfMemoryUsed > 5120L * 1024 * 1024)
            { 
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns at once on a test server; otherwise it also does nothing.
        /// </summary>
        void SendSiteStatistic()
        {
            if(Data.gameConfig.isTestServer)return;
        }

        /// <summary>
        /// Async callback that expects the request's state to be a SiteResult. It logs the ASCII
        /// response body, or a note when no stream is returned, and logs any exception instead of
        /// throwing.
        /// </summary>
        void FinishSendSiteStatistic(IAsyncResult ar)
        {
            try
            {
                SiteResult result = (SiteResult)ar.AsyncState;
                HttpWebResponse res = (HttpWebResponse)result.request.EndGetResponse(ar);
                Stream stream = res.GetResponseStream();
                if (stream != null)
                {
                    StreamReader s = new StreamReader(stream, Encoding.ASCII);
                    string responseString = s.ReadToEnd();
                    Tools.LogData("logs/gm_site.txt", "result = "+responseString);

                    res.Close();
                }
                else
                {
                    Tools.LogData("logs/gm_site.txt", "not result");
                    res.Close();
                }
            }
            catch (Exception e)
            {
                Tools.LogData("logs/gm_site.txt", "Exception = "+e.Message);
            }
        }
        
        /// <summary>
        /// Hashes the ASCII bytes with MD5 and returns 32 uppercase hex characters, two per byte.
        /// </summary>
        static string CreateMD5(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds a key from the local day and month, each padded to two digits, then the year and
        /// a fixed suffix. It hashes the key and lowercases the result, so the value changes when
        /// the local date changes.
        /// </summary>
        public static string GetSiteKey()
        {
            string key = DateTime.Now.Day.ToString("00") + "_" + DateTime.Now.Month.ToString("00") + "_" + DateTime.Now.Year.ToString() + "_SITE_KEY_SALT";
            string result = CreateMD5(key);
            return result.ToLower();
        }
    }

}
