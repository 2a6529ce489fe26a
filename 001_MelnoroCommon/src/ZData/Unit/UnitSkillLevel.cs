/*
 * Holds a skill level per parameter type; Write and Read handle two ints in a fixed order.
 */
using System.IO;

namespace ZData
{
    public class UnitSkillLevel
    {
        public UnitParamType type;
        public int val;

        public void Write(BinaryWriter writer)
        {
            writer.Write((int)type);
            writer.Write(val);
        }

        public void Read(BinaryReader reader)
        {
            type = (UnitParamType)reader.ReadInt32();
            val = reader.ReadInt32();
        }
    }
}
