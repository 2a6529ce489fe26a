/*
 * Pairs a ServerGame with the thread running it; both fields are public and writable.
 */
using System.Threading;

namespace ZServer.Game
{
    public class ZGameThreadInfo
    {
        public ServerGame game;
        public Thread gameThread;

        public ZGameThreadInfo(ServerGame game, Thread gameThread)
        {
            this.game = game;
            this.gameThread = gameThread;
        }
    }
}
