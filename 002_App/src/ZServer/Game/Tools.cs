/*
 * Wraps delegates so that an exception goes to the console and to a per-id exception file, with
 * the bool-returning forms yielding false instead. Also appends timestamped lines to log files and
 * formats durations.
 */
using System;
using System.IO;
using ZData;

namespace ZServer.Game
{
    // Logging and guarded calls: an exception in a call is logged (with the map id) instead of ending the thread.
    public static class Tools
    {
        /// <summary>
        /// Takes a long id where the other forms take a uint mapId; ServerGame passes its mapId
        /// here.
        /// </summary>
        public static void CallFunc(Action f, long id)
        {
            try { f(); }
            catch (Exception e) { LogException(id, e); }
        }

        public static void CallFunc(Action<float> f, float dt, uint mapId)
        {
            try { f(dt); }
            catch (Exception e) { LogException(mapId, e); }
        }

        public static void CallFuncUnit(Action<Unit> f, Unit unit, uint mapId)
        {
            try { f(unit); }
            catch (Exception e) { LogException(mapId, e); }
        }

        public static void CallFuncUnitDt(Action<Unit, float> f, Unit unit, float dt, uint mapId)
        {
            try { f(unit, dt); }
            catch (Exception e) { LogException(mapId, e); }
        }

        /// <summary>
        /// A throwing predicate gives false, the same result as one that declines.
        /// </summary>
        public static bool CallFuncUnitBool(Func<Unit, bool> f, Unit unit, uint mapId)
        {
            try { return f(unit); }
            catch (Exception e) { LogException(mapId, e); return false; }
        }

        public static bool CallFuncUnitBoolBool(Func<Unit, bool, bool> f, Unit unit, uint mapId, bool b)
        {
            try { return f(unit, b); }
            catch (Exception e) { LogException(mapId, e); return false; }
        }

        /// <summary>
        /// One file per id, e.g. id 7 writes to logs/exception_7.txt with the full exception text
        /// and stack trace, while the console gets only the message.
        /// </summary>
        static void LogException(long id, Exception e)
        {
            Console.WriteLine("Error in game " + id + ": " + e.Message);
            Log("logs/exception_" + id + ".txt", e.ToString());
        }

        public static void Log(string fileName, string text)
        {
            // Each line carries the local time and the server time truncated to whole seconds,
            // e.g. a serverTime of 123.9 shows as [123].
            Util.Write(fileName, DateTime.Now + " [" + (long)Data.serverTime + "] " + text);
        }

        /// <summary>
        /// Same as Log but without the server time.
        /// </summary>
        public static void LogData(string fileName, string text)
        {
            Util.Write(fileName, DateTime.Now + " " + text);
        }

        public static void LogSafe(string fileName, string text)
        {
            Log(fileName, text);
        }

        /// <summary>
        /// Replaces the whole file content instead of appending.
        /// </summary>
        public static void LogRewrite(string fileName, string text)
        {
            File.WriteAllText(fileName, text);
        }

        public static void SaveAnalytics(string text)
        {
            LogData("logs/analytics.txt", text);
        }

        // e.g. "1d 02:03:04"
        public static string GetTimeString(double seconds)
        {
            // Whole days go into the day count: 93784 s gives 1d 02:03:04.
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            return (int)t.TotalDays + "d " + t.Hours.ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }
    }
}
