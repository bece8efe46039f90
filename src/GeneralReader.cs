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

        public System.Collections.Generic.Queue<TelroLia.GeneralReaderCommand> commands;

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
            this.commands = new System.Collections.Generic.Queue<TelroLia.GeneralReaderCommand>();
        }

        public TelroLia.ReaderChannel.reader_status_struct GetStatus() //Get status of the reader then puts it in a struct. 
        {
            TelroLia.ReaderChannel.reader_status_struct reader_status_struct2 = default(TelroLia.ReaderChannel.reader_status_struct);

            this.StatusLock.WaitOne();
            reader_status_struct2.customer_made_selection = (byte)this.CustomerMadeSelection; // sets the struct contents from the individual value of the classes.
            reader_status_struct2.reader_exists = (byte)this.exists;
            reader_status_struct2.key_entry_echo = (byte)this.KeyEntryEcho;
            reader_status_struct2.key_entry_type = (byte)this.KeyEntryType;
            reader_status_struct2.logged_on = (byte)this.LoggedOn;
            reader_status_struct2.printer_error = (byte)this.PrinterError;
            reader_status_struct2.printer_idle = (byte)this.PrinterIdle;
            reader_status_struct2.printer_paper_low = (byte)this.PrinterPaperLow;
            reader_status_struct2.printer_paper_out = (byte)this.PrinterPaperOut;
            this.StatusLock.Release();
            return reader_status_struct2;
        }

    }
}
