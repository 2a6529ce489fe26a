/*
 * Holds a long unit parameter with its current value and maximum, stored as binary.
 */
using System.IO;

namespace ZData
{
    public class UnitParamLong
    {
        public UnitParamTypeLong type;
        public long val;
        public long valMax;

        public void Write(BinaryWriter writer)
        {
            writer.Write((int)type);
            writer.Write(val);
            writer.Write(valMax);
        }

        /// <summary>
        /// Reads the fields in Write's order: the type as an int, then val and valMax as 64-bit
        /// integers.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            type = (UnitParamTypeLong)reader.ReadInt32();
            val = reader.ReadInt64();
            valMax = reader.ReadInt64();
        }
    }
}
