/*
 * Talks to a car wash controller over a serial port and turns its replies into status values, wash
 * codes, price tables and audit reports in a GeneralCarwashCommand.CarWashDataStruct. The
 * constructor opens the port and runs the link sequence. That sequence reads the controller's
 * identity, software version and key/price table into fields that later price requests reuse. Each
 * command takes one path: its text goes into CommandBuffer, and RunIO frames it, sends it, waits
 * for the controller's acknowledgement and reads one reply frame into ReceivePtr and ReceiveCount
 * for the caller to parse. Exacta units answer status calls from a cached value and are pinged
 * with a bare EOT at most every 30 seconds, while other models are asked for diagnostics on every
 * status call.
 */
using System;
using System.IO.Ports;


namespace TelroLia
{
    class CWRykoInterface
    {
        /// <summary>
        /// Size of the program table and of the audit record list: slots 0 to 11 hold program
        /// numbers 1 to 12.
        /// </summary>
        private const int RYKO_MAX_KEYS = 12;
        private const int RYKO_MAX_NAME = 25;
        /// <summary>
        /// Two model enums exist; RykoTimeouts is not the source of the port read timeouts, which
        /// SetupPort sets per model.
        /// </summary>
        private enum RykoTimeouts : int
        {
            Default = 300,
            Exacta = 3000,
            Hamilton = 1000,
        };
        private const int RYKO_EXTENDED_WAIT0 = 0;
        private const int RYKO_EXTENDED_WAIT1 = 1000;
        private const int RYKO_EXTENDED_WAIT3 = 3000;
        /// <summary>
        /// Milliseconds between Exacta pings; a successful RunIO on an Exacta also restarts this
        /// interval, so busy periods need no pings.
        /// </summary>
        private const int RYKO_PING_DELAY = 30000;
        /// <summary>
        /// RunIO checks this counter after each failed attempt and counts it down from 3 to 0, so
        /// one command is sent up to four times; establish_link_to_cw uses it the same way for its
        /// EOT polling.
        /// </summary>
        private const int RYKO_RETRY_COUNT = 3;
        /// <summary>
        /// Serves both as the 100 ms pause RunIO makes before non-Exacta commands and as the size
        /// of scratch char buffers; LoadRykoData limits a copied record to this value minus 25,
        /// that is 75 characters.
        /// </summary>
        private const int RYKO_START_CMD = 100;
        private const int TRANSMIT_BUFFER_SIZE = 250;
        private const int RECEIVE_BUFFER_SIZE = 750;
        public enum RykoModelTypes : int
        {
            Default = 0,
            Exacta = 1,
            Hamilton = 2,
        };

        private string portName; 
        /// <summary>
        /// Control characters matched or written one byte each: STX opens a frame, ETX closes it
        /// and is followed by an XOR checksum, EOT ends an exchange and serves as the ping, and
        /// RYKO_DEL is the lead byte of the '0'/'1' acknowledgements and of the DEL-EOT sent after
        /// a final NAK.
        /// </summary>
        private char RYKO_STX = '\x0002';
        private char RYKO_ETX = '\x0003';
        private char RYKO_EOT = '\x0004';
        private char RYKO_ENQ = '\x0005';
        private char RYKO_DEL = '\x0010';
        private char RYKO_NAK = '\x0015';
        private char RYKO_US = '\x001f';
        /// <summary>
        /// Compared with the low three bits of the first DX1 reply byte to decide whether the wash
        /// is in service.
        /// </summary>
        private char RYKO_WASH_ON = '\x0001';
        private char RYKO_MAINTENANCE_MODE = '\x0002';
        private char RYKO_SYSTEM_RESET = '\x0004';

        /// <summary>
        /// Command codes sent as frame payloads; CD is followed by twelve or more program and
        /// option flag digits, and CK and US are followed by a wash code.
        /// </summary>
        private string RYKO_REQUEST_ID = "ID";
        private string RYKO_TEST_PATTERN = "TP";
        private string RYKO_REQUEST_SW = "SW";
        private string RYKO_REQUEST_SC = "SC";
        private string RYKO_DIAG_1 = "DX1";
        private string RYKO_DIAG_2 = "DX2";
        private string RYKO_TIME_MARK = "TM";
        private string RYKO_TIME_SET = "TS";
        private string RYKO_CUSTOMER_NAME = "CN";
        private string RYKO_RESET_CAR_WASH = "RS";
        private string RYKO_REQUEST_TOTALS = "TT";
        private string RYKO_GET_CODE = "CD";
        private string RYKO_CHECK_CODE = "CK";
        private string RYKO_USE_CODE = "US";
        /// <summary>
        /// False until establish_link_to_cw finishes its ID, SW and SC exchanges; status and
        /// process calls relink while it is false.
        /// </summary>
        private bool RykoSystemLinked = false;

        private SerialPort ComPort;
        /// <summary>
        /// Text of the next command, ended by '\0'; TXCnt is where LoadCommandBuffer appends.
        /// </summary>
        private char[] CommandBuffer = new char[TRANSMIT_BUFFER_SIZE];
        /// <summary>
        /// Payload of the last reply frame without STX, ETX or checksum, with a 0 after the last
        /// byte; after a lone NAK or EOT it holds just that byte and ReceiveCount is 1.
        /// </summary>
        private byte[] ReceivePtr = new byte[RECEIVE_BUFFER_SIZE];
        private int ReceiveCount;
        /// <summary>
        /// SendString sets this back to 0 after framing a command, which is what lets the next
        /// LoadCommandBuffer start at the front of CommandBuffer.
        /// </summary>
        private int TXCnt;
        /// <summary>
        /// Chooses which acknowledgement GetString sends next: 0 sends DEL '0' and 1 sends DEL '1'.
        /// RunIO resets it to 0, so the first reply of each command is acknowledged with '0'.
        /// </summary>
        private int AckFlag;

