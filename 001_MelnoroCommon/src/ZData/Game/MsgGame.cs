using System;
using System.IO;

namespace ZData
{
    // Message between the server threads (game manager, games, database).
    public class MsgGame
    {
        public EMsgGame Type;
        public uint Id;
        public uint MapId;

        public MsgGame(EMsgGame type, uint id, uint mapId)
        {
            Type = type;
            Id = id;
            MapId = mapId;
        }

        // Serialises on the sender's thread: [int GameConst.mapVersion][data]
        public static byte[] ToBytes(Action<BinaryWriter> write)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                // The version comes first so a reader knows the format before it reads the data.
                writer.Write(GameConst.mapVersion);
                write(writer);
                // Flushes before ToArray so no bytes still held by the writer are left out.
                writer.Flush();
                return ms.ToArray();
            }
        }
    }
}
