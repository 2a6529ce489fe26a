using System.IO;

namespace ZData
{
    // How a unit looks: color, view.value1 the body, view.value2 the clothes.
    public class UnitViewInfo
    {
        public int color;
        public Pair view = new Pair();

        public void Write(BinaryWriter writer)
        {
            writer.Write(color);
            writer.Write(view.value1);
            writer.Write(view.value2);
        }

        public void Read(BinaryReader reader)
        {
            color = reader.ReadInt32();
            view = new Pair(reader.ReadInt32(), reader.ReadInt32());
        }
    }
}
