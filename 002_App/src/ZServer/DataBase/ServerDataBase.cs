using System;
using ZData;
using ZServer.Game.DataBase;

namespace ZServer.Game
{
    // The database thread: answers the games' MsgGame requests (Data.t.gameToDataBase) on Data.t.dataBaseToGame.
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
            if (!Data.t.gameToDataBase.ToWorkFast()) return;
            foreach (object msg in Data.t.gameToDataBase.GetWork())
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
            switch (msg)
            {
                case MsgGameLoginUserCode m:
                    LoginUserCode(m);
                    break;
                case MsgGamePass m:
                    Pass(m);
                    break;
                case MsgGameSaveUser m:
                    data.SaveUser(m.userId, m.name, m.code, m.data);
                    break;
                case MsgGameSaveUnit m:
                    data.SaveUnit(m.unitId, m.data);
                    break;
                case MsgGameSaveUnitList m:
                    data.SaveBots(m.MapId, m.unitIds, m.data);
                    break;
                case MsgGameDeleteBot m:
                    data.DeleteBot(m.MapId, m.unitId);
                    break;
                case MsgGameLoadAllBots m:
                    Data.t.dataBaseToGame.Add(new MsgGameLoadUnits(0, m.botsMapId, data.LoadBots(m.botsMapId)));
                    break;
                case MsgGameGetUnit m:
                    Unit unit = data.LoadUnit(m.unitId);
                    if (unit != null) Data.t.dataBaseToGame.Add(new MsgGameLoadUnit(m.Id, m.MapId, unit));
                    break;
                case MsgGameRequestUserName m:
                    m.name = data.GetUserName(m.user);
                    if (m.name != null) Data.t.dataBaseToGame.Add(m);
                    break;
            }
        }

        // Empty name and code make a new user; a name with a wrong code loads nobody.
        void LoginUserCode(MsgGameLoginUserCode m)
        {
            User user;
            Unit unit;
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
                if (unit == null)
                {
                    Console.WriteLine("Login failed: name=" + m.name);
                    return;
                }
            }
            Data.t.dataBaseToGame.Add(new MsgGameLoadUser(user.id, user.mapId, user, unit, m.address, m.netUser));
        }

        // From a logged-in user: sets its pass (answer: the pass, or "" if another user has it).
        // From a client not logged in: the account of that pass (answer: "name\ncode", or "" if none).
        void Pass(MsgGamePass m)
        {
            string answer = string.Empty;
            if (m.Id != 0)
            {
                if (data.SetPass(m.Id, m.pass ?? string.Empty)) answer = m.pass ?? string.Empty;
            }
            else
            {
                uint userId = data.FindPass(m.pass);
                if (userId != 0) answer = data.GetUserName(userId) + "\n" + data.GetUserCode(userId);
            }
            m.netUser.SendMsg(new MsgServerPass(answer) { id = m.Id }, m.address);
        }
    }
}
