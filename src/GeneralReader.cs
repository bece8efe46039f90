/*
 * Keeps one card reader's status flags and a queue of pending commands behind a single-count
 * semaphore. GetStatus takes that semaphore and copies the flags into a reader status struct as
 * one consistent snapshot.
 */
namespace TelroLia
{
    public class GeneralReader
    {
        public enum keyType
        {
            KEYTYPE_CLEAR = 0,
            KEYTYPE_MINIMAL_ENCRYPTION = 1,
            KEYTYPE_TRIPLE_DES_ENCRYPTION = 2     //3 is the soft keys
        }

        /// <summary>
        /// A semaphore with count 1 acts as a mutex over the status fields. The snapshot is only
        /// consistent if code that changes those fields also holds it.
        /// </summary>
        public System.Threading.Semaphore StatusLock;

        public int exists;

        public int PrinterIdle;

        public int PrinterError;

        public int PrinterPaperOut;

        public int PrinterPaperLow;

        public int KeyEntryType;

        public int KeyEntryEcho;

        public int CustomerMadeSelection;

        public int LoggedOn;

        public int readerid;

        public string startupKeyConfig;

        public System.Collections.Generic.Queue<GeneralReaderCommand> commands;

        /// <summary>
        /// All flags start at 0 and the command queue starts empty.
        /// </summary>
        public GeneralReader(int readerid)
        {
            this.readerid = readerid;
            this.StatusLock = new System.Threading.Semaphore(1, 1);
            this.exists = 0;
            this.PrinterIdle = 0;
            this.PrinterError = 0;
            this.PrinterPaperOut = 0;
            this.PrinterPaperLow = 0;
            this.KeyEntryType = 0;
            this.KeyEntryEcho = 0;
            this.CustomerMadeSelection = 0;
            this.LoggedOn = 0;
            this.startupKeyConfig = "";
            this.commands = new System.Collections.Generic.Queue<GeneralReaderCommand>();
        }

        public ReaderChannel.reader_status_struct GetStatus() //Get status of the reader then puts it in a struct. 
        {
            ReaderChannel.reader_status_struct status = new ReaderChannel.reader_status_struct();

            this.StatusLock.WaitOne();
            // Each int is cast to byte, so in the default unchecked context a value above 255
            // keeps only its low 8 bits.
            status.customer_made_selection = (byte)this.CustomerMadeSelection; // sets the struct contents from the individual value of the classes.
            status.reader_exists = (byte)this.exists;
            status.key_entry_echo = (byte)this.KeyEntryEcho;
            status.key_entry_type = (byte)this.KeyEntryType;
            status.logged_on = (byte)this.LoggedOn;
            status.printer_error = (byte)this.PrinterError;
            status.printer_idle = (byte)this.PrinterIdle;
            status.printer_paper_low = (byte)this.PrinterPaperLow;
            status.printer_paper_out = (byte)this.PrinterPaperOut;
            // Release must follow every WaitOne. Otherwise the next caller blocks forever.
            this.StatusLock.Release();
            return status;
        }

    }
}