        /// <summary>
        /// Last byte GetReceiveByte read; RunIO checks it for a NAK before giving up.
        /// </summary>
        private char RykoReceiveByte = '\x0000';
        private int ComErrorCounter = 0;
        private int ComRetryCounter = 0;
        private char[] RykoMFG = new char[RYKO_MAX_NAME];       // store the CarWash Manufacturer
        private char[] RykoModel = new char[RYKO_MAX_NAME];     // store the CarWash Model
        private char[] RykoSoftwareVersion = new char[RYKO_MAX_NAME];   // store the CarWash Software Version
        private RykoModelTypes ModelType;
        private struct RykoDataStruct
        {
            public string Name;
            public uint Price;
        };
        /// <summary>
        /// Program names and prices filled by LoadRykoData during linking and copied out by
        /// RykoGetPriceData without asking the controller again.
        /// </summary>
        private RykoDataStruct[] RykoCarWashData = new RykoDataStruct[RYKO_MAX_KEYS];
        private PIEUtilities.PassiveTimer_t ping_timer;
        /// <summary>
        /// Cached Exacta wash status: 0 or CW_WASH_OUT_OF_SERVICE, set by pings and by failed
        /// commands, and returned while the ping timer runs.
        /// </summary>
        private uint local_car_wash_status = 0;

        private RykoModelTypes Model = RykoModelTypes.Default;

        /// <summary>
        /// The model string must match "EXACTA" or "HAMILTON" exactly; any other text selects
        /// Default. SetupPort blocks until the port opens. The link result is not checked here, so
        /// a failed link leaves RykoSystemLinked false and the first status or process call retries
        /// it.
        /// </summary>
        public CWRykoInterface(string port, string model)
        {
            switch (model)
            {
                case "EXACTA":
                    Model = RykoModelTypes.Exacta;
                    break;
                case "HAMILTON":
                    Model = RykoModelTypes.Hamilton;
                    break;
                default:
                    Model = RykoModelTypes.Default;
                    break;
            }
            ModelType = Model;

            portName = port;
            SetupPort();
            establish_link_to_cw();
        }

        /// <summary>
        /// Entry point for callers: routes a status request or a process request to its handler,
        /// and returns 0 for any other Func without touching the port.
        /// </summary>
        public int RykoInterfaceSection(int Func, ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            switch (Func)
            {
                case GeneralCarwashCommand.CWC_COMMAND_GET_STATUS:
                    return RykoGetCarWashStatus(ref Ptr);
                case GeneralCarwashCommand.CWC_COMMAND_PROCESS:
                    return (RykoProcessCommand(ref Ptr));
                default:
                    break;
            }
            return (0);
        }

        /*********************************************************************

        Function:  SetupPort

        Desription: Configure serial port

        *********************************************************************/
        private void SetupPort()
        {
            // Also runs after every read timeout through GetReceiveByte, so an open port is first
            // closed, disposed and given 250 ms before a new SerialPort object replaces it.
            while (true)
            {
                if ((ComPort!=null) && (ComPort.IsOpen == true))
                {
                    ComPort.Close();
                    ComPort.Dispose();
                    System.Threading.Thread.Sleep(250); // allow port to close
                }
                ComPort = new SerialPort();
                ComPort.PortName = portName;                            
                // All models run at 9600 baud, 8 data bits, one stop bit, no parity; only
                // ReadTimeout differs (15 s Exacta, 5 s Hamilton, 1.5 s otherwise), and it bounds
                // every single-byte read in GetReceiveByte.
                switch (Model)
                {
                    case RykoModelTypes.Exacta:
                        ComPort.BaudRate = 9600;
                        ComPort.DataBits = 8;
                        ComPort.StopBits = StopBits.One;
                        ComPort.Parity = Parity.None;
                        ComPort.ReadTimeout = 15000;
                        break;
                    case RykoModelTypes.Hamilton:
                        ComPort.BaudRate = 9600;
                        ComPort.DataBits = 8;
                        ComPort.StopBits = StopBits.One;
                        ComPort.Parity = Parity.None;
                        ComPort.ReadTimeout = 5000;
                        break;
                    default:
                        ComPort.BaudRate = 9600;
                        ComPort.DataBits = 8;
                        ComPort.StopBits = StopBits.One;
                        ComPort.Parity = Parity.None;
                        ComPort.ReadTimeout = 1500;
                        break;
                }
                // Open failures are retried every 2.5 s with no limit, so the constructor and any
                // read that timed out stay blocked until the port can be opened.
                try
                {
                    ComPort.Open();
                }
                catch (System.Exception)
                {
                    System.Threading.Thread.Sleep(2500);
                    continue;
                }
                break;
            }
            return;
        }

        /*******************************************************************

        Function: RunIO

        Description:  This routine sends the data stored in the command
        buffer and then waits for an ACK or NAK.  If a NAK is received the
        routine resend the data.  If an ACK is received the data is sent
        out the com port and the ACK is dismissed. A maximum of three tries
        is allowed.  If there is no response from the carwash nak or ack
        this routine will return 504.  If can't get at the port it will
        return 504.
        ********************************************************************/
        private int RunIO(int wait)
        {
            // Remaining retries. Trace of total failure: attempts run with the counter at 3, 2, 1
            // and 0, and the fourth failure returns ERR_PORT.
            int retVal = RYKO_RETRY_COUNT;
            AckFlag = 0;
            // Non-Exacta controllers get a 100 ms pause before the first send of each command.
            if (ModelType != RykoModelTypes.Exacta)
                PIEUtilities.DoDelay(RYKO_START_CMD);
            do
            {
                if (SendString() == 0)
                {
                    // Success needs both the controller's acknowledgement of the sent frame and
                    // one checked reply frame or EOT from GetString; if GetACK fails, GetString is
                    // not called.
                    if ((GetACK() == 0) && (GetString() == 0))
                    {
                        if (ModelType == RykoModelTypes.Exacta)
                            PIEUtilities.passive_timer_set_ms(ref ping_timer, RYKO_PING_DELAY);
                        return (0);
                    }
                }
                // Timeouts, checksum errors, NAKs and send errors all end up as ERR_PORT once
                // retries run out; a final NAK is answered with DEL-EOT before returning.
                if (retVal == 0)
                {
                    if (RykoReceiveByte == RYKO_NAK)
                    {
                        RykoSendDEOT();
                    }
                    ComErrorCounter++;
                    return (GeneralCarwashCommand.ERR_PORT);
                }
                else
                {
                    ComRetryCounter++;
                }
                retVal--;
            } while (true);
        }

