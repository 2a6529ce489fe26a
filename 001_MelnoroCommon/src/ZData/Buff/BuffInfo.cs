namespace ZData
{
    // One effect of a mixture: health/energy add val at once, accuracy adds val, the others multiply by val.
    public class BuffInfo
    {
        public BuffType state;
        public float val;
    }
}
