/*
 * Holds a respawn map id and cell position; GameUtil writes and reads the position.
 */
using System.IO;

namespace ZData
{
    public class UnitRespawnPoint
    {
        public uint mapId;
        public Vector2w pos;

        public void Write(BinaryWriter writer)
        {
            writer.Write(mapId);
            GameUtil.WriteVector2w(writer, pos);
        }

        /// <summary>
        /// Must read the map id first and then the position, matching Write.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            mapId = reader.ReadUInt32();
            pos = GameUtil.ReadVector2w(reader);
        }
    }
}