        /*********************************************************************

        Function: SendString


        Description:  Send a string out the passed com port.  No flow 
        control supported.  If there is an error it will return 504.  

*********************************************************************/
        private int SendString()
        {
            // Frame layout: STX, command characters, ETX, then one byte that XORs the command
            // characters and ETX (STX is left out). Example "ID": 0x49 ^ 0x44 = 0x0D, ^ 0x03 =
            // 0x0E, giving 02 49 44 03 0E.
            int CheckSum = 0;
            byte[] TxBuffer = new byte[1000];
            int TxSize = 0;
            int i;

            // The number of command characters comes from PIEUtilities.strlen on CommandBuffer.
            int Len = PIEUtilities.strlen(CommandBuffer);
            TxBuffer[TxSize++] = (byte)RYKO_STX;
            for (i = 0; i < Len; i++)
            {
                TxBuffer[TxSize++] = (byte)CommandBuffer[i];
                CheckSum ^= CommandBuffer[i];
            }

            TxBuffer[TxSize++] = (byte)RYKO_ETX;
            CheckSum ^= RYKO_ETX;

            TxBuffer[TxSize++] = (byte)CheckSum;
            // Clearing the append position here means each command must be loaded again after it
            // has been sent.
            TXCnt = 0;

            try
            {
                ComPort.Write(TxBuffer, 0, TxSize);
            }
            catch (Exception)
            {
                return (GeneralCarwashCommand.ERR_PORT);
            }
            return (0);

        }

        /// <summary>
        /// Writes control sequences through the char overload of SerialPort.Write; every caller in
        /// this class ignores the returned error.
        /// </summary>
        private int SendRawBytes(char[] txBuf, int byteCnt)
        {
            try
            {
                ComPort.Write(txBuf, 0, byteCnt);
            }
            catch (Exception)
            {
                return (GeneralCarwashCommand.ERR_PORT);
            }
            return (0);
        }
        /*********************************************************************

        Function: GetString

        *********************************************************************/
        private int GetString()
        {
            int Cnt;
            byte ch = 0;
            int retVal;
            int j;

            // Waits for one of three starts: NAK returns -1, EOT returns 0 with a one-byte
            // ReceivePtr, and STX begins a frame; any other byte is skipped. A read error returns
            // at once.
            do
            {
                retVal = GetReceiveByte(ref ch);
                if (retVal != 0)
                {
                    return retVal;
                }

                if (ch == RYKO_NAK)
                {
                    ReceivePtr[0] = (byte)RYKO_NAK;
                    ReceivePtr[1] = 0;
                    ReceiveCount = 1;
            retVal = -1;
                    break;
                }
                if (ch == RYKO_EOT)
                {
                    ReceivePtr[0] = (byte)RYKO_EOT;
                    ReceivePtr[1] = 0;
                    ReceiveCount = 1;
                    retVal = 0;
                    break;
                }
                if (ch != RYKO_STX)
                {
                    continue;
                }

            // ReceiveCount stays 0 until the whole frame, acknowledgement and closing EOT have
            // been seen, so an early exit leaves it at 0.
            ReceiveCount = 0;
            Cnt = 0;
            j = 0;
                do
                {
                retVal = GetReceiveByte(ref ch);

                    if (retVal != 0)
                    {
                        return retVal;
                    }
                    // The running XOR covers every payload byte and the ETX, which matches what
                    // SendString produces for outgoing frames.
                    j ^= ch;
                    if (ch == RYKO_ETX)
                    {
                    retVal = GetReceiveByte(ref ch);
                        if (retVal != 0)
                        {
                            return retVal;
                        }
                        // On a checksum mismatch no acknowledgement is sent and the error code
                        // goes back to RunIO, which resends the command.
                        if (ch != j)
                        {
                            return GeneralCarwashCommand.ERR_CRC32;
                        }

                        // Acknowledgements alternate between DEL '0' and DEL '1' for each frame
                        // accepted since AckFlag was last cleared.
                        if (AckFlag == 0)
                        {
                            AckFlag = 1;
                            RykoSendACK0();
                        }
                        else
                        {
                            AckFlag = 0;
                            RykoSendACK1();
                        }

                    retVal = GetReceiveByte(ref ch);
                        if (retVal != 0)
                        {
                            return retVal;
                        }

                        // The controller must close the exchange with EOT after the
                        // acknowledgement; any other byte gives -1 with ReceiveCount still 0.
                        if (ch != RYKO_EOT)
                        {
                        retVal = -1;
                            break;
                        }

                        ReceiveCount = Cnt;
                    retVal = 0;
                        break;

                    }
                    // The payload excludes the ETX and checksum, and a 0 is kept after the last
                    // byte stored.
                    ReceivePtr[Cnt++] = ch;
                    ReceivePtr[Cnt] = 0;
                } while (true);
                break;
            }while(true);
            return retVal;
        }

