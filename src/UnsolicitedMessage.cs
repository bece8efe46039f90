/*
 * Pairs message text with an integer tid, both set once by the constructor.
 */
namespace TelroLia
{
    public class UnsolicitedMessage
    {
        public string message;
        public int tid;

        public UnsolicitedMessage(string message, int tid)
        {
            this.message = message;
            this.tid = tid;
        }
    }
}
