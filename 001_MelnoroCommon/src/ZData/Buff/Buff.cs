namespace ZData
{
    // A buff on a unit until time (server time): val multiplies the state (adds for accuracy).
    public class Buff
    {
        public BuffType state;
        public float val;
        public double time;
    }
}
