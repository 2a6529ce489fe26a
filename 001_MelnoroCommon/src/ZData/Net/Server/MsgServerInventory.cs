/*
 * Carries a whole inventory, with its type and map position, to a client in a hand-written binary
 * form rather than JSON. The constructor fills the fields, and Write and Read lay them out in one
 * fixed order.
 */
using Lidgren.Network;

namespace ZData
{
    /// <summary>
    /// Сообщение с данными инвентаря.
    /// </summary>
    public class MsgServerInventory : MsgNetServer
    {
        public Inventory inventory;
        public InventoryType inventoryType;
        public Vector2w pos;

        public MsgServerInventory() { }

        public MsgServerInventory(uint userId, Inventory inventory, InventoryType inventoryType, Vector2w pos) : base(EMsgNetServer.inventory)
        {
            id = userId;
            this.inventory = inventory;
            // A null inventory becomes an empty one, so Write can always serialize it.
            if (this.inventory == null) this.inventory = new Inventory();
            this.inventoryType = inventoryType;
            this.pos = pos;
        }

        public override void Write(NetOutgoingMessage outMsg)
        {
            base.Write(outMsg);
            outMsg.Write((int)inventoryType);
            outMsg.Write(pos.x);
            outMsg.Write(pos.y);
            inventory.Write(outMsg);
        }
        public override void Read(NetIncomingMessage inMsg)
        {
            // Reads back in the order Write uses after its base part: type as int, then x and y as
            // 16-bit integers, then the inventory.
            inventoryType = (InventoryType)inMsg.ReadInt32();
            pos = new Vector2w();
            pos.x = inMsg.ReadInt16();
            pos.y = inMsg.ReadInt16();
            inventory = new Inventory();
            inventory.Read(inMsg);
        }
    }
}
