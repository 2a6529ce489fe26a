using System.IO;
using Newtonsoft.Json;

namespace ZData
{
    // A furnace-like machine: its recipes are the crafts whose workbench is the machine type's name
    // ("furnace", ...) and whose one resource is the material. Each run burns one fuel item (an item with energy)
    // and takes the craft's time.
    public class Machine
    {
        public MachineType machineType;
        public Item itemMaterial;
        public Item itemFuel;
        public Item itemProduct;
        public int recipe = -1;  // the running craft (its item id), -1 when idle
        public double timeEnd;   // when the running craft is done
        [JsonIgnore] public uint connectUserId; // the user who has the machine open

        // Finishes the running craft into the product slot or starts the next one. isDmg: the machine made
        // something (wear). Returns whether the slots changed.
        public bool Update(double time, ref bool isDmg)
        {
            // A running craft blocks starting another. It ends only when its time has passed and
            // the product slot has room, so a full slot stalls the machine.
            if (recipe != -1)
            {
                CraftInfoItem done = GameData.craftInfo[recipe];
                if (time < timeEnd || !IsProductRoom(done)) return false;
                // A new product stack expires at the call time plus the item's life. Adding to an
                // existing stack keeps that stack's expiry.
                if (itemProduct == null) itemProduct = new Item(done.uid, done.count, time + GameData.itemInfo[done.uid].Life());
                else itemProduct.count += done.count;
                recipe = -1;
                // Set only when a craft finishes, not when one starts.
                isDmg = true;
                return true;
            }

            // Starting needs both slots filled and a fuel item with positive energy.
            if (itemMaterial == null || itemFuel == null || GameData.itemInfo[itemFuel.type].energy <= 0) return false;
            string workbench = machineType.ToString();
            // The first matching craft in list order wins. It needs enough material for one run.
            CraftInfoItem craft = GameData.craftInfo.items.Find(f => f.workbench == workbench && f.res.Count == 1
                && GameData.itemInfo[f.res[0].id].id == itemMaterial.type && itemMaterial.count >= f.res[0].count);
            if (craft == null || !IsProductRoom(craft)) return false;

            // Material and one fuel item are paid at the start. For example, 5 material with a
            // cost of 2 leaves 3. A slot emptied to zero becomes null.
            itemMaterial.count -= craft.res[0].count;
            if (itemMaterial.count <= 0) itemMaterial = null;
            itemFuel.count--;
            if (itemFuel.count <= 0) itemFuel = null;
            recipe = craft.uid;
            timeEnd = time + craft.time;
            return true;
        }

        bool IsProductRoom(CraftInfoItem craft)
        {
            // Room means an empty slot, or the same item with stack space left. With 60 held, 5
            // made and a stack of 64, there is no room.
            return itemProduct == null
                || (itemProduct.type == craft.uid && itemProduct.count + craft.count <= GameData.itemInfo[craft.uid].stack);
        }

        /// <summary>
        /// The field order here must match Read exactly.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write((int)machineType);
            writer.Write(recipe);
            writer.Write(timeEnd);
            Write(writer, itemMaterial);
            Write(writer, itemFuel);
            Write(writer, itemProduct);
        }

        public void Read(BinaryReader reader, int version)
        {
            machineType = (MachineType)reader.ReadInt32();
            recipe = reader.ReadInt32();
            timeEnd = reader.ReadDouble();
            itemMaterial = ReadItem(reader);
            itemFuel = ReadItem(reader);
            itemProduct = ReadItem(reader);
        }

        static void Write(BinaryWriter writer, Item item)
        {
            // A bool flag comes before each slot, so null slots read back as null.
            writer.Write(item != null);
            if (item != null) item.Write(writer);
        }

        static Item ReadItem(BinaryReader reader)
        {
            if (!reader.ReadBoolean()) return null;
            Item item = new Item();
            item.Read(reader);
            return item;
        }
    }
}
