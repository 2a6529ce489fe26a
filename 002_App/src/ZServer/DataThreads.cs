namespace ZServer
{
    // The channels between the network, game manager, games and database threads.
    public class DataThreads
    {
        public WorkQueue netToGame = new WorkQueue();
        public WorkQueue gameToDataBase = new WorkQueue();
        public WorkQueue dataBaseToGame = new WorkQueue();
        public WorkQueue gameToGameManager = new WorkQueue();
    }
}
