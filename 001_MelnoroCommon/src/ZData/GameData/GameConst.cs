/*
 * Fixed numbers shared across the code: the save format version, time spans, view and range sizes,
 * prices, pollution amounts and space distances, plus the level and experience formulas.
 */
namespace ZData
{
    // Balance constants; times are in seconds of Data.serverTime.
    public static class GameConst
    {
        public const int GameManagerIndex = -1;
        /// <summary>
        /// Written first by MsgGame.ToBytes into every saved user and unit, and passed to User.Read
        /// as the version of the stream.
        /// </summary>
        public const int mapVersion = 7;
        public const int spaceMapVersion = 7;

        public const double day = 24 * 3600;
        public const double month = 30 * day;
        /// <summary>
        /// With 30-day months a year here is 360 days: 31,104,000 seconds.
        /// </summary>
        public const double year = month * 12;

        public static readonly Vector2w viewSize = new Vector2w(48, 32);
        public const int maxDistanceToEdgeRectUpdateX = 10;
        public const int maxDistanceToEdgeRectUpdateY = 8;

        public const float plantTime = 2f;
        public const float terraformingTime = 5f;
        public const float timeCulinary = 5f;
        public const float timeMixture = 5f;
        public const double timeTransportFree = 600;
        public const float timeDisconnectUnload = 60f;
        /// <summary>
        /// Listed in minutes, unlike the seconds used elsewhere; the last two are 1440 (one day)
        /// and 10080 (one week).
        /// </summary>
        public static readonly int[] timeBan = { 5, 15, 60, 180, 1440, 10080 }; // minutes

        public const int costLandBuy = 100;
        public const int costLandAddDay = 10;
        public const int costLandDelete = 50;
        public const int costTerminalPlace = 10;
        public const int maxFriends = 50;
        public const int distributionPoints = 5;

        public const float damageRateMachine = 0.5f;
        public const float damageRateWorkbench = 1f;
        public const float botSatietySpeed = 0.5f;

        public const float pollutionBuild = 0.1f;
        public const float pollutionCraft = 0.1f;
        public const float pollutionMining = 0.05f;
        public const float pollutionMachine = 0.1f;
        public const float pollutionAutoMove = 0.01f;
        public const float pollutionRocket = 5f;

        public const int rangeFlockJoint = 5;
        public const int rangeFlockGroup = 10;
        public const int rangeFlockExit = 20;

        public const double spaceDistanceUpdate = 50;
        public const double spaceDistanceView = 300;
        public const double spaceDistanceAround = 300;
        public const double spaceDistanceMiddleRadar = 3000;
        public const double spaceDistanceDeepRadar = 10000;
        public const double spaceDistanceMeteoriteMin = 100;
        public const double spaceDistanceMeteoriteMax = 400;
        public const double spaceSpeedMeteoriteMin = 0.5;
        public const double spaceSpeedMeteoriteMax = 2;
        public const int maxMeteoritesCount = 10;

        // exp needed to reach a level (level 0 needs none)
        public static long GetLevelExp(long level)
        {
            // Quadratic: level 1 needs 100, level 3 needs 900, level 10 needs 10,000.
            return 100 * level * level;
        }

        // exp factor of one second of action at a unit's summed level
        public static float GetActionExp(long sumLevel)
        {
            // Linear: a summed level of 10 gives 1.5, of 40 gives 3.
            return 1f + sumLevel * 0.05f;
        }
    }
}
