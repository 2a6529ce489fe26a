/*
 * Tells a client that one item goes into one slot of an inventory, found by type and position, so
 * a single change needs no full inventory message. The constructor snapshots every field as json.
 */
using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение с добавкой итема в инвентарь. Не надо делать лишние сообщения.
    /// </summary>
    public class MsgServerInventoryAddItem : MsgNetServer
    {
        public int index;
        public Item item;
        public InventoryType inventoryType;
        public Vector2w pos;

        public MsgServerInventoryAddItem() { }

        public MsgServerInventoryAddItem(uint userId, int index, Item item, InventoryType inventoryType, Vector2w pos) : base(EMsgNetServer.inventoryAddItem)
        {
            id = userId;
            this.index = index;
            this.item = item;
            this.inventoryType = inventoryType;
            this.pos = pos;
            json = JsonConvert.SerializeObject(this);
        }
    }
}
