/*
 * Holds one IFSF mode as a number and a name, both kept as strings from configuration attributes.
 */
namespace TelroLia
{
    public class IFSFMode
    {
        public string modeno { get; set; }
        public string modename { get; set; }

        public IFSFMode(string no, string name)
        {
            modeno = no;
            modename = name;
        }

        public IFSFMode()
        {

        }
    }
}
