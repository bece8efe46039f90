/*
 * Runs one background thread per price sign channel that drives one sign protocol handler, polls
 * its status every 100 ms and sends queued prices or display settings. Other threads call
 * StorePrices or SetDisplayControl, which write into the shared PSDataPtr data and set bits in
 * CommandFlag. The loop clears a bit before sending, and after any failure it sets all three bits
 * again so setup, prices and display control are all retried. PriceSignInterface passes each
 * function code to the handler picked by the constructor's protocol, and psc_setup_serialport
 * opens a port with the given settings, retrying until it succeeds.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using static TelroLia.General;
using Microsoft.Win32;
using System.Management;

namespace TelroLia
{
    public class PriceSignChannel
    {

        public int channelid;
        private string ComPort;
        private SignProtocols PSProtocol;
        public const int PSD_GET_STATUS = 11;
        public const int PSD_DISPLAY_CTRL = 12;
        public const int PSD_SET_PRICES = 13;
        public const int MAX_PS_DRIVER_BUFFER_LEN = 255;
        const int PS_PRICES_READY = 1;
        const int PS_DISPLAY_CONTROL_READY = 2;
        /// <summary>
        /// Bit values 1, 2 and 4 so the three requests can sit together in CommandFlag and be set
        /// or cleared one at a time.
        /// </summary>
        const int PS_SETUP_PRICESIGN = 4;

        private PSDaktronicsInterface DAKTronicsPtr;
        private PSEverBriteInterface EverBritePtr;
        private PSSkylineInterface SkylinePtr;

        private Thread LoopThread;
        /// <summary>
        /// Shared between caller threads and the loop thread; it is changed only through
        /// Interlocked.Or and Interlocked.And, so a bit set by a caller is not lost when the loop
        /// clears a different one.
        /// </summary>
        int CommandFlag = 0;

        private GeneralPriceSignManager.PriceSignDataStruct PSDataPtr;

        public PriceSignChannel(int channelid, string port, SignProtocols protocol)
        {
            this.channelid = channelid;
            this.ComPort = port;
            this.PSProtocol = protocol;
            PSDataPtr = new GeneralPriceSignManager.PriceSignDataStruct(0);
            LoopThread = new Thread(MainLoop);
            // The protocol handler objects are not built here but on this new thread, inside
            // MainLoop.
            LoopThread.Start();

        }
        void MainLoop()
        {

            try
            {
                int comm_err = 0;

                switch (PSProtocol)
                {
                    case SignProtocols.DAKTRONICS:
                        DAKTronicsPtr = new PSDaktronicsInterface(this);
                        break;
                    case SignProtocols.EVERBRITE:
                        EverBritePtr = new PSEverBriteInterface(this);
                        break;
                    case SignProtocols.SKYLINE:
                        SkylinePtr = new PSSkylineInterface(this);
                        break;
                    default:
                        // With an unknown protocol the loop thread ends at once and no request is
                        // ever sent.
                        return;
                }
                PriceSignInterface(PIEUtilities.SECTION_START, ref PSDataPtr);      // open the serial port now.
                while (true)
                {
                    if ((CommandFlag & PS_SETUP_PRICESIGN) != 0)
                    {
                        // A nonzero return takes the continue below, which skips the 100 ms sleep,
                        // so SECTION_START is tried again straight away while the setup bit stays
                        // set.
                        int rtn = PriceSignInterface(PIEUtilities.SECTION_START, ref PSDataPtr);

                        if (rtn != 0)   //if good, connection is ok.
                        {
                            continue;
                        }
                        Interlocked.And(ref CommandFlag, ~PS_SETUP_PRICESIGN);
                    }

                    // A failed status poll only marks comm_err; the price or display send below is
                    // still tried in this pass.
                    if (PriceSignInterface(PSD_GET_STATUS, ref PSDataPtr) != 0)
                    {
                        comm_err = 1;
                    }

                    // Prices come first: because of the else, a pending display control request
                    // waits for a pass with no prices pending.
                    if ((CommandFlag & PS_PRICES_READY) != 0)         //set flag on commandflag as results of "StorePrices" from client.
                    {
                        Interlocked.And(ref CommandFlag, ~PS_PRICES_READY);         // cleared before the send: prices stored meanwhile set it again
                        if (PriceSignInterface(PSD_SET_PRICES, ref PSDataPtr) != 0)
                            comm_err = 1;
                    }
                    else if ((CommandFlag & PS_DISPLAY_CONTROL_READY) != 0)
                    {
                        Interlocked.And(ref CommandFlag, ~PS_DISPLAY_CONTROL_READY);
                        if (PriceSignInterface(PSD_DISPLAY_CTRL, ref PSDataPtr) != 0)
                            comm_err = 1;
                    }
                    if (comm_err != 0)
                    {
                        // Any failure in this pass re-arms all three requests, so the next pass
                        // reopens with SECTION_START and then resends prices, and on a later pass
                        // display control, even if only the status poll failed.
                        Interlocked.Or(ref CommandFlag, PS_PRICES_READY | PS_DISPLAY_CONTROL_READY | PS_SETUP_PRICESIGN);
                        comm_err = 0;
                    }
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                // After logging, the exception ends the loop thread, and nothing here starts it
                // again.
                General.LogMsg("Pricesign Channel " + channelid.ToString() + " crash.  Error: " + ex.Message, "fdserror.txt");
            }
        }
        public GeneralPriceSignManager.PriceSignDataStruct ReturnPriceData()
        {
            return PSDataPtr;
        }
        public void StorePrices(int [] prices)
        {
            // prices needs at least MAX_PS_PRICES entries, or the index throws in the caller
            // before the flag is set; extra entries are ignored.
            for (int i = 0; i < GeneralPriceSignManager.MAX_PS_PRICES; i++)
                PSDataPtr.Price[i] = prices[i];
            Interlocked.Or(ref CommandFlag, PS_PRICES_READY);        // send the prices to price sign when you can.
        }

        public void SetDisplayControl(int Intensity, int Mode)
        {
            PSDataPtr.SetIntensity = Intensity;
            PSDataPtr.SetMode = Mode;
            Interlocked.Or(ref CommandFlag, PS_DISPLAY_CONTROL_READY);
        }

        public int PriceSignInterface(int Func, ref GeneralPriceSignManager.PriceSignDataStruct Ptr)
        {
            switch (PSProtocol)
            {
                case SignProtocols.DAKTRONICS:
                    return DAKTronicsPtr.DAKTronicsInterface(Func, ref Ptr);
                case SignProtocols.EVERBRITE:
                    return EverBritePtr.EverBriteInterface(Func, ref Ptr);
                case SignProtocols.SKYLINE:
                    return SkylinePtr.SkylineInterface(Func, ref Ptr);
                default:
                    return PIEUtilities.SYSTEM_RESOURCE_NOT_AVAILABLE;
            }
        }

        public void psc_setup_serialport(ref System.IO.Ports.SerialPort ComPortPtr, int BAUD, char PARITY, int DATA_BITS, int STOP_BITS)
        {
            while (true)
            {
                // An open port from an earlier attempt is closed and disposed, then there is a 250
                // ms pause before a port with the same name is created.
                if (ComPortPtr != null)
                {
                    if (ComPortPtr.IsOpen)
                    {
                        ComPortPtr.Close();
                        ComPortPtr.Dispose();
                        System.Threading.Thread.Sleep(250);
                    }
                }
                ComPortPtr = new System.IO.Ports.SerialPort();

                ComPortPtr.PortName = ComPort;
                ComPortPtr.BaudRate = BAUD;
                ComPortPtr.DataBits = DATA_BITS;

                // 0 gives StopBits.None and any other value gives One, so passing 2 still yields
                // one stop bit.
                if (STOP_BITS == 0)
                    ComPortPtr.StopBits = StopBits.None;
                else
                    ComPortPtr.StopBits = StopBits.One;

                // Matching is case-sensitive: 'E' gives Even, 'O' gives Odd, and anything else,
                // including 'e', gives None.
                if (PARITY == 'E')
                    ComPortPtr.Parity = Parity.Even;
                else if (PARITY == 'O')
                    ComPortPtr.Parity = Parity.Odd;
                else
                    ComPortPtr.Parity = Parity.None;

                // A read that gets no data within 500 ms throws TimeoutException.
                ComPortPtr.ReadTimeout = 500;

                try
                {
                    ComPortPtr.Open();
                    break;    // Success, can continue to the rest...
                }
                catch (Exception)
                {
                    // The loop waits 2.5 s after each failed Open and never gives up, so the
                    // caller is blocked until the port opens; through ref, the caller's variable
                    // ends up holding the opened port.
                    System.Threading.Thread.Sleep(2500);
                    continue;
                }
            }
        }

    }
}
