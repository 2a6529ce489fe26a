/*
 * Server entry point: creates the folders and loads settings and static stores, then starts the
 * network, database and game-manager threads. It then polls Data.stopServer every 100 ms. On stop
 * it terminates and joins the threads in reverse order of start and saves settings last.
 */
using System;
using System.IO;
using System.Threading;
using ZData;
using ZServer.Game;
using ZServer.Game.Global;

namespace ZServer
{
    public static class Program
    {
        /// <summary>
        /// Creating logs/userStats also creates logs, which Tools.Log writes into; CreateDirectory
        /// does nothing for folders that already exist.
        /// </summary>
        public static readonly string[] folders =
        {
            "data/flags", "data/game", "data/map_info", "data/maps", "data/product", "data/space", "data/work",
            "data/world", "logs/userStats"
        };

        public static void Main(string[] args)
        {
            Load();

            ServerNet net = new ServerNet(1, "Net");
            ServerDataBase dataBase = new ServerDataBase(5, "DataBase");
            ZGameManager gameManager = new ZGameManager(1, "GameManager");
            Thread netThread = Start(net, "Net");
            Thread dataBaseThread = Start(dataBase, "DataBase");
            Thread gameManagerThread = Start(gameManager, "GameManager");
            Console.WriteLine("Server started on port " + Data.gameConfig.port);

            while (!Data.stopServer) Thread.Sleep(100);

            Console.WriteLine("Server stopping");
            // Each thread is joined before the next one is terminated, so the network thread keeps
            // running until the game manager and database have ended.
            gameManager.Terminate();
            gameManagerThread.Join();
            dataBase.Terminate();
            dataBaseThread.Join();
            net.Terminate();
            netThread.Join();
            Data.SaveSettings();
            Console.WriteLine("Server stopped");
        }

        // The folders the server writes to, its settings, the content and the static stores.
        public static void Load()
        {
            foreach (string folder in folders) Directory.CreateDirectory(folder);
            Data.Load();
            GameData.Load();
            SpaceGameInfo.Init();
            PortalInfo.Init();
            ClanBase.Init();
            FriendBase.Init();
            ProductGenes.Init();
            ProductLib.Init();
            BuffBalance.Init();
            BuffProduct.Init();
            ZSpeciesManager.Init();
            MissionManager.Init();
            ZRating.Init();
            ZGlobalUser.Init();
            TerminalManager.Init();
        }

        /// <summary>
        /// A new Thread is foreground by default, so the process does not exit while Run is still
        /// going.
        /// </summary>
        static Thread Start(GameThread gameThread, string name)
        {
            Thread thread = new Thread(gameThread.Run) { Name = name };
            thread.Start();
            return thread;
        }
    }
}
