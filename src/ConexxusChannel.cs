/*
 * Accepts TCP connections from payment terminals on one port and runs a separate thread for each
 * connection. When a server certificate is supplied, that thread wraps the socket in TLS 1.2. Each
 * connection thread reads length-prefixed XML frames and passes each one to ProcessMessage,
 * sending back any reply. It then either takes one step of a startup sequence or drains the
 * commands queued for its reader in GeneralReaders. Per-terminal state is a TerminalData struct
 * copied in and out of the shared ReaderData array under ReaderDataLock, at index terminal ID
 * minus one. EMV application data and public keys sit in static lists shared by every instance,
 * and results for the POS go into public queues guarded by QueLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace TelroLia
{
    public partial class ConexxusChannel
    {
        #region Definitions

        /// <summary>
        /// Sets the size of ReaderData and XMLData. Terminal IDs 1 to 16 map to slots 0 to 15, and
        /// the lock, update and reset helpers ignore any ID outside that range.
        /// </summary>
        public const int READER_COUNT = 16;
        /// <summary>
        /// Size of the buffer used for a single stream Read. A frame longer than this is built up
        /// over several reads in HandleClientComm.
        /// </summary>
        public const int RECV_LEN = 8192;
        /// <summary>
        /// After a failed or timed-out read, the connection is treated as lost once more than this
        /// many milliseconds have passed since lastnetworkactivity. That is one minute.
        /// </summary>
        public const long HEARTBEAT_TIMEOUT_MS = 60000;
        public const int MAX_SEQUENCE_NUMBER = 32000;
        public const bool AUTO_COMPLETE_EMV_TRANSACTIONS = false;

        /// <summary>
        /// NONE is what a fresh TerminalData holds until the model is copied from the reader's
        /// configuration slot.
        /// </summary>
        public enum CNX_ModelType
        {
            NONE = 0,
            WAYNE,
            BENNETT
        }

        //per reader settings from the configuration
        public struct ReaderConfigData
        {
            public CNX_ModelType model;
            /// <summary>
            /// When true for a reader's slot, the startup sequence calls SetupContactlessReader
            /// once for that terminal.
            /// </summary>
            public bool contactless;
            public bool is_quickchip;
        }

        /// <summary>
        /// One struct type serves both application parameters and public keys. LoadedAppData and
        /// LoadedPubKeys hold the same type, each using only the fields relevant to it.
        /// </summary>
        public struct EMVApplicationData
        {
            /// <summary>
            /// ReaderID is left out of Matches, so identical data stored for two different readers
            /// still compares equal.
            /// </summary>
            public int ReaderID;
            public string Rid, Name, Pix, Version, TAC_Default, TAC_Denial, TAC_Online, DDOL, TDOL, SelectionIndicator,
                FloorLimit, ThresholdValue, TargetPercentage, MaxPercentage, TermCap,
                SignAlgorithm, Exponent, Number, HashAlgorithm, HashValue, Modulus;
            public bool PinBypass;

            //compares the data, not the reader it belongs to
            public bool Matches(EMVApplicationData o)
            {
                // Every string field is compared with ordinal equality, where two nulls are equal,
                // and PinBypass is compared too. A difference in any single field makes the result
                // false.
                return Rid == o.Rid && Name == o.Name && Pix == o.Pix && Version == o.Version && TAC_Default == o.TAC_Default
                    && TAC_Denial == o.TAC_Denial && TAC_Online == o.TAC_Online && DDOL == o.DDOL && TDOL == o.TDOL
                    && SelectionIndicator == o.SelectionIndicator && FloorLimit == o.FloorLimit && ThresholdValue == o.ThresholdValue
                    && TargetPercentage == o.TargetPercentage && MaxPercentage == o.MaxPercentage && TermCap == o.TermCap
                    && SignAlgorithm == o.SignAlgorithm && Exponent == o.Exponent && Number == o.Number
                    && HashAlgorithm == o.HashAlgorithm && HashValue == o.HashValue && Modulus == o.Modulus && PinBypass == o.PinBypass;
            }
        }

        /// <summary>
        /// Because this is a struct, assignment copies it. The handler's local td and the
        /// ReaderData slot are separate copies whose value fields only line up through
        /// GetReaderData and UpdateReaderData. The reference fields (queues, lists, arrays,
        /// semaphores, stream) point at the same objects in every copy.
        /// </summary>
        public struct TerminalData
        {
            /// <summary>
            /// TerminalID 0 means the connection has not been given an ID yet. sq is the sequence
            /// number written into each outgoing command and starts at 1.
            /// </summary>
            public int TerminalID, sq, rxsq, TransactionFlowBits, PrintCapabilities, TimeoutValue, AppDataSentCount, PublicKeySentCount;
            /// <summary>
            /// Holds either the SslStream or the NetworkStream. At close time it is cast back to
            /// the right type according to USING_SSL_STREAM.
            /// </summary>
            public object stream;
            public string IP, port;
            public CNX_ModelType model;
            /// <summary>
            /// Refreshed when a frame arrives and when a reply is sent. The heartbeat check
            /// measures against it.
            /// </summary>
            public DateTime lastnetworkactivity;
            /// <summary>
            /// Holds decoded frames waiting for ProcessMessage. It can carry messages over from one
            /// read to the next when a reply of "IGNORE" stops processing early.
            /// </summary>
            public Queue<string> messagequeue;
            public List<int> SupportedTerminals;
            public List<string> SupportedDisplayLanguages, DisplayFonts, PrinterFonts;
            /// <summary>
            /// Three entries.
            /// </summary>
            public string[] TrackData;
            /// <summary>
            /// Eight entries, one per soft key. Soft key ID n is stored at index n minus one.
            /// </summary>
            public string[] SoftKeyStrings;
            public List<GeneralReaderManager.APDUDataStruct> PendingAPDUCommands;
            public List<GeneralReaderManager.PINBlockDataStruct> PendingPINBlockCommands;
            /// <summary>
            /// Each semaphore is created with count 1 and maximum 1, so it works as a mutex that
            /// any thread may release. IOLock keeps reads and sends on this terminal's stream from
            /// running at the same time.
            /// </summary>
            public Semaphore IOLock, LogLock, QueLock;
            /// <summary>
            /// An empty string means "not queried yet" to the startup sequence. Several of these
            /// fields get a placeholder such as "UNKNOWN" or "WAITING" right after the query is
            /// sent, so that step does not repeat.
            /// </summary>
            public string OperationalState, TerminalState, DisplayStatus, MagStripeStatus, PrinterStatus, PaperStatus, KeypadStatus,
                CurrentDisplayLanguage, EMVStatus, EMVPosition, EMV_AtrData, CardPosition, BatteryState, DeviceManufacturer, DeviceType,
                PackageVersion, KeypadType, AIDFilterListStr, PrintHeader, PrintFooter, PrintBody;
            /// <summary>
            /// isStartingUp stays true until no startup step is left. At that point isLoggedOn is
            /// set and GRM is told the reader is logged on.
            /// </summary>
            public bool isStartingUp, isLoggedOn, waitingOnHeartbeat, rxTimedOut, MagStripeOpen, EMVOpen, EMVOpenedAtStartup, AskedForPIN,
                BuiltAIDFilterListStr, contactless_enabled, MagStripeFallbackAllowed;
            /// <summary>
            /// Each DEBUG_ flag gates one step of the startup sequence and is cleared once that
            /// step has run. The constructor sets only DEBUG_CARD_ENABLE and DEBUG_EMV_ENABLE to
            /// true.
            /// </summary>
            public bool DEBUG_CARD_OPEN_CHECK, DEBUG_CARD_ENABLE, DEBUG_BEEP_TEST, DEBUG_PRINT_TEST, DEBUG_PROMPT_LIST, DEBUG_DISPLAY_TEST,
                DEBUG_DISPLAY_TEST2, DEBUG_SECURE_PROMPT_TEST, DEBUG_FUNC_KEY_TEST, DEBUG_DOWNLOAD_EMV_KEY_TEST, DEBUG_DOWNLOAD_EMV_APP_TEST,
                DEBUG_EMV_DEACTIVATE, DEBUG_EMV_ENABLE, DEBUG_EMV_OPEN_CHECK, DEBUG_GET_MSG_WIN_PROPERTIES, DEBUG_ENABLE_SOFT_KEYS,
                DEBUG_ENABLE_BARCODE, DEBUG_GET_SKH, DEBUG_SET_CAPABILITIES, DEBUG_SET_TIMOUT;

            public TerminalData(int terminalid)
            {
                // Zeroes every field first, so fields not assigned below start as false, 0 or null
                // before the specific defaults are set.
                this = default(TerminalData);
                TerminalID = terminalid;
                sq = 1;
                lastnetworkactivity = DateTime.Now;
                messagequeue = new Queue<string>();
                SupportedTerminals = new List<int>();
                SupportedDisplayLanguages = new List<string>();
                DisplayFonts = new List<string>();
                PrinterFonts = new List<string>();
                TrackData = new string[3];
                SoftKeyStrings = new string[8];
                // Fills the soft key strings with empty strings so none starts as null.
                for (int i = 0; i < SoftKeyStrings.Length; i++) SoftKeyStrings[i] = "";
                PendingAPDUCommands = new List<GeneralReaderManager.APDUDataStruct>();
                PendingPINBlockCommands = new List<GeneralReaderManager.PINBlockDataStruct>();
                IOLock = new Semaphore(1, 1);
                LogLock = new Semaphore(1, 1);
                QueLock = new Semaphore(1, 1);
                // These start as empty strings rather than null, because the startup sequence
                // compares them with "" to decide which query to send next.
                OperationalState = TerminalState = DisplayStatus = MagStripeStatus = PrinterStatus = PaperStatus = KeypadStatus = "";
                CurrentDisplayLanguage = EMVStatus = EMVPosition = EMV_AtrData = CardPosition = BatteryState = DeviceManufacturer = DeviceType = "";
                PackageVersion = KeypadType = AIDFilterListStr = PrintHeader = PrintFooter = PrintBody = "";
                // Keeps the handler in the startup sequence until every step has been satisfied.
                isStartingUp = true;
                DEBUG_CARD_ENABLE = true;
                DEBUG_EMV_ENABLE = true;
            }
        }

        /// <summary>
        /// Set in the constructor to true exactly when a server certificate was passed in.
        /// </summary>
        bool USING_SSL_STREAM = false;
        X509Certificate serverCertificate = null;
        /// <summary>
        /// Both the accept loop and every connection loop keep running only while this is true.
        /// </summary>
        bool keeplistening = true;
        GeneralReaderManager GRM;
        List<GeneralReader> GeneralReaders;
        Semaphore ChannelCommandLock = new Semaphore(1, 1);
        /// <summary>
        /// Slot i belongs to terminal ID i + 1, and a slot whose TerminalID is 0 is free. A handler
        /// claims a slot after learning its ID and resets it on disconnect.
        /// </summary>
        TerminalData[] ReaderData = new TerminalData[READER_COUNT];
        Semaphore ReaderDataLock = new Semaphore(1, 1);
        /// <summary>
        /// Per-reader configuration, indexed by terminal ID minus one. The constructor replaces
        /// this array with the one it is given.
        /// </summary>
        ReaderConfigData[] XMLData = new ReaderConfigData[READER_COUNT];
        TcpListener tcpListener;
        string logfile;

        /// <summary>
        /// Static, so one lock covers the EMV lists for every ConexxusChannel instance in the
        /// process, whatever port it listens on.
        /// </summary>
        static Semaphore EMVAppDataLock = new Semaphore(1, 1);
        static Semaphore EMVSaveFileLock = new Semaphore(1, 1);
        /// <summary>
        /// Application data and public keys loaded from file. They are shared by all instances and
        /// added to by the setemvappdata and setemvpublickey commands.
        /// </summary>
        static List<EMVApplicationData> LoadedAppData = new List<EMVApplicationData>();
        static List<EMVApplicationData> LoadedPubKeys = new List<EMVApplicationData>();
        /// <summary>
        /// Records what has already been sent to terminals. It is written out through
        /// SaveSentAppDataAndPubKeys after downloads.
        /// </summary>
        static List<EMVApplicationData> SentApplicationData = new List<EMVApplicationData>();
        static List<EMVApplicationData> SentPublicKeys = new List<EMVApplicationData>();
        /// <summary>
        /// Static state shared across instances. Only IsLoadingEMVFile has an explicit initial
        /// value, true; the rest start false or 0.
        /// </summary>
        static bool IsLoadingEMVFile = true, IsSavingEMVFile, IsSavingSentEMVFile, HasLoadedSentEMVFile, UseEMVAppDefaults,
            NewEMVDataReceivedFromPOS, HasStartedSendingAppData;
        static int TerminalsSendingAppData, TerminalsSendingPubKeys, SentTxnAmt_Loaded, SentTxnAmt_ToSave;
        int PresetAmount;
        bool GotFinalPresetAmount;

        //terminal results, taken by the POS through GeneralReaderManager
        Semaphore QueLock = new Semaphore(1, 1);
        /// <summary>
        /// These queues hold terminal results for the POS, which reaches them through
        /// GeneralReaderManager. That caller brackets its access with LockQueLock and
        /// UnlockQueLock.
        /// </summary>
        public List<GeneralReaderManager.CardTrackEntryStruct> CardQue = new List<GeneralReaderManager.CardTrackEntryStruct>();
        public List<GeneralReaderManager.CardKeyEntryStruct> KeyQue = new List<GeneralReaderManager.CardKeyEntryStruct>();
        public List<GeneralReaderManager.PINEntry_Struct> PINEntryQue = new List<GeneralReaderManager.PINEntry_Struct>();
        public List<GeneralReaderManager.BarcodeEntryStruct> BarcodeQue = new List<GeneralReaderManager.BarcodeEntryStruct>();
        public List<GeneralReaderManager.APDUDataStruct> APDUQue = new List<GeneralReaderManager.APDUDataStruct>();
        public List<GeneralReaderManager.PINBlockDataStruct> PINBlockQue = new List<GeneralReaderManager.PINBlockDataStruct>();
        public List<GeneralReaderManager.EMVDataStruct> EMVApplicationSelectedQue = new List<GeneralReaderManager.EMVDataStruct>();
        public List<GeneralReaderManager.EMVDataStruct> EMVOnlineApprovalRequestQue = new List<GeneralReaderManager.EMVDataStruct>();
        public List<GeneralReaderManager.EMVDataStruct> EMVTransactionResultQue = new List<GeneralReaderManager.EMVDataStruct>();

        /// <summary>
        /// The order of steps matters here. The EMV files are loaded before the listener starts, so
        /// the first connection already sees the loaded lists. The constructor returns as soon as
        /// the accept thread has been started. The log file name comes from the port: port 5000
        /// gives "CNX-5000.txt".
        /// </summary>
        public ConexxusChannel(int port, GeneralReaderManager GRM, List<GeneralReader> GeneralReaders, ReaderConfigData[] XMLData, X509Certificate serverCertificate)
        {
            this.GRM = GRM;
            this.GeneralReaders = GeneralReaders;
            this.XMLData = XMLData;
            this.serverCertificate = serverCertificate;
            this.USING_SSL_STREAM = serverCertificate != null;
            this.logfile = "CNX-" + port.ToString() + ".txt";
            // Every slot starts free, with TerminalID 0 and its own new semaphores.
            for (int i = 0; i < READER_COUNT; i++) ReaderData[i] = new TerminalData(0);

            LoadAppDataAndPubKeys();
            LoadSentAppDataAndPubKeys();

            // Listens on every local interface. Start throws a SocketException if the port cannot
            // be bound, and the constructor does not catch it.
            tcpListener = new TcpListener(IPAddress.Any, port);
            tcpListener.Start();
            // A new Thread is a foreground thread by default, so this accept loop keeps the
            // process alive.
            new Thread(ListenForClients).Start();
        }

        /// <summary>
        /// Blocks on each accept and hands every accepted client to its own HandleClientComm
        /// thread. An exception from accept is logged and the loop tries again straight away.
        /// </summary>
        private void ListenForClients()
        {
            while (keeplistening)
            {
                try
                {
                    TcpClient client = tcpListener.AcceptTcpClient();
                    // The TcpClient is passed as the thread's object parameter and cast back
                    // inside HandleClientComm.
                    new Thread(HandleClientComm).Start(client);
                }
                catch (Exception e)
                {
                    General.LogMsg("Conexxus ListenForClients", logfile, e);
                }
            }
        }

        /// <summary>
        /// Used from outside this class to guard the public result queues with the channel-level
        /// QueLock, not the per-terminal one.
        /// </summary>
        internal void LockQueLock() { QueLock.WaitOne(); }
        internal void UnlockQueLock() { QueLock.Release(); }
        /// <summary>
        /// These act on the per-terminal QueLock. Since the semaphore is a reference, locking it
        /// through any copy of the struct locks the same object.
        /// </summary>
        void LocalLockQueLock(ref TerminalData tData) { tData.QueLock.WaitOne(); }
        void LocalUnlockQueLock(ref TerminalData tData) { tData.QueLock.Release(); }

        string GetPLMByTypeAndNumber(char type, int num)
        {
            return GRM.GetPLM(type, num);
        }

        /// <summary>
        /// Prefixes the terminal ID in brackets, so terminal 3 logs as "[3] text".
        /// </summary>
        void LogComm(int terminalId, string text)
        {
            General.LogMsg("[" + terminalId.ToString() + "] " + text, logfile);
        }

        //splits the received bytes into its [4 byte length][BOM + XML] frames, one char per byte
        Queue<string> EnqueueReceivedData(byte[] frame)
        {
            // Returns one string per complete frame, in the order the frames were received. An
            // empty or too-short buffer gives an empty queue.
            Queue<string> msgs = new Queue<string>();
            int pos = 0;
            // Stops once fewer than four bytes are left, because there is no length prefix to
            // read.
            while (pos + 4 <= frame.Length)
            {
                // The length prefix is big-endian. For example, bytes 00 00 01 2C give 300, and a
                // first byte of 0x80 or more gives a negative length.
                int len = (frame[pos] << 24) | (frame[pos + 1] << 16) | (frame[pos + 2] << 8) | frame[pos + 3];
                pos += 4;
                // A zero or negative length, or one that runs past the end of the buffer, ends
                // parsing. Any bytes after that point are dropped and not kept for the next read.
                if (len <= 0 || pos + len > frame.Length) break;
                // Latin-1 turns each byte into exactly one char, so the string length equals the
                // frame length. The caller relies on this when it strips the first three
                // characters.
                msgs.Enqueue(System.Text.Encoding.Latin1.GetString(frame, pos, len));
                pos += len;
            }
            return msgs;
        }

        /// <summary>
        /// Matches the enum names case-insensitively, and a numeric string also parses as the
        /// matching enum value. Any other input gives Unknown.
        /// </summary>
        GeneralReaderManager.BarcodeSymbology GetBarcodeSymbologyEnum(string symbology)
        {
            GeneralReaderManager.BarcodeSymbology rv;
            if (Enum.TryParse(symbology, true, out rv)) return rv;
            return GeneralReaderManager.BarcodeSymbology.Unknown;
        }

        #endregion

        #region Communication Threads

        /// <summary>
        /// This thread handles comm activity, XML queues, and Reader interaction
        /// </summary>
        /// <param name="parameters"></param>
        private void HandleClientComm(object parameters)
        {
            // The handler starts with TerminalID 0, so GetReaderData, UpdateReaderData and the IO
            // lock helpers do nothing until an ID is assigned during startup.
            TerminalData td = new TerminalData(0);
            try
            {
                TcpClient tClient = (TcpClient)parameters;

                string IPAddr = String.Empty;
                string portNo = String.Empty;
                // The remote address and port are kept in td for identifying the connection.
                IPAddr = ((IPEndPoint)tClient.Client.RemoteEndPoint).Address.ToString();
                portNo = ((IPEndPoint)tClient.Client.RemoteEndPoint).Port.ToString();

                //The heartbeat allows the server can confirm a closed connection before it
                //builds up erroniously on the server
                bool heartBeatSent = false;

                TcpClient client = tClient;

                // The same buffer is reused for every read, so each read's bytes are copied out
                // before the next read overwrites them.
                byte[] bytesFrom = new Byte[RECV_LEN];
                byte[] fullMessage = null;
                int bytesRead = 0;
                DateTime lastRead = DateTime.Now;
                DateTime tPing = DateTime.Now;
                bool keepGoing = true;
                object oStream = null;
                // Both wrappers are made over the same socket. With leaveInnerStreamOpen false,
                // closing the SslStream also closes the inner stream, and only the wrapper chosen
                // by USING_SSL_STREAM is ever read from.
                NetworkStream nStream = tClient.GetStream();
                SslStream sslStream = new SslStream(client.GetStream(), false);
                if (USING_SSL_STREAM)
                {
                    // After the first failed handshake the code retries immediately up to five
                    // more times, which makes six attempts in all. After that the exception goes
                    // on to the outer catch.
                    int authTries = 5;
                    // A 16-second receive timeout during the handshake, so a client that stalls
                    // mid-handshake fails the attempt instead of blocking forever.
                    tClient.ReceiveTimeout = 16000;
                    Console.WriteLine("Conexxus - Authenticating Server...");
                    while (true)
                    {
                        try
                        {
                           // Authenticate the server but don't require the client to authenticate.
                            sslStream.AuthenticateAsServer(serverCertificate, clientCertificateRequired: false,
                                checkCertificateRevocation: true, enabledSslProtocols: SslProtocols.Tls12);
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (authTries > 0)
                            {
                                authTries--;
                                continue;
                            }
                            Console.WriteLine("Conexxus - Error Authenticating Server: " + ex.Message);
                            // The rethrown exception lands in the method's outer catch. That skips
                            // the main loop and goes straight to stream cleanup and slot reset.
                            throw (ex);
                        }
                    }
                }
                // This message is printed on the plain TCP path as well.
                Console.WriteLine("Conexxus - Server Authenticated");

                // With a 500 ms timeout, a Read that gets no data throws. The handler treats that
                // as threadReset and carries on to its startup or command step, so the loop never
                // blocks waiting on a quiet terminal.
                tClient.ReceiveTimeout = 500; //half second timeout waiting to receive data

                td.IP = IPAddr;
                td.port = portNo;
                // From here on, td.stream holds the same stream the loop reads from.
                if (USING_SSL_STREAM) oStream = sslStream; else oStream = nStream;
                td.stream = oStream;

                int loopCount = 0;
                // Set after a read attempt so the readAgain loop does not read again within a
                // pass. It is cleared at the end of each pass, after a failed read, and when a
                // frame is answered with "IGNORE".
                bool readingLockout = false;
                // Once set, the read loop and the outer loop both end and cleanup runs.
                bool connectionLost = false;

                // The non-short-circuit & gives the same result as && here, because both operands
                // are plain booleans.
                while (keeplistening & keepGoing)
                {
                    // Reloads td from its ReaderData slot at the top of every pass. Whatever the
                    // slot holds replaces the local value fields, and nothing happens while the ID
                    // is outside 1 to 16.
                    GetReaderData(ref td);

                    lastRead = DateTime.Now;
                    bytesRead = 0;
                    bool readAgain = true;
                    // Repeats the read-and-process cycle only when a frame is answered with
                    // "IGNORE". Otherwise one pass does at most one read.
                    while (readAgain)
                    {
                        readAgain = false;
                        if (!readingLockout)
                        {
                            bool threadReset = false;

                            readingLockout = true;
                            try
                            {
                                int totalBytes = 0;
                                // Holds this terminal's IOLock during the read so a send on the
                                // same stream cannot run at the same time. Before an ID is
                                // assigned this call does nothing.
                                LockIOByTerminalID(td.TerminalID);
                                try
                                {
                                    if (USING_SSL_STREAM) bytesRead = sslStream.Read(bytesFrom, 0, RECV_LEN);
                                    else bytesRead = nStream.Read(bytesFrom, 0, RECV_LEN);
                                }
                                catch (Exception readEx)
                                {
                                    // Only an exception whose message contains "aborted" ends the
                                    // connection directly. Timeouts and other read errors just set
                                    // threadReset and fall through to the heartbeat check.
                                    if (readEx.Message.Contains("aborted")) connectionLost = true;
                                    threadReset = true;
                                }
                                UnlockIOByTerminalID(td.TerminalID);
                                if (connectionLost) break;
                                // A read of five bytes or fewer is not parsed, and that includes a
                                // zero-byte read.
                                if (!threadReset && bytesRead > 5)
                                {
                                    totalBytes = totalBytes + bytesRead;
                                    fullMessage = new byte[bytesRead];
                                    Array.Copy(bytesFrom, fullMessage, bytesRead);

                                    //check the length to see if we have a full message
                                    //the first 4 bytes hold the message length

                                    td.lastnetworkactivity = DateTime.Now;
                                    // The first four bytes are read as hex to get the frame
                                    // length. Bytes 00 00 01 2C become "0000012C", which is 300.
                                    int minmsgsize = Convert.ToInt32(General.ByteArrayToHexString(fullMessage).Substring(0, 8), 16);
                                    // Keeps reading until the bytes after the prefix cover the
                                    // first frame's length. With a length of 300 and a first read
                                    // of 200 bytes, 300 > 196 triggers another read. A second read
                                    // of 104 bytes makes totalBytes 304, and 300 > 300 ends the
                                    // loop.
                                    while (minmsgsize > totalBytes - 4)
                                    {
                                        byte[] prevFullMessage = fullMessage;
                                        LockIOByTerminalID(td.TerminalID);
                                        try
                                        {
                                            if (USING_SSL_STREAM) bytesRead = sslStream.Read(bytesFrom, 0, RECV_LEN);
                                            else bytesRead = nStream.Read(bytesFrom, 0, RECV_LEN);
                                            // A zero-byte read here means the peer has closed the
                                            // connection. Throwing turns that into threadReset, so
                                            // the partial message is dropped.
                                            if (bytesRead <= 0) throw new System.IO.IOException("Connection closed while receiving message");
                                        }
                                        catch (Exception readEx)
                                        {
                                            threadReset = true;
                                        }
                                        UnlockIOByTerminalID(td.TerminalID);
                                        if (threadReset) break;
                                        totalBytes = totalBytes + bytesRead;
                                        // Grows the message by allocating a larger array, copying
                                        // the earlier bytes, then appending the new chunk from
                                        // bytesFrom.
                                        fullMessage = new byte[totalBytes];
                                        Array.Copy(prevFullMessage, fullMessage, prevFullMessage.Length);
                                        int index = 0;
                                        for (int i = prevFullMessage.Length; i < totalBytes; i++) fullMessage[i] = bytesFrom[index++];
                                    }

                                    // If a follow-up read failed, everything collected for this
                                    // message is discarded.
                                    if (!threadReset)
                                    {
                                        //Receive raw data into a byte queue
                                        //Possible to get concatenated XML strings
                                        //in one message so this needs a queue
                                        Queue<string> newmsgs = EnqueueReceivedData(fullMessage);

                                        //Extract strings and message data
                                        //Move to string queue
                                        while (newmsgs.Count > 0)
                                        {
                                            // The queue object is shared with the slot copy, so
                                            // the frames are also visible through ReaderData.
                                            td.messagequeue.Enqueue(newmsgs.Dequeue());
                                        }
                                    }
                                }
                            }
                            catch (Exception exRead)
                            {
                                threadReset = true;
                            }
                            if (threadReset)
                            {
                                readingLockout = false;
                                // The timeout check is skipped while waitingOnHeartbeat is set.
                                // For example, last activity at 10:00:00 and a failed read at
                                // 10:01:01 is more than 60000 ms apart, so the connection is
                                // marked lost.
                                if (!td.waitingOnHeartbeat)
                                {
                                    DateTime cNow = DateTime.Now;
                                    // Both times are turned from ticks into whole milliseconds
                                    // before the comparison.
                                    long nowTicksMS = cNow.Ticks / TimeSpan.TicksPerMillisecond;
                                    long lastnetworkactivityTicksMS = td.lastnetworkactivity.Ticks / TimeSpan.TicksPerMillisecond;
                                    if (lastnetworkactivityTicksMS + HEARTBEAT_TIMEOUT_MS < nowTicksMS)
                                    {
                                        if (td.TerminalID > 0 && td.TerminalID <= 17)
                                        {
                                            LogComm(td.TerminalID, "ThreadReset after no heartbeat");
                                        }
                                        connectionLost = true;
                                        // Leaves the readAgain loop. The connectionLost check
                                        // after it then leaves the outer loop.
                                        break;
                                    }
                                }
                            }
                        }

                        // Processes every queued frame, including any left over from an earlier
                        // pass.
                        while (td.messagequeue.Count > 0)
                        {
                            string str = td.messagequeue.Dequeue();
                            // The first three characters, the byte-order mark, are removed before
                            // the XML is processed. A frame shorter than three characters throws
                            // here, and the outer catch ends the connection.
                            string resp = ProcessMessage(str.Substring(3), ref td);
                            // An "IGNORE" reply sends nothing and leaves any later frames in the
                            // queue. It also sends control back to reading at once, without
                            // running the startup or command step.
                            if (resp == "IGNORE") 
                            {
                                readingLockout = false;
                                readAgain = true;
                                break;
                            }

                            // A non-empty reply is sent under IOLock. A failed send is swallowed,
                            // and the activity time is refreshed either way.
                            if (resp != null && resp.Length > 0)
                            {
                                LockIOByTerminalID(td.TerminalID);
                                try 
                                { 
                                    SendMessage(resp, ref td);
                                }
                                catch (Exception ex) { }
                                UnlockIOByTerminalID(td.TerminalID);
                                heartBeatSent = true;
                                td.lastnetworkactivity = DateTime.Now;
                            }
                        }
                    }
                    if (connectionLost) break;

                    // Lets the next pass read again.
                    readingLockout = false;
                    string cmd = String.Empty;
                    // Each pass runs at most one startup step, the first branch whose condition
                    // holds, and then sleeps 100 ms. The order matters: a terminal ID must be
                    // assigned before any branch that indexes XMLData by TerminalID - 1. When no
                    // branch applies, the terminal is logged on.
                    if (td.isStartingUp)
                    {
                        // This step repeats on every pass until SupportedTerminals has entries.
                        if (td.SupportedTerminals.Count == 0)
                        {
                            cmd = "<GetSupportedTerminalIdsCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            TerminalCommand(cmd, ref td, 0);
                        }
                        else if (td.TerminalID == 0)
                        {
                            cmd = "<GetTerminalIdCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            TerminalCommand(cmd, ref td, 0, true, 5000);
                            // If the terminal still has no ID after being asked, the first
                            // supported ID is used instead.
                            if (td.TerminalID == 0)
                            {
                                if (td.SupportedTerminals.Count > 0)
                                {
                                    td.TerminalID = td.SupportedTerminals[0];
                                }
                                else
                                {
                                    //This reader doesn't have any supported terminals??
                                }
                            }
                            if (td.TerminalID != 0)
                            {
                                // An ID above READER_COUNT has no slot, so it is not stored in
                                // ReaderData.
                                if (td.TerminalID > READER_COUNT)
                                {
                                    //This shouldn't happen unless we have a 
                                    //change to how readers are numbered
                                }
                                else
                                {
                                    // The check and the claim happen while the lock is held the
                                    // whole time, so two connections reporting the same ID cannot
                                    // both take the slot.
                                    ReaderDataLock.WaitOne();
                                    if (ReaderData[td.TerminalID - 1].TerminalID != 0)
                                    {
                                        // keepGoing false ends the loop after this pass. Cleanup
                                        // then calls ResetReaderData with ID 0, which does
                                        // nothing, so the other terminal's slot is left alone.
                                        td.TerminalID = 0;   //the slot stays with the terminal that has it; this connection ends
                                        keepGoing = false;
                                    }
                                    else
                                    {
                                        // The model comes from the configuration slot for this ID.
                                        td.model = XMLData[td.TerminalID - 1].model;
                                        // Once the slot holds td, GetReaderData and
                                        // UpdateReaderData pass through it on every pass, and the
                                        // IO lock helpers start using its IOLock.
                                        ReaderData[td.TerminalID - 1] = td;
                                    }
                                    ReaderDataLock.Release();
                                }
                            }
                        }
                        else if (td.OperationalState == "")
                        {
                            cmd = "<GetOperationalStateCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            TerminalCommand(cmd, ref td, td.TerminalID);
                            // The "UNKNOWN" placeholder makes this query run only once, whatever
                            // the reply.
                            td.OperationalState = "UNKNOWN";
                        }
                        else if (td.TerminalState == "")
                        {
                            cmd = "<GetTerminalStateCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            TerminalCommand(cmd, ref td, td.TerminalID, true, 5000);
                            // If the state is not "IDLE" (compared case-insensitively), a
                            // SetToIdle command follows. While TerminalState stays empty, this
                            // step repeats on every pass.
                            if (td.TerminalState.ToUpper() != "IDLE")
                            {
                                cmd = "<SetToIdleCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                                TerminalCommand(cmd, ref td, td.TerminalID, true, 5000);
                            }
                        }
                        else if (td.DisplayStatus == "")
                        {
                            cmd = "<GetStatusCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                            // The placeholder makes this query run only once.
                            td.DisplayStatus = "UNKNOWN";
                        }
                        else if (td.DEBUG_CARD_OPEN_CHECK)
                        {
                            cmd = "<MagStripeReaderCommand><GetOpenedCommand SequenceNumber=\"" + td.sq.ToString() + "\"/></MagStripeReaderCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            // Clearing the flag makes this check run once.
                            td.DEBUG_CARD_OPEN_CHECK = false;
                        }
                        else if (!td.MagStripeOpen && td.DEBUG_CARD_ENABLE)
                        {
                            // Runs only while the mag stripe reader is not marked open. The flag
                            // is cleared, so the open is sent at most once during startup.
                            cmd = "<MagStripeReaderCommand><OpenMagStripeReaderCommand SequenceNumber=\"" + td.sq.ToString() + "\"/></MagStripeReaderCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            td.DEBUG_CARD_ENABLE = false;
                        }
                        else if (td.MagStripeStatus == "")
                        {
                            cmd = "<MagStripeReaderCommand><GetStatusCommand SequenceNumber=\"" + td.sq.ToString() + "\"/></MagStripeReaderCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID);
                            // The "WAITING" placeholder stops this query from being sent again.
                            td.MagStripeStatus = "WAITING";
                        }
                        else if (td.DEBUG_BEEP_TEST)
                        {
                            cmd = "<BeeperCommand><BeepCommand SequenceNumber=\"" + td.sq.ToString() + "\" OnTime=\"500\" OffTime=\"500\" NumBeeps=\"3\"/></BeeperCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            // Runs once.
                            td.DEBUG_BEEP_TEST = false;
                        }
                        else if (td.PrinterStatus == "")
                        {
                            cmd = "<GetStatusCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            // No placeholder is set here, so this branch runs on every pass until
                            // PrinterStatus becomes non-empty. The paper, keypad, language and EMV
                            // status steps below behave the same way.
                            PrinterCommand(cmd, ref td, td.TerminalID, false);
                        }
                        else if (td.PaperStatus == "")
                        {
                            cmd = "<GetPaperStatusCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            PrinterCommand(cmd, ref td, td.TerminalID, false);
                        }
                        else if (td.DEBUG_PRINT_TEST)
                        {
                            cmd = "<PrintCommand SequenceNumber=\"" + td.sq.ToString() + "\">";
                            cmd = cmd + "<PrintText Justification=\"Left\" LineFeed=\"true\"><Text>Document textGoes here</Text></PrintText>";
                            cmd = cmd + "<CutPaper FullCut=\"true\" Eject=\"false\"/>";
                            cmd = cmd + "</PrintCommand>";
                            PrinterCommand(cmd, ref td, td.TerminalID, false);
                            // Runs once.
                            td.DEBUG_PRINT_TEST = false;
                        }
                        else if (td.KeypadStatus == "")
                        {
                            cmd = "<GetStatusCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            KeypadCommand(cmd, ref td, td.TerminalID);
                        }
                        else if (td.SupportedDisplayLanguages.Count == 0)
                        {
                            cmd = "<GetSupportedLanguagesCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                        }
                        else if (td.CurrentDisplayLanguage == "")
                        {
                            cmd = "<GetCurrentLanguageCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                        }
                        else if (td.DEBUG_PROMPT_LIST)
                        {
                            cmd = "<GetPromptDetailsCommand SequenceNumber=\"" + td.sq.ToString() + "\" PromptId=\"1\" Language=\"en\"/>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                            // Runs once.
                            td.DEBUG_PROMPT_LIST = false;
                        }
                        else if (td.DEBUG_DISPLAY_TEST2)
                        {
                            cmd = "<DisplayPromptCommand SequenceNumber=\"" + td.sq.ToString() + "\" Id=\"1\" Language=\"en\"/>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                            td.DEBUG_DISPLAY_TEST2 = false;
                        }
                        else if (td.DEBUG_SECURE_PROMPT_TEST)
                        {
                            cmd = "<DisplaySecurePromptCommand SequenceNumber=\"" + td.sq.ToString() + "\" PromptId=\"1\" Language=\"en\" SecurityLevel=\"Unencrypted\" EntryType=\"Numeric\" MinLength=\"1\" MaxLength=\"6\" AutoTerminate=\"false\" Hidden=\"false\" PINSupportData=\"401234567890\" />";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            // Both the secure prompt and the follow-up display prompt go out in
                            // this one step.
                            td.DEBUG_SECURE_PROMPT_TEST = false;
                            cmd = "<DisplayPromptCommand SequenceNumber=\"" + td.sq.ToString() + "\" Id=\"1\" Language=\"en\"/>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                        }
                        else if (td.DEBUG_FUNC_KEY_TEST)
                        {
                            cmd = "<EnableKeypadFunctionKeysCommand SequenceNumber=\"" + td.sq.ToString() + "\" Timeout=\"30\">";
                            cmd = cmd + "<KeypadFunctionKey Function=\"Num1\" ReturnValue=\"1\"/>";
                            cmd = cmd + "<KeypadFunctionKey Function=\"Num2\" ReturnValue=\"2\"/>";
                            cmd = cmd + "<KeypadFunctionKey Function=\"Num3\" ReturnValue=\"3\"/>";
                            cmd = cmd + "<KeypadFunctionKey Function=\"Num4\" ReturnValue=\"4\"/>";
                            cmd = cmd + "<KeypadFunctionKey Function=\"Num5\" ReturnValue=\"5\"/>";
                            cmd = cmd + "<KeypadFunctionKey Function=\"Num6\" ReturnValue=\"6\"/>";
                            cmd = cmd + "<KeypadFunctionKey Function=\"Enter\" ReturnValue=\"7\"/>";
                            cmd = cmd + "</EnableKeypadFunctionKeysCommand>";
                            KeypadCommand(cmd, ref td, td.TerminalID);
                            td.DEBUG_FUNC_KEY_TEST = false;
                        }
                        else if (td.DEBUG_DOWNLOAD_EMV_KEY_TEST)
                        {
                            // The count of keys sent is kept for the chip-reader step below.
                            td.PublicKeySentCount = DownloadApplicationPublicKeys(ref td);
                            td.DEBUG_DOWNLOAD_EMV_KEY_TEST = false;
                        }
                        else if (td.DEBUG_DOWNLOAD_EMV_APP_TEST)
                        {
                            // The count of applications sent is kept. On a BENNETT model terminal,
                            // any download at all also shows a loading message.
                            td.AppDataSentCount = DownloadApplications(ref td);
                            if (td.model == CNX_ModelType.BENNETT && (td.AppDataSentCount > 0 || td.PublicKeySentCount > 0))
                            {
                                DisplayMessage(ref td, "LOADING EMV DATA 4", false);
                            }
                            // The record of what was sent is written out after the download, so
                            // the sent lists are persisted.
                            SaveSentAppDataAndPubKeys();
                            td.DEBUG_DOWNLOAD_EMV_APP_TEST = false;
                        }
                        else if (td.DEBUG_EMV_DEACTIVATE)
                        {
                            cmd = "<ChipCardReaderCommand><DeactivateChipCardCommand SequenceNumber=\"" + td.sq.ToString() + "\" ReleaseCard=\"true\"/></ChipCardReaderCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            td.DEBUG_EMV_DEACTIVATE = false;
                        }
                        else if (td.DEBUG_EMV_ENABLE)
                        {
                            // On the BENNETT model, the chip reader is opened here only if nothing
                            // was downloaded during this startup; other models always open it.
                            // With AppDataSentCount 2 on that model the open is skipped, but the
                            // flag is still cleared.
                            if (td.model != CNX_ModelType.BENNETT || (td.AppDataSentCount == 0 && td.PublicKeySentCount == 0))
                            {
                                cmd = "<ChipCardReaderCommand><OpenChipCardReaderCommand SequenceNumber=\"" + td.sq.ToString() + "\" AllowMagStripeFallback=\"" + GetMagstripeFallbackString(ref td) + "\" Timeout=\"100\"/></ChipCardReaderCommand>";
                                TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                                Console.WriteLine("Opening Chip Card - 1");
                                // Remembers that the chip reader was opened during startup.
                                td.EMVOpenedAtStartup = true;
                            }
                            td.DEBUG_EMV_ENABLE = false;
                        }
                        else if (td.EMVStatus == "")
                        {
                            cmd = "<ChipCardReaderCommand><GetStatusCommand SequenceNumber=\"" + td.sq.ToString() + "\"/></ChipCardReaderCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, true, 5000);
                        }
                        else if (td.DEBUG_EMV_OPEN_CHECK)
                        {
                            cmd = "<ChipCardReaderCommand><GetOpenedCommand SequenceNumber=\"" + td.sq.ToString() + "\"/></ChipCardReaderCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            td.DEBUG_EMV_OPEN_CHECK = false;
                        }
                        else if (td.DEBUG_GET_MSG_WIN_PROPERTIES)
                        {
                            cmd = "<GetMessageWindowPropertiesCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                            // The window properties are read, then set, then read again, all
                            // within one pass.
                            cmd = "<SetMessageWindowPropertiesCommand SequenceNumber=\"" + td.sq.ToString() + "\">";
                            cmd = cmd + "<MessageWindowProperties ForeColor=\"FF000000\" BackColor=\"00FFFFFF\" VerticalAlignment=\"Top\" HorizontalAlignment=\"Left\">";
                            cmd = cmd + "<Location Top=\"0\" Left=\"0\"/>";
                            cmd = cmd + "<Size Width=\"320\" Height=\"240\"/>";
                            cmd = cmd + "<Font Name=\"Tahoma\" Size=\"16\" Style=\"0\"/>";
                            cmd = cmd + "</MessageWindowProperties>";
                            cmd = cmd + "</SetMessageWindowPropertiesCommand>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                            cmd = "<GetMessageWindowPropertiesCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            DisplayCommand(cmd, ref td, td.TerminalID, false);
                            td.DEBUG_GET_MSG_WIN_PROPERTIES = false;
                        }
                        else if (td.DEBUG_ENABLE_SOFT_KEYS)
                        {
                            cmd = "<EnableFunctionKeysCommand SequenceNumber=\"" + td.sq.ToString() + "\" Timeout=\"30\" ClearOnSoftKeyPress=\"false\">";
                            cmd = cmd + "<FunctionKey Function=\"1\" Location=\"4\" Text=\"Yes\"/>";
                            cmd = cmd + "<FunctionKey Function=\"2\" Location=\"8\" Text=\"No\"/>";
                            cmd = cmd + "</EnableFunctionKeysCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            td.DEBUG_ENABLE_SOFT_KEYS = false;
                        }
                        else if (td.DEBUG_ENABLE_BARCODE)
                        {
                            cmd = "<OpenBarcodeReaderCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            BarcodeCommand(ref td, cmd);
                            cmd = "<TurnLightOnCommand SequenceNumber=\"" + td.sq.ToString() + "\"/>";
                            BarcodeCommand(ref td, cmd);
                            // Opens the barcode reader and turns its light on in the same step.
                            td.DEBUG_ENABLE_BARCODE = false;
                        }
                        else if (td.DEBUG_GET_SKH)
                        {
                            cmd = "<SecurityModuleCommand><GetSupportedKeyHierarchiesCommand SequenceNumber=\"" + td.sq.ToString() + "\"/></SecurityModuleCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            cmd = "<SecurityModuleCommand><GetSerialNumberCommand SequenceNumber=\"" + td.sq.ToString() + "\"/></SecurityModuleCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            cmd = "<KeypadCommand><ValidatePINBlockCommand SequenceNumber=\"" + td.sq.ToString() + "\" PINBlock=\"01020304CDFE4F\"/></KeypadCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, false, 0);
                            td.DEBUG_GET_SKH = false;
                        }
                        else if (td.DEBUG_DISPLAY_TEST)
                        {
                            // Uses the 'R' message number 0 from GRM. If that is null or empty,
                            // the fixed fallback text is shown instead.
                            string PLM_Msg = GetPLMByTypeAndNumber('R', 0);
                            if (PLM_Msg == null || PLM_Msg.Length == 0) PLM_Msg = "Welcome2";
                            DisplayMessage(ref td, PLM_Msg, false);
                            td.DEBUG_DISPLAY_TEST = false;
                        }
                        else if (!td.contactless_enabled && XMLData[td.TerminalID - 1].contactless)
                        {
                            SetupContactlessReader(ref td);
                            td.contactless_enabled = true;
                        }
                        else if (td.DEBUG_SET_CAPABILITIES)
                        {
                            cmd = "<ContactlessReaderCommand>";
                            cmd = cmd + "<SetBrandTerminalCapabilitiesCommand SequenceNumber=\"" + td.sq.ToString() + "\" Name=\"MasterCard\">";
                            cmd = cmd + "<EmvDataElement>9F3303406840</EmvDataElement>";
                            cmd = cmd + "<EmvDataElement>9F350125</EmvDataElement>";
                            cmd = cmd + "<EmvDataElement>9F40054000B05001</EmvDataElement>";
                            cmd = cmd + "<EmvDataElement>9F6604B0E04000</EmvDataElement>";
                            cmd = cmd + "</SetBrandTerminalCapabilitiesCommand>";
                            cmd = cmd + "</ContactlessReaderCommand>";
                            TerminalCommand(cmd, ref td, td.TerminalID, true, 0);
                            td.DEBUG_SET_CAPABILITIES = false;
                        }
                        else if (td.DEBUG_SET_TIMOUT)
                        {
                            // The timeout command is sent only to the BENNETT model, but the flag
                            // is cleared for every model.
                            if (td.model == CNX_ModelType.BENNETT)
                            {
                                cmd = "<EMVModuleCommand><SetTimeoutCommand SequenceNumber=\"" + td.sq.ToString() + "\" TimeoutValue=\"" + td.TimeoutValue.ToString() + "\"/></EMVModuleCommand>";
                                TerminalCommand(cmd, ref td, td.TerminalID, true, 0);
                            }
                            td.DEBUG_SET_TIMOUT = false;
                        }
                        else
                        {
                            // No startup condition is left. The terminal is marked logged on,
                            // leaves startup mode, and GRM is told.
                            td.isLoggedOn = true;
                            td.isStartingUp = false;
                            GRM.SetReaderLoggedOn(td.TerminalID, true);
                            Console.WriteLine($"Conexxus Logged on");
                        }
                    }
                    else
                    {
                        // After startup, each pass drains the command queue for this reader.
                        PollCommandQue(ref td);
                    }
                    // Writes the pass's changes back to the slot. Nothing happens while the ID is
                    // 0 or out of range.
                    UpdateReaderData(td);
                    ++loopCount;
                    // Along with the 500 ms read timeout, this sets how often each terminal is
                    // polled.
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex) { }

            //If our thread was aborted by an invalid stream read, finish up.
            try
            {
                // Cleanup runs however the loop ended. It closes whichever stream was in use and
                // swallows any close error, including the case where td.stream was never set
                // because the TLS handshake failed.
                if (USING_SSL_STREAM) ((SslStream)td.stream).Close();
                else ((NetworkStream)td.stream).Close();
            }
            catch (Exception) { }
            ((TcpClient)parameters).Close();
            // GRM is told the reader has logged off, and the slot is reset so a later connection
            // can claim the same ID.
            GRM.SetReaderLoggedOn(td.TerminalID, false);
            ResetReaderData(td.TerminalID);
        }

        /// <summary>
        /// The struct arrives by value, so the slot gets a complete copy. IDs outside 1 to
        /// READER_COUNT are ignored.
        /// </summary>
        void UpdateReaderData(TerminalData tData)
        {
            if (tData.TerminalID < 1 || tData.TerminalID > READER_COUNT) return;
            ReaderDataLock.WaitOne();
            ReaderData[tData.TerminalID - 1] = tData;
            ReaderDataLock.Release();
        }
        /// <summary>
        /// Overwrites the caller's whole struct with the slot's copy.
        /// </summary>
        void GetReaderData(ref TerminalData tData)
        {
            if (tData.TerminalID < 1 || tData.TerminalID > READER_COUNT) return;
            ReaderDataLock.WaitOne();
            tData = ReaderData[tData.TerminalID - 1];
            ReaderDataLock.Release();
        }
        /// <summary>
        /// A fresh TerminalData(0) marks the slot as free and gives it new semaphores.
        /// </summary>
        void ResetReaderData(int terminalID)
        {
            if (terminalID < 1 || terminalID > READER_COUNT) return;
            TerminalData td = new TerminalData(0);
            ReaderDataLock.WaitOne();
            ReaderData[terminalID - 1] = td;
            ReaderDataLock.Release();
        }
        /// <summary>
        /// Uses the semaphore held in the slot. Once a handler has stored its td there, this is the
        /// same object as td.IOLock. Out-of-range IDs do nothing, so each Lock must be paired with
        /// an Unlock using the same ID.
        /// </summary>
        void LockIOByTerminalID(int terminalID)
        {
            if (terminalID < 1 || terminalID > READER_COUNT) return;
            ReaderData[terminalID - 1].IOLock.WaitOne();
        }
        void UnlockIOByTerminalID(int terminalID)
        {
            if (terminalID < 1 || terminalID > READER_COUNT) return;
            ReaderData[terminalID - 1].IOLock.Release();
        }
        /// <summary>
        /// Same rules as the IO lock helpers, but for the per-terminal LogLock.
        /// </summary>
        void LockLogLockByTerminalID(int terminalID)
        {
            if (terminalID < 1 || terminalID > READER_COUNT) return;
            ReaderData[terminalID - 1].LogLock.WaitOne();
        }
        void UnlockLogLockByTerminalID(int terminalID)
        {
            if (terminalID < 1 || terminalID > READER_COUNT) return;
            ReaderData[terminalID - 1].LogLock.Release();
        }
        #endregion

        #region Functions
        /// <summary>
        /// Finds the reader or readers whose readerid matches this terminal and dequeues their
        /// commands in arrival order, dispatching each to a terminal action. If any command throws,
        /// draining stops and the remaining commands stay queued for the next pass.
        /// </summary>
        void PollCommandQue(ref TerminalData tData)
        {
            try
            {
                foreach (GeneralReader gr in GeneralReaders)
                {
                    if (gr.readerid == tData.TerminalID)
                    {
                        while (gr.commands.Count > 0)
                        {
                            GeneralReaderCommand grc = gr.commands.Dequeue();
                            switch (grc.type)
                            {
                                case GeneralReaderCommand.commandtype.beepercontrol:
                                    // The beep count is fixed at three, whatever the command's
                                    // settings.
                                    SendBeep(3, ref tData, gr.readerid);
                                    break;

                                case GeneralReaderCommand.commandtype.displaydata:
                                    DisplayMessage(ref tData, grc.settings.displayString);
                                    break;

                                case GeneralReaderCommand.commandtype.keyentrytype:
                                    int keyEnt_type = grc.settings.keyEntry_type;
                                    // The two encrypted entry types send a secure prompt. Entry
                                    // type 3 turns on soft keys instead, and any other type does
                                    // nothing.
                                    if (keyEnt_type == (int)GeneralReader.keyType.KEYTYPE_MINIMAL_ENCRYPTION || keyEnt_type == (int)GeneralReader.keyType.KEYTYPE_TRIPLE_DES_ENCRYPTION)
                                    {
                                        bool echo = grc.settings.keyEntry_echo == 1;
                                        int securePromptID = grc.settings.keyEntry_securePromptID;
                                        int spMin = grc.settings.keyEntry_spMin;
                                        int spMax = grc.settings.keyEntry_spMax;
                                        bool hide = false;
                                        // Only the triple-DES type hides the entry; minimal
                                        // encryption leaves it visible.
                                        if (keyEnt_type == (int)GeneralReader.keyType.KEYTYPE_TRIPLE_DES_ENCRYPTION) hide = true;
                                        // The prompt ID is converted to the terminal model's
                                        // numbering before it is sent.
                                        securePromptID = TranslateSecurePromptID(securePromptID, tData.model);
                                        SendSecurePrompt(ref tData, gr.readerid, securePromptID, echo, spMin, spMax, hide, "000000000000");
                                    }
                                    else if (keyEnt_type == 3)
                                    {
                                        ActivateSoftKeys(ref tData, true);                                        
                                    }
                                    break;
                                
                                case GeneralReaderCommand.commandtype.printoutput:
                                    string printData = grc.settings.printBuffer;
                                    // 'R' prints the stored header and footer around this body.
                                    // 'H' and 'F' only store text for later receipts, and that
                                    // text stays in td until replaced. Any other value is ignored.
                                    char printType = (char)grc.settings.printJob;
                                    switch (printType)
                                    {
                                        case 'R':
                                            //GeneralReader.PRINT_JOB_RECEIPT
                                            tData.PrintBody = printData;
                                            PerformPrint(ref tData, gr.readerid, tData.PrintHeader, tData.PrintFooter, tData.PrintBody);
                                            break;

                                        case 'H':
                                            //GeneralReader.PRINT_JOB_HEADER
                                            tData.PrintHeader = printData;
                                            break;
                                        case 'F':
                                            //GeneralReader.PRINT_JOB_FOOTER
                                            tData.PrintFooter = printData;
                                            break;
                                    }
                                    
                                    break;

                                case GeneralReaderCommand.commandtype.softkeydata:
                                    switch (grc.settings.softkeyaction)
                                    {
                                        case 'S':
                                            int iskid = grc.settings.softkeyID;
                                            string softkeystr = grc.settings.softkeyString;
                                            // Valid IDs are 1 to 8, stored at index ID minus one,
                                            // so ID 3 goes to index 2. Anything else is ignored.
                                            if (iskid > 0 && iskid < 9) tData.SoftKeyStrings[iskid - 1] = softkeystr;                                            
                                            break;

                                        case 'C':
                                            // 'C' blanks all eight soft key strings without
                                            // sending anything to the terminal.
                                            for (int isk = 0; isk < tData.SoftKeyStrings.Length; isk++) tData.SoftKeyStrings[isk] = "";
                                            break;

                                        case 'D':
                                            DeactivateSoftKeys(ref tData);
                                            break;

                                        case 'E':
                                            ActivateSoftKeys(ref tData, false);                                            
                                            break;
                                    }
                                    break;

                                case GeneralReaderCommand.commandtype.barcodecontrol:
                                    EnableBarcodeReader(ref tData, grc.settings.enableBarcodeReader);
                                    break;
                                    
                                case GeneralReaderCommand.commandtype.emv_continuetransaction:
                                    ContinueTransaction(ref tData);
                                    break;

                                case GeneralReaderCommand.commandtype.emv_completetransaction:
                                    CompleteTransaction(ref tData, grc.settings.EMVTags);
                                    break;

                               case GeneralReaderCommand.commandtype.apdurequest:
                                    ProcessAPDU(ref tData, grc.settings.CAPDU);
                                    break;

                                case GeneralReaderCommand.commandtype.validatepinblock:
                                    ValidatePINBlock(ref tData, grc.settings.PINBlock);
                                    break;

                                case GeneralReaderCommand.commandtype.preloaddisplaymessage:
                                    break;

                                case GeneralReaderCommand.commandtype.chipcardcommand:
                                    if (grc.settings.ChipCardEnable) EnableChipCardReader(ref tData);
                                    else DisableChipCardReader(ref tData);
                                    break;

                                case GeneralReaderCommand.commandtype.setemvappdata:
                                    // The new data is stored in the shared list and then saved to
                                    // file straight away.
                                    StoreEMVAppData(grc.settings.EmvAppData);
                                    SaveAppDataAndPubKeys();
                                    break;
                                case GeneralReaderCommand.commandtype.setemvpublickey:
                                    // Same as above, but for a public key.
                                    StoreEMVPublicKey(grc.settings.EmvAppData);
                                    SaveAppDataAndPubKeys();
                                    break;
                                
                                case GeneralReaderCommand.commandtype.pinprompt:
                                    // Prompt 44 is converted for the model, giving 33 on WAYNE and
                                    // staying 44 otherwise. Entry is hidden only for the
                                    // triple-DES type, and the PAN from the command is passed
                                    // along.
                                    bool hidePIN = grc.settings.keyEntry_type == (int)GeneralReader.keyType.KEYTYPE_TRIPLE_DES_ENCRYPTION;
                                    SendSecurePrompt(ref tData, gr.readerid, TranslateSecurePromptID(44, tData.model), grc.settings.keyEntry_echo == 1,
                                        grc.settings.keyEntry_spMin, grc.settings.keyEntry_spMax, hidePIN, grc.settings.PANforPIN);
                                    break;

                                case GeneralReaderCommand.commandtype.sendemvdata:
                                    // Reloads both EMV files, sends the public keys before the
                                    // applications, and then saves the sent record. The counts
                                    // returned here are not kept.
                                    LoadAppDataAndPubKeys(true);
                                    LoadSentAppDataAndPubKeys(true);
                                    DownloadApplicationPublicKeys(ref tData);
                                    DownloadApplications(ref tData);
                                    SaveSentAppDataAndPubKeys();
                                    break;
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                ChannelCommandLock.Release();
            }
        }
        /// <summary>
        /// Only the WAYNE model has its prompt IDs remapped; any ID not listed, and every ID for
        /// other models, comes back unchanged. For example, 44 gives 33 on WAYNE but stays 44 on
        /// BENNETT, and 100 stays 100 on both.
        /// </summary>
        int TranslateSecurePromptID(int id, CNX_ModelType modelType)
        {
            switch (modelType)
            {
                case CNX_ModelType.WAYNE:
                    switch (id)
                    {
                        case 75: return 1;
                        case 76: return 11;
                        case 77: return 12;
                        case 78: return 30;
                        case 79: return 31;
                        case 44: return 33;
                        case 40: return 34;
                        case 60: return 39;
                        case 80: return 41;
                        case 58: return 47;
                        case 81: return 49;
                        case 56: return 50;
                        case 82: return 51;
                        case 83: return 52;
                        case 57: return 53;
                        case 27: return 54;
                        case 68: return 55;
                        case 45: return 56;
                        case 84: return 57;
                        case 85: return 58;
                        case 86: return 60;
                        case 20: return 62;
                        case 66: return 63;
                        case 19: return 64;
                        case 69: return 65;
                        case 5: return 66;
                        case 87: return 67;
                        case 88: return 68;
                        case 89: return 69;
                        // Two inputs map to the same output, so the mapping cannot be reversed.
                        case 1: case 65: return 70;
                        case 90: return 72;
                        case 91: return 74;
                        case 92: return 79;
                        default:break;
                    }
                    break;

                default:
                    break;
            }
            return id;
        }
        /// <summary>
        /// Rewrites prompt 1's text and then displays prompt 1. Every message reuses that prompt
        /// ID, so each call replaces the previous text. The first command always passes true, and
        /// only the display command uses the caller's waitOnSeqNum.
        /// </summary>
        void DisplayMessage(ref TerminalData tData, string str, bool waitOnSeqNum = false)
        {
            string cmd = "<SetPromptDetailsCommand SequenceNumber=\"" + tData.sq.ToString() + "\" Language=\"en\">";
            // Escaping turns <, >, &, quote and apostrophe into entities, so text containing them
            // cannot break the attribute or the XML.
            cmd = cmd + "<PromptDetails PromptId=\"1\" PromptText=\"" + System.Security.SecurityElement.Escape(str) + "\"/>";
            cmd += "</SetPromptDetailsCommand>";
            DisplayCommand(cmd, ref tData, tData.TerminalID, true);
            cmd = "<DisplayPromptCommand SequenceNumber=\"" + tData.sq.ToString() + "\" Id=\"1\" Language=\"en\" IgnoreSoftKeySet=\"true\"/>";
            DisplayCommand(cmd, ref tData, tData.TerminalID, waitOnSeqNum);
        }
        /// <summary>
        /// Maps a PLM type and number to a display ID. 'R' always gives 2, 'P' 1 to 4 gives 3 to 6,
        /// 'C' 1 to 5 gives 7 to 11, and 'K' 1 to 2 gives 12 to 13. Any other pair gives 0, so
        /// ('C', 3) gives 9 and ('P', 5) gives 0.
        /// </summary>
        int GetDisplayIDForPLM(char type, int msgNum)
        {
            switch (type)
            {
                case 'R': return 2;
                case 'P':
                    switch (msgNum)
                    {
                        case 1: return 3;
                        case 2: return 4;
                        case 3: return 5;
                        case 4: return 6;
                        default: return 0;
                    }
                case 'C':
                    switch (msgNum)
                    {
                        case 1: return 7;
                        case 2: return 8;
                        case 3: return 9;
                        case 4: return 10;
                        case 5: return 11;
                        default: return 0;
                    }
                case 'K':
                    switch (msgNum)
                    {
                        case 1: return 12;
                        case 2: return 13;
                        default: return 0;
                    }
            }
            return 0;
        }
        #endregion
    }
}
