namespace ZData
{
    // How rich a space object is in an ore block type.
    public class SpaceObjectResource
    {
        public int type;
        public float val;
    }
}
