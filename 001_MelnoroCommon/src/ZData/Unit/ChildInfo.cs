/*
 * Holds the species and gender of a carried child and writes or reads both as binary, in the same
 * order.
 */
using System.IO;

namespace ZData
{
    // A child a female bot carries until birth.
    public class ChildInfo
    {
        public uint speciesId;
        public int gender;

        public void Write(BinaryWriter writer)
        {
            writer.Write(speciesId);
            writer.Write(gender);
        }

        public void Read(BinaryReader reader)
        {
            speciesId = reader.ReadUInt32();
            gender = reader.ReadInt32();
        }
    }
}
