/*
 * Holds one product price change with the time it takes effect and a fuel mode.
 */
using System;

namespace TelroLia
{
    public class ScheduledPriceChange
    {
        public int ID { get; set; }  //LiteDB uses this....
        public DateTime effectivetime { get; set; }
        public string productno { get; set; }
        public decimal price { get; set; }
        public string fuelmode { get; set; }  //1 = cash

        public ScheduledPriceChange()
        {

        }
    }
}
