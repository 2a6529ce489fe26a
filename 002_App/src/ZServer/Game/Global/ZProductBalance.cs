/*
 * GetBalance keys a pair by its smaller id first, so (7, 3) and (3, 7) share "3_7". A new pair's
 * value is drawn and the whole table is written to the file at once. The table is read from the
 * file when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ZServer.Game.Global
{
    // How well two product items go together (0, 0.5 .. 2), drawn at random once per pair and kept for the year
    // (data/product/product_balance.json); Reset() draws anew.
    public static class ZProductBalance
    {
        const string dataPath = "data/product/product_balance.json";
        static Dictionary<string, float> balance = File.Exists(dataPath)
            ? JsonConvert.DeserializeObject<Dictionary<string, float>>(File.ReadAllText(dataPath))
            : new Dictionary<string, float>();
        static readonly Random rnd = new Random();
        static readonly object lockData = new object();

        public static float GetBalance(int item1, int item2)
        {
            lock (lockData)
            {
                string key = Math.Min(item1, item2) + "_" + Math.Max(item1, item2);
                if (!balance.TryGetValue(key, out float b))
                {
                    // rnd.Next(0, 5) gives 0 to 4, so a draw of 3 gives 1.5.
                    balance.Add(key, b = rnd.Next(0, 5) * 0.5f);
                    File.WriteAllText(dataPath, JsonConvert.SerializeObject(balance));
                }
                return b;
            }
        }

        public static void Reset()
        {
            lock (lockData)
            {
                balance.Clear();
                // After a reset the next GetBalance draws the pair again and writes a new file.
                File.Delete(dataPath);
            }
        }
    }
}
