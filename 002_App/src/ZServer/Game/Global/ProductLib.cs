/*
 * Caches the result of combining four item ids. GetProductLibItem returns a stored entry on an
 * exact match. Otherwise it builds, stores and saves a new entry with an id, an eat value from
 * pairwise ZProductBalance values, and genes summed from ProductGenes. Entries sit in one JSON
 * file with a persisted id counter that Reset keeps.
 */
using System.Collections.Generic;
using ZData;
using System.IO;
using Newtonsoft.Json;

namespace ZServer.Game.Global
{
    public class ProductLibItem
    {
        public ulong id;
        public GroupGenes genes = new GroupGenes();
        public float eat;//съедобность
        /// <summary>
        /// The four ingredient ids, compared position by position, so order matters.
        /// </summary>
        public int[] items = new int[4];
    }
    public class ProductLibData
    {
        public ulong curId = 0;
        public List<ProductLibItem> items = new List<ProductLibItem>();
    }

    public static class ProductLib
    {
        static ProductLibData data = new ProductLibData();
        static string dataPath = "data/product/product_lib.json";

        static object lockData = new object();

        public static void Init()
        {
            if (File.Exists(dataPath))
            {
                StreamReader sr = new StreamReader(dataPath);
                string json = sr.ReadToEnd();
                sr.Close();
                data = JsonConvert.DeserializeObject<ProductLibData>(json);
                // A file with a zero counter gets one past the highest stored id. Example: ids 3
                // and 7 give 8, and the next new entry gets 9.
                if (data.curId == 0)
                {
                    for (int i = 0; i < data.items.Count; i++)
                        if (data.items[i].id >= data.curId)
                            data.curId = data.items[i].id + 1;
                }
            }
        }
        static void Save()
        {
            StreamWriter sw = new StreamWriter(dataPath, false);
            string json = JsonConvert.SerializeObject(data);
            sw.Write(json);
            sw.Close();
        }

        /// <summary>
        /// items must hold at least four ids; only the first four are compared and copied. Lookup
        /// is a linear scan over every entry.
        /// </summary>
        public static ProductLibItem GetProductLibItem(int[] items)
        {
            lock (lockData)
            {
                for (int i = 0; i < data.items.Count; i++)
                {
                    if (IsEqual(data.items[i].items, items))
                    {
                        return data.items[i];
                    }
                }

                //генерим
                ProductLibItem item = new ProductLibItem();
                data.curId++;
                item.id = data.curId;
                for (int i = 0; i < 4; i++)
                {
                    item.items[i] = items[i];
                }
                // The balances pair the ids as a 2 by 2 grid: rows (0,1) and (2,3), columns (0,2)
                // and (1,3). Their product times 5/16 gives eat. For example, four balances of 2
                // give 16*5/16 = 5, and any zero balance gives 0.
                float b1 = ZProductBalance.GetBalance(items[0], items[1]);
                float b2 = ZProductBalance.GetBalance(items[2], items[3]);
                float b3 = ZProductBalance.GetBalance(items[0], items[2]);
                float b4 = ZProductBalance.GetBalance(items[1], items[3]);
                item.eat = b1 * b2 * b3 * b4 * 5.0f / 16.0f;
                // Genes are summed from all four ingredients only when eat is positive; otherwise
                // the entry keeps default genes.
                if(item.eat>0)
                for (int i = 0; i < 4; i++)
                {
                    item.genes = item.genes + ProductGenes.GetGenes(items[i]);
                }

                data.items.Add(item);
                Save();
                return item;
            }
        }
        static bool IsEqual(int[] i1, int[] i2)
        {
            for (int i = 0; i < 4; i++)
            {
                if (i1[i] != i2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Clears all entries but keeps the counter, so ids issued after a reset never repeat
        /// earlier ones. Init finds no file and loads nothing.
        /// </summary>
        public static void Reset()
        {
            lock (lockData)
            {
                ulong curId = data.curId;
                File.Delete(dataPath);
                data = new ProductLibData();
                Init();
                data.curId = curId;
                Save();
            }
        }
    }
}