        /// <summary>
        /// Reads one byte within the port's ReadTimeout and records it in RykoReceiveByte for
        /// RunIO's NAK check.
        /// </summary>
        private int GetReceiveByte(ref byte ch)
        {
            try
            {
                ch = (byte)ComPort.ReadByte();
                RykoReceiveByte = (char)ch;
                return 0;
            }
            catch(System.TimeoutException)
            {
                // A timeout reopens the port through SetupPort, which may block, and then reports
                // SYSTEM_NO_IO_DATA.
                SetupPort();
                return (PIEUtilities.SYSTEM_NO_IO_DATA);
            }
            catch (System.Exception)
            {
                // Any other read failure clears the outgoing buffer, ignoring errors from that
                // step, and reports ERR_PORT.
                try { ComPort.DiscardOutBuffer(); } catch (System.Exception) { }
                return (GeneralCarwashCommand.ERR_PORT);
            }
        }
        /*************************************************
         * Function: LoadCommandBuffer
         * 
         **************************************************/
        private void LoadCommandBuffer(string str)
        {
            // Appends from TXCnt and stops at 250 characters; callers expect TXCnt to be 0, which
            // SendString leaves it at.
            for (int x=0; x<str.Length;x++)
            {
                char ch = str[x];
                if (TXCnt < TRANSMIT_BUFFER_SIZE)
                    CommandBuffer[TXCnt++] = ch;
                else
                    break;
            }
            // A command of exactly 250 characters gets no '\0'.
            if (TXCnt < TRANSMIT_BUFFER_SIZE)
                CommandBuffer[TXCnt] = '\0';
        }
        /********************************************************************

        Function: establish_link_to_cw

        Description: Sends connection request to Car Wash Controller and
        reads its identification, software version and program data.
        Communication is carried on by the RunIO() function.
        Returns 0 on success, otherwise an error code.
        ********************************************************************/
        private int establish_link_to_cw()
        {
            int retVal;
            int send_enq_retry_cnt = RYKO_RETRY_COUNT;

            // Cleared first so that any early return below leaves the interface unlinked.
            RykoSystemLinked = false; /* Set System not linked */

            // Non-Exacta controllers get ENQ and one acknowledgement read first; the result of
            // that read is not checked.
            if (ModelType != RykoModelTypes.Exacta)
            {
                RykoSendENQ();
                GetACK();
            }
            /* see if we're on line */
            do
            {
                if (ModelType != RykoModelTypes.Exacta)
                    PIEUtilities.DoDelay(500);

                // Polls with EOT until the controller answers with a bare EOT. Read or frame
                // errors use up the four tries, while a full data frame only loops again without
                // using one.
                RykoSendEOT();
                retVal = GetString();
                if (retVal != 0)
                {
                    if (send_enq_retry_cnt == 0) return (retVal);
                    send_enq_retry_cnt--;
                    continue;
                }
                if (ReceivePtr[0] == RYKO_EOT) break;
            } while (true);
            // ID reply: the first 8 payload bytes are the manufacturer and the next 8 the model. A
            // reply under 16 bytes stores fixed placeholder text instead.
            LoadCommandBuffer(RYKO_REQUEST_ID);
            retVal = RunIO(RYKO_EXTENDED_WAIT0);
            if (retVal != 0) return (retVal);
            {
                int idx;
                if (ReceiveCount < 16)
                {
                    RykoMFG = "Missed Name".ToCharArray();
                    RykoModel = "Missed Model".ToCharArray();
                }
                else
                {
                    idx = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        RykoMFG[i] = (char)ReceivePtr[idx++];
                        RykoMFG[i + 1] = '\0';
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        RykoModel[i] = (char)ReceivePtr[idx++];
                        RykoModel[i + 1] = '\0';
                    }
                }
                // SW reply: the first 6 payload bytes are the software version; shorter replies
                // copy whatever follows the payload in ReceivePtr.
                LoadCommandBuffer(RYKO_REQUEST_SW);
                retVal = RunIO(RYKO_EXTENDED_WAIT0);
                if (retVal != 0) return (retVal);
                idx = 0;
                for (int i = 0; i < 6; i++)
                {
                    RykoSoftwareVersion[i] = (char)ReceivePtr[idx++];
                    RykoSoftwareVersion[i + 1] = '\0';
                }
            }
            // The link is marked up even when LoadRykoData fails, and that error is what this
            // method returns.
            retVal = LoadRykoData();
            // Starts the 30-second interval before the first Exacta ping.
            if (ModelType == RykoModelTypes.Exacta)
            {
                PIEUtilities.passive_timer_initialize_inactive(ref ping_timer);
                PIEUtilities.passive_timer_set_ms(ref ping_timer, RYKO_PING_DELAY);
            }
            RykoSystemLinked = true; /* Set System linked */
            return retVal;
        }

        /// <summary>
        /// Single EOT: the poll in establish_link_to_cw and the close after reading a reply in
        /// several handlers.
        /// </summary>
        private void RykoSendEOT()
        {
            char[] cmdChars = new char[2];

            cmdChars[0] = RYKO_EOT;
            SendRawBytes(cmdChars, 1);
        }

        private void RykoSendENQ()
        {
            char[] cmdChars = new char[2];

            cmdChars[0] = RYKO_ENQ;
            SendRawBytes(cmdChars, 1);
        }

        /// <summary>
        /// DEL then EOT, sent by RunIO after a final NAK.
        /// </summary>
        private void RykoSendDEOT() 
        {
            char[] cmdChars = new char[2];

            cmdChars[0] = RYKO_DEL;
            cmdChars[1] = RYKO_EOT;
            SendRawBytes(cmdChars, 2);
        }

        /// <summary>
        /// DEL '0' and DEL '1' acknowledge reply frames in turn; GetString picks which one from
        /// AckFlag.
        /// </summary>
        private void RykoSendACK0() 
        {
            char[] cmdChars = new char[2];

            cmdChars[0] = RYKO_DEL;
            cmdChars[1] = '0';
            SendRawBytes(cmdChars, 2);
        }

        private void RykoSendACK1() 
        {
            char[] cmdChars = new char[2];

            cmdChars[0] = RYKO_DEL;
            cmdChars[1] = '1';
            SendRawBytes(cmdChars, 2);
        }

        /********************************************************************
        * Function: Ryko_ping
        ********************************************************************/
        private int Ryko_ping()
        {
            // Exacta liveness check: send EOT and expect exactly one EOT back. Another byte gives
            // ERR_PORT, and a read error passes through.
            int retVal;
            byte ch=0;
            char[] cmdChars = new char[2];

            cmdChars[0] = RYKO_EOT;
            SendRawBytes(cmdChars, 1);
            retVal = GetReceiveByte(ref ch);
            if (retVal != 0) return retVal;
            if (ch != RYKO_EOT) return GeneralCarwashCommand.ERR_PORT;
            return 0;
        }


 /********************************************************************
Function: GetACK

Description:  Routine looks for an ACK (DLE followed by '0' or '1')
       and answers it with an EOT.

Returns:  0 if an ACK is received
          -1 if bad response from CarWash is received
          otherwise the port error code

********************************************************************/
    private int GetACK()
    {
        // Takes the controller's acknowledgement of a sent frame: RYKO_DEL then '0' or '1',
        // answered with EOT. Any other first or second byte gives -1, and read errors pass through
        // unchanged.
        byte ch=0;
        int  retVal;    

        retVal = GetReceiveByte(ref ch);
        if (retVal != 0)
        {
            return retVal;
        }
        if (ch == RYKO_DEL)
        {
            retVal = GetReceiveByte(ref ch);
            if (retVal != 0)
            {
                return retVal;
            }
            if ((ch == '0') || (ch == '1'))
            {
                RykoSendEOT();
                return 0;
            }
        }
        return -1;
    }

