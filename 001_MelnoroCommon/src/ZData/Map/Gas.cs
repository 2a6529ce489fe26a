namespace ZData
{
    public class Gas
    {
        public int type;
        public double time; // server time when it clears
    }
}
