namespace ZData
{
    // Map counters recounted on load.
    public class MapInfoLocal
    {
        public float landscaping;
        public int infection;
    }
}
