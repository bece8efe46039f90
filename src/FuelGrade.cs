namespace TelroLia
{
    public class FuelGrade
    {
        public char grade;
        public decimal[] cashprice = new decimal[10];   //indexed by tier level
        public decimal[] creditprice = new decimal[10];
        public bool[] changed = new bool[100];          //one flag per dispenser channel
        public int blend;

        public FuelGrade()
        {

        }
    }
}