 /********************************************************************

Function: LoadRykoData

Description:
                            "1234     20-Credit/1-000000         No-----------"
                            "    5555 40-GC Parts/2-0100         No--------    "
                            "2468          25-Undercarriage/3-000063    " 

********************************************************************/
    private int LoadRykoData()
    {
        // Sends SC and parses the reply into RykoCarWashData. Records are separated by '/', and
        // each one reads key digits, '-', the name, a space, then price digits.
        int retVal, Len;
        char[] p1 = new char[RYKO_START_CMD];
        int idx;
        uint val;

        LoadCommandBuffer(RYKO_REQUEST_SC);
        retVal = RunIO(RYKO_EXTENDED_WAIT0);
        if (retVal != 0)
        {
            if (ModelType == RykoModelTypes.Exacta)
                local_car_wash_status = GeneralCarwashCommand.CW_WASH_OUT_OF_SERVICE;
            return retVal;
        }

        // Replies of 700 bytes or more leave the table as it was. Shorter ones clear all 12 slots
        // first, so keys that are missing end up with an empty name and zero price.
        if (ReceiveCount < 700)
        {
            for (idx = 0; idx < RYKO_MAX_KEYS; idx++)
            {
                RykoCarWashData[idx].Name = "";
                RykoCarWashData[idx].Price = 0;
            }

            Len = 0;
            // Parses at most 12 records and stops early, returning 0, once the reply is used up or
            // a 0 byte is reached.
            for (idx = 0; idx < RYKO_MAX_KEYS; idx++)
            {
                if ((Len < ReceiveCount) && (ReceivePtr[Len] != '\0'))
                {
                    // Len sits on the '/' left by the previous record, so it is stepped over
                    // before copying.
                    if (ReceivePtr[Len] == '/')
                        Len++;
                    int i = 0;
                    // Copies at most 75 characters into p1, stopping at '/' or 0, and keeps p1
                    // ended with '\0'.
                    while ((ReceivePtr[Len] != '\0') && (ReceivePtr[Len] != '/') && (i < (RYKO_START_CMD - 25)))
                    {
                        p1[i++] = (char)ReceivePtr[Len++];
                        p1[i] = '\0';
                    }
                    i = 0;
                    val = 0;
                    // The leading digits are a key from 1 to 12; decrementing turns them into a
                    // slot index, so key 3 goes to slot 2.
                    while ((p1[i] >= '0') && (p1[i] <= '9'))
                    {
                        val = (val * 10) + (uint)((p1[i++] - GeneralCarwashCommand.DECIMAL));
                    }
                    val--;      // change from 1 - 12 to 0 - 11
                    // A record whose key digits are not followed by '-' stops parsing with result
                    // 2, keeping the slots filled so far.
                    if (p1[i++] != '-')
                    {
                        return 2;
                    }
                    // Walks to the record's end and back to its last space, which splits name from
                    // price. For "3-Super Wash 000800" the cut falls before "000800", and those
                    // digits become the price.
                    while (p1[i] != '\0')
                    {
                        i++;
                    }
                    while (p1[i] != ' ')
                    {
                        i--;
                    }
                    p1[i] = '\0';
                    uint price = 0;
                    i++;
                    while (p1[i] != '\0')
                    {
                        price *= 10;
                        price += (uint)(p1[i++] - GeneralCarwashCommand.DECIMAL);
                    }
                    RykoCarWashData[val].Price = price;
                    // From the end of the price, walks back to the last '-' in the record; the
                    // name runs from after it to the cut, which gives "Super Wash" in the example.
                    // A name that itself holds '-' keeps only the text after its last '-'.
                    while (p1[i] != '-')
                    {
                        i--;
                    }
                    i++;
                    int end = Array.IndexOf(p1, '\0', i);
                    RykoCarWashData[val].Name = new string(p1, i, (end < i) ? 0 : end - i);
                }
                else
                {
                    return (0);
                }
            }
        }
        return (0);
    }

/********************************************************************

Function: RykoGetCarWashStatus

Description: Gets the washing status from the Car Wash

Returns: 0 on success, otherwise an error code.
        
********************************************************************/
    private int RykoGetCarWashStatus(ref GeneralCarwashCommand.CarWashDataStruct cwPtr)
    {
        // Links first if needed. On an Exacta a failed link also sets the cached status to out of
        // service.
        if (RykoSystemLinked == false)
        {
            int retVal = establish_link_to_cw();
            if (retVal != 0)
            {
                if (ModelType == RykoModelTypes.Exacta)
                    local_car_wash_status = GeneralCarwashCommand.CW_WASH_OUT_OF_SERVICE;
                return retVal;
            }
        }

        // Exacta: status comes from the cache until the ping timer expires. The timer is then
        // restarted, and the status is 0 or out of service depending on Ryko_ping alone.
        if (ModelType == RykoModelTypes.Exacta)
        {
           cwPtr.CustomerStatus = 0;
           cwPtr.ControllerStatus = 0;

            // if ping timer has not yet expired, we'll use the cached washStatus
            if (PIEUtilities.passive_timer_has_expired(ref ping_timer) == 0)
            {
                cwPtr.WashStatus = local_car_wash_status;
                return(0);
            }
            PIEUtilities.passive_timer_set_ms(ref ping_timer, RYKO_PING_DELAY);
            local_car_wash_status = 0;
            if (Ryko_ping() != 0)
            {
                local_car_wash_status = GeneralCarwashCommand.CW_WASH_OUT_OF_SERVICE;
            }
            cwPtr.WashStatus = local_car_wash_status;
        }
        else
        {
            int retVal;

            // Other models: DX1 is sent on every call, and a failure marks the link down so the
            // next call relinks.
            LoadCommandBuffer(RYKO_DIAG_1);
            retVal = RunIO(RYKO_EXTENDED_WAIT0);
            if (retVal != 0)
            {
                RykoSystemLinked = false;
                return (retVal);
            }

            cwPtr.CustomerStatus = 0;
            cwPtr.ControllerStatus = 0;
            cwPtr.WashStatus = 0;
            // Only the low three bits of the first payload byte count: 0x41 gives 1 and means in
            // service, 0x42 gives 2 and means out of service.
            if ((ReceivePtr[0] & 0x7) != RYKO_WASH_ON)
            {
                cwPtr.WashStatus = GeneralCarwashCommand.CW_WASH_OUT_OF_SERVICE;
            }
            // Up to three EOT polls follow. Polling stops when a frame longer than one byte
            // arrives, and the result is 0 whatever these polls return.
            for (int i = 0; i < RYKO_RETRY_COUNT; i++)
            {
                RykoSendEOT();
                GetString();
                if (ReceiveCount > 1)
                    return (0);
            }
        }
        return (0);
    }

/********************************************************************

Function: RykoProcessCommand

Description: Receives a command from BOSS and sends it to the processing
       function.

Returns: 0 or 2 on success, 1 for message not supported,
         otherwise an error code.
        
********************************************************************/
    private int RykoProcessCommand(ref GeneralCarwashCommand.CarWashDataStruct cwPtr)
    {
        int retVal;
        // Links first if needed; a link failure returns its error before any command is looked at.
        if (RykoSystemLinked == false)
        {
            retVal = establish_link_to_cw();
            if (retVal != 0)
                return (retVal);
        }

        switch (cwPtr.Command)
        {
            // Sale, code status, price load and audit return CWC_RETURN_ACK_NAA on success, while
            // a void returns 0; any failure returns the handler's error code.
            case GeneralCarwashCommand.CWC_COMMAND_PROCESS_WASH_CODE_SALE:
                retVal = RykoGetCarWashCode(ref cwPtr);
                if (retVal != 0)
                {
                    return (retVal);
                }
                return (GeneralCarwashCommand.CWC_RETURN_ACK_NAA);

            case GeneralCarwashCommand.CWC_COMMAND_PROCESS_WASH_CODE_IN_STATUS:
                retVal = RykoGetCarWashCodeStatus(ref cwPtr);
                if (retVal != 0)
                {
                    return (retVal);
                }
                return (GeneralCarwashCommand.CWC_RETURN_ACK_NAA);
            case GeneralCarwashCommand.CWC_COMMAND_PROCESS_WASH_CODE_VOID:
                retVal = RykoCarWashCancelCode(ref cwPtr);
                if (retVal != 0)
                {
                    return (retVal);
                }
                return (0);

            // Price updates are refused without any port traffic.
            case GeneralCarwashCommand.CWC_COMMAND_UPDATE_PRICE_DATA:
                return (GeneralCarwashCommand.ERR_COMMAND_NOT_SUPPORTED);

            case GeneralCarwashCommand.CWC_COMMAND_LOAD_PRICE_DATA:
                retVal = RykoGetPriceData(ref cwPtr);
                if (retVal != 0)
                {
                    return (retVal);
                }
                return (GeneralCarwashCommand.CWC_RETURN_ACK_NAA);

            case GeneralCarwashCommand.CWC_COMMAND_LOAD_AUDIT_REPORT:
                retVal = RykoGetAuditCounts(ref cwPtr);
                if (retVal != 0)
                {
                    return (retVal);
                }
                return (GeneralCarwashCommand.CWC_RETURN_ACK_NAA);

            default:
                return(GeneralCarwashCommand.ERR_COMMAND_NOT_SUPPORTED);
        }
   }

/********************************************************************

Function: RykoGetCarWashCode

Returns: 0 on success, otherwise an error code.
         
********************************************************************/
    private int RykoGetCarWashCode(ref GeneralCarwashCommand.CarWashDataStruct cwPtr)
    {
        // Sends CD followed by a flag string, then reads a wash code and its value from the reply
        // and writes both into ReportData.
        int retVal;
        int bufferIdx;
        int optIdx;
        char[] TempString = new char[RYKO_START_CMD];

        cwPtr.ReportData[0] = '\0';
        LoadCommandBuffer(RYKO_GET_CODE);
        // Twelve '0' flags, one per program; ProgramNumber 1 to 12 sets position ProgramNumber - 1
        // to '1'.
        PIEUtilities.sprintf(ref TempString, "000000000000");
        TempString[cwPtr.RequestCodeInfo.ProgramNumber - 1] = '1';
        // With options, Hamilton appends "01" and sets no option flags. Other models append "00",
        // and when fewer than three options are given, option 1 sets position 12; on an Exacta
        // option 2 sets position 13. Example: Exacta, program 3, option 2 gives "00100000000001".
        if (cwPtr.RequestCodeInfo.OptionCount != 0)
        {
            if (ModelType == RykoModelTypes.Hamilton)
                PIEUtilities.strcat(ref TempString, "01");
            else
            {
                PIEUtilities.strcat(ref TempString, "00");
                if (cwPtr.RequestCodeInfo.OptionCount < 3)
                {
                    for (optIdx = 0; optIdx < cwPtr.RequestCodeInfo.OptionCount; optIdx++)
                    {
                        if (ModelType == RykoModelTypes.Exacta)
                        {
                            if ((cwPtr.RequestCodeInfo.OptionList[optIdx].Option == 1) ||
                                (cwPtr.RequestCodeInfo.OptionList[optIdx].Option == 2))
                            {
                                TempString[cwPtr.RequestCodeInfo.OptionList[optIdx].Option + RYKO_MAX_KEYS - 1] = '1';
                            }
                        }
                        else
                        {
                            if (cwPtr.RequestCodeInfo.OptionList[optIdx].Option == 1)
                            {
                                TempString[cwPtr.RequestCodeInfo.OptionList[optIdx].Option + 11] = '1';
                            }
                        }
                    }
                }
            }
        }
        PIEUtilities.strcat(ref CommandBuffer, TempString);
        TXCnt = Convert.ToString(CommandBuffer).Length;
        retVal = RunIO(RYKO_EXTENDED_WAIT1);
        if (retVal != 0)
        {
            if (ModelType == RykoModelTypes.Exacta)
                local_car_wash_status = GeneralCarwashCommand.CW_WASH_OUT_OF_SERVICE;
            return (retVal);
        }

        // The wash code is the first 5 payload characters read as a number by GetNumber.
        cwPtr.CarWashCodeData.CarWashCode = (uint)GetNumber(ReceivePtr, 5, 0);

        // The code value is the run of digits between the last space and the final three
        // characters. For a 13-byte payload "12345 0500123", the start is index 10, the walk back
        // stops at the space at index 5, and indices 5 to 9 are read as the value, leaving "123"
        // out.
        bufferIdx = PIEUtilities.strlen(ReceivePtr);
        bufferIdx--;
        bufferIdx -= 2;
        int StrLen = bufferIdx;
        while (ReceivePtr[bufferIdx] != GeneralCarwashCommand.SPACE)
            bufferIdx--;
        cwPtr.CarWashCodeData.CodeValue = (uint)GetNumber(ReceivePtr, StrLen - bufferIdx, bufferIdx);
        // ReportData gets the code padded to 10 digits and the value padded to 5, each on its own
        // line, and EOT then closes the exchange.
        var newText = string.Format("{0}={1:D10}\n", GeneralCarwashCommand.szCarWashCode, cwPtr.CarWashCodeData.CarWashCode);
        PIEUtilities.strcpy(ref cwPtr.ReportData, newText);
        newText = string.Format("{0}={1:D5}\n", GeneralCarwashCommand.szCodeValue, cwPtr.CarWashCodeData.CodeValue);
        PIEUtilities.strcat(ref cwPtr.ReportData, newText);
        RykoSendEOT();
        return (0);
    }

/********************************************************************

Function: RykoGetCarWashCodeStatus

Description: Sends BOSS Code entered by user for  Car Wash authorization

Returns: 0 on success, otherwise an error code.
        
********************************************************************/
    private int RykoGetCarWashCodeStatus(ref GeneralCarwashCommand.CarWashDataStruct cwPtr)
    {
        int retVal;
        char[] TxBuffer = new char[RYKO_START_CMD];
        int idx;

        // The CK command is written straight into CommandBuffer with PIEUtilities.sprintf instead
        // of LoadCommandBuffer.
        var newText = string.Format("{0}{1}", RYKO_CHECK_CODE, cwPtr.CarWashCodeData.CarWashCode);
        PIEUtilities.sprintf(ref CommandBuffer, newText);
        retVal = RunIO(RYKO_EXTENDED_WAIT0);
        if (retVal != 0)
        {
            if (ModelType == RykoModelTypes.Exacta)
                local_car_wash_status = GeneralCarwashCommand.CW_WASH_OUT_OF_SERVICE;
            return (retVal);
        }

        newText = string.Format("{0}=", GeneralCarwashCommand.szWashCodeStatus);
        PIEUtilities.sprintf(ref cwPtr.ReportData, newText);
        // A reply whose first four bytes are all '0' is reported as InValid, and any other reply
        // as Valid; the raw payload follows on its own line.
        if ((ReceivePtr[0] == '0') &&
              (ReceivePtr[1] == '0') &&
              (ReceivePtr[2] == '0') &&
              (ReceivePtr[3] == '0'))
        {
            PIEUtilities.strcat(ref cwPtr.ReportData, "InValid");
        }
        else
        {
            PIEUtilities.strcat(ref cwPtr.ReportData, "Valid");
        }
        PIEUtilities.strcat(ref cwPtr.ReportData, "\nReturn String=");
        for (idx = 0; idx < ReceiveCount; idx++)
        {
            newText = Convert.ToString((char)ReceivePtr[idx]);
            PIEUtilities.strcat(ref cwPtr.ReportData, newText);
        }
        PIEUtilities.strcat(ref cwPtr.ReportData, "\n");
        RykoSendEOT();
        return (0);
    }

/********************************************************************

Function: RykoCarWashCancelCode

Description: Cancels the code

Returns: 0 on success, otherwise an error code.
         
********************************************************************/
    private int RykoCarWashCancelCode(ref GeneralCarwashCommand.CarWashDataStruct cwPtr)
    {
        int retVal;
        // Sends US with the wash code, and on an Exacta marks the wash out of service if the
        // exchange fails. The reply is not read.
        var newText = string.Format("{0}{1}", RYKO_USE_CODE, cwPtr.CarWashCodeData.CarWashCode);
        LoadCommandBuffer(newText);
        retVal = RunIO(RYKO_EXTENDED_WAIT0);
        if (retVal != 0)
        {
            if (ModelType == RykoModelTypes.Exacta)
                local_car_wash_status = GeneralCarwashCommand.CW_WASH_OUT_OF_SERVICE;
            return (retVal);
        }

        return (0); /* Return to caller for further processing */
    }

/********************************************************************

Function: RykoGetPriceData

Description: Fills the price configuration with the program names
       and prices read from the Car Wash and writes them to the
       report data.

Returns: 0
     
********************************************************************/
    private int RykoGetPriceData(ref GeneralCarwashCommand.CarWashDataStruct cwPtr)
    {
        // Builds the price configuration from the table read during linking, not from a new
        // request. Only slots with a nonzero price count as programs and appear in the report.
        // Their discounts are always zero.
        int Idx;
        char[] TempString = new char[500];

        /* Retrieve the Program Names and Prices */
        cwPtr.ReportData[0] = '\0';
        cwPtr.CarWashConfig.ProgramCount = 0;
        cwPtr.CarWashConfig.OptionCount = 0;
        PIEUtilities.sprintf(ref TempString, "\nProgram Prices");
        PIEUtilities.strcat(ref cwPtr.ReportData, TempString);
        for (Idx = 0; Idx < RYKO_MAX_KEYS; Idx++)
        {
            if (RykoCarWashData[Idx].Price != 0)
            {
                cwPtr.CarWashConfig.ProgramCount++;
                var newText = string.Format("\n\nProgramNumber #{0:D2}", Idx + 1);
                PIEUtilities.strcat(ref cwPtr.ReportData, newText);
                PIEUtilities.strcpy(ref cwPtr.CarWashConfig.ItemInfo[Idx].ItemName, RykoCarWashData[Idx].Name);
                cwPtr.CarWashConfig.ItemInfo[Idx].FullPrice = RykoCarWashData[Idx].Price;
                newText = string.Format("\nProgramName={0}", RykoCarWashData[Idx].Name);
                PIEUtilities.strcat(ref cwPtr.ReportData, newText);
                newText = string.Format("\nFull Price = {0}", RykoCarWashData[Idx].Price);
                PIEUtilities.strcat(ref cwPtr.ReportData, newText);
                PIEUtilities.strcat(ref cwPtr.ReportData, "\nDiscount 1 Price = 00000");
                PIEUtilities.strcat(ref cwPtr.ReportData, "\nDiscount2 1 Price = 00000");
                cwPtr.CarWashConfig.ItemInfo[Idx].Discount1Price = 0;
                cwPtr.CarWashConfig.ItemInfo[Idx].Discount2Price = 0;
            }
            else
            {
                // Slots with a zero price are cleared in the configuration so that stale item data
                // does not remain.
                cwPtr.CarWashConfig.ItemInfo[Idx].ItemName[0] = '\0';
                cwPtr.CarWashConfig.ItemInfo[Idx].FullPrice = 0;
                cwPtr.CarWashConfig.ItemInfo[Idx].Discount1Price = 0;
                cwPtr.CarWashConfig.ItemInfo[Idx].Discount2Price = 0;
            }
        }
      return (0);
    }

