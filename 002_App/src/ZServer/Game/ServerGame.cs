/*
 * Runs one map on its own GameThread. Other threads queue network and game messages through NetMsg
 * and GameMsg, and each Update feeds that queue into ZGame before advancing the game by dt. Init
 * builds the ZGame and registers the scheduled calls: a shared set, then a space-only or a
 * land-only set. It publishes the game only after all of them are registered. The volatile public
 * fields are read and set from other threads, and UpdateFlags, run on this thread, acts on them
 * and refreshes the state line.
 */
using System;
using System.Collections.Generic;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game
{
    // One loaded map (id 0: space) on its own thread: applies the queued messages and runs ZGame's updates.
    public class ServerGame : GameThread
    {
        /// <summary>
        /// Start value of the unload countdown, restored whenever users are present; UpdateFlags
        /// subtracts 1 per call, so 600 calls with no users bring it to zero.
        /// </summary>
        const float unloadTime = 600f;

        readonly SpaceObject spaceObject;
        readonly StarSystem star;
        readonly ZWorld world;
        readonly uint mapId;
        /// <summary>
        /// Filled by NetMsg and GameMsg from other threads and drained on this thread, either by
        /// ApplyMessages or by the discard in Update while there is no game.
        /// </summary>
        readonly WorkQueue messages = new WorkQueue();
        /// <summary>
        /// Stays null after a load error and is volatile, so other threads reading IsBlockUnload
        /// see the assignment made at the end of Init.
        /// </summary>
        volatile ZGame game;
        /// <summary>
        /// Rebuilt on every UpdateFlags call and read by GetGameState from other threads; it is
        /// empty until the first call.
        /// </summary>
        volatile string gameState = string.Empty;
        volatile bool isLoadError;

        // 0: no user on the map, 1: users on the map, 2: loading
        public volatile int StatusGame = 2;
        public volatile float TimeUnload = unloadTime;
        /// <summary>
        /// Countdown set from outside: UpdateFlags lowers it by one per call and saves when it
        /// reaches zero, so a value of 3 saves on the third call; 0 means no pending save.
        /// </summary>
        public volatile int TimeSave;
        /// <summary>
        /// These three are one-shot requests: UpdateFlags clears each one before acting, so a
        /// request set again while it is being handled is kept for the next call.
        /// </summary>
        public volatile bool IsSaveMapImage;
        public volatile bool NewMonth;
        public volatile bool TestMoss;

        /// <summary>
        /// Before a game exists, unload is blocked unless the load failed. Afterwards only a
        /// constantly active space object blocks it, so the world-only constructor, which leaves
        /// spaceObject null, never blocks.
        /// </summary>
        public bool IsBlockUnload
        {
            get
            {
                if (game == null) return !isLoadError;
                return spaceObject != null && spaceObject.constantlyActive;
            }
        }

        /// <summary>
        /// The thread id and mapId both come from the space object's id.
        /// </summary>
        public ServerGame(int sleepWait, string name, SpaceObject spaceObject, StarSystem star, ZWorld world)
            : base(sleepWait, name, (int)spaceObject.id)
        {
            this.spaceObject = spaceObject;
            this.star = star;
            this.world = world;
            mapId = spaceObject.id;
        }

        /// <summary>
        /// Thread id is 0, mapId stays 0, and Init uses the ZGame(world) form because spaceObject
        /// is null.
        /// </summary>
        public ServerGame(int sleepWait, string name, ZWorld world)
            : base(sleepWait, name, 0)
        {
            this.world = world;
        }

        public void NetMsg(MsgNetClient msg)
        {
            messages.Add(msg);
        }

        public void GameMsg(MsgGame msg)
        {
            messages.Add(msg);
        }

        public string GetGameState()
        {
            return gameState;
        }

        protected override void Init()
        {
            ZGame g;
            try
            {
                g = spaceObject == null ? new ZGame(world) : new ZGame(spaceObject, star, world);
            }
            catch (Exception e)
            {
                // the map stays unusable; the game manager unloads it as an empty game
                Console.WriteLine("Error load game " + mapId + ": " + e.Message);
                Tools.Log("logs/error_game" + mapId + ".txt", "load: " + e);
                // Set before StatusGame and TimeUnload, so a reader that sees those values also
                // finds IsBlockUnload already false.
                isLoadError = true;
                StatusGame = 0;
                TimeUnload = 0f;
                return;
            }

            // Calls shared by both kinds of map; the branch below adds either the space set or the
            // land set.
            AddSheduleCall(1f, UpdateFlags, 0f);
            AddSheduleCall(1f, () => g.UpdateDisconnect(1f), 0.1f);
            AddSheduleCall(5f, g.UpdateUnitParam, 0.2f);
            AddSheduleCall(60f, g.UpdateUnitSatiety, 0.3f);
            AddSheduleCall(2f, g.UpdateUnitOxygen, 0.4f);
            AddSheduleCall(1f, g.UpdateUnitEnergy, 0.5f);
            AddSheduleCall(1f, g.UpdateUsers, 0.6f);
            AddSheduleCall(60f, g.UpdateUsersReward, 0.7f);
            AddSheduleCall(1f, () => g.UpdateUserUnits(1f), 0.8f);
            AddSheduleCall(10f, g.UpdateFriendUsers, 0.9f);
            AddSheduleCall(1f, g.UpdateTransport, 0.95f);
            AddSheduleCall(900f, Save, 900f);
            if (g.IsSpace())
            {
                AddSheduleCall(0.5f, g.UpdateSpaceUnits, 0.05f);
                AddSheduleCall(0.5f, g.UpdateUnitsAround, 0.15f);
                AddSheduleCall(10f, g.UpdateMeteorites, 1.1f);
                AddSheduleCall(60f, g.UpdateSpaceReward, 1.2f);
                AddSheduleCall(5f, g.UpdateSpaceUnitsStarId, 1.3f);
                AddSheduleCall(10f, g.UpdateStations, 0f);
                AddSheduleCall(60f, g.UpdateStationsPos, 1.4f);
            }
            else
            {
                // Lambdas pass a fixed dt equal to the first argument, e.g. 0.05 for UpdateUnits,
                // not a measured time.
                AddSheduleCall(0.05f, () => g.UpdateUnits(0.05f), 0f);
                AddSheduleCall(0.1f, () => g.UpdateUnitActions(0.1f), 0.01f);
                AddSheduleCall(5f, g.UpdateMachines, 1.1f);
                AddSheduleCall(10f, g.UpdateColliders, 1.2f);
                AddSheduleCall(10f, g.UpdateMapCellsFast, 1.3f);
                AddSheduleCall(10f, g.StartOxygenMap, 1.4f);
                AddSheduleCall(0.1f, g.UpdateOxygenMap, 0.02f);
                AddSheduleCall(30f, g.UpdateGrowingUpBots, 1.5f);
                AddSheduleCall(60f, () => g.UpdateResources(), 1.6f);
                AddSheduleCall(60f, () => g.UpdateSeeds(), 1.7f);
                AddSheduleCall(60f, g.UpdateUserMap, 1.8f);
                AddSheduleCall(60f, g.UpdatePollution, 1.9f);
                AddSheduleCall(60f, g.UpdateMap, 2f);
                AddSheduleCall(120f, g.UpdateBotCount, 2.1f);
                AddSheduleCall(300f, g.UpdateMapCells, 2.2f);
                AddSheduleCall(600f, () => g.UpdateMountains(), 2.3f);
                AddSheduleCall(600f, g.UpdateOil, 2.4f);
                AddSheduleCall(3600f, g.SaveAndResetInfo, 3600f);
            }
            // Assigned last, so Update and OnTerminate, which test game for null, see it only once
            // every call is registered.
            game = g;
        }

        protected override void Update(float dt)
        {
            // With no game, queued messages are taken and dropped, so the queue cannot grow while
            // game is null.
            if (game == null)
            {
                messages.GetWork();
                return;
            }
            // Messages go in before the tick, so game.Update sees everything queued up to now.
            ApplyMessages();
            game.Update(dt);
        }

        protected override void OnTerminate()
        {
            // Pending messages are applied before the final save; a map that failed to load saves
            // nothing.
            if (game == null) return;
            ApplyMessages();
            Save();
        }

        void ApplyMessages()
        {
            // Skips swapping in a new list when nothing is queued.
            if (!messages.ToWorkFast()) return;
            List<object> list = messages.GetWork();
            for (int i = 0; i < list.Count; i++)
            {
                // Each message runs inside Tools.CallFunc, so one that throws is logged under
                // mapId and the rest of the batch still runs; any other object type is skipped.
                if (list[i] is MsgNetClient msgNet) Tools.CallFunc(() => game.ApplyMsgNet(msgNet), mapId);
                else if (list[i] is MsgGame msgGame) Tools.CallFunc(() => game.ApplyMsgGame(msgGame), mapId);
            }
        }

        void Save()
        {
            // The game is saved before the world.
            game.Save();
            world.Save();
        }

        // flags set by the game manager, the unload countdown and the state line for logs/game_state.txt
        void UpdateFlags()
        {
            int users = game.GetUserCount();
            StatusGame = users > 0 ? 1 : 0;
            // Users reset both the countdown and the stabilizer. With none, the countdown drops by
            // 1 per call and is rearmed to 600 if it reaches zero while IsStabilizer is true, e.g.
            // 1 → 0 → 600.
            if (users > 0)
            {
                TimeUnload = unloadTime;
                game.ResetStabilizer();
            }
            else if (TimeUnload > 0f)
            {
                TimeUnload -= 1f;
                if (TimeUnload <= 0f && game.IsStabilizer()) TimeUnload = unloadTime;
            }
            if (TimeSave > 0)
            {
                TimeSave--;
                // Saves only on the call that takes it from 1 to 0.
                if (TimeSave == 0) Save();
            }
            if (IsSaveMapImage)
            {
                IsSaveMapImage = false;
                if (!game.IsSpace()) game.SaveMapImage();
            }
            if (NewMonth)
            {
                NewMonth = false;
                game.NewMonth();
            }
            if (TestMoss)
            {
                TestMoss = false;
                if (!game.IsSpace()) game.TestMoss();
            }
            gameState = "\nmap=" + mapId + (game.IsSpace() ? " space units=" + game.GetSpaceUnitCount() : " land=" + game.GetLandType())
                + " users=" + users + " status=" + StatusGame + " unload=" + (int)TimeUnload + " save=" + TimeSave
                + " blockUnload=" + IsBlockUnload + "\n";
        }
    }
}
