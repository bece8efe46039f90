/*
 * Connects a point-of-sale system to the dispenser, reader, car-wash, tank-gauge and price-sign
 * managers, over either a TCP listener or a serial port depending on which constructor is used.
 * Each constructor stores the five manager references and the protocol, seeds the IFSF mode and
 * product lists, and starts a thread that owns the link. The TCP path gives each accepted client
 * its own thread, which drains the available bytes and hands them to a protocol handler. The
 * serial path builds frames from protocol start and end bytes and answers each one through
 * ProcessMessage. All logging goes to a per-channel file named from the protocol and the port.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using TelroLia;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;


namespace TelroLia
{
    public class POSChannel
    {

        /// <summary>
        /// Created only by the TCP constructor, so it stays null in a serial channel.
        /// </summary>
        private TcpListener tcpListener;
        private Thread listenThread;
        /// <summary>
        /// Set only by the serial constructor; the port is opened later by the reading thread, not
        /// here.
        /// </summary>
        private SerialPort spPOS;

        /// <summary>
        /// Manager references shared by every client thread and passed unchanged to the protocol
        /// handlers.
        /// </summary>
        GeneralDispenserManager GDM = null;
        GeneralReaderManager GRM = null;
        GeneralCWManager GCWM = null;
        ATGManager ATGM = null;
        GeneralPriceSignManager GPSM = null;

        /// <summary>
        /// Largest read per call in the TCP loop, and the size of the reply buffer used for
        /// FuelDirectSocket.
        /// </summary>
        public static int MAX_MESSAGE_SIZE = 8192;


        public General.POSProtocol protocoltype;

        Dictionary<General.POSProtocol, Byte> ETXs = new Dictionary<General.POSProtocol, byte>() { { General.POSProtocol.PAM1000, 0x03 } };

        /// <summary>
        /// Serial port name or TCP port number as text; handlers receive it to identify the
        /// channel.
        /// </summary>
        string portname = string.Empty;

        /// <summary>
        /// Built from protocol and port; for example, PCC on COM3 gives "POS-PCC-COM3.txt".
        /// </summary>
        internal string logfile = string.Empty;

        /// <summary>
        /// Filled with three defaults by SetupIFSFDefaults; public so the IFSF handler, which
        /// receives this object, can read them.
        /// </summary>
        public List<IFSFMode> ifsfmodes = new List<IFSFMode>();
        public List<IFSFProduct> ifsfproducts = new List<IFSFProduct>();

        /// <summary>
        /// Written by every TCP client thread whenever data arrives, without locking; nothing in
        /// this class reads it.
        /// </summary>
        private DateTime lastnetworkactivity = DateTime.Now;

        /// <summary>
        /// Parity letters other than O, E or N, and stop-bit counts other than 0 to 2, leave the
        /// SerialPort defaults in place. Any exception is logged and swallowed, so the object can
        /// exist without its reading thread running.
        /// </summary>
        public POSChannel(string portname, int baud, char parity, int databits, int stopbits, General.POSProtocol protocoltype, GeneralDispenserManager GDM, GeneralReaderManager GRM, GeneralCWManager GCWM, ATGManager ATGM, GeneralPriceSignManager GPSM)
        {


            try
            {

                SetupIFSFDefaults();

                logfile = "POS-" + protocoltype.ToString() + "-" + portname + ".txt";

                this.GDM = GDM;
                this.GRM = GRM;
                this.GCWM = GCWM;
                this.ATGM = ATGM;
                this.GPSM = GPSM;

                this.protocoltype = protocoltype;

                this.portname = portname;


                spPOS = new SerialPort();
                spPOS.PortName = portname;
                spPOS.BaudRate = baud;
                spPOS.DataBits = databits;

                switch (stopbits)
                {
                    case 0:
                        spPOS.StopBits = StopBits.None;
                        break;
                    case 1:
                        spPOS.StopBits = StopBits.One;
                        break;
                    case 2:
                        spPOS.StopBits = StopBits.Two;
                        break;
                }

                switch (parity)
                {

                    case 'O':
                    case 'o':
                        spPOS.Parity = Parity.Odd;
                        break;

                    case 'E':
                    case 'e':
                        spPOS.Parity = Parity.Even;
                        break;

                    case 'N':
                    case 'n':
                        spPOS.Parity = Parity.None;
                        break;
                }

                General.WriteConsole("POS Channel Started");
                General.LogMsg("======================================================== POS CHANNEL STARTED", logfile, null);

                // The thread is not marked as background, so it keeps the process alive while it
                // runs.
                Thread processPOS = new Thread(HandleClientComm_Serial);
                processPOS.Start(spPOS);

            }
            catch (Exception ex)
            {
                General.LogMsg("POSChannel", logfile, ex);
            }

        }



        /// <summary>
        /// Listens on every local interface at the given port.
        /// </summary>
        public POSChannel(int port, General.POSProtocol protocoltype, GeneralDispenserManager GDM, GeneralReaderManager GRM, GeneralCWManager GCWM, ATGManager ATGM, GeneralPriceSignManager GPSM)
        {

            try
            {

                SetupIFSFDefaults();

                logfile = "POS-" + protocoltype.ToString() + "-" + port.ToString() + ".txt";

                this.GDM = GDM;
                this.GRM = GRM;
                this.GCWM = GCWM;
                this.ATGM = ATGM;
                this.GPSM = GPSM;

                this.protocoltype = protocoltype;

                this.portname = port.ToString();

                General.WriteConsole("POS Channel Started");
                General.LogMsg("======================================================== POS CHANNEL STARTED", logfile, null);

                // Only the listener object is created here; Start runs inside the thread, so a
                // bind failure is logged there and that thread ends.
                tcpListener = new TcpListener(IPAddress.Any, port);
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Start();

            }
            catch (Exception ex)
            {
                General.LogMsg("POSChannel", logfile, ex);
            }

        }


        /// <summary>
        /// Called once by each constructor; a second call would add duplicate entries to both
        /// lists.
        /// </summary>
        private void SetupIFSFDefaults()
        {
            IFSFMode md1 = new IFSFMode("1", "Cash");
            IFSFMode md2 = new IFSFMode("2", "Credit");
            IFSFMode md3 = new IFSFMode("3", "Debit");
            ifsfmodes.Add(md1);
            ifsfmodes.Add(md2);
            ifsfmodes.Add(md3);


            IFSFProduct product1 = new IFSFProduct("1", "Product1");
            IFSFProduct product2 = new IFSFProduct("2", "Product2");
            IFSFProduct product3 = new IFSFProduct("3", "Product3");

            ifsfproducts.Add(product1);
            ifsfproducts.Add(product2);
            ifsfproducts.Add(product3);

        }


        /// <summary>
        /// Accepts clients forever, handing each one to a new thread along with that thread's id. A
        /// failed accept is logged and the loop carries on.
        /// </summary>
        private void ListenForClients()
        {


            try
            {
                tcpListener.Start();
            }
            catch (Exception ex)
            {
                General.LogMsg("ListenForClients", logfile, ex);
                return;
            }

            General.WriteConsole("POS Port Listening (type: " + protocoltype.ToString() + ")");


            while (true)
            {
                try
                {

                    TcpClient client = tcpListener.AcceptTcpClient();

                    Thread clientThread;
                    HandleClientCommParameters parameters;

                    // Logging the remote endpoint is best effort; a failure here is ignored so the
                    // client is still served.
                    try
                    {

                        string clientip = string.Empty;
                        string clientport = string.Empty;
                        clientip = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                        clientport = ((IPEndPoint)client.Client.RemoteEndPoint).Port.ToString();
                        General.LogMsg("Client Connected " + clientip + ":" + clientport, logfile, null);
                    }
                    catch (Exception)
                    { }

                    clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                    parameters = new HandleClientCommParameters(client, clientThread.ManagedThreadId);
                    clientThread.Start(parameters);

                }
                catch (Exception ex)
                {
                    General.LogMsg("ListenForClients", logfile, ex);
                }


            }
        }



        /// <summary>
        /// Serves one client until it disconnects. Roughly every 50 ms it checks for data, joins
        /// all bytes available at that moment into one message, dispatches it by protocol and
        /// writes back each reply.
        /// </summary>
        private void HandleClientComm(object parameters)
        {
            HandleClientCommParameters myclient = (HandleClientCommParameters)parameters;

            string host = string.Empty;
            string port = string.Empty;
            host = ((IPEndPoint)myclient.client.Client.RemoteEndPoint).Address.ToString();
            port = ((IPEndPoint)myclient.client.Client.RemoteEndPoint).Port.ToString();

            TcpClient tcpClient = myclient.client;

            NetworkStream clientStream = tcpClient.GetStream();


            byte[] message = null;
            // Each Read fills only the first MAX_MESSAGE_SIZE bytes of this buffer.
            byte[] buffer = new byte[MAX_MESSAGE_SIZE * 10];
            int totalbytesread = 0;
            int bytesRead;


            while (true)
            {


                try
                {


                    totalbytesread = 0;
                    bytesRead = 0;
                    message = null;



                    List<byte[]> outputmsgs = new List<byte[]>();

                    // A zero-wait Poll that reports readable while no data is available means the
                    // peer has closed the connection.
                    if (tcpClient.Client.Poll(0, SelectMode.SelectRead) && !clientStream.DataAvailable)
                        break;   //the client has closed the connection

                    // Message boundaries are whatever arrived together: a frame split across two
                    // polls is dispatched as two messages, and two frames that arrive together are
                    // dispatched as one.
                    while (clientStream.DataAvailable)
                    {

                        lastnetworkactivity = DateTime.Now;

                        bytesRead = clientStream.Read(buffer, 0, MAX_MESSAGE_SIZE);

                        totalbytesread += bytesRead;

                        if (message == null)
                        {
                            message = new byte[bytesRead];
                            Array.Copy(buffer, message, bytesRead);
                        }
                        else
                        {
                            byte[] temp = new byte[bytesRead];
                            Array.Copy(buffer, temp, bytesRead);
                            // Each extra read is appended; for example, reads of 8192 and then 100
                            // bytes give a 8292-byte message.
                            message = message.Concat(temp).ToArray();
                        }

                    }



                    if (message != null)
                    {

                        UTF8Encoding encoder = new UTF8Encoding();

                        string messagein = encoder.GetString(message, 0, totalbytesread);

                        General.LogMsg("POS (" + host + ":" + port + ") ->" + messagein, logfile, null);

                        byte[] outputmsg = new byte[MAX_MESSAGE_SIZE];

                        string messageout = "";

                        int messageoutlength = 0;

                        if (protocoltype == General.POSProtocol.FuelDirectSocket)
                        {

                            // The handler fills outputmsg and returns how many bytes it used. A
                            // return of zero means there is no reply, and continue skips both the
                            // write loop and the 50 ms pause.
                            messageoutlength = POSFDSocketHandler.ProcessMessage(GDM, GRM, GCWM, ATGM, GPSM, message, totalbytesread, ref outputmsg);

                            if (messageoutlength == 0)
                                continue;

                            for (int i = 0; i < messageoutlength; i++)
                                messageout += string.Format("[{0:X2}] ", outputmsg[i]);

                            outputmsgs.Add(outputmsg);

                        }
                        else if (protocoltype == General.POSProtocol.IFSF)
                        {
                            // The IFSF handler returns a list of reply frames rather than a single
                            // reply.
                            outputmsgs = ProcessMessageIFSF(message);
                        }
                        else
                        {
                            // Text protocols go through ProcessMessage. Only the low byte of each
                            // reply character is kept, so 'A' is sent as 0x41.
                            messageout = ProcessMessage(messagein);
                            outputmsg = new byte[messageout.Length];

                            for (int i = 0; i < messageout.Length; i++)
                                outputmsg[i] = (byte)messageout[i];

                            outputmsgs.Add(outputmsg);
                        }



                    }


                    // Replies are sent in list order with a 50 ms gap after each one.
                    foreach (byte[] msg in outputmsgs)
                    {

                        clientStream.Write(msg, 0, msg.Length);

                        LogOutput(msg);

                        Thread.Sleep(50);
                    }

                }
                catch (Exception ex)
                {
                    General.LogMsg("HandleClientComm", logfile, ex);
                }

                Thread.Sleep(50);

            }

            tcpClient.Close();
        }

        /// <summary>
        /// Runs a serial channel forever. The OPEN loop retries opening the port every 30 seconds,
        /// and each pass of the NEWREAD loop reads one frame, answers it and starts a fresh buffer.
        /// </summary>
        private void HandleClientComm_Serial(object client)
        {

            try
            {


                SerialPort POSPort = (SerialPort)client;


                POSPort.ReadTimeout = SerialPort.InfiniteTimeout;


            OPEN:
                while (true)
                {
                    try
                    {
                        // The port is closed before reopening so that a retry after a port failure
                        // starts from a closed state.
                        if (POSPort.IsOpen) POSPort.Close();
                        POSPort.Open();
                        break;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(30 * 1000);
                    }
                }




            NEWREAD:


                while (true)
                {



                    byte snb = 0x00;
                    // Holds one frame; a frame that reaches 4096 bytes without its end byte is
                    // discarded.
                    byte[] message_bytes = new byte[4096];
                    int message_size = 0;

                    // While waiting for the start, PCC discards bytes until 0x02, and PAM1000,
                    // PAM5000 and WayneHyperPIB accept any first byte. The other protocols never
                    // set stop, so they keep reading and discarding bytes.
                    bool stop = false;

                    //Wait for start
                    while (!stop)
                    {
                        int n = GetSerialByte(POSPort);
                        if (n == -1)
                            goto NEWREAD;
                        if (n == -2)
                            goto OPEN;   //the port failed: open it again

                        snb = (byte)(n & 0xFF);

                        switch (protocoltype)
                        {

                            case General.POSProtocol.FuelDirectSocket:
                                break;

                            case General.POSProtocol.PCC:
                                if (snb == 0x02) stop = true;
                                break;

                            case General.POSProtocol.PAM1000:
                                stop = true;
                                break;

                            case General.POSProtocol.WayneHyperPIB:
                                stop = true;
                                break;


                            case General.POSProtocol.PAM5000:
                                stop = true;
                                break;


                            case General.POSProtocol.IFSF:
                                break;


                            case General.POSProtocol.Conexxus:
                                break;

                            default:
                                break;

                        }

                    }

                    // The start byte becomes the first byte of the frame.
                    message_bytes[message_size++] = snb;

                    stop = false;

                    bool escapeNextChar = false;
                    bool escaped = false;   //the last byte read was escaped

                    //Keep collecting until end
                    while (!stop)
                    {


                        // The end test looks at the byte stored on the previous pass, so one more
                        // byte is still read and stored after the end byte. For example, PAM1000
                        // input 'A','B',0x03,X stores all four bytes, giving a frame size of 4.
                        switch (protocoltype)
                        {

                            case General.POSProtocol.FuelDirectSocket:
                                break;

                            case General.POSProtocol.PCC:
                                // For PCC, 0x03 ends the frame only when it was not marked as
                                // escaped.
                                if (snb == 0x03 && escaped == false)
                                    stop = true;
                                break;

                            case General.POSProtocol.PAM1000:
                                if (snb == 0x03)
                                    stop = true;
                                break;

                            case General.POSProtocol.WayneHyperPIB:
                            case General.POSProtocol.PAM5000:
                                if (snb == 0x03)
                                    stop = true;
                                break;

                            case General.POSProtocol.IFSF:
                                break;

                            case General.POSProtocol.Conexxus:
                                break;

                            default:
                                break;

                        }


                        // A result of -2 means the port failed and must be reopened; -1 abandons
                        // the partial frame.
                        int n = GetSerialByte(POSPort);

                        if (n == -2)
                            goto OPEN;
                        if (n < 0)
                            goto NEWREAD;

                        snb = (byte)(n & 0xFF);


                        message_bytes[message_size++] = snb;

                        if (!stop && message_size == message_bytes.Length)
                            goto NEWREAD;   //no end byte within the buffer: the frame is dropped


                        // PCC escaping applies only to frames whose bytes 1 and 2 are 0x50 and
                        // 0x57. There, 0x10 marks the next byte as escaped: after 0x10 and then
                        // 0x03, escaped is true when that 0x03 is checked, so the frame continues.
                        if (protocoltype == General.POSProtocol.PCC)
                        {
                            escaped = escapeNextChar;
                            if (!escapeNextChar)
                            {
                                if (message_size > 2)
                                {
                                    if (message_bytes[1] == 0x50 && message_bytes[2] == 0x57)
                                    {
                                        if (snb == 0x10)
                                            escapeNextChar = true;
                                    }
                                }
                            }
                            else
                            {
                                escapeNextChar = false;
                            }
                        }

                    }


                    PrintBuffer(message_bytes, "RX", message_size);

                    // ASCIIEncoding turns bytes above 127 into '?' in the logged and processed
                    // text.
                    ASCIIEncoding encoder = new ASCIIEncoding();

                    string messagein = encoder.GetString(message_bytes, 0, message_size);

                    General.LogMsg("POS -> " + messagein, logfile, null);

                    // The serial path always uses the text dispatcher, so IFSF and
                    // FuelDirectSocket frames are answered with "ERROR".
                    string ret = ProcessMessage(messagein);

                    byte[] retb = new byte[ret.Length];

                    for (int i = 0; i < ret.Length; i++)
                        retb[i] = (byte)ret[i];

                    PrintBuffer(retb, "TX", retb.Length);

                    // An exception from Write escapes the read loop and ends this thread, and the
                    // port is not reopened.
                    POSPort.Write(retb, 0, retb.Length);

                    General.LogMsg("POS <-" + ret, logfile, null);

                }



            }
            catch (Exception ex)
            {
                General.LogMsg("HandleClientComm_Serial", logfile, ex);
            }


        }



        /// <summary>
        /// Logging runs on the thread pool so that sending a reply does not wait on the log write.
        /// </summary>
        private void LogOutput(byte[] output)
        {


            Task.Run(() =>
            {


                string msgout = String.Empty;


                // Bytes are turned into hex text and then back into characters for the log line.
                msgout = General.HexStringToCharString(General.ByteArrayToHexString(output));


                General.LogMsg("POS -> " + msgout, logfile, null);




            });

        }





        /// <summary>
        /// Writes a frame to the console, printing bytes 32 to 126 as characters and all others as
        /// decimal in brackets; for example, 0x02 prints as " [2] ".
        /// </summary>
        void PrintBuffer(byte[] buff, string header, int size)
        {
            Console.Write("\n{0}: ", header);

            for (int i = 0; i < size; i++)
            {

                byte b = buff[i];

                if (b > 126 || b < 32)
                {
                    Console.Write(" [{0}] ", b);
                }
                else
                {
                    Console.Write((char)b);
                }

            }
        }

        /// <summary>
        /// Returns the byte read as 0 to 255, -1 on a timeout and -2 on any other error, such as a
        /// closed port. The serial loop uses -2 to trigger a reopen.
        /// </summary>
        int GetSerialByte(SerialPort SP)
        {

            try
            {


                return SP.ReadByte();


            }
            catch (TimeoutException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -2;
            }

        }


        /// <summary>
        /// Returns null after logging if the IFSF handler throws.
        /// </summary>
        List<byte[]> ProcessMessageIFSF(byte[] message)
        {
            try
            {
                return POSIFSFHandler.ProcessMessages(message, GDM, portname, this);
            }
            catch (Exception ex)
            {
                General.LogMsg("ProcessMessageIFSF", logfile, ex);
            }



            return null;
        }

        /// <summary>
        /// "PING" is answered here for every protocol, and PCC, PAM1000, PAM5000 and WayneHyperPIB
        /// go to their handlers. Anything else gets "ERROR", and a handler exception is logged and
        /// answered with "EXCEPTION", so the caller always has a string to send.
        /// </summary>
        string ProcessMessage(string message)
        {
            try
            {


                if (message == "PING")
                {
                    return "PONG POS";
                }


                if (protocoltype == General.POSProtocol.PCC)
                {
                    return POSPCCHandler.ProcessMessage(message, GDM, GRM, ATGM, GCWM, GPSM, portname);
                }
                else if (protocoltype == General.POSProtocol.PAM1000 || protocoltype == General.POSProtocol.PAM5000)
                {
                    return POSPAMHandler.ProcessMessage(message, GDM, portname);
                }
                else if (protocoltype == General.POSProtocol.WayneHyperPIB)
                {
                    return POSHyperPIBHandler.ProcessMessage(message, GDM, portname);
                }

                return "ERROR";
            }
            catch (Exception ex)
            {
                General.LogMsg("ProcessMessage", logfile, ex);
                return "EXCEPTION";
            }

        }


    }
}
