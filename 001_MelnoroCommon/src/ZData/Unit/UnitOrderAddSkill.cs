using System.IO;

namespace ZData
{
    // A skill point spent at a level: taken back when the unit loses that level.
    public class UnitOrderAddSkill
    {
        public UnitParamType type;
        public long level;

        public void Write(BinaryWriter writer)
        {
            writer.Write((int)type);
            writer.Write(level);
        }

        public void Read(BinaryReader reader)
        {
            type = (UnitParamType)reader.ReadInt32();
            level = reader.ReadInt64();
        }
    }
}
