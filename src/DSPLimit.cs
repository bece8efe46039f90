using LiteDB;
using System.Management;

namespace TelroLia
{
    public class DSPLimit
    {
        public int ID { get; set; }  //LiteDB uses this....
        public int productno { get; set; }
        public int modeno { get; set; }
        public int dispenserid { get; set; }
        public decimal maxtransamount { get; set; }
        public decimal maxtransvolume { get; set; }
        public bool informed { get; set; }   //either doesn't exist, or is false if un-informed.
    }
}
