/*
 * Stores a library of buff recipes and four shared slots as JSON at dataPath. Init loads the file
 * or, when it is missing, creates the slots. GetProductLibItem returns the stored recipe matching
 * a material list, or builds, numbers and saves a new one, all under lockData. Reset rebuilds
 * everything but keeps the id counter.
 */
using System;
using System.Collections.Generic;
using ZData;
using Newtonsoft.Json;
using System.IO;

namespace ZServer.Game.Global
{
	public class BuffProductData
	{
		public ulong curId;
		public List<BuffRecipe> items = new List<BuffRecipe> ();
		public List<BuffSlot> slots = new List<BuffSlot>();
	}
	public static class BuffProduct
	{
		private static Random rnd;
		public static void Init()
		{
			rnd = new Random (DateTime.Now.Millisecond);
			if (File.Exists (dataPath)) {
				StreamReader reader = new StreamReader (dataPath);
				string text = reader.ReadToEnd ();
				reader.Close ();
				data = JsonConvert.DeserializeObject<BuffProductData> (text);
				// A file without curId gets the highest stored recipe id plus one; for ids 3 and 7
				// it becomes 8, so the next new recipe gets 9.
				if (data.curId == 0) {
					for (int i = 0; i < data.items.Count; i++) {
						if(data.items[i].id >= data.curId)
							data.curId = data.items [i].id + 1;
					}
				}

			} else {
				data.slots = new List<BuffSlot> ();
				// Four slots are created, and each gets GetSlotItem called once per BuffType
				// value.
				for (int i = 0; i < 4; i++) {
					BuffSlot slot = new BuffSlot ();
					Array types = Enum.GetValues(typeof(BuffType));
					foreach (var v in types) {
						BuffType type = (BuffType)v;
						slot.GetSlotItem (type, rnd);
					}
					data.slots.Add (slot);
				}
				Save ();
			}
		}

		static object lockData = new object ();

		private static void Save()
		{
			StreamWriter writer = new StreamWriter (dataPath, false);
			string text = JsonConvert.SerializeObject (data);
			writer.Write (text);
			writer.Close ();
		}

		static BuffProductData data = new BuffProductData();
		static string dataPath = "data/product/buff_lib.json";

		public static BuffRecipe GetProductLibItem(List<BuffMaterial> items)
		{
			lock (lockData) {
				for (int i = 0; i < data.items.Count; i++) {
					if (IsEqual (data.items [i].Materials, items)) {
						return data.items [i];
					}
				}
				BuffRecipe recipe = new BuffRecipe (items);
				// Ids are taken by pre-increment, so the first recipe in a fresh library gets 1.
				data.curId++;
				recipe.id = data.curId;
				recipe.Calc (rnd, data.slots, items);
				data.items.Add (recipe);
				Save ();
				return recipe;
			}
		}

		public static void Reset()
		{
			lock(lockData){
				ulong id = data.curId;
				File.Delete (dataPath);
				data = new BuffProductData ();
				Init ();
				// Restoring the counter after Init makes new recipe ids continue after the ones
				// issued before the reset.
				data.curId = id;
				Save ();
			}
		}
		/// <summary>
		/// Compares uids by position over indexes 0 to 3 only, so both lists need at least four
		/// entries, and any later entries are ignored.
		/// </summary>
		static bool IsEqual(List<int> i1, List<BuffMaterial> i2)
		{
			for (int i = 0; i < 4; i++) {
				if (i1[i] != i2[i].uid)
					return false;
			}
			return true;
		}
	}
}