    /// <summary>
    /// Reads Count bytes from idx as a decimal number. A byte equal to GeneralCarwashCommand.SPACE
    /// adds no digit but still shifts the total one place, so it acts as a zero.
    /// </summary>
    public ulong GetNumber(byte[] Ptr, int Count, int idx)
    {
        int Cnt;
        ulong result = 0;

        for (Cnt = 0; Cnt < Count; Cnt++)
        {
            result *= 10;
            if (Ptr[idx] != GeneralCarwashCommand.SPACE)
                result += (ulong)(Ptr[idx]-GeneralCarwashCommand.DECIMAL);
            idx++;
        }
        return result;
    }

/********************************************************************

Function: RykoGetAuditCounts

Description: Sends command to Car Wash to report audit totals and processes
       returned data.

Returns: 0 on success, otherwise an error code.

********************************************************************/
    private int RykoGetAuditCounts(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
    {
        // Sends TT, closes the exchange with EOT and formats the fixed-width totals reply into
        // ReportData.
        int retVal;
        LoadCommandBuffer(RYKO_REQUEST_TOTALS);
        retVal = RunIO(RYKO_EXTENDED_WAIT0);
        if (retVal != 0)
        {
            if (ModelType == RykoModelTypes.Exacta)
                local_car_wash_status = GeneralCarwashCommand.CW_WASH_OUT_OF_SERVICE;
            return (retVal);
        }

        RykoSendEOT();
        LoadAuditReport(ref Ptr.ReportData);
        return (0);                  // success
    }

    /// <summary>
    /// Fixed layout of 272 characters: twelve program records of 14, then 8-digit amounts, 6-digit
    /// and 4-digit counts. Amounts are in hundredths, so a field reading 12345 prints as 000123.45.
    /// </summary>
    private void LoadAuditReport(ref char[] Ptr) 
    {
        int Idx;
        int NumberValue;
        double CurrencyValue;
        string Text;

        Ptr[0] = '\0';
        Idx = 0;

        // Program i's count sits at offset 14*i and its amount at 14*i + 6, so Idx ends at 168.
        for (int i = 0; i < RYKO_MAX_KEYS; i++)
        {
            NumberValue = (int)GetNumber(ReceivePtr, 6, Idx);
            Idx += 6;

            CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
            CurrencyValue = CurrencyValue / 100;
            Idx += 8;

            Text = string.Format("\nProgram # {0} Used = {1:D6}", i + 1, NumberValue);
            PIEUtilities.strcat(ref Ptr, Text);

            Text = string.Format("\nProgram # {0} Amount = {1:000000.00}", 
                                i + 1, CurrencyValue);
            PIEUtilities.strcat(ref Ptr, Text);
        }

        PIEUtilities.strcat(ref Ptr, "\n");

        // Six 8-digit totals at offsets 168, 176, 184, 192, 200 and 208: gross, discount 1,
        // discount 2, net, cash and credit.
        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nGross Sales = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);

        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nDiscount 1 amount = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);

        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nDiscount 2 amount = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);

        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nNet Sales = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);

        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nCash Sales = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);

        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nCredit Sales = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);

        // Paid, free and fleet ticket counts are 6 digits each at offsets 216, 222 and 228,
        // followed by coin and token revenue at 234 and 242.
        NumberValue = (int)GetNumber(ReceivePtr, 6, Idx);
        Text = string.Format("\nPaid Tickets = {0:D6}", NumberValue);
        Idx += 6;
        PIEUtilities.strcat(ref Ptr, Text);

        NumberValue = (int)GetNumber(ReceivePtr, 6, Idx);
        Text = string.Format("\nFree Tickets = {0:D6}", NumberValue);
        Idx += 6;
        PIEUtilities.strcat(ref Ptr, Text);

        NumberValue = (int)GetNumber(ReceivePtr, 6, Idx);
        Text = string.Format("\nFleet Tickets = {0:D6}", NumberValue);
        Idx += 6;
        PIEUtilities.strcat(ref Ptr, Text);

        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nCoin Revenue = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);

        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nToken Revenue = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);

        NumberValue = (int)GetNumber(ReceivePtr, 6, Idx);
        Text = string.Format("\nWashes (Not Used) = {0:D6}", NumberValue);
        Idx += 6;
        PIEUtilities.strcat(ref Ptr, Text);

        // These two unused-ticket counts are only 4 digits wide (offsets 256 and 260) but print
        // padded to 6.
        NumberValue = (int)GetNumber(ReceivePtr, 4, Idx);
        Text = string.Format("\nPaid Tickets (Not Used) = {0:D6}", NumberValue);
        Idx += 4;
        PIEUtilities.strcat(ref Ptr, Text);

        NumberValue = (int)GetNumber(ReceivePtr, 4, Idx);
        Text = string.Format("\nFree Tickets (Not Used) = {0:D6}", NumberValue);
        Idx += 4;
        PIEUtilities.strcat(ref Ptr, Text);

        // The final total starts at offset 264, after the 6-digit unused-wash count at 250 and the
        // two 4-digit fields.
        CurrencyValue = GetNumber(ReceivePtr, 8, Idx);
        CurrencyValue = CurrencyValue / 100;
        Text = string.Format("\nSales Total = {0:000000.00}", CurrencyValue);
        Idx += 8;
        PIEUtilities.strcat(ref Ptr, Text);
        return;
    }
  }
}
