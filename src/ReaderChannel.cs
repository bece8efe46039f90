/*
 * Models reader and printer status as a nested struct of byte flags; the class itself has no other
 * members.
 */
namespace TelroLia
{
    public class ReaderChannel
    {
        /// <summary>
        /// Every flag is a byte rather than a bool.
        /// </summary>
        public struct reader_status_struct
        {
            public byte customer_made_selection;
            public byte reader_exists;
            public byte key_entry_echo;
            public byte key_entry_type;
            public byte logged_on;
            public byte printer_error;
            public byte printer_idle;
            public byte printer_paper_low;
            public byte printer_paper_out;
        }
    }
}
