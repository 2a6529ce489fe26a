/*
 * Assigns a randomly generated GroupGenes to each item id and keeps the assignment in a JSON file,
 * so an item keeps the same genes across restarts. On first run Init generates genes for every
 * item marked isProduct and saves; otherwise it loads the file. In both cases it then rebuilds the
 * dicItems index. GetGenes fills in unknown ids lazily, and Reset discards everything and
 * regenerates.
 */
using System.Collections.Generic;
using System;
using ZData;
using System.IO;
using Newtonsoft.Json;

namespace ZServer.Game.Global
{
    public class ProductGenesItem
    {
        public int id;
        public GroupGenes genes;
    }
    public class ProductGenesData
    {
        public List<ProductGenesItem> items = new List<ProductGenesItem>();
        /// <summary>
        /// Not serialized; rebuilt from items at the end of Init, so a repeated id in items makes
        /// Init throw.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, GroupGenes> dicItems = new Dictionary<int, GroupGenes>();
    }

    public static class ProductGenes
    {
        static ProductGenesData data = new ProductGenesData();
        static string dataPath = "data/product/product_genes.json";
        static Random rnd;

        static object lockData = new object();

        public static void Init()
        {
            // Seeded from the current millisecond, so genes generated in different runs differ.
            rnd = new Random(DateTime.Now.Millisecond);
            if (File.Exists(dataPath))
            {
                StreamReader sr = new StreamReader(dataPath);
                string json = sr.ReadToEnd();
                sr.Close();
                data = JsonConvert.DeserializeObject<ProductGenesData>(json);
            }
            else
            {
                for (int i = 0; i < GameData.itemInfo.items.Count; i++)
                {
                    if (GameData.itemInfo.items[i].isProduct)
                    {
                        GroupGenes genes = new GroupGenes();
                        genes.Generate(rnd);
                        ProductGenesItem item = new ProductGenesItem() { id = GameData.itemInfo.items[i].id, genes = genes };
                        data.items.Add(item);
                    }
                }
                Save();
            }
            foreach (var item in data.items)
            {
                data.dicItems.Add(item.id, item.genes);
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
        /// An unknown id gets fresh genes that are saved at once, so later calls return the same
        /// object.
        /// </summary>
        public static GroupGenes GetGenes(int itemId)
        {
            lock (lockData)
            {
                if (!data.dicItems.ContainsKey(itemId))
                {
                    GroupGenes genes = new GroupGenes();
                    genes.Generate(rnd);
                    ProductGenesItem item = new ProductGenesItem() { id = itemId, genes = genes };
                    data.items.Add(item);
                    data.dicItems.Add(item.id, item.genes);
                    Save();
                }
                return data.dicItems[itemId];
            }
        }

        /// <summary>
        /// Deleting the file sends Init down the generate path, giving new genes for every product
        /// item; the Random is recreated too.
        /// </summary>
        public static void Reset()
        {
            lock (lockData)
            {
                File.Delete(dataPath);
                data = new ProductGenesData();
                Init();
            }
        }
    }
}
