/*
 * Drives a car wash controller over a serial line using framed packets. A frame is SOH, a
 * fourteen-character ASCII header (three-digit decimal command code, data length and sequence
 * number, then five zeros), STX, the data, ETX, four hex CRC digits and EOT. The constructor opens
 * the port and runs Initialize, which caches the system type and a twelve-entry feature table.
 * UnitecInterfaceSection dispatches requests and reruns Initialize until it has succeeded. Each
 * request sets the shared CommandCode and CommandBuffer fields and calls RunIO, which leaves the
 * reply data in ReceivePtr; callers parse it at fixed offsets before the next RunIO overwrites it.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace TelroLia
{
    class CWUnitecInterface
    {
        #region Global Private Constants

        //Reserved Return Codes. The Unitec device services the serial line, and returns data as soon as it is able.
        //The following return codes are reserved for future expansion.
        const int UNITEC_DATA_READY = 0x01;
        const int UNITEC_NO_DATA =    0x00;

        // CRC STUFF
        const int CRC_SEED = 0;
        /// <summary>
        /// Reflected form of the CRC-16 polynomial 0x8005. With the zero seed and no final XOR,
        /// CalculateCRC computes the CRC-16/ARC checksum used on both sent and received frames.
        /// </summary>
        const int CRC_POLYNOMIAL = 0xA001;

        //Protocol constants.
        const int UNITEC_SOH = 0x01;
        const int UNITEC_STX = 0x02;
        const int UNITEC_ETX = 0x03;
        const int UNITEC_EOT = 0x04;
        /// <summary>
        /// Initialize restarts numbering at 32. GetSequenceNumber then counts from 33 up to 254 and
        /// wraps back to 33, so 32 appears only as the first number after Initialize and 255 is
        /// never sent.
        /// </summary>
        const int SEQUENCE_NUMBER_START = 32;
        const int SEQUENCE_NUMBER_RESET = 33;
        const int SEQUENCE_NUMBER_MAX = 255;
        /// <summary>
        /// Size of the feature table: programs take the first ProgramCount entries, options follow,
        /// then groups. Pricing messages always carry twelve five-digit prices whatever the counts,
        /// and audit replies are read as twelve issued/used pairs when the three counts total at
        /// most twelve.
        /// </summary>
        const int UNITEC_MAX_FEATURES = 12;
        const int UNITEC_MAX_PRICE_LEVELS = 3;
        const int UNITEC_NUMERIC_DATA_SIZE = 10;

        //Command codes also are used as the Software Monitor report type. The print test returns 
        //an ACK or NAK packet.
        const int UNITEC_MESSAGE_ERROR = 0x01;

        //Command Codes
        const int UNITEC_REQUEST_SYSTEM_TYPE = 0x0A;
        const int UNITEC_SYSTEM_REPORT = 0x14;

        const int UNITEC_LINK_CONNECTION_TEST = 0x5A;
        const int UNITEC_LINK_RESPONSE = 0x5B;

        const int UNITEC_REQUEST_CAR_WASH_CODE = 0x6E;
        const int UNITEC_REQUEST_CODE_STATUS = 0x6F;
        const int UNITEC_REQUEST_CODE_VOID = 0x70;
        const int UNITEC_REQUEST_CODE_INSERTION = 0x71;
        const int UNITEC_REQUEST_MEMORY_CODE_COUNT = 0x72;
        const int UNITEC_REQUEST_MEMORY_CODE = 0x73;

        const int UNITEC_REQUEST_AUDIT_COUNTS = 0x78;
        const int UNITEC_CLEAR_AUDIT_COUNTS = 0x79;
        const int UNITEC_CLEAR_SPECIFIC_AUDIT_COUNT = 0x7A;

        const int UNITEC_REQUEST_FLEET_MEMORY = 0x82;
        const int UNITEC_REQUEST_FLEET_ACCOUNT_INDEX = 0x83;
        const int UNITEC_REQUEST_FLEET_ACOUNT_BY_NUMBER = 0x84;
        const int UNITEC_CLEAR_FLEET_ACCOUNTS = 0x85;
        const int UNITEC_ADD_FLEET_ACCOUNT = 0x86;

        const int UNITEC_SET_TIME = 0x8C;

        const int UNITEC_REQUEST_PRICING = 0x8D;
        const int UNITEC_SET_PRICING = 0x8E;

        const int UNITEC_REQUEST_HARDWARE_CONFIGURATION = 0xA0;

        /// <summary>
        /// Codes travel in the header as three decimal digits, so this one (0xA1) is sent as "161"
        /// and UNITEC_REQUEST_SYSTEM_TYPE (0x0A) as "010".
        /// </summary>
        const int UNITEC_REQUEST_CAR_WASH_STATUS = 0xA1;
        const int UNITEC_REQUEST_ENHANCED_STATUS = 0xA2;

        const int UNITEC_REQUEST_KEY_SELECTION = 0xA3;
        const int UNITEC_RETURN_KEY_SELECTION = 0xA4;
        const int UNITEC_RETURN_MAG_STRIPE_TRACK_DATA = 0xA5;
        const int UNITEC_RETURN_RFID_DATA = 0xA6;
        const int UNITEC_CANCEL_CREDIT_DEBIT_RFID_TRANSACTION = 0xA7;

        const int UNITEC_REQUEST_NUMERIC_INPUT = 0xA8;
        const int UNITEC_RETURN_NUMERIC_DATA = 0xA9;

        const int UNITEC_ENABLE_DES = 0xAA;
        const int UNITEC_DISABLE_DES = 0xAB;
        const int UNITEC_TRANSACTION_DECLINED = 0xAC;
        const int UNITEC_TRANSACTION_AUTHORIZED_NOT_CAPTURED = 0xAD;
        const int UNITEC_RETURN_TRANSACTION_DATA = 0xAE;
        const int UNITEC_TRANSACTION_CAPTURE = 0xAF;

        const int UNITEC_RETURN_PRINT_TEXT_STATUS = 0xB4;

        const int UNITEC_ABORT_LAST_REQUEST = 0xc6;
        const int UNITEC_ACK_RECEIPT_OF_LAST_MESSAGE = 0xC7;

        //Unitec Error Codes and Status codes.
        //DATA1 keyboard/customer status codes
        const int UNITEC_SPECIAL_KEY_PRESSED = 0x01;
        const int UNITEC_VALID_CARD_READ = 0x02;
        const int UNITEC_CARD_RETRY_REACHED = 0x04;
        const int UNITEC_WASH_TRANSACTION_READY = 0x08;
        const int UNITEC_PRINTER_PAPER_LOW = 0x10;
        const int UNITEC_NUMERIC_DATA_READY = 0x20;
        const int UNITEC_REQUEST_TRANSACTION_CANCELLATION = 0x40;
        const int UNITEC_VALID_RFID = 0x80;            // BIT 7
        // DATA2 controller status codes
        const int UNITEC_BILL_VALIDATOR_ERROR = 0x01;
        const int UNITEC_COIN_ACCEPTOR_ERROR = 0x02;
        const int UNITEC_COIN_DISPENSER_ERROR = 0x04;
        const int UNITEC_PRINTER_ERROR = 0x08;
        const int UNITEC_CARD_READER_ERROR = 0x10;
        const int UNITEC_SYSTEM_ERROR = 0x20;
        const int UNITEC_SPARE_1 = 0x40;            // BIT 6
        const int UNITEC_SPARE_2 = 0x80;            // BIT 7
        // DATA3 software wash status codes
        const int UNITEC_WASH_OUT_OF_SERVICE = 0x01;
        /// <summary>
        /// The only status bit value the shown code stores: UnitecGetCarWashStatus writes it to
        /// WashStatus when the reply's first two characters read as 0x99.
        /// </summary>
        const int UNITEC_WASH_CHEMICAL_LOW = 0x02;
        const int UNITEC_WASH_CHEMICAL_OUT = 0x04;
        const int UNITEC_WASH_POSITION_ERROR = 0x08;
        const int UNITEC_WASH_CONTROLLER_ERROR = 0x10;
        const int UNITEC_WASH_ARMED = 0x20;
        const int UNITEC_SPARE_3 = 0x40;            // BIT 6
        const int UNITEC_SPARE_4 = 0x80;            // BIT 7

        /// <summary>
        /// '1' serves two roles: it is the audit report level sent with
        /// UNITEC_REQUEST_AUDIT_COUNTS, and the marker UnitecGetCarWashCode expects as the first
        /// reply character before it reads a code.
        /// </summary>
        const char INFO_LEVEL_1 = '1';
        const char INFO_LEVEL_2 = '2';

        /// <summary>
        /// Gives six attempts per request, because RunIO also tries once more when its countdown
        /// reaches zero.
        /// </summary>
        const int UNITEC_RETRY_COUNT = 5;           // default retry count
        /// <summary>
        /// In the shown code this value only sizes the 100-character scratch buffers in
        /// UnitecGetCarWashCode and UnitecSetPriceData.
        /// </summary>
        const int UNITEC_RESPONSE_TIME_OUT = 100;

        /// <summary>
        /// Sizes CommandBuffer, and is also the 250 ms pause SetupPort takes after closing an open
        /// port.
        /// </summary>
        const int TRANSMIT_BUFFER_SIZE = 250;
        /// <summary>
        /// Sizes ReceivePtr. GetString drops a frame whose data reaches 749 characters without an
        /// ETX, which keeps room for the closing NUL.
        /// </summary>
        const int RECEIVE_BUFFER_SIZE = 750;

        #endregion Global Private Constants


        #region Global Private Variables

        /// <summary>
        /// Kept so SetupPort can build a new SerialPort for the same name on every reopen.
        /// </summary>
        private string portName;
        /// <summary>
        /// Only UNITECENTERLINK changes behaviour: SetupPort gives it 19200 baud.
        /// </summary>
        private General.CarWashProtocols modelType;
        /// <summary>
        /// Replaced by SetupPort on every reopen, including after each read timeout, so no other
        /// code should hold on to an older instance.
        /// </summary>
        SerialPort ComPort;
        /// <summary>
        /// Cache shared by all requests. Initialize fills the counts, status, type and names;
        /// UnitecGetPriceData fills the three prices that LoadPriceReport prints.
        /// </summary>
        private UnitecHardWareConfigStruct UnitecFeatureInfo;
        /// <summary>
        /// NUL-terminated copy of the system type reply text, up to its ETX.
        /// </summary>
        private char[] UnitecType;
        /// <summary>
        /// Command sent by the next RunIO. Every request sets it immediately before the call,
        /// together with CommandBuffer.
        /// </summary>
        private long CommandCode;
        /// <summary>
        /// NUL-terminated request data. SendString copies it up to the first NUL and puts its
        /// length in the header, so an empty string sends a zero-length data area.
        /// </summary>
        private char[] CommandBuffer;
        /// <summary>
        /// Reply data from the character after STX through the ETX, NUL-terminated. GetString
        /// clears it for each frame, so any parse must happen before the next RunIO.
        /// </summary>
        private char[] ReceivePtr;
        /// <summary>
        /// Characters stored in ReceivePtr for the last frame, with the ETX counted.
        /// </summary>
        private int ReceiveCount;
        private byte UnitecReceiveByte;
        /// <summary>
        /// Counts RunIO calls that gave up after all attempts; ComRetryCounter counts each single
        /// retry.
        /// </summary>
        private int ComErrorCounter = 0;
        private int ComRetryCounter = 0;
        /// <summary>
        /// Stage of the last GetString failure (timeout, STX, read, CRC digits, closing byte or CRC
        /// mismatch). RunIO does not pass it on and reports ERR_PORT instead.
        /// </summary>
        private int ComErrorCode = 0;
        /// <summary>
        /// A byte field; GetSequenceNumber wraps it before it can be sent as 255.
        /// </summary>
        private byte SequenceNumber;
        #endregion Global Private Variables


        #region Local Data Types
        /// <summary>
        /// One feature table entry. Status and Type come from single digits in the hardware
        /// configuration reply, Name from its fixed-width name field, and the three prices from the
        /// three pricing replies, one per price level.
        /// </summary>
        struct UnitecFeatureInfoStruct
        {
            public int Status;			// 0=disabled/1=enabled
            public int Type;		   //1=program/2=option/3=group
            public char[] Name;
            public int FullPrice;
            public int Discount1Price;
            public int Discount2Price;

            /// <summary>
            /// A default struct value would leave Name null, so entries must come from this
            /// constructor before Initialize writes into them. Name holds 40 chars and Initialize
            /// also writes Name[k + 1], so ITEM_NAME_SIZE must stay below 40.
            /// </summary>
            public UnitecFeatureInfoStruct(int j)
            {
                Status = 0;
                Type = 0;
                Name = new char[40];
                FullPrice = 0;
                Discount1Price = 0;
                Discount2Price = 0;
            }
        }
       /// <summary>
       /// The counts plus the twelve entries, laid out programs first, then options, then groups,
       /// which is the order the price and audit reports read them in.
       /// </summary>
       struct UnitecHardWareConfigStruct
        {
            public int ProgramCount;
            public int OptionCount;
            public int GroupCount;
            public UnitecFeatureInfoStruct[] FeatureInfo;
            /// <summary>
            /// Builds all twelve entries through the entry constructor, so every Name array exists
            /// before Initialize fills it.
            /// </summary>
            public UnitecHardWareConfigStruct(int j)
            {
                int i;
                ProgramCount = 0;
                OptionCount = 0;
                GroupCount = 0;
                FeatureInfo = new UnitecFeatureInfoStruct[UNITEC_MAX_FEATURES];
                for (i = 0; i < UNITEC_MAX_FEATURES; i++)
                    FeatureInfo[i] = new UnitecFeatureInfoStruct(j);
            }
        }
        #endregion Global Local Data Types



        /// <summary>
        /// Order matters: InitVars creates the buffers and the feature table, SetupPort blocks
        /// until the port opens, and only then can Initialize talk to the wash. Initialize's result
        /// is dropped here; a failure leaves Initialized false, and UnitecInterfaceSection retries
        /// it.
        /// </summary>
        public CWUnitecInterface(string port, General.CarWashProtocols protocol)
        {
            portName = port;
            modelType = protocol;
            InitVars();
            SetupPort();
            Initialize();
        }

        /// <summary>
        /// Entry point: Func picks a status or process request. Any other value returns ERR_IGNORE,
        /// with no I/O beyond a pending Initialize.
        /// </summary>
        public int UnitecInterfaceSection(int Func, ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            if (!Initialized)
            {
                int retVal = Initialize();   //the wash did not answer at start: its type and configuration are read now
                if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
            }
            switch (Func)
            {
                case GeneralCarwashCommand.CWC_COMMAND_GET_STATUS:
                    return UnitecGetCarWashStatus(ref Ptr);
                case GeneralCarwashCommand.CWC_COMMAND_PROCESS:
                    return UnitecProcessCommand(ref Ptr);
            }
            return GeneralCarwashCommand.ERR_IGNORE;
        }

        /// <summary>
        /// Set only after both Initialize exchanges succeed and the configuration has been parsed.
        /// </summary>
        bool Initialized = false;

        // reads the system type and the hardware configuration
        int Initialize()
        {
            // Each Initialize restarts numbering, so a retried Initialize sends 32 again.
            SequenceNumber = SEQUENCE_NUMBER_START;
            // initialize the model
            CommandCode = UNITEC_REQUEST_SYSTEM_TYPE;
            // Empty data gives a header length of 000. The first frame after start is SOH, "010",
            // "000", "032", "00000", STX, ETX, four CRC digits and EOT.
            PIEUtilities.strcpy(ref CommandBuffer, "");
            int retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;

            // decode the data
            int i = 0;
            // The system type is the whole reply text before ETX. The NUL written after each
            // character keeps UnitecType terminated as it grows.
            while (ReceivePtr[i] != UNITEC_ETX)
            {
                UnitecType[i] = ReceivePtr[i];
                i++;
                UnitecType[i] = (char)GeneralCarwashCommand.NULL;
            }

            CommandCode = UNITEC_REQUEST_HARDWARE_CONFIGURATION;
            PIEUtilities.strcpy(ref CommandBuffer, "");
            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;


            // Layout: two-digit program, option and group counts at offsets 0, 2 and 4, then
            // twelve records made of a status digit, a type digit and ITEM_NAME_SIZE name
            // characters. Record j therefore starts at 6 + j * (ITEM_NAME_SIZE + 2).
            i = 0;
            UnitecFeatureInfo.ProgramCount = (int)GetNumber(ReceivePtr, 2, i);
            i = i + 2;
            UnitecFeatureInfo.OptionCount = (int)GetNumber(ReceivePtr, 2, i);
            i = i + 2;
            UnitecFeatureInfo.GroupCount = (int)GetNumber(ReceivePtr, 2, i);
            i = i + 2;

            for (int j = 0; j < UNITEC_MAX_FEATURES; j++)
            {
                UnitecFeatureInfo.FeatureInfo[j].Status = ReceivePtr[i++] - GeneralCarwashCommand.DECIMAL;
                UnitecFeatureInfo.FeatureInfo[j].Type = ReceivePtr[i++] - GeneralCarwashCommand.DECIMAL;
                // Names are fixed width and are copied with any padding they carry. The NUL
                // written after each character leaves Name terminated after the last one.
                for (int k = 0; k < GeneralCarwashCommand.ITEM_NAME_SIZE; k++)
                {
                    UnitecFeatureInfo.FeatureInfo[j].Name[k] = ReceivePtr[i++];
                    UnitecFeatureInfo.FeatureInfo[j].Name[k + 1] = (char)GeneralCarwashCommand.NULL;
                }
            }

            Initialized = true;
            return GeneralCarwashCommand.ERR_NO_ERROR;
        }

        private void InitVars()
        {
            // The feature table needs its constructor-built arrays, and these buffers must exist
            // before SendString or GetString run.
            UnitecFeatureInfo = new UnitecHardWareConfigStruct(0);
            UnitecType = new char[GeneralCarwashCommand.MAX_REPORT_BUFFER_SIZE];
            UnitecType[0] = (char)GeneralCarwashCommand.NULL;
            CommandBuffer = new char[TRANSMIT_BUFFER_SIZE];
            ReceivePtr = new char[RECEIVE_BUFFER_SIZE];
        }
        // port specific stuff
        private void SetupPort()
        {
            // Loops until Open succeeds, so the constructor, RunIO and GetReceiveByte all block
            // here for as long as the port stays unavailable.
            while (true)
            {
                if (ComPort != null && ComPort.IsOpen)
                {
                    ComPort.Close();
                    ComPort.Dispose();
                    // Pauses 250 ms after releasing the port, before a new SerialPort is created
                    // for the same name.
                    System.Threading.Thread.Sleep(TRANSMIT_BUFFER_SIZE);
                }

                ComPort = new SerialPort();
                ComPort.PortName = portName;
                // Framing is fixed at one stop bit and no parity. Reads time out after
                // GeneralCarwashCommand.TIMEOUT milliseconds, and GetReceiveByte turns each
                // timeout into a reopen of the port.
                ComPort.BaudRate = (int)GeneralCarwashCommand.PortSpeeds.UNITEC;
                ComPort.DataBits = GeneralCarwashCommand.DATABITS;
                ComPort.StopBits = StopBits.One;
                ComPort.Parity = Parity.None;
                ComPort.ReadTimeout = GeneralCarwashCommand.TIMEOUT;

                // Only the UNITECENTERLINK model overrides the base UNITEC rate, using 19200 baud.
                switch (modelType)
                {
                    case General.CarWashProtocols.UNITECENTERLINK:
                        ComPort.BaudRate = 19200;
                        break;
                    default:
                        break;

                }

                try
                {
                    ComPort.Open();
                    
                }
                catch (Exception)
                {
                    // A failed Open is retried after 2.5 s with a fresh SerialPort.
                    Thread.Sleep(2500);
                    continue;
                }
                break;

            }
        }

        /// <summary>
        /// Sends the request held in CommandCode and CommandBuffer and reads one reply frame,
        /// returning 0 on the first attempt that both sends and receives. A failure in either step
        /// uses up one attempt. Any final failure, a CRC mismatch included, is reported as
        /// ERR_PORT.
        /// </summary>
        int RunIO()
        {
            int i = UNITEC_RETRY_COUNT;
            // One sequence number per request: every retry resends the same number.
            int sNum = GetSequenceNumber();
            while (true)
            {
                if (SendString(sNum) == 0)
                {
                    if (GetString() == 0)
                        return 0;
                }

                // Attempts run at i = 5, 4, 3, 2, 1 and 0. The port is reopened after the failures
                // at i = 1 and i = 0, so the last attempt runs on a fresh SerialPort and the port
                // is fresh again when ERR_PORT is returned.
                if (i < 2)
                {
                    SetupPort();
                }
                if (i == 0)
                {
                    ComErrorCounter += 1;
                    return GeneralCarwashCommand.ERR_PORT;
                }
                ComRetryCounter += 1;
                i--;
            }
        }

        // write numeric units as ascii to the Comport.
        int SendString(int sNum)
        {
            // Example frame for UNITEC_REQUEST_CODE_VOID with code 123: SOH, "112", "010",
            // sequence "033", "00000", STX, "0000000123", ETX, four CRC digits, EOT. bPtr skips
            // the fourteen header characters (3 + 3 + 3 + 5) that strcat writes after SOH.
            char[] sBuffer = new char[1000];
            int cPtr = 0;
            int bPtr = 0;


            // SOH
            sBuffer[bPtr++] = (char)UNITEC_SOH;

            // copy in the command code
            PIEUtilities.strcat(ref sBuffer, String.Format("{0:D3}", CommandCode));

            // copy in the length of the remaining data
            PIEUtilities.strcat(ref sBuffer, String.Format("{0:D3}", PIEUtilities.strlen(CommandBuffer)));

            // copy in the sequence number
            PIEUtilities.strcat(ref sBuffer, String.Format("{0:D3}", sNum));

            // must pad it with 5 zeros to make the protocol work!
            PIEUtilities.strcat(ref sBuffer, "00000");

            // copy in the length of the header calculation
            bPtr += 14;

            // STX
            sBuffer[bPtr++] = (char)UNITEC_STX;

            // send the data area
            while (CommandBuffer[cPtr] != (char)GeneralCarwashCommand.NULL)
            {
                // Data is copied up to the first NUL, matching the length strlen put in the
                // header.
                sBuffer[bPtr++] = CommandBuffer[cPtr++];
            }

            // ETX
            sBuffer[bPtr++] = (char)UNITEC_ETX;

            // calculate the CRC-16 and add it to the packet in ASCII.
            UInt32 crc = CalculateCRC(sBuffer, bPtr);
            // The CRC covers every frame character from SOH through ETX, the same span GetString
            // checks on replies. It is written as four upper-case hex digits, so 0x00C1 becomes
            // "00C1".
            PIEUtilities.strcat(ref sBuffer, String.Format("{0:X4}", crc));
            bPtr += 4;

            // EOT
            sBuffer[bPtr++] = (char)UNITEC_EOT;

            try
            {
                // Only bPtr characters are written, not the whole 1000-char buffer. A write
                // exception counts as a failed attempt in RunIO.
                ComPort.Write(sBuffer, 0, bPtr);
            }
            catch (Exception)
            {
                return GeneralCarwashCommand.ERR_PORT;
            }

            return GeneralCarwashCommand.ERR_NO_ERROR;
        }


        /// <summary>
        /// Reads one reply frame. Bytes before SOH are skipped, header bytes through STX only feed
        /// the CRC, and the data up to and including ETX goes into ReceivePtr. A frame not closed
        /// by EOT, or data filling ReceivePtr without an ETX, is dropped and the search for SOH
        /// starts over. Only a read error or a CRC mismatch ends the call without a valid frame.
        /// </summary>
        int GetString()
        {
            int rPtr;
            char rByte = '\0';
            char[] sBuffer = new char[10];
            uint rCRC;
            uint returnCRC = 0;
            int rCounter;
            int sCounter;
            // assume that receiveBuffer is a high speed (interrupt driven type register) so that we can
            // ignore the response time out!
            // wait for a Start of Message
            char[] reverseCalc = new char[1000];
            while (true)
            {
                ComErrorCode = GeneralCarwashCommand.NO_ERROR;

                // A timeout before any SOH is reported as TIMEOUT_ERROR; GetReceiveByte has
                // already reopened the port by then.
                rPtr = GetReceiveByte(ref rByte);
                if (rPtr != 0)
                {
                    ComErrorCode = GeneralCarwashCommand.TIMEOUT_ERROR;
                    return rPtr;
                }
                if (rByte != UNITEC_SOH)
                    continue;

                
                // reverseCalc collects the exact bytes from SOH through ETX for the CRC check. It
                // restarts at zero for each new SOH.
                sCounter = 0;
                reverseCalc[sCounter++] = rByte;
                while (rByte != UNITEC_STX)
                {
                    
                    rPtr = GetReceiveByte(ref rByte);
                    if (rPtr != 0)
                    {
                        ComErrorCode = GeneralCarwashCommand.STX_ERROR;
                        return rPtr;
                    }
                    reverseCalc[sCounter++] = rByte;
                }
                // Cleared for each frame, so parsers find NULs past the ETX rather than leftovers
                // of a longer earlier reply.
                ReceiveCount = 0;
                for (rCounter = 0; rCounter < RECEIVE_BUFFER_SIZE; rCounter++)
                    ReceivePtr[rCounter] = (char)GeneralCarwashCommand.NULL;

                while (true)
                {
                    rPtr = GetReceiveByte(ref rByte);
                    if (rPtr != 0)
                    {
                        ComErrorCode = GeneralCarwashCommand.READ_ERROR;
                        return rPtr;
                    }

                    // The ETX is stored too, and the parsers that scan for the end of the data
                    // stop at it.
                    ReceivePtr[ReceiveCount++] = rByte;
                    ReceivePtr[ReceiveCount] = (char)GeneralCarwashCommand.NULL;
                    reverseCalc[sCounter++] = rByte;

                    if (rByte == UNITEC_ETX)
                    {
                        // The CRC digits follow the ETX directly and come before the EOT. GetHex
                        // turns them into a value, so "C0C1" becomes 0xC0C1.
                        for (rCounter = 0; rCounter < GeneralCarwashCommand.CRC_SIZE; rCounter++)
                        {
                            rPtr = GetReceiveByte(ref sBuffer[rCounter]);
                            if (rPtr != 0)
                            {
                                ComErrorCode = GeneralCarwashCommand.CRC_ERROR1;
                                return rPtr;
                            }
                        }
                        // validate the checksum
                        rCRC = (uint)GetHex(sBuffer, GeneralCarwashCommand.CRC_SIZE);
                        rPtr = GetReceiveByte(ref rByte);
                        if (rPtr != 0)
                        {
                            ComErrorCode = GeneralCarwashCommand.CRC_ERROR2;
                            return rPtr;
                        }
                        // A wrong closing byte breaks to the outer loop, which discards the frame
                        // and waits for the next SOH instead of failing.
                        if (rByte != UNITEC_EOT) break;

                        // The recomputed CRC spans SOH through ETX, the same span SendString uses.
                        returnCRC = CalculateCRC(reverseCalc, sCounter);

                        // A mismatch returns at once, and RunIO treats it as a failed attempt and
                        // resends the request.
                        if (rCRC != returnCRC)
                        {
                            ComErrorCode = GeneralCarwashCommand.CRC_ERROR;
                            return GeneralCarwashCommand.ERR_CRC32;
                        }
                        return GeneralCarwashCommand.ERR_NO_ERROR;
                    }

                    // Stops one short of the buffer size so the NUL after the last character still
                    // fits.
                    if (ReceiveCount >= RECEIVE_BUFFER_SIZE - 1)
                        break;
                }
            }
        }

        // reads a byte from serial port
        int GetReceiveByte(ref char dPtr)
        {
            try
            {
                // Blocks for up to the port's ReadTimeout while waiting for a single byte.
                UnitecReceiveByte = (byte)ComPort.ReadByte();
                dPtr = (char)UnitecReceiveByte;
                return GeneralCarwashCommand.ERR_NO_ERROR;
            }
            catch (TimeoutException)
            {
                // A timeout rebuilds the port through SetupPort before reporting ERR_GENERAL, so
                // the next read uses a new SerialPort.
                SetupPort();
                return (GeneralCarwashCommand.ERR_GENERAL);
            }
            catch (Exception)
            {
                // Any other read failure discards pending output and reports ERR_PORT; the port
                // itself is left as it is.
                ComPort.DiscardOutBuffer();
                return (GeneralCarwashCommand.ERR_PORT);
            }
        }

        /// <summary>
        /// Folds Count characters into the CRC one at a time, using only the low 8 bits of each
        /// char. For example, the SOH byte 0x01 alone turns the zero seed into 0xC0C1.
        /// </summary>
        UInt32 CalculateCRC(char[] Ptr, int Count)
        {
            
            uint crcValue = CRC_SEED;
            int i;
            for (i = 0; i < Count; i++)
            {
                crcValue = Calculate1CRCByte((byte)Ptr[i], crcValue);
            }

            return crcValue;
        }

        /// <summary>
        /// Processes the byte least significant bit first. Each pass rotates the byte right so its
        /// old bit 0 sits in bit 7, then shifts the CRC right. The polynomial is applied when the
        /// bit shifted out of the CRC differs from that data bit. After eight passes the byte is
        /// back to its starting value.
        /// </summary>
        UInt32 Calculate1CRCByte(byte CRCByte, uint CRCValue)
        {
            int i;
            uint outbit;
            uint nCRCValue = CRCValue;

            for (i = 0; i < 8; i++)
            {
                outbit = (uint)(CRCByte & 1);
                CRCByte >>= 1;
                CRCByte += (byte)(outbit << 7);
                outbit = nCRCValue & 1;
                nCRCValue >>= 1;
                // Example: on the first pass for byte 0x01 with CRC 0, the data bit is 1 and the
                // CRC bit is 0. They differ, so the CRC becomes 0xA001.
                if ((outbit ^ ((CRCByte >> 7) & 1)) != 0)
                    nCRCValue ^= CRC_POLYNOMIAL;
            }

            return nCRCValue;
        }

        /// <summary>
        /// Returns the current number and then advances it; wrapping goes to 33, not 32. For
        /// example, 254 is returned, the field becomes 255 and is reset to 33 at once.
        /// </summary>
        int GetSequenceNumber()
        {
            int sNum = SequenceNumber;
            SequenceNumber++;
            if (SequenceNumber >= SEQUENCE_NUMBER_MAX)
                SequenceNumber = SEQUENCE_NUMBER_RESET;
            return (sNum);
        }
        /// <summary>
        /// Reads Count characters as hex digits, most significant first. Each digit shifts the
        /// total four bits left, so two characters give first * 16 + second; digits 9 and 9 give
        /// 0x99.
        /// </summary>
        ulong GetHex(char[] Ptr, int Count)
        {
            int i;
            UInt64 val = 0;
            for (i = 0; i < Count; i++)
            {
                val <<= 4;
                byte temp = (byte)Ptr[i];
                // Characters above DECIMAL9 are first moved down by DECIMAL_TO_CHAR, then DECIMAL
                // is subtracted. The 0x0F mask keeps every character to a single hex digit
                // whatever its value.
                if (temp > GeneralCarwashCommand.DECIMAL9) temp = (byte)(temp - GeneralCarwashCommand.DECIMAL_TO_CHAR);
                temp -= GeneralCarwashCommand.DECIMAL;
                val |= (byte)(temp & 0x0F);
            }
            return val;
        }

        /// <summary>
        /// Reads Count decimal digits starting at startIdx. A space still shifts the total but adds
        /// nothing, so " 12" gives 12 and "1 2" gives 102. Other characters are not checked.
        /// </summary>
        ulong GetNumber(char[] Ptr, int Count, int startIdx)
        {
            int i;
            UInt64 val = 0;
            for (i = startIdx; i < startIdx + Count; i++)
            {
                val *= 10;
                if (Ptr[i] != GeneralCarwashCommand.SPACE)
                    val += (UInt64)(Ptr[i] - GeneralCarwashCommand.DECIMAL);
            }
            return val;
        }

        // gets the car wash Status
        int UnitecGetCarWashStatus(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            // Sends the status request with no data. Unlike the wash code requests, no
            // acknowledgement message follows.
            CommandCode = UNITEC_REQUEST_CAR_WASH_STATUS;
            PIEUtilities.strcpy(ref CommandBuffer, "");
            int retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
            // initialize the state
            Ptr.CustomerStatus = GeneralCarwashCommand.NULL;
            // The three status fields are zeroed first, so a reply the switch does not handle
            // reports no status bits set.
            Ptr.ControllerStatus = GeneralCarwashCommand.NULL;
            Ptr.WashStatus = GeneralCarwashCommand.NULL;

            // The reply's first two characters are read as one hex byte. Values 0x01 to 0x09 and
            // the default case fall through with the fields left at zero.
            ulong status = GetHex(ReceivePtr, 2);

            switch (status)
            {
                case 0x01:
                    break;
                case 0x02:
                case 0x03:
                case 0x04:
                case 0x05:
                case 0x06:
                case 0x07:
                case 0x08:
                case 0x09:
                    break;
                case 0x99:
                    Ptr.CustomerStatus = GeneralCarwashCommand.NULL;
                    Ptr.ControllerStatus = GeneralCarwashCommand.NULL;
                    Ptr.WashStatus = UNITEC_WASH_CHEMICAL_LOW;
                    break;

                default:
                    break;
            }
            return GeneralCarwashCommand.ERR_NO_ERROR;
        }

        /// <summary>
        /// Maps Ptr.Command to one exchange. A sale, code status, price load or audit report
        /// returns CWC_RETURN_ACK_NAA on success; a void returns ERR_NO_ERROR; a price update
        /// returns UnitecSetPriceData's result. The acknowledgement commands, promotion pricing,
        /// hardware configuration and unknown commands return ERR_COMMAND_NOT_SUPPORTED. I/O error
        /// codes are returned unchanged.
        /// </summary>
        int UnitecProcessCommand(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            int retVal;

            switch (Ptr.Command)
            {
                case GeneralCarwashCommand.CWC_COMMAND_PROCESS_WASH_CODE_SALE_RETURN_ACK:
                    return GeneralCarwashCommand.ERR_COMMAND_NOT_SUPPORTED;
                case GeneralCarwashCommand.CWC_COMMAND_PROCESS_WASH_CODE_ACK:
                case GeneralCarwashCommand.CWC_COMMAND_WASH_CODE_ACK:
                case GeneralCarwashCommand.CWC_COMMAND_WASH_CODE_ONLY_ACK:
                    return GeneralCarwashCommand.ERR_COMMAND_NOT_SUPPORTED;

                case GeneralCarwashCommand.CWC_COMMAND_PROCESS_WASH_CODE_SALE:
                    retVal = UnitecGetCarWashCode(ref Ptr);
                    if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
                    return GeneralCarwashCommand.CWC_RETURN_ACK_NAA;

                case GeneralCarwashCommand.CWC_COMMAND_PROCESS_WASH_CODE_IN_STATUS:
                    retVal = UnitecGetCarWashCodeStatus(ref Ptr);
                    if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
                    return GeneralCarwashCommand.CWC_RETURN_ACK_NAA;

                case GeneralCarwashCommand.CWC_COMMAND_PROCESS_WASH_CODE_VOID:
                    retVal = UnitecCarWashCancelCode(ref Ptr);
                    if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
                    return GeneralCarwashCommand.ERR_NO_ERROR;

                // Prices must be read into the cache before LoadPriceReport formats them from it.
                case GeneralCarwashCommand.CWC_COMMAND_LOAD_PRICE_DATA:
                    retVal = UnitecGetPriceData(ref Ptr);
                    if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
                    // load up the report
                    LoadPriceReport(ref Ptr);
                    return GeneralCarwashCommand.CWC_RETURN_ACK_NAA;

                case GeneralCarwashCommand.CWC_COMMAND_UPDATE_PRICE_DATA:
                    return UnitecSetPriceData(ref Ptr);

                case GeneralCarwashCommand.CWC_COMMAND_LOAD_PROMOTION_PRICE_DATA:
                case GeneralCarwashCommand.CWC_COMMAND_LOAD_HARDWARE_CONFIGURATION:
                    return GeneralCarwashCommand.ERR_COMMAND_NOT_SUPPORTED;
                case GeneralCarwashCommand.CWC_COMMAND_LOAD_AUDIT_REPORT:
                    retVal = UnitecGetAuditCounts(ref Ptr);
                    if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
                    return GeneralCarwashCommand.CWC_RETURN_ACK_NAA;

                default:
                    break;
            }

            return GeneralCarwashCommand.ERR_COMMAND_NOT_SUPPORTED;
        }

        // performs the sale for the specified car wash program
        int UnitecGetCarWashCode(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            int i;
            int retVal;
            // Scratch buffer for the formatted pieces, reused for each field.
            char[] buffer = new char[UNITEC_RESPONSE_TIME_OUT];
            Ptr.ReportData[0] = (char)GeneralCarwashCommand.NULL;
            // The item count sent is the number of options plus one for the program.
            int oCount = (int)Ptr.RequestCodeInfo.OptionCount;

            CommandCode = UNITEC_REQUEST_CAR_WASH_CODE;
            // Request data: a two-digit item count, then a one-digit price level and a two-digit
            // number for each item, program first. Example: program 3 at level 0 plus option 2 at
            // level 1, with ProgramCount 6, gives "02" "0" "03" "1" "08" = "02003108".
            PIEUtilities.sprintf(ref CommandBuffer, String.Format("{0:D2}", oCount + 1));
            PIEUtilities.sprintf(ref buffer, String.Format("{0:D1}", Ptr.RequestCodeInfo.PriceLevel));
            PIEUtilities.strcat(ref CommandBuffer, buffer);
            PIEUtilities.sprintf(ref buffer, String.Format("{0:D2}", Ptr.RequestCodeInfo.ProgramNumber));
            PIEUtilities.strcat(ref CommandBuffer, buffer);

            if (oCount > 0)
            {
                for (i = 0; i < oCount; i++)
                {
                    PIEUtilities.sprintf(ref buffer, String.Format("{0:D1}", Ptr.RequestCodeInfo.OptionList[i].PriceLevel));
                    PIEUtilities.strcat(ref CommandBuffer, buffer);
                    // Options are numbered after the programs in the feature table, so
                    // ProgramCount is added to the option number.
                    PIEUtilities.sprintf(ref buffer, String.Format("{0:D2}", Ptr.RequestCodeInfo.OptionList[i].Option + UnitecFeatureInfo.ProgramCount));
                    PIEUtilities.strcat(ref CommandBuffer, buffer);
                }
            }

            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;


            // Only a reply starting with '1' carries a code: ten digits at offsets 1–10 and a
            // five-digit value at offsets 19–23, with offsets 11–18 skipped. Any other first
            // character reports both as zero.
            if (ReceivePtr[0] == INFO_LEVEL_1)
            {
                Ptr.CarWashCodeData.CarWashCode = (UInt32)GetNumber(ReceivePtr, 10, 1);
                Ptr.CarWashCodeData.CodeValue = (UInt32)GetNumber(ReceivePtr, 5, 19);
            }
            else
            {
                Ptr.CarWashCodeData.CarWashCode = GeneralCarwashCommand.NULL;
                Ptr.CarWashCodeData.CodeValue = GeneralCarwashCommand.NULL;
            }
            // Each report line is the name, "=", and the code padded to ten digits or the value
            // padded to five.
            PIEUtilities.sprintf(ref buffer, String.Format("{0}={1:D10}\n", GeneralCarwashCommand.szCarWashCode, Ptr.CarWashCodeData.CarWashCode));
            PIEUtilities.strcat(ref Ptr.ReportData, buffer);
            PIEUtilities.sprintf(ref buffer, String.Format("{0}={1:D5}\n", GeneralCarwashCommand.szCodeValue, Ptr.CarWashCodeData.CodeValue));
            PIEUtilities.strcat(ref Ptr.ReportData, buffer);

            // The reply is parsed before this call because the acknowledgement exchange overwrites
            // ReceivePtr. The acknowledgement's result becomes this method's result.
            return UnitecACKReceive();
        }

        // gets the error status of the wash code
        int UnitecGetCarWashCodeStatus(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            int retVal;
            int i;
            char[] buffer = new char[5];

            // The code is sent as ten zero-padded digits.
            CommandCode = UNITEC_REQUEST_CODE_STATUS;
            PIEUtilities.sprintf(ref CommandBuffer, String.Format("{0:D10}", Ptr.CarWashCodeData.CarWashCode));
            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
            PIEUtilities.sprintf(ref Ptr.ReportData, "Wash Code Status=");
            // The status digit sits at offset 10 of the reply. An unknown digit prints as
            // "InValid", the same as '0'.
            switch (ReceivePtr[10])
            {
                case '0':
                    PIEUtilities.strcat(ref Ptr.ReportData, "InValid");
                    break;
                case '1':
                    PIEUtilities.strcat(ref Ptr.ReportData, "Valid");
                    break;
                case '2':
                    PIEUtilities.strcat(ref Ptr.ReportData, "Used");
                    break;
                case '3':
                    PIEUtilities.strcat(ref Ptr.ReportData, "Not Found");
                    break;
                case '4':
                    PIEUtilities.strcat(ref Ptr.ReportData, "Previously Canceled");
                    break;

                default:
                    PIEUtilities.strcat(ref Ptr.ReportData, "InValid");
                    break;
            }
            PIEUtilities.strcat(ref Ptr.ReportData, "\nReturn String=");
            // The whole raw reply, up to its ETX, is then appended one character at a time.
            i = 0;
            while (ReceivePtr[i] != UNITEC_ETX)
            {
                PIEUtilities.sprintf(ref buffer, String.Format("{0}", ReceivePtr[i++]));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
            }
            PIEUtilities.strcat(ref Ptr.ReportData, "\n");

            // Acknowledged like a sale. A failed acknowledgement fails the request even though
            // ReportData is already filled.
            return UnitecACKReceive();
        }

        // cancels the specified wash code
        int UnitecCarWashCancelCode(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            // Uses the same ten-digit code format as the status request. No reply data is read and
            // no acknowledgement is sent.
            CommandCode = UNITEC_REQUEST_CODE_VOID;
            PIEUtilities.sprintf(ref CommandBuffer, String.Format("{0:D10}", Ptr.CarWashCodeData.CarWashCode));
            return RunIO();
        }
        // loads price data
        void LoadPriceReport(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            // Formats the cached counts, names and prices as text into ReportData, replacing what
            // it held. Programs use entries 0 to ProgramCount - 1 and options the next OptionCount
            // entries, each numbered from 1. With 4 programs and 3 options, options read entries
            // 4–6 labelled #01–#03. Prices are current only right after UnitecGetPriceData.
            int i;
            char[] buffer = new char[500];
            Ptr.ReportData[0] = (char)GeneralCarwashCommand.NULL;

            PIEUtilities.sprintf(ref buffer, "\nItem Prices");
            PIEUtilities.strcat(ref Ptr.ReportData, buffer);
            PIEUtilities.sprintf(ref buffer, String.Format("\nProgram Count={0:D2}", UnitecFeatureInfo.ProgramCount));
            PIEUtilities.strcat(ref Ptr.ReportData, buffer);
            int j = 0;
            for (i = 0; i < UnitecFeatureInfo.ProgramCount; i++)
            {
                
                PIEUtilities.sprintf(ref buffer, String.Format("\n\nProgramNumber=#{0:D2}",i+1));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                PIEUtilities.sprintf(ref buffer, "\nProgramName=");
                PIEUtilities.strcat(ref buffer, UnitecFeatureInfo.FeatureInfo[j].Name);
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                PIEUtilities.sprintf(ref buffer, String.Format("\nFull Price = {0:D5}", UnitecFeatureInfo.FeatureInfo[j].FullPrice));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                PIEUtilities.sprintf(ref buffer, String.Format("\nDiscount 1 Price = {0:D5}", UnitecFeatureInfo.FeatureInfo[j].Discount1Price));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                PIEUtilities.sprintf(ref buffer, String.Format("\nDiscount 2 Price = {0:D5}", UnitecFeatureInfo.FeatureInfo[j].Discount2Price));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                j++;
            }

            PIEUtilities.sprintf(ref buffer, String.Format("\n\nOption Count={0:D2}", UnitecFeatureInfo.OptionCount));
            PIEUtilities.strcat(ref Ptr.ReportData, buffer);
            
            j = UnitecFeatureInfo.ProgramCount;
            for (i = 0; i < UnitecFeatureInfo.OptionCount; i++)
            {
                PIEUtilities.sprintf(ref buffer, String.Format("\n\nOptionNumber=#{0:D2}",i+1));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                PIEUtilities.sprintf(ref buffer, "\nOptionName=");
                PIEUtilities.strcat(ref buffer, UnitecFeatureInfo.FeatureInfo[j].Name);
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                PIEUtilities.sprintf(ref buffer, String.Format("\nFull Price = {0:D5}", UnitecFeatureInfo.FeatureInfo[j].FullPrice));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                PIEUtilities.sprintf(ref buffer, String.Format("\nDiscount 1 Price = {0:D5}", UnitecFeatureInfo.FeatureInfo[j].Discount1Price));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                PIEUtilities.sprintf(ref buffer, String.Format("\nDiscount 2 Price = {0:D5}", UnitecFeatureInfo.FeatureInfo[j].Discount2Price));
                PIEUtilities.strcat(ref Ptr.ReportData, buffer);
                j++;
            }
        }

        // sets pricing data
        int UnitecSetPriceData(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            // Sends three SET_PRICING messages for levels "0", "1" and "2", each holding all
            // twelve item prices as five-digit fields (61 data characters). It stops at the first
            // failure, so earlier levels may already be applied. The feature cache is not updated
            // here.
            int retVal;
            int i;
            char[] buffer = new char[UNITEC_RESPONSE_TIME_OUT];

            CommandCode = UNITEC_SET_PRICING;
            PIEUtilities.sprintf(ref CommandBuffer, "0");
            for (i = 0; i < UNITEC_MAX_FEATURES; i++)
            {
                // D5 only pads, so a price above 99999 would produce more digits and shift every
                // later field. Prices must stay within 0–99999.
                PIEUtilities.sprintf(ref buffer, String.Format("{0:D5}", Ptr.CarWashConfig.ItemInfo[i].FullPrice));
                PIEUtilities.strcat(ref CommandBuffer, buffer);
            }
            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;

            CommandCode = UNITEC_SET_PRICING;
            PIEUtilities.sprintf(ref CommandBuffer, "1");
            for (i = 0; i < UNITEC_MAX_FEATURES; i++)
            {
                PIEUtilities.sprintf(ref buffer, String.Format("{0:D5}", Ptr.CarWashConfig.ItemInfo[i].Discount1Price));
                PIEUtilities.strcat(ref CommandBuffer, buffer);
            }
            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;

            CommandCode = UNITEC_SET_PRICING;
            PIEUtilities.sprintf(ref CommandBuffer, "2");
            for (i = 0; i < UNITEC_MAX_FEATURES; i++)
            {
                PIEUtilities.sprintf(ref buffer, String.Format("{0:D5}", Ptr.CarWashConfig.ItemInfo[i].Discount2Price));
                PIEUtilities.strcat(ref CommandBuffer, buffer);
            }
            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;

            return retVal;
        }

        /// <summary>
        /// Reads the three price levels into the feature cache, then copies names, prices and
        /// counts into Ptr.CarWashConfig. Each reply is read from offset 2, with twelve five-digit
        /// prices at offsets 2, 7, … 57.
        /// </summary>
        int UnitecGetPriceData(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            int i;
            int j;
            int k;
            int retVal;

            CommandCode = UNITEC_REQUEST_PRICING;
            PIEUtilities.sprintf(ref CommandBuffer, "0");
            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;

            k = 2;
            for (i = 0; i < UNITEC_MAX_FEATURES; i++)
            {
                UnitecFeatureInfo.FeatureInfo[i].FullPrice = (int)GetNumber(ReceivePtr, 5, k);
                k = k + 5;
            }

            CommandCode = UNITEC_REQUEST_PRICING;
            PIEUtilities.sprintf(ref CommandBuffer, "1");
            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;

            k = 2;
            for (i = 0; i < UNITEC_MAX_FEATURES; i++)
            {
                UnitecFeatureInfo.FeatureInfo[i].Discount1Price = (int)GetNumber(ReceivePtr, 5, k);
                k = k + 5;
            }

            CommandCode = UNITEC_REQUEST_PRICING;
            PIEUtilities.sprintf(ref CommandBuffer, "2");
            retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;

            k = 2;
            for (i = 0; i < UNITEC_MAX_FEATURES; i++)
            {
                UnitecFeatureInfo.FeatureInfo[i].Discount2Price = (int)GetNumber(ReceivePtr, 5, k);
                k = k + 5;
            }

            // Programs are copied first, then options from index ProgramCount. Each copy writes
            // the fixed-width name plus a NUL, so ItemName must hold ITEM_NAME_SIZE + 1
            // characters.
            int pCount = UnitecFeatureInfo.ProgramCount;
            Ptr.CarWashConfig.ProgramCount = (uint)UnitecFeatureInfo.ProgramCount;
            j = 0;

            for (i = 0; i < pCount; i++)
            {
                for (k = 0; k < GeneralCarwashCommand.ITEM_NAME_SIZE; k++)
                {
                    Ptr.CarWashConfig.ItemInfo[j].ItemName[k] = UnitecFeatureInfo.FeatureInfo[j].Name[k];
                    Ptr.CarWashConfig.ItemInfo[j].ItemName[k + 1] = (char)GeneralCarwashCommand.NULL;
                }

                Ptr.CarWashConfig.ItemInfo[j].FullPrice = (uint)UnitecFeatureInfo.FeatureInfo[j].FullPrice;
                Ptr.CarWashConfig.ItemInfo[j].Discount1Price = (uint)UnitecFeatureInfo.FeatureInfo[j].Discount1Price;
                Ptr.CarWashConfig.ItemInfo[j].Discount2Price = (uint)UnitecFeatureInfo.FeatureInfo[j].Discount2Price;
                j++;
            }

            pCount = UnitecFeatureInfo.OptionCount;
            Ptr.CarWashConfig.OptionCount = (uint)UnitecFeatureInfo.OptionCount;
            j = UnitecFeatureInfo.ProgramCount;

            for (i = 0; i < pCount; i++)
            {
                for (k = 0; k < GeneralCarwashCommand.ITEM_NAME_SIZE; k++)
                {
                    Ptr.CarWashConfig.ItemInfo[j].ItemName[k] = UnitecFeatureInfo.FeatureInfo[j].Name[k];
                    Ptr.CarWashConfig.ItemInfo[j].ItemName[k + 1] = (char)GeneralCarwashCommand.NULL;
                }
                Ptr.CarWashConfig.ItemInfo[j].FullPrice = (uint)UnitecFeatureInfo.FeatureInfo[j].FullPrice;
                Ptr.CarWashConfig.ItemInfo[j].Discount1Price = (uint)UnitecFeatureInfo.FeatureInfo[j].Discount1Price;
                Ptr.CarWashConfig.ItemInfo[j].Discount2Price = (uint)UnitecFeatureInfo.FeatureInfo[j].Discount2Price;
                j++;
            }


            pCount = UnitecFeatureInfo.OptionCount;
            j = UnitecFeatureInfo.ProgramCount + UnitecFeatureInfo.OptionCount;

            // Entries past the programs and options are cleared. With 5 programs and 4 options,
            // entries 9 to 11 get empty names and zero prices.
            pCount = (UNITEC_MAX_FEATURES - j);

            for (i = 0; i < pCount; i++)
            {
                PIEUtilities.strcpy(ref Ptr.CarWashConfig.ItemInfo[j].ItemName, "");
                Ptr.CarWashConfig.ItemInfo[j].FullPrice = GeneralCarwashCommand.NULL;
                Ptr.CarWashConfig.ItemInfo[j].Discount1Price = GeneralCarwashCommand.NULL;
                Ptr.CarWashConfig.ItemInfo[j].Discount2Price = GeneralCarwashCommand.NULL;
                j++;
            }
            return (GeneralCarwashCommand.ERR_NO_ERROR);
        }
        /// <summary>
        /// Confirms receipt of the last reply with an empty message. Used after a wash code sale
        /// and after a code status request.
        /// </summary>
        int UnitecACKReceive()
        {
            CommandCode = UNITEC_ACK_RECEIPT_OF_LAST_MESSAGE;
            PIEUtilities.strcpy(ref CommandBuffer, "");
            return RunIO();
        }

        // loads up the audit counts
        int UnitecGetAuditCounts(ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {


            // Receives each raw reply copy, which LoadAuditReport then rewrites as formatted text.
            char[] buffer= new char[5000];
            int retVal;
            // A ref local, so appends through rPtr land in Ptr.ReportData itself.
            ref char[] rPtr = ref Ptr.ReportData;
            rPtr[0] = (char)GeneralCarwashCommand.NULL;

            // Level '1' gives the non-resettable counts and level '2' the resettable ones,
            // matching the headings appended below.
            retVal = UnitecGetAuditReport(INFO_LEVEL_1, ref buffer);
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
            PIEUtilities.strcat(ref rPtr, "\n\nNon Resettable Audit Counts\n");
            // LoadAuditReport parses ReceivePtr rather than buffer, so it must run before the next
            // request overwrites the reply.
            LoadAuditReport(ref buffer);
            PIEUtilities.strcat(ref rPtr, buffer);

            retVal = UnitecGetAuditReport(INFO_LEVEL_2, ref buffer);
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
            PIEUtilities.strcat(ref rPtr, "\n\nResettable Audit Counts\n");
            LoadAuditReport(ref buffer);
            PIEUtilities.strcat(ref rPtr, buffer);


            return GeneralCarwashCommand.ERR_NO_ERROR;
        }

        // loads up the audit report
        void LoadAuditReport(ref char[] Ptr)
        {
            int i;
            int pPtr;
            int IssuedCount;
            int UsedCount;
            char[] auditString = new char[500];

            // Parsing starts at offset 1. Each program, option and group has two ten-digit
            // numbers, issued then used, followed by unused slots up to twelve pairs. With 4
            // programs, 3 options and 2 groups, three UNUSED pairs follow, and the totals start at
            // 1 + 12 * 20 = 241.
            pPtr = 1;
            // Ptr is emptied first, so the raw reply copy it held is replaced by the formatted
            // text.
            Ptr[0] = (char)GeneralCarwashCommand.NULL;


            for (i = 0; i < UnitecFeatureInfo.ProgramCount; i++)
            {
                IssuedCount = (int)GetNumber(ReceivePtr, 10, pPtr);
                pPtr = pPtr + 10;
                UsedCount = (int)GetNumber(ReceivePtr, 10, pPtr);
                pPtr = pPtr + 10;
                PIEUtilities.strcat(ref Ptr, String.Format("\nProgram # {0} Issued = {1}", i + 1, IssuedCount));
                PIEUtilities.strcat(ref Ptr, String.Format("\nProgram # {0} Used = {1}", i + 1, UsedCount));
            }
            for (i = 0; i < UnitecFeatureInfo.OptionCount; i++)
            {
                IssuedCount = (int)GetNumber(ReceivePtr, 10, pPtr);
                pPtr = pPtr + 10;
                UsedCount = (int)GetNumber(ReceivePtr, 10, pPtr);
                pPtr = pPtr + 10;
                PIEUtilities.strcat(ref Ptr, String.Format("\nOption # {0} Issued = {1}", i + 1, IssuedCount));
                PIEUtilities.strcat(ref Ptr, String.Format("\nOption # {0} Used = {1}", i + 1, UsedCount));
            }
            for (i = 0; i < UnitecFeatureInfo.GroupCount; i++)
            {
                IssuedCount = (int)GetNumber(ReceivePtr, 10, pPtr);
                pPtr = pPtr + 10;
                UsedCount = (int)GetNumber(ReceivePtr, 10, pPtr);
                pPtr = pPtr + 10;
                PIEUtilities.strcat(ref Ptr, String.Format("\nGroup # {0} Issued = {1}", i + 1, IssuedCount));
                PIEUtilities.strcat(ref Ptr, String.Format("\nGroup # {0} Used = {1}", i + 1, UsedCount));
            }

            int j = UnitecFeatureInfo.ProgramCount;
            j = j + UnitecFeatureInfo.OptionCount;
            j = j + UnitecFeatureInfo.GroupCount;

            if (j < UNITEC_MAX_FEATURES)
            {
                j = (UNITEC_MAX_FEATURES - j);
                for (i = 0; i < j; i++)
                {
                    IssuedCount = (int)GetNumber(ReceivePtr, 10, pPtr);
                    pPtr = pPtr + 10;
                    UsedCount = (int)GetNumber(ReceivePtr, 10, pPtr);
                    pPtr = pPtr + 10;
                    PIEUtilities.strcat(ref Ptr, String.Format("\nUNUSED # {0} Issued = {1}", i + 1, IssuedCount));
                    PIEUtilities.strcat(ref Ptr, String.Format("\nUNUSED # {0} Used = {1}", i + 1, UsedCount));
                }
            }
            PIEUtilities.strcat(ref Ptr, "\n");
            // parse the labels
            string[] labelsPtr = new string[]{

	"Fleets Used",
	"Backup Washes used",
	"Coin Box Cash only Purchases",
	"Coin Box upgrades",
	"Number of Washes",
	"Value of Console sales",
	"Value of Console voids",
	"Value of Console taxes",
	"Value of Console tax voids",
	"Value of coin box purchases",
	"Value of coin box overpayments"
        };
            // Eleven labelled ten-digit totals follow the pairs, at offsets 241 to 350 when the
            // counts total at most twelve.
            foreach (string s in labelsPtr)
            {
                PIEUtilities.strcat(ref Ptr, String.Format("\n{0} = {1}", s, GetNumber(ReceivePtr, 10, pPtr)));
                pPtr = pPtr + 10;
            }
        }

        // gets an audit report
        int UnitecGetAuditReport(char rNum, ref char[] Ptr)
        {

            // The report level goes out as the single data character.
            CommandCode = UNITEC_REQUEST_AUDIT_COUNTS;
            PIEUtilities.sprintf(ref CommandBuffer, String.Format("{0}", rNum));
            int retVal = RunIO();
            if (retVal != GeneralCarwashCommand.ERR_NO_ERROR) return retVal;
            int i;
            // Copies the raw reply, ETX included, and NUL-terminates it. Ptr needs ReceiveCount +
            // 1 characters, which the caller's 5000-char buffer covers because ReceiveCount stays
            // below 750.
            for (i = 0; i < ReceiveCount; i++) Ptr[i] = ReceivePtr[i];
            Ptr[ReceiveCount] = (char)GeneralCarwashCommand.NULL;
            return retVal;
        }
    }
}
