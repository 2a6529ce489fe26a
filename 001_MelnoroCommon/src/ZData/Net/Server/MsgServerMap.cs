using System.Collections.Generic;
using Lidgren.Network;

namespace ZData
{
    // The user's map view moved from oldRect to rect: carries the cells of rect that lie outside oldRect
    // (all of rect when oldRect is empty) and the land owners in rect. Binary, cells written as in MsgServerMapCell.
    public class MsgServerMap : MsgNetServer
    {
        public WRect rect;
        public WRect oldRect;
        public MapCell[,] cells; // [x - rect.x, y - rect.y]; null for cells inside oldRect
        public List<MapUserInfo> users;

        public MsgServerMap() { }

        public MsgServerMap(uint userId, Map map, WRect oldRect, WRect rect, List<MapUserInfo> users) : base(EMsgNetServer.map)
        {
            id = userId;
            this.rect = rect;
            this.oldRect = oldRect;
            this.users = users;
            cells = new MapCell[rect.w, rect.h];
            for (int x = 0; x < rect.w; x++)
            {
                for (int y = 0; y < rect.h; y++)
                {
                    // Cells that oldRect already covers stay null and are not sent.
                    if (!oldRect.Contains(new Vector2w(rect.x + x, rect.y + y))) cells[x, y] = map.Cells[rect.x + x, rect.y + y];
                }
            }
        }

        public override void Write(NetOutgoingMessage outMsg)
        {
            base.Write(outMsg);
            // rect goes before oldRect, and Read takes them in the same order as four Int32 each.
            foreach (WRect r in new[] { rect, oldRect })
            {
                outMsg.Write(r.x);
                outMsg.Write(r.y);
                outMsg.Write(r.w);
                outMsg.Write(r.h);
            }
            // Loops are x outer, y inner, the same as Read. Write skips null cells while Read
            // skips by oldRect.Contains. So cells must be null exactly inside oldRect, as the
            // constructor leaves them.
            for (int x = 0; x < rect.w; x++)
            {
                for (int y = 0; y < rect.h; y++)
                {
                    MapCell cell = cells[x, y];
                    if (cell == null) continue;
                    MsgServerMapCell.WriteCell(outMsg, cell);
                }
            }
            outMsg.Write(users.Count);
            foreach (MapUserInfo u in users)
            {
                // Read takes pos as two Int16 and then user as UInt32, so the written widths must
                // match.
                outMsg.Write(u.pos.x);
                outMsg.Write(u.pos.y);
                outMsg.Write(u.user);
            }
        }

        public override void Read(NetIncomingMessage inMsg)
        {
            rect = new WRect(inMsg.ReadInt32(), inMsg.ReadInt32(), inMsg.ReadInt32(), inMsg.ReadInt32());
            oldRect = new WRect(inMsg.ReadInt32(), inMsg.ReadInt32(), inMsg.ReadInt32(), inMsg.ReadInt32());
            // Cells inside oldRect stay null here too, mirroring the sending side.
            cells = new MapCell[rect.w, rect.h];
            for (int x = 0; x < rect.w; x++)
            {
                for (int y = 0; y < rect.h; y++)
                {
                    // With an empty oldRect nothing is skipped, and every cell of rect is read.
                    if (oldRect.Contains(new Vector2w(rect.x + x, rect.y + y))) continue;
                    cells[x, y] = MsgServerMapCell.ReadCell(inMsg);
                }
            }
            // A zero count gives an empty list, never null.
            users = new List<MapUserInfo>();
            int count = inMsg.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                MapUserInfo u = new MapUserInfo();
                u.pos = new Vector2w(inMsg.ReadInt16(), inMsg.ReadInt16());
                u.user = inMsg.ReadUInt32();
                users.Add(u);
            }
        }
    }
}
