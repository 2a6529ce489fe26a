/*
 * Holds the server's clock, stop flag, balance settings and thread queues as static state. Load
 * reads serverTime, config and gameConfig from one JSON file and writes them straight back, so the
 * file exists after the first start.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZServer
{
    // Server-wide state: time, stop flag, settings (data/settings.json) and the thread channels.
    public static class Data
    {
        const string settingsPath = "data/settings.json";

        public static double serverTime;
        /// <summary>
        /// It is volatile so that a stop set on one thread is seen by loops running on other
        /// threads.
        /// </summary>
        public static volatile bool stopServer;
        public static Config config = new Config();
        public static GameConfig gameConfig = new GameConfig();
        public static DataThreads threads = new DataThreads();

        class Settings
        {
            public double serverTime;
            public Config config;
            public GameConfig gameConfig;
        }

        public static void Load()
        {
            if (File.Exists(settingsPath))
            {
                Settings s = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingsPath));
                serverTime = s.serverTime;
                // A section missing from the file gets defaults instead of null.
                config = s.config == null ? new Config() : s.config;
                gameConfig = s.gameConfig == null ? new GameConfig() : s.gameConfig;
            }
            SaveSettings();
        }

        public static void SaveSettings()
        {
            Settings s = new Settings { serverTime = serverTime, config = config, gameConfig = gameConfig };
            File.WriteAllText(settingsPath, JsonConvert.SerializeObject(s, Formatting.Indented));
        }
    }
}
