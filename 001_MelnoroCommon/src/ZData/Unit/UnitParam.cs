/*
 * Holds a float unit parameter with its current value and maximum, stored as binary.
 */
using System.IO;

namespace ZData
{
    public class UnitParam
    {
        public UnitParamType type;
        public float val;
        public float valMax;

        public void Write(BinaryWriter writer)
        {
            writer.Write((int)type);
            writer.Write(val);
            writer.Write(valMax);
        }

        /// <summary>
        /// Reads the fields in Write's order: the type as an int, then val and valMax as singles.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            type = (UnitParamType)reader.ReadInt32();
            val = reader.ReadSingle();
            valMax = reader.ReadSingle();
        }
    }
}
