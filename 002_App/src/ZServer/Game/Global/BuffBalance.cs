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
		[JsonIgnore]
		public Dictionary<int, BuffMaterial> balance = new Dictionary<int, BuffMaterial>();
	}
	public static class BuffBalance
	{
		private static Random rnd;
		public static void Init()
		{
			rnd = new Random (DateTime.Now.Millisecond);
			if (File.Exists (dataPath)) {
				StreamReader reader = new StreamReader (dataPath);
				string text = reader.ReadToEnd ();
				reader.Close ();
				data = JsonConvert.DeserializeObject<BuffBalanceData> (text);
			} else {
				for (int i = 0; i < GameData.itemInfo.items.Count; i++) {
					if (GameData.itemInfo.items [i].isBuff) {
						BuffMaterial cell = new BuffMaterial ();
						cell.id = GameData.itemInfo.items [i].name;
						cell.uid = GameData.itemInfo.items [i].id;
						cell.CreateAllState (rnd);
						data.items.Add (cell);
					}
				}
				Save ();
			}
			foreach (var i in data.items) {
				i.uid = GameData.itemInfo.dicItemsStr [i.id].id;
				data.balance.Add (i.uid, i);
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
				if (!data.balance.ContainsKey (itemId)) {
					BuffMaterial cell = new BuffMaterial ();
					cell.id = GameData.itemInfo[itemId].name;
					cell.uid = GameData.itemInfo[itemId].id;
					cell.CreateAllState (rnd);
					data.items.Add (cell);
					data.balance.Add (cell.uid, cell);
					Save ();
					return cell;
				}
				return data.balance [itemId];
			}
		}

		public static List<BuffMaterial> GetMaterialList(int[] itemId)
		{
			lock (lockData) {
				List<BuffMaterial> list = new List<BuffMaterial> ();
				for (int i = 0; i < itemId.Length; i++) {
					
					if (!data.balance.ContainsKey (itemId [i])) {
						BuffMaterial cell = new BuffMaterial ();
						cell.id = GameData.itemInfo[itemId [i]].name;
						cell.uid = GameData.itemInfo[itemId [i]].id;
						cell.CreateAllState (rnd);
						data.items.Add (cell);
						data.balance.Add (cell.uid, cell);
						Save ();
						list.Add (cell);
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
				File.Delete (dataPath);
				data = new BuffBalanceData ();
				Init ();
			}
		}
	}
}
