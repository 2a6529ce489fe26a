/*
 * Keeps one randomized BuffMaterial per buff item, persisted as JSON at dataPath. Init either
 * loads that file or, when it is missing, builds a material for every item flagged isBuff and
 * saves it. It then rebuilds the id-keyed balance map from the loaded list. GetMaterial and
 * GetMaterialList share that map under lockData, creating and saving any material not yet known,
 * and Reset wipes the file and reruns Init.
 */
using System;
using System.Collections.Generic;
using ZData;
using Newtonsoft.Json;
using System.IO;

namespace ZServer.Game.Global
{
	public class BuffBalanceData
	{
		public List<BuffMaterial> items = new List<BuffMaterial>();
		/// <summary>
		/// Not serialized; Init refills it from items after every load or generation.
		/// </summary>
		[JsonIgnore]
		public Dictionary<int, BuffMaterial> balance = new Dictionary<int, BuffMaterial>();
	}
	public static class BuffBalance
	{
		private static Random rnd;
		public static void Init()
		{
			// The seed is the current millisecond, so it only takes values 0 to 999.
			rnd = new Random (DateTime.Now.Millisecond);
			if (File.Exists (dataPath)) {
				StreamReader reader = new StreamReader (dataPath);
				string text = reader.ReadToEnd ();
				reader.Close ();
				data = JsonConvert.DeserializeObject<BuffBalanceData> (text);
			} else {
				for (int i = 0; i < GameData.itemInfo.items.Count; i++) {
					if (GameData.itemInfo.items [i].isBuff) {
						BuffMaterial material = new BuffMaterial ();
						material.id = GameData.itemInfo.items [i].name;
						material.uid = GameData.itemInfo.items [i].id;
						material.CreateAllState (rnd);
						data.items.Add (material);
					}
				}
				Save ();
			}
			// Each uid is refreshed from the item name through dicItemsStr, so a stored file
			// follows the current item ids; a name missing from dicItemsStr or a repeated uid
			// makes this loop throw.
			foreach (var material in data.items) {
				material.uid = GameData.itemInfo.dicItemsStr [material.id].id;
				data.balance.Add (material.uid, material);
			}
		}

		static BuffBalanceData data = new BuffBalanceData();

		static string dataPath = "data/product/buff_balance.json";

		static object lockData = new object ();

		private static void Save()
		{
			StreamWriter writer = new StreamWriter (dataPath, false);
			string text = JsonConvert.SerializeObject (data);
			writer.Write (text);
			writer.Close ();
		}

		public static BuffMaterial GetMaterial(int itemId)
		{
			lock (lockData) {
				// Unknown ids get a material created on demand; it is added to both items and
				// balance, and the whole file is rewritten.
				if (!data.balance.ContainsKey (itemId)) {
					BuffMaterial material = new BuffMaterial ();
					material.id = GameData.itemInfo[itemId].name;
					material.uid = GameData.itemInfo[itemId].id;
					material.CreateAllState (rnd);
					data.items.Add (material);
					data.balance.Add (material.uid, material);
					Save ();
					return material;
				}
				return data.balance [itemId];
			}
		}

		public static List<BuffMaterial> GetMaterialList(int[] itemId)
		{
			lock (lockData) {
				List<BuffMaterial> list = new List<BuffMaterial> ();
				for (int i = 0; i < itemId.Length; i++) {
					
					// Each missing id is created and saved at once, so a repeated id later in the
					// array reuses the material made for its first occurrence.
					if (!data.balance.ContainsKey (itemId [i])) {
						BuffMaterial material = new BuffMaterial ();
						material.id = GameData.itemInfo[itemId [i]].name;
						material.uid = GameData.itemInfo[itemId [i]].id;
						material.CreateAllState (rnd);
						data.items.Add (material);
						data.balance.Add (material.uid, material);
						Save ();
						list.Add (material);
					} else {
						list.Add (data.balance [itemId [i]]);
					}
				}
				return list;
			}
		}

		public static void Reset()
		{
			lock(lockData){
				// With the file gone, Init takes its generation branch and draws fresh random
				// states for every buff item.
				File.Delete (dataPath);
				data = new BuffBalanceData ();
				Init ();
			}
		}
	}
}
