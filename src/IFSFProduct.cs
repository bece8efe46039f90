/*
 * Holds a product number and name as strings, set together by the two-argument constructor or left
 * unset.
 */
namespace TelroLia
{
    public class IFSFProduct
    {
        public string productno { get; set; }
        public string productname { get; set; }

        public IFSFProduct(string no, string name)
        {
            productno = no;
            productname = name;
        }

        public IFSFProduct()
        {

        }
    }
}
