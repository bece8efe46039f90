namespace TelroLia
{
    public class PriceSignProduct
    {
        public string product { get; set; }
        public int position { get; set; } = 0;
        public string label { get; set; }
        public bool enabled { get; set; } = false;
        public int fuelmode { get; set; } = 1;
        
        // this to backfill the decimal value for the "get" feature (below)
        decimal _price = 0;

        public decimal price {
            get {return _price;}
            set {_price = value;}
        }

    }
}
