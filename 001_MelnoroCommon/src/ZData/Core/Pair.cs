/*
 * Two small value holders: Pair keeps two ints and PairF two floats, each in public fields set by
 * a two-argument constructor or left at zero by the empty one.
 */
namespace ZData
{
    public class Pair
    {
        public int value1;
        public int value2;
        public Pair()
        {
            
        }
        public Pair(int value1, int value2)
        {
            this.value1 = value1;
            this.value2 = value2;
        }
    }

    public class PairF
    {
        public float value1;
        public float value2;
        public PairF()
        {

        }
        public PairF(float value1, float value2)
        {
            this.value1 = value1;
            this.value2 = value2;
        }
        /// <summary>
        /// Copies both floats into a new PairF, so later writes to either instance leave the other
        /// unchanged.
        /// </summary>
        public PairF(PairF val)
        {
            this.value1 = val.value1;
            this.value2 = val.value2;
        }



    }

   
}
