/*
 * Produces a cyclic integer sequence that starts at min and wraps back after max.
 */
namespace TelroLia
{
    public class SeqNumber
    {
        private int min;
        private int max;
        public int CurValue;

        public SeqNumber(int min, int max)
        {
            this.min = min;
            this.max = max;
            this.CurValue = min;
        }

        public void Increase()
        {
            // With min 1 and max 3 it yields 1, 2, 3, 1; any value at or above max resets to min.
            CurValue = (CurValue >= max) ? min : CurValue + 1;
        }
    }
}
