/*
 * Manages a list of item stacks with two optional caps, a slot count and a per-stack size, and two
 * equip pointers kept as slot indexes. Adding goes through IsRoom first, so AddItem either places
 * the whole count or changes nothing. Taking out walks slots from the end so removals do not
 * disturb the indexes still to visit. Every removal goes through Remove(int), which shifts or
 * clears the equip indexes to keep them on the same items. Write/Read cover both binary saves and
 * Lidgren messages with the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lidgren.Network;

namespace ZData
{
    // Slots of items. Items of one kind (type, extension, extData) stack up to the item's stack size.
    public class Inventory
    {
        public List<Item> items = new List<Item>();
        public int size;
        public bool isLimit;      // at most size slots
        public bool isLimitStack; // a slot holds at most the item's stack size
        /// <summary>
        /// Index into items, -1 when nothing is equipped; code that removes items must adjust it as
        /// Remove does.
        /// </summary>
        public int equipItem = -1;
        public int equipItemClothes = -1;

        public Item GetItem(int index)
        {
            // Out-of-range indexes, including the -1 of an empty equip slot, give null.
            return index >= 0 && index < items.Count ? items[index] : null;
        }

        public Item GetFirstItem()
        {
            return GetItem(0);
        }

        public Item FindFirstItem(int type)
        {
            return items.Find(f => f.type == type);
        }

        public Item GetEquipItem()
        {
            return GetItem(equipItem);
        }

        public Item GetEquipItemClothes()
        {
            return GetItem(equipItemClothes);
        }

        public void Equip(Item item)
        {
            // IndexOf gives -1 for an item not held here, so equipping a foreign item unequips.
            equipItem = item == null ? -1 : items.IndexOf(item);
        }

        public void EquipClothes(Item item)
        {
            equipItemClothes = item == null ? -1 : items.IndexOf(item);
        }

        public int GetItemCount(int type)
        {
            int count = 0;
            foreach (Item item in items)
                if (item.type == type) count += item.count;
            return count;
        }

        public int GetItemCountQualitative(int type)
        {
            int count = 0;
            foreach (Item item in items)
                if (item.type == type && IsQualitative(item)) count += item.count;
            return count;
        }

        // an undamaged item: what a buyer may pay with
        static bool IsQualitative(Item item)
        {
            // Compares against the full durability of the item's kind in GameData.itemInfo, so any
            // wear excludes the item.
            return item.durability >= GameData.itemInfo[item.type].durability;
        }

        public void Remove(Item item)
        {
            Remove(items.IndexOf(item));
        }

        public void Remove(int index)
        {
            if (index < 0 || index >= items.Count) return;
            items.RemoveAt(index);
            // Keeps the equip index on the same item: equipped 3 becomes 2 after removing slot 1,
            // becomes -1 when slot 3 itself goes, and stays put for a later slot.
            equipItem = equipItem == index ? -1 : equipItem > index ? equipItem - 1 : equipItem;
            equipItemClothes = equipItemClothes == index ? -1 : equipItemClothes > index ? equipItemClothes - 1 : equipItemClothes;
        }

        public void Clear()
        {
            items.Clear();
            equipItem = -1;
            equipItemClothes = -1;
        }

        int GetStack(int type)
        {
            // With the stack cap on, a kind whose data gives 0 still stacks 1; with it off a slot
            // is unbounded.
            return isLimitStack ? Math.Max(1, GameData.itemInfo[type].stack) : int.MaxValue;
        }

        static ulong ExtId(Item item)
        {
            // Items without ext count as ext id 0 in kind checks.
            return item.ext == null ? 0 : item.ext.id;
        }

        static bool IsKind(Item item, int type, ulong extId, ulong extData)
        {
            return item.type == type && ExtId(item) == extId && item.extData == extData;
        }

        // room for count items of a kind: what its stacks lack plus the free slots
        bool IsRoom(int type, int count, ulong extId, ulong extData)
        {
            if (!isLimit) return true;
            int stack = GetStack(type);
            // Counted in long because free slots times an unbounded stack of int.MaxValue would
            // overflow int. Example: size 10, 8 slots used, stack 20, one same-kind stack of 15
            // gives 2*20 + 5 = 45.
            long room = (long)Math.Max(0, size - items.Count) * stack;
            foreach (Item item in items)
                if (IsKind(item, type, extId, extData)) room += Math.Max(0, stack - item.count);
            return room >= count;
        }

        public bool IsAddItem(int type, int count, ulong extId = 0)
        {
            // Checks room only for the kind with extData 0.
            return IsRoom(type, count, extId, 0);
        }

        // All or nothing: tops up the stacks of the item's kind, the rest goes into new slots.
        // Returns the index of the last slot it went to (added: that slot's item), -1 when there is no room.
        public int AddItem(Item item, out Item added)
        {
            added = null;
            if (!IsRoom(item.type, item.count, ExtId(item), item.extData)) return -1;
            int stack = GetStack(item.type);
            int index = -1;
            for (int i = 0; i < items.Count && item.count > 0; i++)
            {
                Item it = items[i];
                // Skips the item itself if it is already in the list, full stacks, and stacks of
                // another kind.
                if (it == item || it.count >= stack || !IsKind(it, item.type, ExtId(item), item.extData)) continue;
                int c = Math.Min(stack - it.count, item.count);
                it.count += c;
                // A merged stack keeps the earlier life, so it expires with its oldest part.
                it.life = Math.Min(it.life, item.life);
                item.count -= c;
                index = i;
                added = it;
            }
            // Overflow becomes copies of a full stack. Example: stack 20, one stack of 15 and 47
            // added: 5 top it up, two copies of 20 follow, and the item itself goes in holding 2.
            while (item.count > stack)
            {
                items.Add(item.Copy(stack));
                item.count -= stack;
            }
            if (item.count > 0)
            {
                // The passed item object itself becomes the last slot, with its count lowered by
                // what went elsewhere, so callers must not treat it as a separate item afterwards.
                items.Add(item);
                index = items.Count - 1;
                added = item;
            }
            // A count of 0 or less places nothing and also returns -1.
            return index;
        }

        public bool AddItem(Item item)
        {
            return AddItem(item, out _) != -1;
        }

        public void DeleteItem(int type, int count)
        {
            // Takes from the last slots first, regardless of ext or extData; if fewer than count
            // are held, all of that type are removed.
            for (int i = items.Count - 1; i >= 0 && count > 0; i--)
            {
                Item item = items[i];
                if (item.type != type) continue;
                int c = Math.Min(item.count, count);
                item.count -= c;
                count -= c;
                if (item.count <= 0) Remove(i);
            }
        }

        // takes the recipe's resources if all are there
        public bool DeleteItemsCraft(CraftInfoItem craft)
        {
            // Every resource is checked before any is taken, so a failing recipe leaves the
            // inventory unchanged.
            foreach (CraftInfoItemRes res in craft.res)
                if (GetItemCount(GameData.itemInfo[res.id].id) < res.count) return false;
            foreach (CraftInfoItemRes res in craft.res)
                DeleteItem(GameData.itemInfo[res.id].id, res.count);
            return true;
        }

        // pays count undamaged items of a type into target
        public void MoveItemsQualitative(Inventory target, int type, int count)
        {
            for (int i = items.Count - 1; i >= 0 && count > 0; i--)
            {
                Item item = items[i];
                if (item.type != type || !IsQualitative(item)) continue;
                int c = Math.Min(item.count, count);
                // Slots paid before a stop stay paid, so the payment can end partial.
                if (!target.AddItem(item.Copy(c))) return; // no room: the rest stays here
                item.count -= c;
                count -= c;
                if (item.count <= 0) Remove(i);
            }
        }

        // removes the items whose life ran out (kinds without a life keep); true if any went
        public bool DeleteOldItems(double time)
        {
            bool deleted = false;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                // Kinds with life 0 never expire; others go once their life time is before time.
                if (GameData.itemInfo[items[i].type].life > 0 && items[i].life < time)
                {
                    Remove(i);
                    deleted = true;
                }
            }
            return deleted;
        }

        public bool SplitItem(int index, int count)
        {
            Item item = GetItem(index);
            // The split count must be strictly between 0 and the slot's count, so neither part is
            // empty.
            if (item == null || count <= 0 || count >= item.count) return false;
            // A split needs a free slot when the slot cap is on; the new part goes to the end.
            if (isLimit && items.Count >= size) return false;
            item.count -= count;
            items.Add(item.Copy(count));
            return true;
        }

        // joins the listed slots that are of the first one's kind
        public bool UnionItems(List<int> indexes)
        {
            List<Item> list = new List<Item>();
            foreach (int index in indexes)
            {
                Item item = GetItem(index);
                // Bad and repeated indexes are dropped; list order follows indexes, so the first
                // listed item sets the kind and is filled first.
                if (item != null && !list.Contains(item)) list.Add(item);
            }
            if (list.Count < 2) return false;
            Item first = list[0];
            // Items of another kind in the selection are left out, not rejected.
            return Union(list.FindAll(f => IsKind(f, first.type, ExtId(first), first.extData)));
        }

        // joins the stacks of each kind
        public bool NormalizeItems()
        {
            bool changed = false;
            List<Item> done = new List<Item>();
            // Loops over a copy because Union removes emptied items from items.
            foreach (Item item in new List<Item>(items))
            {
                if (done.Contains(item)) continue;
                List<Item> kind = items.FindAll(f => IsKind(f, item.type, ExtId(item), item.extData));
                // Marks the whole kind done so each kind is joined once.
                done.AddRange(kind);
                if (Union(kind)) changed = true;
            }
            return changed;
        }

        // pours later stacks into earlier ones up to the stack size; emptied slots go
        bool Union(List<Item> list)
        {
            if (list.Count < 2) return false;
            bool changed = false;
            int stack = GetStack(list[0].type);
            for (int i = 0; i < list.Count; i++)
            {
                // Example: stack 20 with counts 15, 10, 8: the first takes 5 and is full (20, 5,
                // 8), then the second takes all 8 (20, 13, 0) and the empty one is removed.
                for (int j = i + 1; j < list.Count && list[i].count < stack; j++)
                {
                    int c = Math.Min(stack - list[i].count, list[j].count);
                    if (c <= 0) continue;
                    list[i].count += c;
                    list[i].life = Math.Min(list[i].life, list[j].life);
                    list[j].count -= c;
                    changed = true;
                }
            }
            foreach (Item item in list)
                if (item.count <= 0) Remove(item);
            return changed;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(size);
            writer.Write(isLimit);
            writer.Write(isLimitStack);
            writer.Write(equipItem);
            writer.Write(equipItemClothes);
            writer.Write(items.Count);
            foreach (Item item in items) item.Write(writer);
        }

        public void Read(BinaryReader reader, int version)
        {
            size = reader.ReadInt32();
            isLimit = reader.ReadBoolean();
            isLimitStack = reader.ReadBoolean();
            equipItem = reader.ReadInt32();
            equipItemClothes = reader.ReadInt32();
            // Items are replaced, not merged; the equip indexes are taken as stored.
            items = new List<Item>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Item item = new Item();
                item.Read(reader);
                items.Add(item);
            }
        }

        public void Write(NetOutgoingMessage outMsg)
        {
            outMsg.Write(size);
            outMsg.Write(isLimit);
            outMsg.Write(isLimitStack);
            outMsg.Write(equipItem);
            outMsg.Write(equipItemClothes);
            outMsg.Write(items.Count);
            foreach (Item item in items) item.Write(outMsg);
        }

        public void Read(NetIncomingMessage inMsg)
        {
            size = inMsg.ReadInt32();
            isLimit = inMsg.ReadBoolean();
            isLimitStack = inMsg.ReadBoolean();
            equipItem = inMsg.ReadInt32();
            equipItemClothes = inMsg.ReadInt32();
            items = new List<Item>();
            int count = inMsg.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Item item = new Item();
                item.Read(inMsg);
                items.Add(item);
            }
        }
    }
}
