/*
 * Each Update drains the gameToDataBase queue and hands every message to Apply by type. Saves get
 * no reply. Loads answer on dataBaseToGame, except password requests, which answer the client
 * directly through the message's netUser. A load that finds nothing sends nothing, so the game
 * side gets no answer in that case. dataBasePointer holds the instance constructed last.
 */
using System;
using ZData;
using ZServer.Game.DataBase;

namespace ZServer.Game
{
    // The database thread: answers the games' MsgGame requests (Data.threads.gameToDataBase) on Data.threads.dataBaseToGame.
    public class ServerDataBase : GameThread
    {
        public static ServerDataBase dataBasePointer;
        public GameDataBase data = new GameDataBase();

        // Loads the store at once: games take unit ids from it before this thread runs.
        public ServerDataBase(int sleepWait, string threadName) : base(sleepWait, threadName, 0)
        {
            data.Load();
            dataBasePointer = this;
        }

        protected override void Update(float dt)
        {
            if (!Data.threads.gameToDataBase.ToWorkFast()) return;
            foreach (object msg in Data.threads.gameToDataBase.GetWork())
            {
                Tools.CallFunc(() => Apply((MsgGame)msg), gameIndex);
            }
        }

        // The saves queued by the games as they stop.
        protected override void OnTerminate()
        {
            Update(0f);
        }

        void Apply(MsgGame msg)
        {
            switch (msg.Type)
            {
                case EMsgGame.loginUserCode:
                    LoginUserCode((MsgGameLoginUserCode)msg);
                    break;
                case EMsgGame.pass:
                    Pass((MsgGamePass)msg);
                    break;
                case EMsgGame.saveUser:
                    MsgGameSaveUser saveUser = (MsgGameSaveUser)msg;
                    data.SaveUser(saveUser.userId, saveUser.name, saveUser.code, saveUser.data);
                    break;
                case EMsgGame.saveUnit:
                    MsgGameSaveUnit saveUnit = (MsgGameSaveUnit)msg;
                    data.SaveUnit(saveUnit.unitId, saveUnit.data);
                    break;
                case EMsgGame.saveUnitList:
                    MsgGameSaveUnitList saveUnitList = (MsgGameSaveUnitList)msg;
                    data.SaveBots(saveUnitList.MapId, saveUnitList.unitIds, saveUnitList.data);
                    break;
                case EMsgGame.deleteBot:
                    MsgGameDeleteBot deleteBot = (MsgGameDeleteBot)msg;
                    data.DeleteBot(deleteBot.MapId, deleteBot.unitId);
                    break;
                case EMsgGame.loadAllBots:
                    MsgGameLoadAllBots loadAllBots = (MsgGameLoadAllBots)msg;
                    // Bot loads belong to a map, not a user, so the reply carries id 0 and the
                    // requested map id.
                    Data.threads.dataBaseToGame.Add(new MsgGameLoadUnits(0, loadAllBots.botsMapId, data.LoadBots(loadAllBots.botsMapId)));
                    break;
                case EMsgGame.getUnit:
                    MsgGameGetUnit getUnit = (MsgGameGetUnit)msg;
                    Unit unit = data.LoadUnit(getUnit.unitId);
                    // The request's id and map id go back with the unit so the game can match the
                    // reply; a missing unit gets no reply.
                    if (unit != null) Data.threads.dataBaseToGame.Add(new MsgGameLoadUnit(getUnit.Id, getUnit.MapId, unit));
                    break;
                case EMsgGame.requestUserName:
                    MsgGameRequestUserName requestUserName = (MsgGameRequestUserName)msg;
                    // The request message itself is sent back with the name filled in; an unknown
                    // user gets no reply.
                    requestUserName.name = data.GetUserName(requestUserName.user);
                    if (requestUserName.name != null) Data.threads.dataBaseToGame.Add(requestUserName);
                    break;
            }
        }

        // Empty name and code make a new user; a name with a wrong code loads nobody.
        void LoginUserCode(MsgGameLoginUserCode m)
        {
            User user;
            Unit unit;
            // Only both fields empty create an account; one empty field still goes to FindUser.
            if (string.IsNullOrEmpty(m.name) && string.IsNullOrEmpty(m.code))
            {
                user = data.CreateUser(out unit);
                Console.WriteLine("New user id=" + user.id);
            }
            else
            {
                uint userId = data.FindUser(m.name, m.code);
                user = userId == 0 ? null : data.LoadUser(userId);
                unit = user == null ? null : data.LoadUnit(user.unitId);
                // A failure at any step (no user id, user not loaded, unit not loaded) ends here
                // with no reply to the client.
                if (unit == null)
                {
                    Console.WriteLine("Login failed: name=" + m.name);
                    return;
                }
            }
            // The client's address and netUser travel with the user so the game can bind the
            // connection.
            Data.threads.dataBaseToGame.Add(new MsgGameLoadUser(user.id, user.mapId, user, unit, m.address, m.netUser));
        }

        // From a logged-in user: sets its pass (answer: the pass, or "" if another user has it).
        // From a client not logged in: the account of that pass (answer: "name\ncode", or "" if none).
        void Pass(MsgGamePass m)
        {
            string answer = string.Empty;
            if (m.Id != 0)
            {
                // A null pass is stored as the empty string.
                string pass = m.pass == null ? string.Empty : m.pass;
                if (data.SetPass(m.Id, pass)) answer = pass;
            }
            else
            {
                uint userId = data.FindPass(m.pass);
                if (userId != 0) answer = data.GetUserName(userId) + "\n" + data.GetUserCode(userId);
            }
            // The reply goes to the connection address, not through a user binding, because a
            // client that is not logged in has none; its id is then 0.
            m.netUser.SendMsg(new MsgServerPass(answer) { id = m.Id }, m.address);
        }
    }
}
