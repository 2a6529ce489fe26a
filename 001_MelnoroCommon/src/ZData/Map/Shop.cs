/*
 * Keeps a shop's items for sale together with their prices and its payment storage, and saves them
 * as binary. inventory and price are parallel lists, and entry i of each is written together, so
 * Write needs price to have at least as many entries as inventory. Read appends to the existing
 * lists rather than replacing them, so it expects a fresh Shop like the one Block.Read creates.
 */
using System.Collections.Generic;
using System.IO;

namespace ZData
{
    // A trade block's shop: inventory[i] is for sale at price[i]; storage takes the payments.
    public class Shop
    {
        public int countUse;
        public List<Item> inventory = new List<Item>();
        public List<ShopCost> price = new List<ShopCost>();
        public Inventory storage;

        public void Write(BinaryWriter writer)
        {
            writer.Write(countUse);
            writer.Write(inventory.Count);
            // Each item is followed by its price's item id and count, so Read rebuilds both lists
            // in step.
            for (int i = 0; i < inventory.Count; i++)
            {
                inventory[i].Write(writer);
                writer.Write(price[i].itemId);
                writer.Write(price[i].count);
            }
            writer.Write(storage != null);
            if (storage != null) storage.Write(writer);
        }

        public void Read(BinaryReader reader, int version)
        {
            countUse = reader.ReadInt32();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Item item = new Item();
                item.Read(reader);
                inventory.Add(item);
                price.Add(new ShopCost { itemId = reader.ReadInt32(), count = reader.ReadInt32() });
            }
            if (reader.ReadBoolean())
            {
                storage = new Inventory();
                storage.Read(reader, version);
            }
        }
    }
}
