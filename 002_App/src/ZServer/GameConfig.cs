/*
 * Defaults for the server settings; ServerNet listens on Data.gameConfig.port.
 */
namespace ZServer
{
    public class GameConfig
    {
        public int port = 14242;
        public float techSpeed = 1f;
        public bool isTestServer = false;
    }
}
