/*
 * Sends a delta update of a single map cell in binary: Write puts the position and then the cell,
 * and Read rebuilds both. WriteCell and ReadCell are static, so the cell layout can be shared.
 * Each optional part goes as a presence flag, followed by its data only when the flag is true.
 * Both methods must therefore keep the same order: ground, block, grass, box, ground inventory,
 * energy, gas.
 */
using Lidgren.Network;

namespace ZData
{
    /// <summary>
    /// Сообщение delta-обновления ячейки.
    /// </summary>
    public class MsgServerMapCell : MsgNetServer
    {
        public Vector2w pos;
        public MapCell cell;

        public MsgServerMapCell() { }

        public MsgServerMapCell(uint userId, Vector2w pos, MapCell cell) : base(EMsgNetServer.mapCell)
        {
            id = userId;
            this.pos = pos;
            this.cell = cell;
        }

        public override void Write(NetOutgoingMessage outMsg)
        {
            base.Write(outMsg);
            outMsg.Write(pos.x);
            outMsg.Write(pos.y);
            WriteCell(outMsg, cell);
        }

        // a cell as the client gets it (MsgServerMap writes its cells the same way)
        public static void WriteCell(NetOutgoingMessage outMsg, MapCell cell)
        {
            // A cell with only a block and energy 2.5 is written as the ground byte, true, the
            // block data, false, false, false, then 2.5 and false.
            outMsg.Write(cell.Ground);
            outMsg.Write(cell.Block != null);
            if (cell.Block != null) { cell.Block.Write(outMsg, true); }
            outMsg.Write(cell.Grass != null);
            if (cell.Grass != null) { cell.Grass.Write(outMsg, true); }
            outMsg.Write(cell.Box != null);
            if (cell.Box != null) { cell.Box.Write(outMsg, false); }
            outMsg.Write(cell.groundInventory != null);
            if (cell.groundInventory != null) { cell.groundInventory.Write(outMsg); }
            outMsg.Write(cell.energy);
            outMsg.Write(cell.gas != null);
            // Only the gas type is sent, so the Gas that ReadCell builds carries just that type.
            if (cell.gas != null) { outMsg.Write(cell.gas.type); }
        }

        public override void Read(NetIncomingMessage inMsg)
        {
            // C# evaluates arguments left to right, so x is read before y, matching the order
            // Write used.
            pos = new Vector2w(inMsg.ReadInt16(), inMsg.ReadInt16());
            cell = ReadCell(inMsg);
        }

        public static MapCell ReadCell(NetIncomingMessage inMsg)
        {
            // Parts whose flag is false stay at the new MapCell's defaults.
            MapCell cell = new MapCell();
            cell.Ground = inMsg.ReadByte();
            bool nextBlock = inMsg.ReadBoolean();
            if (nextBlock)
            {
                cell.Block = new Block();
                cell.Block.Read(inMsg);
            }
            bool nextGrass = inMsg.ReadBoolean();
            if (nextGrass)
            {
                cell.Grass = new Block();
                cell.Grass.Read(inMsg);
            }
            bool nextBox = inMsg.ReadBoolean();
            if (nextBox)
            {
                cell.Box = new Block();
                cell.Box.Read(inMsg);
            }
            bool nextInventory = inMsg.ReadBoolean();
            if (nextInventory)
            {
                cell.groundInventory = new Inventory();
                cell.groundInventory.Read(inMsg);
            }
            cell.energy = inMsg.ReadSingle();
            bool nextGas = inMsg.ReadBoolean();
            if (nextGas)
            {
                cell.gas = new Gas();
                cell.gas.type = inMsg.ReadInt32();
            }
            return cell;
        }
    }
}
