/*
 * Serves point-of-sale clients that speak an IFSF-style XML protocol over TCP, and turns their
 * requests into dispenser actions and XML replies. A listener thread accepts connections and
 * starts one polling thread per client. Each client thread hex-encodes what it reads;
 * EnqueueReceivedData cuts that into length-prefixed, optionally MD5-signed frames; ProcessMessage
 * checks and acts on each XML request; BuildRspMsg or a response builder writes the reply; and
 * buildMessage frames it for the socket. Unsolicited messages from the Send methods are copied per
 * client thread into a semaphore-guarded list, which each thread drains on its next pass. With
 * port 0 nothing listens, and ProcessReceivedData runs the same decode, process and frame path for
 * an outside caller, while a single logged-on flag shared by every connection gates every request
 * except LogOn.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using LiteDB;
using TelroLia.Utilities;
using System.Linq;

namespace TelroLia
{
    /// <summary>
    /// One instance owns one TCP port (or none, when the port is 0). It also holds the
    /// configuration it reports back to the POS, the set of live client threads and the list of
    /// unsolicited messages waiting for them. Its public Send methods and ProcessReceivedData can
    /// be called from other threads while the client threads run, so the shared lists are guarded
    /// by a lock and a semaphore.
    /// </summary>
    public class IFSFPOSChannel
    {
        /// <summary>
        /// Bound to every local interface on the configured port. It is created in the constructor
        /// but started only inside ListenForClients, so with port 0 no socket is ever bound.
        /// </summary>
        private TcpListener tcpListener;
        /// <summary>
        /// Runs ListenForClients for the life of the channel once started; it is the only thread
        /// that accepts connections and creates client threads.
        /// </summary>
        private Thread listenThread;
        /// <summary>
        /// All four log file names derive from the port in the constructor. For port 5000 they are
        /// POS-IFSF-5000.txt for traffic, POS-IFSF-5000-HEX.txt for framed bytes sent,
        /// POS-IFSF-5000-unsent.txt for messages whose write failed, and POS-IFSF-5000-invalid.txt
        /// for rejected signatures and unparsable messages.
        /// </summary>
        internal string logfile = string.Empty;
        internal string logfilehex = string.Empty;
        internal string logfileunsent = string.Empty;
        internal string logfileinvalid = string.Empty;
        internal bool ifsflogged = false;
        /// <summary>
        /// Appended to the XML text before hashing, both when checking an incoming signature and
        /// when signing an outgoing frame. When it is non-empty, frames of every encryption type
        /// are checked, so a frame without a signature block is compared against an empty signature
        /// string.
        /// </summary>
        internal string ifsfpassphrase = string.Empty;
        /// <summary>
        /// These five settings are returned verbatim as the fields of the GetCountrySettings
        /// response. They default to empty strings, which then produce empty elements.
        /// </summary>
        internal string ifsfcountrycode = string.Empty;
        internal string ifsftempunit = string.Empty;
        internal string ifsfcurrencycode = string.Empty;
        internal string ifsfvolumeunit = string.Empty;
        internal string ifsflevelunit = string.Empty;
        /// <summary>
        /// The constructor replaces these lists with the caller's own instances, so the channel
        /// sees whatever the caller later adds or removes. Products feed the product table and the
        /// DSP configuration; modes feed the mode table.
        /// </summary>
        internal List<IFSFProduct> ifsfproducts = new List<IFSFProduct>();
        internal List<IFSFMode> ifsfmodes = new List<IFSFMode>();
        
        /// <summary>
        /// Client threads that are currently serving a connection, guarded by a lock on the list
        /// itself. AddUnsolicitedMsg walks it to decide which threads get a copy of each
        /// unsolicited message, so a thread missing from it receives none. Entries are removed by
        /// the inactivity watchdog and again in the thread's finally block.
        /// </summary>
        private List<Thread> activethreads = new List<Thread>();

        /// <summary>
        /// Kept for naming and for the listen decision; 0 means no listener and processing only
        /// through ProcessReceivedData.
        /// </summary>
        private int port = 0;
        /// <summary>
        /// Constructed with 1 and 2147483646, which is one below int.MaxValue. It is advanced once
        /// for each GetFuelSalesTrxDetails response that gets as far as reading its request fields.
        /// </summary>
        private SeqNumber salestrxseqno = new SeqNumber(1, 2147483646);

        /// <summary>
        /// The accept loop and every client loop run while this is true. Clearing it ends each
        /// client loop after its current pass. The accept loop checks it only after AcceptTcpClient
        /// returns.
        /// </summary>
        private bool keeplistening = true;
        /// <summary>
        /// One flag for the whole channel, not one per connection. LogOn sets it and LogOff clears
        /// it. After any client logs off, every client's next request other than LogOn is answered
        /// with NoLogon until some client logs on again.
        /// </summary>
        private bool loggedon = false;
        /// <summary>
        /// Holds hex text, not raw bytes, so frame lengths in it are counted in hex digits. Socket
        /// threads keep their own local buffer and only ProcessReceivedData touches this one, so
        /// calls carrying two different byte streams must not be interleaved.
        /// </summary>
        private string pendingdata = string.Empty;   //a frame begun in one read of POSChannel's IFSF route

        /// <summary>
        /// Type 1 puts a 32-hex-digit signature between the header and the payload. Replies to
        /// requests use this field, while the queued unsolicited sends in HandleClientComm pass 1
        /// directly.
        /// </summary>
        private int encryptiontype = 1;

        /// <summary>
        /// Each entry pairs a message with the ManagedThreadId of the client thread that must send
        /// it. AddUnsolicitedMsg adds one entry per active thread, and each thread removes its own
        /// entries after copying them.
        /// </summary>
        private List<TelroLia.UnsolicitedMessage> unsolicitedmessagestosend = new List<UnsolicitedMessage>();

        /// <summary>
        /// Created with one initial and one maximum count, so it admits one holder at a time. It
        /// serves as a mutex around unsolicitedmessagestosend, shared by the pool task that adds
        /// entries and the client threads that drain them.
        /// </summary>
        private System.Threading.Semaphore UnsolicitedMsgLock = new System.Threading.Semaphore(1, 1);

        /// <summary>
        /// GDM is the dispenser manager that authorise, payout, terminate and price-change requests
        /// act on; its dispenser list also feeds the configuration and state responses.
        /// </summary>
        GeneralDispenserManager GDM = null;
        GeneralCWManager GCWM = null;
        ATGManager ATGM = null;
        GeneralPriceSignManager GPSM = null;

        /// <summary>
        /// Set to the current time whenever a socket read returns bytes, before they are decoded.
        /// The port-0 path through ProcessReceivedData does not update it.
        /// </summary>
        public System.DateTime lastifsfcomm;

        /// <summary>
        /// Reported in the VersionInfo response. The LogOn response instead echoes the
        /// InterfaceVersion that the POS sent.
        /// </summary>
        string interfaceversion = "1.21";

        /// <summary>
        /// Post-incremented by each Send method, so the first unsolicited message gets 1 and all
        /// three message kinds share one sequence.
        /// </summary>
        int UnsolicitedMsgID = 1;

        /// <summary>
        /// Stores the configuration and the managers, derives the log file names from the port, and
        /// starts the accept thread only for a positive port. A negative port makes the TcpListener
        /// constructor throw before the thread check is reached. The startup lines are logged both
        /// when listening and in the port-0 case.
        /// </summary>
        public IFSFPOSChannel(int port, GeneralDispenserManager GDM, GeneralCWManager GCWM, ATGManager ATGM, GeneralPriceSignManager GPSM, List<IFSFProduct> ifsfproducts, List<IFSFMode> ifsfmodes, string ifsfpassphrase = "", string ifsfcountrycode = "", string ifsftempunit = "", string ifsfcurrencycode = "", string ifsfvolumeunit = "", string ifsflevelunit = "")
        {
            logfile = "POS-IFSF-" + port.ToString() + ".txt";
            logfilehex = "POS-IFSF-" + port.ToString() + "-HEX.txt";
            logfileunsent = "POS-IFSF-" + port.ToString() + "-unsent.txt";
            logfileinvalid = "POS-IFSF-" + port.ToString() + "-invalid.txt";

            this.ifsfpassphrase = ifsfpassphrase;
            this.ifsfcountrycode = ifsfcountrycode;
            this.ifsftempunit = ifsftempunit;
            this.ifsfcurrencycode = ifsfcurrencycode;
            this.ifsfvolumeunit = ifsfvolumeunit;
            this.ifsflevelunit = ifsflevelunit;
            this.ifsfproducts = ifsfproducts;
            this.ifsfmodes = ifsfmodes;

            this.GDM = GDM;
            this.GCWM = GCWM;
            this.ATGM = ATGM;
            this.GPSM = GPSM;
            this.port = port;
            tcpListener = new TcpListener(System.Net.IPAddress.Any, port);
            listenThread = new Thread(new ThreadStart(ListenForClients));
            if (port > 0) listenThread.Start();   //port 0: processing only, for POSChannel's IFSF route

            General.WriteConsole("POS Channel Started");
            General.LogMsg("======================================================== POS CHANNEL STARTED", logfile);
        }

        /// <summary>
        /// Runs on listenThread. If Start fails, for example because the port is already bound, the
        /// error is logged and the method returns, leaving the channel with no listener and no
        /// retry. Otherwise it blocks in AcceptTcpClient, hands each connection to a new thread and
        /// records that thread in activethreads. An error from a single accept is logged and the
        /// loop continues with the next connection.
        /// </summary>
        private void ListenForClients()
        {
            try
            {
                this.tcpListener.Start();
            }
            catch (Exception e)
            {
                General.LogMsg("ListenForClients", this.logfile, e);
                return;
            }

            while (this.keeplistening)
            {
                try
                {
                    // Blocks until a client connects. Because of this block, a change to
                    // keeplistening is seen only after the next connection arrives.
                    TcpClient client = this.tcpListener.AcceptTcpClient();

                    Thread clientThread = null;

                    HandleClientCommParameters hccp = null;
                    try
                    {
                        // Endpoint logging has its own try, so a client whose remote endpoint
                        // cannot be read here is still handed to a thread.
                        string ceip = string.Empty;
                        string cport = string.Empty;
                        ceip = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                        cport = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Port.ToString();
                        General.LogMsg("Client Connected " + ceip + ":" + cport, logfile);
                    }
                    catch (Exception) { }
                    clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                    // The new thread's ManagedThreadId is read before Start and passed in with the
                    // client. The thread uses it to pick out its unsolicited messages, and
                    // AddUnsolicitedMsg reads the same id from the activethreads entry.
                    hccp = new HandleClientCommParameters(client, clientThread.ManagedThreadId);
                    clientThread.Start(hccp);

                    // The thread is added after Start, so it is already running when it becomes
                    // visible to AddUnsolicitedMsg. A message queued before this line does not
                    // reach it.
                    lock (activethreads) activethreads.Add(clientThread);
                    try { General.LogMsg("Active Thread Count: " + activethreads.Count.ToString(), this.logfile); } catch { }
                }
                catch (Exception e)
                {
                    try
                    {
                        General.LogMsg("ListenForClients", this.logfile, e);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Polling loop for one connection. Each pass does the following, in order: it reads
        /// whatever bytes are waiting, replies to every complete frame, copies this thread's
        /// unsolicited messages, and calls ReportFuellingStatus when more than 8 seconds have
        /// passed. It then sends the queued messages 400 ms apart, checks the 600-second inactivity
        /// watchdog and sleeps 800 ms. Any exception that escapes ends the thread and is logged
        /// with the last ep marker, and the finally block always removes the thread from
        /// activethreads.
        /// </summary>
        private void HandleClientComm(object parameters)
        {
            // Progress marker for the catch-all log. The logged value is the last marker assigned
            // before the failure; for example, a failure while reading the remote endpoint is
            // logged with an empty marker, because 001 is assigned only after that read.
            string ep=string.Empty;

            try
            {
                HandleClientCommParameters hccp = (HandleClientCommParameters)parameters;

               string ceip = string.Empty;
                string cport = string.Empty;
                // These reads sit outside any inner try. A connection whose remote endpoint cannot
                // be read here therefore ends the thread through the outer catch without being
                // served.
                ceip = ((System.Net.IPEndPoint)hccp.client.Client.RemoteEndPoint).Address.ToString();
                cport = ((System.Net.IPEndPoint)hccp.client.Client.RemoteEndPoint).Port.ToString();

                ep="001";
             
             
             
                TcpClient tcpClient = hccp.client;
              
                // Reused for every read. Each read's bytes are copied into truncmsg, sized to
                // bytesRead, so that only the new bytes are hex-encoded and stale bytes from an
                // earlier, longer read are never decoded.
                byte[] message = new byte[4096];
                byte[] truncmsg = null;
                // Partial-frame hex for this connection only. It is carried between reads by ref
                // through EnqueueReceivedData, so a frame split across two reads is joined on the
                // second.
                string pending = string.Empty;
                Queue<string> xmlmessages = new Queue<string>();

                int bytesRead;

                // commdatetime is stamped once per pass and serves as "now" for both timers.
                // lastactivitymessage drives the 8-second status call. lastreceivedmessage drives
                // the 600-second watchdog and is refreshed by reads and by successful writes, so a
                // connection that only receives unsolicited traffic stays open.
                DateTime commdatetime = DateTime.Now;
                DateTime lastactivitymessage = DateTime.Now;
                DateTime lastreceivedmessage = DateTime.Now;

                ep="002";

                bool continuecomm = true;


                // continuecomm turns false after a failed queued send or when the watchdog fires.
                // The loop then finishes the current pass, including its final sleep, before
                // exiting.
                while (this.keeplistening & continuecomm)
                {
                    commdatetime = DateTime.Now;

                    bytesRead = 0;

                    // Fetched on every pass. Once tcpClient has been closed, for instance after a
                    // failed read, GetStream throws and the outer catch ends the thread.
                    NetworkStream clientStream = tcpClient.GetStream();
                    ep="003";

                    try
                    {
                        // DataAvailable keeps the read from blocking, so an idle connection still
                        // reaches the unsolicited-message and watchdog steps. A peer that closes
                        // its end leaves no bytes available, so that close is noticed only through
                        // a failed write or the watchdog.
                        if (clientStream.DataAvailable)
                        {
                            // Reads at most 4096 bytes per pass. A longer frame arrives over
                            // several passes and is joined through pending.
                            bytesRead = clientStream.Read(message, 0, 4096);
                            truncmsg = new byte[bytesRead];
                            Array.Copy(message, truncmsg, bytesRead);
                            lastreceivedmessage = DateTime.Now;
                        }
                        ep="004";
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            General.LogMsg("HandleClientComm-Read", logfile, e);
                        }
                        catch (Exception) { }
                        // Closing here leaves bytesRead at 0 for this pass. The next pass then
                        // fails at GetStream and the thread ends.
                        tcpClient.Close();
                        ep="005";
                    }

                    // With nothing read this pass, decoding is skipped but the unsolicited, status
                    // and watchdog steps still run.
                    if (bytesRead == 0)
                    {
                        ep="006";
                    }
                    else
                    {
                        // Marks channel-wide activity before decoding, so even bytes that turn out
                        // to be an incomplete or badly signed frame count as communication.
                        lastifsfcomm = DateTime.Now;
                        // Returns every complete, correctly signed frame from pending plus the new
                        // bytes, oldest first. An incomplete tail stays in pending for the next
                        // read.
                        xmlmessages = this.EnqueueReceivedData(truncmsg, ref pending);
                        ep="007";

                        while (xmlmessages.Count > 0)
                        {
                            string xmlmessage = xmlmessages.Dequeue();

                            #region PROCESS RECEIVED MSG

                            try
                            {
                                // Incoming messages are logged with the client endpoint and
                                // pretty-printed through General.PrintXML; a logging failure never
                                // stops processing.
                                General.LogMsg("R-> (" + ceip + ":" + cport + ") " + Environment.NewLine + General.PrintXML(xmlmessage) + Environment.NewLine, this.logfile);
                            }
                            catch (Exception) { }

                            // An empty reply means the message could not be parsed or answered.
                            // Such replies, and the marker string, are not sent; the else branch
                            // only logs them.
                            string xmlreplymessage = ProcessMessage(xmlmessage);
                            if (xmlreplymessage.Length > 0 && xmlreplymessage != "UNHANDLED")
                            {
                                try
                                {
                                    // Built with the channel's encryption type. If framing throws,
                                    // buildMessage returns an empty array and the write below
                                    // sends nothing.
                                    byte[] buffer = buildMessage(xmlreplymessage, this.encryptiontype);

                                    // A failed write of a reply is logged to the unsent file and
                                    // the connection stays open. A failed write of a queued
                                    // message further down is handled differently: it closes the
                                    // connection.
                                    clientStream.Write(buffer, 0, buffer.Length);
                                    // A successful write resets the watchdog just as a read does.
                                    lastreceivedmessage = DateTime.Now;
                                    ep="009";

                                    try
                                    {
                                        General.LogMsg("T-> (" + ceip + ":" + cport + ") " + Environment.NewLine + General.PrintXML(xmlreplymessage), this.logfile);
                                    }
                                    catch (Exception) { }

                                    try
                                    {
                                        // The exact bytes sent, as hex, go to the separate HEX log
                                        // so that framing can be compared with what the POS
                                        // received.
                                        General.LogMsg("T-> (" + ceip + ":" + cport + ") " + Environment.NewLine + General.ByteArrayToHexString(buffer), this.logfilehex);
                                    }
                                    catch { }
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        General.LogMsg("T-> (" + ceip + ":" + cport + ") " + Environment.NewLine + General.PrintXML(xmlreplymessage), this.logfileunsent);
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                try
                                {
                                    General.LogMsg("received empty response from handler, not transmitting", this.logfile);
                                }
                                catch { }
                            }

                            #endregion
                            ep="008";
                        }
                    }

                    ep="010";

                    // Created fresh on each pass. It collects this thread's unsolicited messages
                    // and anything ReportFuellingStatus adds, and the send loop below empties it
                    // in the same pass.
                    Queue<string> messagestosend = new Queue<string>();

                    ep="011";

                    #region CHECK FOR UNSOLICITED MESSAGES

                    try
                    {
                        // The semaphore is held while the list is copied and pruned. Without it,
                        // AddUnsolicitedMsg could add an entry between the copy and the RemoveAll,
                        // and that entry would be dropped unsent.
                        UnsolicitedMsgLock.WaitOne();
                        foreach (UnsolicitedMessage unsolicitedmessage in unsolicitedmessagestosend)
                        {
                            try
                            {
                                ep="012";
                                // AddUnsolicitedMsg stores a separate entry for every active
                                // thread, so this filter gives each connection its own copy of
                                // every message.
                                if (unsolicitedmessage.tid == hccp.tid)
                                {
                                    messagestosend.Enqueue(unsolicitedmessage.message);
                                }
                                ep="013";
                            }
                            catch (Exception e)
                            {
                                try
                                {
                                    General.LogMsg("internal individual message enqueing", logfile, e);
                                }
                                catch { }
                            }

                        }
                        // Entries are removed only after being copied, so a message queued for
                        // this thread is sent once, on the first pass after it is added.
                        unsolicitedmessagestosend.RemoveAll(item => item.tid == hccp.tid);
                        UnsolicitedMsgLock.Release();
                    }
                    catch (Exception ex)
                    {
                       // If taking the semaphore or removing entries throws, the error is logged
                       // and the pass continues with whatever was already copied.
                       try { General.LogMsg("setting unsolicited message", logfile, ex); }catch { }
                    }

                    ep="014";
                    //periodically report statuses

                    #region PERIODICAL CHECK FOR SENDING STATUS CHANGE

                    if ((commdatetime - lastactivitymessage).TotalSeconds > 8)
                    {
                        this.ReportFuellingStatus(messagestosend);
                        // Reset to the current time rather than to commdatetime, so time spent
                        // inside the status call is not counted toward the next interval.
                        lastactivitymessage = DateTime.Now;
                        ep="015";
                    }

                    #endregion

                    #endregion

                    // Each queued message is framed with encryption type 1, whatever the
                    // encryptiontype field holds. After a failed write the connection is closed
                    // but the loop keeps dequeuing, so every later message in the queue also fails
                    // to write and ends up in the unsent log.
                    while (messagestosend.Count > 0)
                    {
                        #region SEND QUEUED SOLICITED AND UNSOLICITED MESSAGES

                        string xmlposmessage = messagestosend.Dequeue();

                        ep="016";

                        byte[] msg2send = buildMessage(xmlposmessage, 1);
                        try
                        {
                            clientStream.Write(msg2send, 0, msg2send.Length);
                            lastreceivedmessage = DateTime.Now;

                            ep="017";
                            try
                            {
                                General.LogMsg("T-> (" + ceip + ":" + cport + ") " + Environment.NewLine + General.PrintXML(xmlposmessage) + Environment.NewLine, this.logfile);
                            }
                            catch (Exception) { }
                        }
                        catch (Exception)
                        {
                            try

                            {

                                General.LogMsg("T-> (" + ceip + ":" + cport + ") " + Environment.NewLine + General.PrintXML(xmlposmessage) + Environment.NewLine, this.logfileunsent);
                            }

                            catch (Exception) { }

                            // Clearing continuecomm, rather than only closing the client, stops
                            // the loop after this pass; otherwise the next pass would fail at
                            // GetStream instead.
                            continuecomm = false;

                            tcpClient.Close();
                        }

                        // Paces writes 400 ms apart, so five queued messages add two seconds to
                        // the pass before the watchdog check.
                        Thread.Sleep(400);

                        #endregion
                    }


                    ep="018";
                    #region INACTIVITY WATCHDOG - KILL THE THREAD & RELEASE RESOURCES

                    // 600 seconds is ten minutes with neither a read nor a successful write. The
                    // thread closes the socket and drops itself from activethreads here, so new
                    // unsolicited messages stop being assigned to it. It then sleeps once more and
                    // leaves the loop.
                    if ((commdatetime - lastreceivedmessage).TotalSeconds > 600)
                    {
                        ep="019";
                        try
                        {
                            General.LogMsg("(" + ceip + ":" + cport + ") Ending thread and closing network socket [" + hccp.tid.ToString() + "] ", this.logfile);
                        }
                        catch (Exception) { }
                        
                        continuecomm = false;

                        tcpClient.Close();

                        try
                        {
                            // The finally block repeats this removal. RemoveAll then finds no
                            // entry with this id and removes nothing.
                            lock (activethreads) activethreads.RemoveAll(item => item.ManagedThreadId == hccp.tid);
                        }
                        catch (Exception e) { General.LogMsg("Exception while removing unactive threads", this.logfile, e); }

                        try { General.LogMsg("Active Thread Count: " + activethreads.Count.ToString(), this.logfile); } catch { }
                        ep="020";
                    }

                    #endregion

                    // Sets the polling rate: an idle connection is checked about 1.25 times a
                    // second. A reply can therefore wait up to 800 ms, plus any send delays from
                    // the same pass.
                    Thread.Sleep(800);
                }
            }
            catch (Exception e)
            {
                try
                {
                    // The marker tells how far the pass got before the exception, and the endpoint
                    // variables are not in scope here.
                    General.LogMsg("HandleClientComm - " + ep, this.logfile, e);
                }
                catch (Exception) { }
            }
            finally
            {
                // Runs on every exit path, including exceptions, so a dead thread stops receiving
                // copies of new unsolicited messages.
                lock (activethreads) activethreads.RemoveAll(item => item.ManagedThreadId == Thread.CurrentThread.ManagedThreadId);
            }
        }

        /// <summary>
        /// Entry point for the port-0 route. It decodes the bytes with the channel-wide
        /// pendingdata, processes every complete frame and returns the framed replies in order, one
        /// per answered request, possibly none. Unlike the socket path it logs no traffic. Replies
        /// that are empty or equal the marker string are left out of the list.
        /// </summary>
        internal List<byte[]> ProcessReceivedData(byte[] message)
        {
            List<byte[]> replies = new List<byte[]>();
            // Passing the field by ref lets a frame split across two calls be completed on the
            // second call.
            Queue<string> xmlmessages = EnqueueReceivedData(message, ref this.pendingdata);
            while (xmlmessages.Count > 0)
            {
                string xmlreplymessage = ProcessMessage(xmlmessages.Dequeue());
                // Framed with the channel's encryption type, the same choice the socket path makes
                // for replies to requests.
                if (xmlreplymessage.Length > 0 && xmlreplymessage != "UNHANDLED") replies.Add(buildMessage(xmlreplymessage, this.encryptiontype));
            }
            return replies;
        }

        /// <summary>
        /// Turns raw bytes into XML messages. The bytes are hex-encoded and appended to the pending
        /// hex, then frames are cut off the front: 8 hex digits of payload length, 4 of encryption
        /// type, 32 of signature when the type is 1, then the payload. A 4-character payload of
        /// type 1 takes 8+4+32+8 = 52 hex digits, or 26 bytes; the same payload of type 0 takes 20
        /// hex digits. Whatever trails the last complete frame is handed back through pending.
        /// </summary>
        private Queue<string> EnqueueReceivedData(byte[] message, ref string pending)
        {
            Queue<string> xmlmessages = new Queue<string>();
            try
            {              
                // pending is cleared before parsing. If anything below throws, the buffered tail
                // and the new bytes are both discarded. Frames already enqueued are still
                // returned, because the queue is returned outside the try.
                string hexmessage = pending + General.ByteArrayToHexString(message);
                pending = string.Empty;

                int prevlen = 0;
                // Stops when the buffer is empty or when an iteration consumes nothing, so the
                // loop cannot spin on data it cannot cut.
                while (hexmessage.Length > 0 && !(prevlen == hexmessage.Length))
                {
                    prevlen = hexmessage.Length;
                    // Fewer than 12 hex digits (6 bytes) cannot hold a full header, so the rest is
                    // kept as pending.
                    if (hexmessage.Length < 12) break;
                    // Read as a signed 32-bit value, so a length field of FFFFFFFF becomes -1. For
                    // a type-0 frame the length check below then passes with a negative size,
                    // Substring throws, and the catch drops the whole buffer.
                    int datalen = Convert.ToInt32(hexmessage.Substring(0, 8), 16);
                    // Only type 1 carries a signature block. Any other value, including -1 from
                    // FFFF, is read as a bare 12-digit header followed directly by the payload.
                    int encrtype = Convert.ToInt16(hexmessage.Substring(8, 4), 16);
                    // A type-1 frame with a 100-character payload needs 44 + 200 = 244 hex digits.
                    // With fewer, the loop stops and the unconsumed text is kept as pending.
                    if (hexmessage.Length < (encrtype == 1 ? 44 : 12) + datalen * 2) break;   //the rest comes with the next read

                    string hexoriginalhash = "";

                    int xmllistart = 12;

                    if (encrtype==1)
                    {
                        // The signature is kept as hex text and later compared with the string
                        // from Utils.MD5. That comparison is ordinal, so both sides must use the
                        // same letter case.
                        hexoriginalhash = hexmessage.Substring(12, 32);
                        xmllistart += 32;
                    }

                    // The payload length field counts bytes, and each byte is two hex digits, so
                    // the slice is twice datalen long.
                    string hexxmlmessage = hexmessage.Substring(xmllistart, datalen * 2);
                    xmllistart += datalen * 2;

                    // The frame is removed from the buffer before its signature is checked, so a
                    // rejected frame is still consumed and cannot block the frames behind it.
                    hexmessage = hexmessage.Substring(xmllistart);
                  
                    string xmlmessage = General.HexStringToCharString(hexxmlmessage);
                    // A type-1 frame is always checked. Frames of other types are checked only
                    // when a passphrase is set, and then their signature is the empty string
                    // assigned above. The digest covers the decoded XML followed by the
                    // passphrase, which matches what buildMessage signs.
                    if ((encrtype == 1 || ifsfpassphrase.Length > 0) && hexoriginalhash != Utils.MD5(xmlmessage + ifsfpassphrase))
                    {
                        General.LogMsg("Invalid Signature: " + xmlmessage, this.logfileinvalid);
                        // The bad frame is logged to the invalid file and skipped, and parsing
                        // continues with the next frame in the buffer.
                        continue;
                    }
                    // Frames are queued in arrival order, and callers answer them in that order.
                    xmlmessages.Enqueue(xmlmessage);
                }
                // The tail is logged both as hex and as decoded characters, then saved so the next
                // read can complete it.
                if (hexmessage.Length > 0)
                {
                    General.LogMsg("Incomplete Message: " + hexmessage + " [" + General.HexStringToCharString(hexmessage) + "]", this.logfile);
                    pending = hexmessage;
                }
            }
            catch (Exception e)
            {
                try
                {
                    General.LogMsg("EnqueueReceivedData", this.logfile, e);
                }
                catch (Exception) { }
            }
            return xmlmessages;
        }

        /// <summary>
        /// Parses one XML message and returns the reply text, or an empty string when there is
        /// nothing to send. A ServiceRequest root with a RequestType attribute is a service
        /// request: it is gated by the logon flag, checked field by field, may act on GDM or the
        /// limits database, and is answered by BuildRspMsg. A POSMessage root with a MessageType
        /// attribute is answered with FDC_Ready. Malformed XML and any other root are logged to the
        /// invalid file and yield an empty string.
        /// </summary>
        private string ProcessMessage(string xmlmessage)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // LoadXml throws on malformed text; the outer catch turns that into an empty
                // reply.
                doc.LoadXml(xmlmessage);

                string msgtype = string.Empty;
                string posmsgtype = string.Empty;
                // Starts as success. A request whose fields fail to read or convert downgrades it
                // to ValidationError, and an unknown RequestType sets FormatError. The value
                // becomes the OverallResult of the response.
                string errorcode = IfsfResult.Success;

                int requesttype = 0;

                // Nearly every request case parses POSTimeStamp, if only to require a parsable
                // timestamp. DateTime.Parse uses the current culture, and any failure turns the
                // request into a ValidationError.
                DateTime posdatetime;

                #region PROCESS RECORD ITEM REQUEST MSG

                // Each probe relies on the XmlDocument indexers returning null for an absent
                // element or attribute. The resulting exception is swallowed and leaves
                // requesttype unchanged. A document has only one root, so at most one probe
                // succeeds.
                try
                {
                    msgtype = doc["ServiceRequest"].Attributes["RequestType"].InnerXml;
                    requesttype = 1;
                }
                catch (Exception) { }
                try
                {
                    posmsgtype = doc["POSMessage"].Attributes["MessageType"].InnerXml;
                    requesttype = 2;
                }
                catch (Exception) { }

                switch (requesttype)
                {
                    //SERVICE REQUEST
                    case 1:
                        // A request refused here never reaches the switch, so it has no effect on
                        // the dispensers or the limits database.
                        if (!this.loggedon && msgtype != "LogOn")
                            return BuildRspMsg(xmlmessage, IfsfResult.NoLogon);
                        switch (msgtype)
                        {
                            case "LogOn":
                                this.loggedon = true;
                                break;
                            case "LogOff":
                                this.loggedon = false;
                                break;
                            case "AuthoriseFuelPoint":
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);

                                    string trxdatacode = doc["ServiceRequest"]["POSdata"]["DeviceClass"]["POSTransactionData"].InnerXml;
                                    // The maximum amount is mandatory here. A missing element
                                    // throws before the dispenser is touched, and the request ends
                                    // as a ValidationError.
                                    decimal maxtrxamount = General.ParseDecimal(doc["ServiceRequest"]["POSdata"]["DeviceClass"]["MaxTrxAmount"].InnerXml);

                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].Value);
                                    int modeno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"]["FuelMode"].Attributes["ModeNo"].Value);
                                    string releasetoken = doc["ServiceRequest"]["POSdata"]["DeviceClass"]["ReleaseToken"].InnerXml;
                                    string gsender = doc["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;

                                    // The amount is scaled to hundredths and truncated toward
                                    // zero: 25.50 becomes 2550 and 12.345 becomes 1234. Amounts of
                                    // 21474836.48 and above do not fit an int, so the conversion
                                    // throws OverflowException and the request ends as a
                                    // ValidationError.
                                    int curm = (int)(maxtrxamount * (decimal)Math.Pow(10, 2));

                                    // The device is authorised with the amount in hundredths, the
                                    // POS's release token and the sender; the remaining arguments
                                    // are fixed values. An exception thrown by Authorize is caught
                                    // below and also reported as ValidationError.
                                    GDM.Authorize(devid, modeno, curm, 0, 0, 0, 0, true, releasetoken, gsender, "", "");
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "ChangeDSPLimits":
                                //POS-based Limits are only taken into effect prior to authorisation.
                                try
                                {
                                    // Device, mode and product are mandatory here. Unlike in
                                    // AuthoriseFuelPoint, FuelMode is read from inside the Product
                                    // element, and the maximum amount and volume are optional.
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    string deviceclasstype = doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["Type"].InnerXml;
                                    int modeno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"]["Product"]["FuelMode"].Attributes["ModeNo"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int grade = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"]["Product"].Attributes["ProductNo"].InnerXml);
                                    // A missing or unparsable MaxTrxAmount or MaxTrxVolume leaves
                                    // 0 instead of failing the request.
                                    decimal maxtransamount=0;
                                    try
                                    {
                                        maxtransamount = General.ParseDecimal(doc["ServiceRequest"]["POSdata"]["DeviceClass"]["MaxTrxAmount"].InnerXml);
                                    }
                                    catch { }
                                    decimal maxtransvolume=0;
                                    try
                                    {
                                        maxtransvolume = General.ParseDecimal(doc["ServiceRequest"]["POSdata"]["DeviceClass"]["MaxTrxVolume"].InnerXml);
                                    }
                                    catch { }
                                    string trxdatacode = doc["ServiceRequest"]["POSdata"]["DeviceClass"]["POSTransactionData"].InnerXml;
                                   

                                    // Stores the limit per product, mode and dispenser in the
                                    // local limits database. This case does not call the dispenser
                                    // manager.
                                    SaveDSPLimit(grade, modeno, devid, maxtransamount, maxtransvolume);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "ChangeFPFuelMode":
                                //is supported if POS-controlled fuel mode control is selected 
                                try
                                {
                                    // Like most cases from here down, this one only checks that
                                    // the request can be read; BuildRspMsg then builds the reply
                                    // from the request.
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "ChangeFuelPrice":
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    // ProductNo is converted to an int and back to text before
                                    // queuing, while ModeNo below is passed through as the text
                                    // received.
                                    int prodno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["Product"].Attributes["ProductNo"].InnerXml);
                                    decimal price = General.ParseDecimal(doc["ServiceRequest"]["POSdata"]["Product"]["FuelMode"]["PriceNew"].InnerXml);
                                    string fuelmode = doc["ServiceRequest"]["POSdata"]["Product"]["FuelMode"].Attributes["ModeNo"].InnerXml;
                                    // The change is queued on the dispenser manager with the
                                    // current time as its effective time, not applied here.
                                    GDM.scheduledPriceChanges.Enqueue(new ScheduledPriceChange() { effectivetime = DateTime.Now, productno = prodno.ToString(), price = price, fuelmode = fuelmode });
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "ChangePPPFuelMode":
                                //is supported if POS-controlled fuel mode control is selected
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "ClearFuelSaleTrx":
                                //is supported if one or more fuel sales transactions have been perfomed at the pump
                                //and are available
                                //this is used in cases where POS' backoffice system does not like large gaps in the transaction sequences
                                //a fresh new transaction will appear after doing this
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int transeqno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["TransactionSeqNo"].InnerXml);
                                    // Payout is called with the device only, after
                                    // TransactionSeqNo has been required to parse.
                                    GDM.Payout(devid);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "CloseDevice":
                                //disables the POS to communicate with the device
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                   
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "FreeFuelPoint":
                                //if the POS has temporarily laid claim to a fuel point, this command is used to free it
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                   
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetAvailableFuelSaleTrxs":
                                //is supported if fuel sales transactions data has been stored in the FDC.
                                //returns transaction details for all sales transactions in the provided device namely: loaded
                                //but not cleared fuel sale transactions that have not yet been sent to the POS.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetCGDCode":
                                //can be supported using ICS cash gate SAU or vending machine SAU
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int carwashno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["CarWashNo"].InnerXml);
                                   
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetCountrySettings":
                                //return configuration details, such as local language, volume format, current symbol etc
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;

                            case "GetCurrentFuellingStatus":
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetCWConfiguration":
                                //NOT USED
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;

                            case "GetCWState":
                                //is supported if the messages for managing carwashes are the ones listed in IFSF 1.1 – IFSF 1.10
                                //NOT USED
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetDSPConfiguration":
                                //returns the configuration details of the device e.g. list of product names, list of fuel modes etc.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetDSPLimits":
                                //returns limits currently set in the fdc on the device.
                                //is supported if POS-based dispenser limiting is supported
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetFPFuelMode":
                                //returns information about fuel mode
                                //used to check the setting of fuel modes to a given fuel point

                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetFPState":
                                //provides informationon whether FDC is IDLE or FUELLING 
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetFuelSalesTrxDetails":
                                //used to retrieve information about fuel sale transactions.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int trxseqno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["TransactionSeqNo"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetModeTable":
                                //returns list of modest is supported where the FDC is connected to one or more POSs or a backoffice system
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetOPTState":
                                //is supported if the gvr is connected
                                //NOT NEEDED, DEEPER INTEGRATION TO THE FORECOURT CONTROLLER NEEDED
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetPPConfiguration":
                                //is supported if PPP is connected
                                //NOT USED
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetPPPFuelMode":
                                //NOT USED
                                //returns information about fuel mode
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int segmntno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["SegmentNo"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetPPState":
                                //NOT USED
                                //provides informationon whether PPP is IDLE or FUELLING 
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetProductTable":
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetTankData":
                                //is supported when ATG support is activated
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int tankid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetTLGConfiguration":
                                //is supported when ATG support is activated
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetTotals":
                                //returns the total counter readings from the FDC
                                //is not supported if the accounting software supports moving totals to countings of 1 litre or lower 
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int hoseno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["NozzleNo"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "GetTPState":
                                //is supported if TPP/iFDC deals with shifts and true has returned the device id
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "LockFuelSaleTrx":
                                //temporarily reservess the possibility to manage and clear the given transaction to the POS who 
                                //called this message.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int trxseqno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["TransactionSeqNo"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "LockNozzle":
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int hoseno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["NozzleNo"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "LockTank":
                                //lock an ATG device in the FDC
                                //No implementation required
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "OpenDevice":
                                //enables the POS to communicate with the device. can be used to overcome problems where the device automatically disconnects after a certain number of error messages.

                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "ReserveFuelPoint":
                                //used by the POS to set a temporary lock on a fuel point. The lock is cleared when the pump is opened by the customer (Nozzle lifted) or when a command from the POS (or timeout) occurs.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "ResumeFuelling":
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "StartForecourt":
                                //Used by a POS-system to indicate that it can take over handling of the forecourt again after a period of inactivity.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "StopForecourt":
                                //used by a POS to indicate that it can no longer handle the forecourt or a part.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    // The EmergencyStop element must be present; if it is absent,
                                    // the request ends as a ValidationError.
                                    string stopforecourt = doc["ServiceRequest"]["POSdata"]["EmergencyStop"].InnerXml;
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "SuspendFuelling":
                                //suspends the fuelling process for a given device temporarily for a given time period.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "TerminateFuelling":
                                //is supported if POS-based dispenser limiting (or pre-authorization lock) is supported
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    // Deauth is called only after the timestamp and DeviceID
                                    // parse. Its exceptions also become ValidationError.
                                    GDM.Deauth(devid);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "UnlockFuelSaleTrx":
                                // Request to FDC to stop providing a given transaction to the POS currently exclusively reserving the given transaction.
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int trxseqnunlockfueltrx = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["TransactionSeqNo"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "UnlockNozzle":
                                //Removes the locking in the FDC, locking and not using the currently active fuilling interface
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                    int hoseno = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["NozzleNo"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "UnlockTank":
                                //Unlock an ATG device in the FDC. No implementation required
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                    int devid = General.ParseInt(doc["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            case "VersionInfo":
                                //is supported if a VERSION_INFO_REQUEST is in use
                                //transport protocol connections only, no need
                                try
                                {
                                    posdatetime = DateTime.Parse(doc["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml);
                                }
                                catch (Exception)
                                {
                                    errorcode = IfsfResult.ValidationError;
                                }
                                break;
                            // An unknown RequestType still gets a response. BuildRspMsg's default
                            // branch echoes the type, so RequestType "Foo" yields the schema name
                            // FDC_Foo_Response.xsd with OverallResult FormatError.
                            default:
                                errorcode = IfsfResult.FormatError;
                                break;
                        }
                        // BuildRspMsg parses the original text again instead of reusing doc.
                        return BuildRspMsg(xmlmessage, errorcode);
                    //POS MESSAGE ACK
                    case 2:
                        // Every MessageType is acknowledged the same way, and this path skips the
                        // logon check.
                        return BuildFDCReady(xmlmessage);
                }
                #endregion

            }
            catch (Exception e)
            {
                // Malformed XML, and any exception not caught inside a case, ends here with an
                // empty reply, which callers do not send.
                General.LogMsg("EXCEPTION (PM)-> (" + xmlmessage + ")", this.logfileinvalid, e);
                return string.Empty;
            }
            // Reached when the root is neither a ServiceRequest with RequestType nor a POSMessage
            // with MessageType.
            General.LogMsg("Invalid Msg Received (" + xmlmessage + ")", this.logfileinvalid);
            return string.Empty;
        }

        /// <summary>
        /// Frames one XML message as hex text and converts it to bytes: 8 hex digits of message
        /// length, 4 of encryption type, the signature for type 1, then the message. For
        /// "&lt;a/&gt;" with type 1 the header is 00000004 and 0001, followed by the 32-character
        /// digest of "&lt;a/&gt;" plus the passphrase, giving a 26-byte frame. Any exception yields
        /// an empty array.
        /// </summary>
        private byte[] buildMessage(string message, int encryptiontype)
        {
            try
            {
                string msg2send = string.Empty;

                // The length is the character count of the string, written as 8 uppercase hex
                // digits. EnqueueReceivedData reads the same field back as the payload size.
                string datalength = message.Length.ToString("X8");
                string encrlowversion = encryptiontype.ToString("X4");

                // The digest text is spliced into the hex string as it is. It must therefore
                // consist of 32 hex digits to become the 16-byte signature that the receiver reads
                // back.
                string encrmd5 = Utils.MD5(message + ifsfpassphrase);

                string hex2msg2send = General.CharStringToHexString(message);

                msg2send = datalength + encrlowversion;
                // For any type other than 1 the digest is computed but left out, giving a bare
                // 12-digit header.
                if(encryptiontype==1)
                msg2send += encrmd5;

                msg2send += hex2msg2send;

                return General.ConvertHexStringToByteArray(msg2send);
            }
            catch (Exception)
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Called by each client thread when its status interval elapses, with that pass's outgoing
        /// queue. It returns true, and returns false only after logging an exception thrown by its
        /// body.
        /// </summary>
        public bool ReportFuellingStatus(Queue<string> messagestosend)
        {
            try
            {              

                return true;
            }
            catch (Exception e)
            {
                try
                {
                    General.LogMsg("CheckDispenserStatusChanges", this.logfile, e);
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Builds the ServiceResponse for a service request from the request's original text. Most
        /// branches write the standard attributes (RequestType, ApplicationSender, WorkstationID,
        /// RequestID, OverallResult and the schema reference) plus an FDCdata block whose
        /// FDCTimeStamp echoes the POS timestamp. Table, configuration and state requests are
        /// delegated to builders whose XML replaces the document. Any exception, such as a missing
        /// mandatory attribute, returns the exception text prefixed with "EX-&gt; " in place of
        /// XML.
        /// </summary>
        public string BuildRspMsg(string rqstMsg, string overallRlt)
        {
            try
            {
                //build respond message
                XmlDocument hRequest = new XmlDocument();
                hRequest.LoadXml(rqstMsg);

                // A request without a RequestType attribute throws here, so this method expects
                // only ServiceRequest documents.
                string msgType = hRequest["ServiceRequest"].Attributes["RequestType"].InnerXml;

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.AppendChild(xmldoc.CreateXmlDeclaration("1.0", "utf-8", null));

                XmlNode devcls = null;
                XmlNode fuelmode = null;
                XmlNode ecode = null;

                XmlNode respmandatdatanode=null;
                XmlAttribute attr = null;
                XmlNode eachnode=null;
                XmlNode eachnode2 = null;

                int devid = 0;

                // For example, a GetModeTable request sent before LogOn falls to the default
                // branch and gets a generic response with OverallResult NoLogon and the schema
                // FDC_GetModeTable_Response.xsd.
                switch (overallRlt != IfsfResult.NoLogon ? msgType : string.Empty)   //a request refused before LogOn gets the plain response
                {
                    // The LogOn response additionally carries an InterfaceVersion echoed from the
                    // request. If the request lacks one, the whole response becomes the exception
                    // text.
                    case "LogOn":
                        respmandatdatanode = xmldoc.CreateElement("ServiceResponse");

                        attr = xmldoc.CreateAttribute("RequestType");
                        attr.Value = msgType;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("ApplicationSender");
                        attr.Value = hRequest["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("WorkstationID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["WorkstationID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("RequestID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["RequestID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("OverallResult");
                        attr.Value = overallRlt;
                        respmandatdatanode.Attributes.Append(attr);

                        // The xsi namespace is declared with a plain attribute named xmlns:xsi.
                        // The schema attribute is created by name only, without a namespace URI,
                        // and the Replace on the return line corrects how that attribute is
                        // written.
                        attr = xmldoc.CreateAttribute("xmlns:xsi");
                        attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
                        respmandatdatanode.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("xsi:noNamespaceSchemaLocation");
                        attr.Value = "FDC_LogOn_Response.xsd";
                        respmandatdatanode.Attributes.Append(attr);

                        eachnode = xmldoc.CreateElement("FDCdata");

                        eachnode2 = xmldoc.CreateElement("FDCTimeStamp");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("InterfaceVersion");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["InterfaceVersion"].InnerXml;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("ErrorCode");
                        eachnode2.InnerText = "ERRCD_OK";
                        eachnode.AppendChild(eachnode2);

                        respmandatdatanode.AppendChild(eachnode);

                        xmldoc.AppendChild(respmandatdatanode);
                        break;
                    case "LogOff":
                    // LogOff and every type without its own branch share this generic response,
                    // whose schema name is built from the request type.
                    default:
                        respmandatdatanode = xmldoc.CreateElement("ServiceResponse");

                        attr = xmldoc.CreateAttribute("RequestType");
                        attr.Value = msgType;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("ApplicationSender");
                        attr.Value = hRequest["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("WorkstationID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["WorkstationID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("RequestID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["RequestID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("OverallResult");
                        attr.Value = overallRlt;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("xmlns:xsi");
                        attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
                        respmandatdatanode.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("xsi:noNamespaceSchemaLocation");
                        attr.Value = "FDC_" + msgType + "_Response.xsd";
                        respmandatdatanode.Attributes.Append(attr);

                        eachnode = xmldoc.CreateElement("FDCdata");

                        eachnode2 = xmldoc.CreateElement("FDCTimeStamp");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml;
                        eachnode.AppendChild(eachnode2);
                        
                        eachnode2 = xmldoc.CreateElement("ErrorCode");
                        eachnode2.InnerText = "ERRCD_OK";
                        eachnode.AppendChild(eachnode2);

                        respmandatdatanode.AppendChild(eachnode);

                        xmldoc.AppendChild(respmandatdatanode);
                        break;
                    // Country settings come straight from the configured fields, so unset ones
                    // appear as empty elements.
                    case "GetCountrySettings":
                        respmandatdatanode = xmldoc.CreateElement("ServiceResponse");

                        attr = xmldoc.CreateAttribute("RequestType");
                        attr.Value = msgType;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("ApplicationSender");
                        attr.Value = hRequest["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("WorkstationID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["WorkstationID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("RequestID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["RequestID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("OverallResult");
                        attr.Value = overallRlt;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("xmlns:xsi");
                        attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
                        respmandatdatanode.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("xsi:noNamespaceSchemaLocation");
                        attr.Value = "FDC_GetCountrySettings_Response.xsd";
                        respmandatdatanode.Attributes.Append(attr);

                        eachnode = xmldoc.CreateElement("FDCdata");

                        eachnode2 = xmldoc.CreateElement("FDCTimeStamp");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("VolumeUnit");
                        eachnode2.InnerText = ifsfvolumeunit;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("CurrencyCode");
                        eachnode2.InnerText = ifsfcurrencycode;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("LevelUnit");
                        eachnode2.InnerText = ifsflevelunit;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("TemperatureUnit");
                        eachnode2.InnerText = ifsftempunit;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("CountryCode");
                        eachnode2.InnerText = ifsfcountrycode;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("ErrorCode");
                        eachnode2.InnerText = "ERRCD_OK";
                        eachnode.AppendChild(eachnode2);

                        respmandatdatanode.AppendChild(eachnode);

                        xmldoc.AppendChild(respmandatdatanode);
                        break;
                    case "GetAvailableFuelSaleTrxs":
                        respmandatdatanode = xmldoc.CreateElement("ServiceResponse");

                        attr = xmldoc.CreateAttribute("RequestType");
                        attr.Value = msgType;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("ApplicationSender");
                        attr.Value = hRequest["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("WorkstationID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["WorkstationID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("RequestID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["RequestID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("OverallResult");
                        attr.Value = overallRlt;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("xmlns:xsi");
                        attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
                        respmandatdatanode.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("xsi:noNamespaceSchemaLocation");
                        attr.Value = "FDC_GetAvailableFuelSaleTrxs_Response.xsd";
                        respmandatdatanode.Attributes.Append(attr);

                        eachnode = xmldoc.CreateElement("FDCdata");

                        eachnode2 = xmldoc.CreateElement("FDCTimeStamp");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("ErrorCode");
                        eachnode2.InnerText = "ERRCD_OK";
                        eachnode.AppendChild(eachnode2);

                        respmandatdatanode.AppendChild(eachnode);

                        xmldoc.AppendChild(respmandatdatanode);
                        break;
                    case "GetModeTable":
                        // LoadXml replaces the whole document, including the declaration appended
                        // above, with the builder's output.
                        xmldoc.LoadXml(BuildModeTableResponse(hRequest));
                        break;                        
                    case "GetProductTable":
                        xmldoc.LoadXml(BuildProductTableResponse(hRequest));
                        break;
                    case "GetDSPConfiguration":
                        xmldoc.LoadXml(BuildDSPConfigurationResponse(hRequest,GDM));
                        break;
                    case "GetTLGConfiguration":
                        xmldoc.LoadXml(BuildTLGConfigurationResponse(hRequest));
                        break;
                    case "GetFuelSalesTrxDetails":
                        // BuildProcessGetFuelSalesTrxDetails returns an empty string when the
                        // request lacks a field. LoadXml then throws, and the catch below supplies
                        // the reply.
                        xmldoc.LoadXml(BuildProcessGetFuelSalesTrxDetails(hRequest,GDM));
                        break;
                    case "ClearFuelSaleTrx":
                        xmldoc.LoadXml(BuildProcessClearFuelSaleTrx(hRequest));
                        break;
                    case "FreeFuelPoint":
                        xmldoc.LoadXml(BuildProcessFreeFuelPoint(hRequest));
                        break;
                    case "GetFPFuelMode":

                        // The fuel mode reported is always ModeNo 1, and PumpNo repeats DeviceID.
                        devid = General.ParseInt(hRequest["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);

                        respmandatdatanode = xmldoc.CreateElement("ServiceResponse");

                        attr = xmldoc.CreateAttribute("RequestType");
                        attr.Value = msgType;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("ApplicationSender");
                        attr.Value = hRequest["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("WorkstationID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["WorkstationID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("RequestID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["RequestID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("OverallResult");
                        attr.Value = overallRlt;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("xmlns:xsi");
                        attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
                        respmandatdatanode.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("xsi:noNamespaceSchemaLocation");
                        attr.Value = "FDC_GetFPFuelMode_Response.xsd";
                        respmandatdatanode.Attributes.Append(attr);

                        eachnode = xmldoc.CreateElement("FDCdata");

                        eachnode2 = xmldoc.CreateElement("FDCTimeStamp");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml;
                        eachnode.AppendChild(eachnode2);

                        devcls = xmldoc.CreateElement("DeviceClass");
                        attr = xmldoc.CreateAttribute("Type");
                        attr.Value = "FP";
                        devcls.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("DeviceID");
                        attr.Value = devid.ToString();
                        devcls.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("PumpNo");
                        attr.Value = devid.ToString();
                        devcls.Attributes.Append(attr);                        

                        fuelmode = xmldoc.CreateElement("FuelMode");

                        attr = xmldoc.CreateAttribute("ModeNo");
                        attr.Value = "1";
                        fuelmode.Attributes.Append(attr);
                        
                        devcls.AppendChild(fuelmode);

                        ecode = xmldoc.CreateElement("ErrorCode");
                        ecode.InnerText = "ERRCD_OK";
                        devcls.AppendChild(ecode);

                        eachnode.AppendChild(devcls);

                        respmandatdatanode.AppendChild(eachnode);

                        xmldoc.AppendChild(respmandatdatanode);
                        break;
                    case "GetFPState":
                        xmldoc.LoadXml(BuildProcessGetFPState(hRequest,GDM));
                        break;
                    // The device-level ErrorCode is fixed text, so only OverallResult shows
                    // whether the authorisation request was accepted.
                    case "AuthoriseFuelPoint":
                        devid = General.ParseInt(hRequest["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);

                        respmandatdatanode = xmldoc.CreateElement("ServiceResponse");

                        attr = xmldoc.CreateAttribute("RequestType");
                        attr.Value = msgType;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("ApplicationSender");
                        attr.Value = hRequest["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("WorkstationID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["WorkstationID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("RequestID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["RequestID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("OverallResult");
                        attr.Value = overallRlt;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("xmlns:xsi");
                        attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
                        respmandatdatanode.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("xsi:noNamespaceSchemaLocation");
                        attr.Value = "FDC_AuthoriseFuelPoint_Response.xsd";
                        respmandatdatanode.Attributes.Append(attr);

                        eachnode = xmldoc.CreateElement("FDCdata");

                        eachnode2 = xmldoc.CreateElement("FDCTimeStamp");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml;
                        eachnode.AppendChild(eachnode2);

                        devcls = xmldoc.CreateElement("DeviceClass");
                        attr = xmldoc.CreateAttribute("Type");
                        attr.Value = "FP";
                        devcls.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("DeviceID");
                        attr.Value = devid.ToString();
                        devcls.Attributes.Append(attr);
                       
                        ecode = xmldoc.CreateElement("ErrorCode");
                        ecode.InnerText = "ERRCD_OK";
                        devcls.AppendChild(ecode);

                        eachnode.AppendChild(devcls);

                        respmandatdatanode.AppendChild(eachnode);

                        xmldoc.AppendChild(respmandatdatanode);
                        break;
                    case "GetCurrentFuellingStatus":
                        xmldoc.LoadXml(BuildProcessGetCurrentFuellingStatus(hRequest,GDM));
                        break;
                    case "TerminateFuelling":
                        devid = General.ParseInt(hRequest["ServiceRequest"]["POSdata"]["DeviceClass"].Attributes["DeviceID"].InnerXml);

                        respmandatdatanode = xmldoc.CreateElement("ServiceResponse");

                        attr = xmldoc.CreateAttribute("RequestType");
                        attr.Value = msgType;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("ApplicationSender");
                        attr.Value = hRequest["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("WorkstationID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["WorkstationID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("RequestID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["RequestID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("OverallResult");
                        attr.Value = overallRlt;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("xmlns:xsi");
                        attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
                        respmandatdatanode.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("xsi:noNamespaceSchemaLocation");
                        attr.Value = "FDC_TerminateFuelling_Response.xsd";
                        respmandatdatanode.Attributes.Append(attr);

                        eachnode = xmldoc.CreateElement("FDCdata");

                        eachnode2 = xmldoc.CreateElement("FDCTimeStamp");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml;
                        eachnode.AppendChild(eachnode2);

                        devcls = xmldoc.CreateElement("DeviceClass");

                        attr = xmldoc.CreateAttribute("Type");
                        attr.Value = "FP";
                        devcls.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("DeviceID");
                        attr.Value = devid.ToString();
                        devcls.Attributes.Append(attr);

                        ecode = xmldoc.CreateElement("ErrorCode");
                        ecode.InnerText = "ERRCD_OK";
                        devcls.AppendChild(ecode);

                        eachnode.AppendChild(devcls);

                        respmandatdatanode.AppendChild(eachnode);

                        xmldoc.AppendChild(respmandatdatanode);
                        break;
                    // FDCrelease and FDCversion both carry General.Version, and FDChotfix is fixed
                    // at 0. InterfaceVersion comes from the channel field, not from the request.
                    case "VersionInfo":

                        respmandatdatanode = xmldoc.CreateElement("ServiceResponse");

                        attr = xmldoc.CreateAttribute("RequestType");
                        attr.Value = msgType;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("ApplicationSender");
                        attr.Value = hRequest["ServiceRequest"].Attributes["ApplicationSender"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("WorkstationID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["WorkstationID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("RequestID");
                        attr.Value = hRequest["ServiceRequest"].Attributes["RequestID"].InnerXml;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("OverallResult");
                        attr.Value = overallRlt;
                        respmandatdatanode.Attributes.Append(attr);

                        attr = xmldoc.CreateAttribute("xmlns:xsi");
                        attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
                        respmandatdatanode.Attributes.Append(attr);
                        attr = xmldoc.CreateAttribute("xsi:noNamespaceSchemaLocation");
                        attr.Value = "FDC_VersionInfo_Response.xsd";
                        respmandatdatanode.Attributes.Append(attr);

                        eachnode = xmldoc.CreateElement("FDCdata");

                        eachnode2 = xmldoc.CreateElement("FDCTimeStamp");
                        eachnode2.InnerText = hRequest["ServiceRequest"]["POSdata"]["POSTimeStamp"].InnerXml;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("InterfaceVersion");
                        eachnode2.InnerText = interfaceversion;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("FDCsupplier");
                        eachnode2.InnerText = "Example Fuel Systems";
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("FDCrelease");
                        eachnode2.InnerText = TelroLia.General.Version;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("FDCversion");
                        eachnode2.InnerText = TelroLia.General.Version;
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("FDChotfix");
                        eachnode2.InnerText = "0";
                        eachnode.AppendChild(eachnode2);

                        eachnode2 = xmldoc.CreateElement("ErrorCode");
                        eachnode2.InnerText = "ERRCD_OK";
                        eachnode.AppendChild(eachnode2);

                        respmandatdatanode.AppendChild(eachnode);

                        xmldoc.AppendChild(respmandatdatanode);
                        break;
                }
                // Because the schema attribute has no xsi namespace URI, it may be written as
                // noNamespaceSchemaLocation without its prefix; this Replace puts the prefix back.
                // The leading space in the search text keeps an attribute already written as
                // xsi:noNamespaceSchemaLocation from matching, because a colon, not a space, comes
                // before its local name.
                return xmldoc.OuterXml.Replace(" noNamespaceSchemaLocation", " xsi:noNamespaceSchemaLocation"); ;
            }
            catch (Exception ex)
            {
                // The caller treats this text like any other non-empty reply, so it is framed and
                // sent rather than dropped.
                return "EX-> " + ex.Message + ex.StackTrace;
            }
        }

        /// <summary>
        /// Acknowledges a POSMessage with an FDC_Ready message that copies ApplicationSender,
        /// WorkstationID, MessageID and POSTimeStamp from it. If any of those is missing, the
        /// failure is logged to the invalid file, and the empty result means nothing is sent.
        /// </summary>
        public string BuildFDCReady(string rqstMsg)
        {
            try
            {
                XmlDocument hRequest = new XmlDocument();
                hRequest.LoadXml(rqstMsg);

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.AppendChild(xmldoc.CreateXmlDeclaration("1.0", "utf-8", null));

                XmlNode FDCNode = xmldoc.CreateElement("FDCMessage");

                XmlAttribute attr = xmldoc.CreateAttribute("MessageType");
                attr.Value = "FDC_Ready";
                FDCNode.Attributes.Append(attr);

                attr = xmldoc.CreateAttribute("ApplicationSender");
                attr.Value = hRequest["POSMessage"].Attributes["ApplicationSender"].InnerXml;
                FDCNode.Attributes.Append(attr);

                attr = xmldoc.CreateAttribute("WorkstationID");
                attr.Value = hRequest["POSMessage"].Attributes["WorkstationID"].InnerXml;
                FDCNode.Attributes.Append(attr);

                attr = xmldoc.CreateAttribute("MessageID");
                attr.Value = hRequest["POSMessage"].Attributes["MessageID"].InnerXml;
                FDCNode.Attributes.Append(attr);

                XmlNode fdcdataNode = xmldoc.CreateElement("FDCdata");

                XmlNode eachnode = xmldoc.CreateElement("FDCTimeStamp");
                eachnode.InnerText = hRequest["POSMessage"]["POSdata"]["POSTimeStamp"].InnerXml;
                fdcdataNode.AppendChild(eachnode);

                FDCNode.AppendChild(fdcdataNode);

                xmldoc.AppendChild(FDCNode);

                // The InnerXml of a document is the whole document, declaration included.
                return xmldoc.InnerXml;
            }
            catch (Exception e)
            {
                General.LogMsg("EXCEPTION (BuildFDCReady)-> (" + rqstMsg + ")", this.logfileinvalid, e);
                return string.Empty;
            }           
        }

        #region RESPONSE BUILDERS

        /// <summary>
        /// Builds the GetModeTable response from ifsfmodes, one entry per configured mode with its
        /// number and name, in list order. Header attributes come from the request; if any is
        /// missing, they stay empty and OverallResult becomes MissingMandatoryData. Unlike the
        /// inline responses, FDCTimeStamp is this machine's local time in yyyy-MM-ddTHH:mm:ss form.
        /// Utils.XMLFromObject turns the object graph into XML.
        /// </summary>
        string BuildModeTableResponse(XmlDocument requestxml)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;

            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;
            }
            catch 
            {
                errorcode = IfsfResult.MissingMandatoryData;
            }
            // Checked after the try. A null document first throws inside the try and sets
            // MissingMandatoryData, then this line replaces that with ParsingError.
            if (requestxml == null) errorcode = IfsfResult.ParsingError;

            List<object> modetable = new List<object>();

            

            foreach (IFSFMode ifsfmode in ifsfmodes)
            {
                object currentmode = new { modeno=ifsfmode.modeno, modename=ifsfmode.modename};
                modetable.Add(currentmode);
            }

            object RESdata =
                new
                {

                    ServiceResponse = new
                    {
                        MessageType = "GetModeTable",
                        ApplicationSender = requestSource,
                        WorkstationID = workstationid,
                        RequestID = messageid,
                        OverallResult = errorcode,
                        xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                        Schema = "./Schemas/FDC_GetModeTable_Response.xsd",
                        FDCdata = new
                        {
                            FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            ModeTable = modetable,
                            ErrorCode = "ERRCD_OK",
                        }
                    }
                };
            
            return Utils.XMLFromObject(RESdata);
        }

        /// <summary>
        /// Uses the same header handling as the mode table. Products are listed from ifsfproducts
        /// in list order, each with its number and name.
        /// </summary>
        string BuildProductTableResponse(XmlDocument requestxml)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;

            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;
            }
            catch
            {
                errorcode = IfsfResult.MissingMandatoryData;
            }
            if (requestxml == null) errorcode = IfsfResult.ParsingError;

            object RESdata = null;

            // With no products configured, the response carries the result
            // MandatoryConfigurationDataMissing and has no FDCdata at all.
            if (ifsfproducts.Count == 0)
            {
                errorcode = "MandatoryConfigurationDataMissing";
                RESdata =
                    new
                    {
                        ServiceResponse = new
                        {
                            xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                            MessageType = "GetProductTable",
                            ApplicationSender = requestSource,
                            WorkstationID = workstationid,
                            RequestID = messageid,
                            OverallResult = errorcode,
                            Schema = "./Schemas/FDC_GetProductTable_Response.xsd"
                        }
                    };
            }
            else
            {
                List<object> prodList = new List<object>();

                foreach (IFSFProduct ifsfproduct in ifsfproducts)
                {
                    object currentProduct = new { productno = ifsfproduct.productno, productname = ifsfproduct.productname };
                    prodList.Add(currentProduct);
                }

                errorcode = IfsfResult.Success;
                RESdata =
                    new
                    {

                        ServiceResponse = new
                        {
                            xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                            MessageType = "GetProductTable",
                            ApplicationSender = requestSource,
                            WorkstationID = workstationid,
                            RequestID = messageid,
                            OverallResult = errorcode,
                            Schema = "./Schemas/FDC_GetProductTable_Response.xsd",
                            FDCdata = new
                            {
                                FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                                ProductTable = new
                                {
                                    Product = prodList
                                },
                                ErrorCode = "ERRCD_OK",
                            }
                        }
                    };
            }

            return Utils.XMLFromObject(RESdata);
        }

        /// <summary>
        /// Describes every dispenser twice: first as a DSP device carrying the full product list,
        /// then as an FP device carrying the fuel-mode table. The table has one mode per configured
        /// product, numbered from 1 in list order, and each mode's price format is its own number,
        /// so products P1 and P2 give mode 1 for P1 and mode 2 for P2. Dispensers 3 and 4 therefore
        /// appear as DSP 3, DSP 4, FP 3, FP 4.
        /// </summary>
        string BuildDSPConfigurationResponse(XmlDocument requestxml,GeneralDispenserManager GDM)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;

            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;
            }
            catch
            {
                errorcode = IfsfResult.MissingMandatoryData;
            }

            if (requestxml == null) errorcode = IfsfResult.ParsingError;

            List<object> prodList = new List<object>();

            foreach (IFSFProduct ifsfproduct in ifsfproducts)
            {
                object currentProduct = new { productno = ifsfproduct.productno, productname = ifsfproduct.productname };
                prodList.Add(currentProduct);
            }

            List<object> fmodetable = new List<object>();

            int ifsfmodeno = 1;
            foreach (IFSFProduct ifsfproduct in ifsfproducts)
            {
                object currentmode = new { modeno = ifsfmodeno.ToString(), modeconfig = new { assignedproduct = ifsfproduct.productno, priceformat = ifsfmodeno.ToString() } };
                fmodetable.Add(currentmode);
                ifsfmodeno++;
            }

            List<object> deviceconfig = new List<object>();

            foreach (GeneralDispenser gd in GDM.GeneralDispensers)
            {
                object currentdevice = new { type = "DSP",deviceid=gd.dispenserid,producttable=prodList };
                deviceconfig.Add(currentdevice);
            }

            foreach (GeneralDispenser gd in GDM.GeneralDispensers)
            {
                // PumpNo is the dispenser id, the same value used for DeviceID. Every FP entry
                // shares the one mode table built above.
                object currentdevice = new { type = "FP", deviceid = gd.dispenserid, pumpno = gd.dispenserid, fuelmodetable = fmodetable };
                deviceconfig.Add(currentdevice);
            }

            object RESdata =
                new
                {
                    ServiceResponse = new
                    {
                        xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                        MessageType = "GetDSPConfiguration",
                        ApplicationSender = requestSource,
                        WorkstationID = workstationid,
                        RequestID = messageid,
                        OverallResult = errorcode,
                        Schema = "./Schemas/FDC_GetDSPConfiguration_Response.xsd",
                        FDCdata = new
                        {
                            FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            DeviceClass = deviceconfig,
                            ErrorCode = "ERRCD_OK",
                        }
                    }
                };

            return Utils.XMLFromObject(RESdata);
        }

        /// <summary>
        /// Returns the standard header and a timestamp with no tank details.
        /// </summary>
        string BuildTLGConfigurationResponse(XmlDocument requestxml)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;

            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;
            }
            catch
            {
                errorcode = IfsfResult.MissingMandatoryData;
            }
            if (requestxml == null) errorcode = IfsfResult.ParsingError;


            object RESdata =
                new
                {
                    ServiceResponse = new
                    {
                        xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                        MessageType = "GetTLGConfiguration",
                        ApplicationSender = requestSource,
                        WorkstationID = workstationid,
                        RequestID = messageid,
                        OverallResult = errorcode,
                        Schema = "./Schemas/FDC_GetTLGConfiguration_Response.xsd",
                        FDCdata = new
                        {
                            FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            ErrorCode = "ERRCD_OK",
                        }
                    }
                };

            return Utils.XMLFromObject(RESdata);
        }

        /// <summary>
        /// Echoes the requested device and transaction number under a fixed FP type. All three
        /// DeviceClass attributes are required; if one is missing, the failure is logged and an
        /// empty string is returned, which the caller's LoadXml then rejects. The sequence counter
        /// is advanced for each response that gets past reading those attributes.
        /// </summary>
        string BuildProcessGetFuelSalesTrxDetails(XmlDocument requestxml, GeneralDispenserManager GDM)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;
            string devtype = string.Empty;
            string devid = string.Empty;
            string transseq = string.Empty;

            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;

                XmlNode ServiceRequest = requestxml["ServiceRequest"];
                XmlNode POSdata = ServiceRequest["POSdata"];
                XmlNode DeviceClass = POSdata["DeviceClass"];

                devtype = DeviceClass.Attributes["Type"].InnerText;
                devid = DeviceClass.Attributes["DeviceID"].InnerText;
                transseq = DeviceClass.Attributes["TransactionSeqNo"].InnerText;

                this.salestrxseqno.Increase();

                object RESdata =
                    new
                    {
                        ServiceResponse = new
                        {
                            xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                            MessageType = "GetFuelSalesTrxDetails",
                            ApplicationSender = requestSource,
                            WorkstationID = workstationid,
                            RequestID = messageid,
                            OverallResult = errorcode,
                            Schema = "./Schemas/FDC_GetFuelSalesTrxDetails_Response.xsd",
                            FDCdata = new
                            {
                                FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                                DeviceClass = new
                                {
                                    Type = "FP",
                                    DeviceID = devid,
                                    TransactionSeqNo = transseq
                                }
                            }
                        }
                    };

                return Utils.XMLFromObject(RESdata);
            }
            catch (Exception ex)
            {
                General.LogMsg("BuildGetFuelSalesTrxDetails", logfile,ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Missing fields leave empty strings and set MissingMandatoryData, but a response is still
        /// built. The device Type is echoed from the request rather than fixed.
        /// </summary>
        string BuildProcessClearFuelSaleTrx(XmlDocument requestxml)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;
            string devtype = string.Empty;
            string devid = string.Empty;
            string transseq = string.Empty;

                
            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;             

                XmlNode ServiceRequest = requestxml["ServiceRequest"];
                XmlNode POSdata = ServiceRequest["POSdata"];
                XmlNode DeviceClass = POSdata["DeviceClass"];

                devtype = DeviceClass.Attributes["Type"].InnerText;
                devid = DeviceClass.Attributes["DeviceID"].InnerText;
                transseq = DeviceClass.Attributes["TransactionSeqNo"].InnerText;

            }
            catch
            {
                errorcode = IfsfResult.MissingMandatoryData;
            }

            object RESdata =
                new
                {

                    ServiceResponse = new
                    {
                        xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                        MessageType = "ClearFuelSaleTrx",
                        ApplicationSender = requestSource,
                        WorkstationID = workstationid,
                        RequestID = messageid,
                        OverallResult = errorcode,
                        Schema = "./Schemas/FDC_ClearFuelSaleTrx_Response.xsd",
                        FDCdata = new
                        {
                            FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            DeviceClass = new
                            {
                                Type = devtype,
                                DeviceID = devid,
                                TransactionSeqNo = transseq,
                                ErrorCode = "ERRCD_OK"
                            }
                        }
                    }
                };

            return Utils.XMLFromObject(RESdata);
        }

        /// <summary>
        /// Looks up the dispenser by id; if none matches, a new GeneralDispenser built with that id
        /// is used instead, so an unknown id still produces a response. Nozzles are numbered from 1
        /// by position in creditprices, and only those with a price above 0 are listed, but the
        /// numbering advances for every entry: prices 0, 3.5 and 4.0 list nozzles 2 and 3. A nozzle
        /// is reported up when its number equals SaleHose and OffHook is non-zero, and the lock
        /// fields always read Unlocked.
        /// </summary>
        string BuildProcessGetFPState(XmlDocument requestxml, GeneralDispenserManager GDM)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;
            string devtype="FP";
            string devid = string.Empty;
            string fseqno=string.Empty;
            

            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;

                XmlNode ServiceRequest = requestxml["ServiceRequest"];
                XmlNode POSdata = ServiceRequest["POSdata"];
                XmlNode DeviceClass = POSdata["DeviceClass"];

                devid = DeviceClass.Attributes["DeviceID"].InnerText;
            }
            catch
            {
                errorcode = IfsfResult.MissingMandatoryData;
            }

            List<object> nozzlestates = new List<object>();

            GeneralDispenser dispenser = new GeneralDispenser(General.ParseInt(devid));

            foreach (GeneralDispenser disp in GDM.GeneralDispensers)
            {
                if (disp.dispenserid == General.parseint(devid))
                {
                    dispenser = disp;
                    break;
                }
            }

            int numofhoses = 1;
            foreach (decimal ppu in dispenser.creditprices)
            {
                string hstate ="NozzleDown";
                if (numofhoses==dispenser.SaleHose && dispenser.OffHook!=0) hstate="NozzleUp";
                if (ppu>0)
                {
                    object nozzcurrentstate = new { hoseno = numofhoses, hosestate = hstate, hoselocked = "Unlocked", hoseexception = "Unlocked" };
                    nozzlestates.Add(nozzcurrentstate);
                }

                numofhoses++;
            }

            object RESdata =
                new
                {

                    ServiceResponse = new
                    {
                        xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                        MessageType = "GetFPState",
                        ApplicationSender = requestSource,
                        WorkstationID = workstationid,
                        RequestID = messageid,
                        OverallResult = errorcode,
                        Schema = "./Schemas/FDC_GetFPState_Response.xsd",
                        FDCdata = new
                        {
                            FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            DeviceClass = new
                            {
                                Type = devtype,
                                DeviceID = devid,
                                CurrentSalesTrxNo = fseqno,
                                NozzleStateGroup = nozzlestates,
                                ErrorCode = "ERRCD_OK"
                            }
                        }
                    }
                };

            return Utils.XMLFromObject(RESdata);
        }

        /// <summary>
        /// Copies SaleDollar, SaleVolume, SaleHose and SalePPU from the matching dispenser under
        /// those names. The search does not stop at the first match, so with duplicate ids the last
        /// one wins. With no match, a new GeneralDispenser for that id is used, and ErrorCode sits
        /// in FDCdata beside DeviceClass rather than inside it.
        /// </summary>
        string BuildProcessGetCurrentFuellingStatus(XmlDocument requestxml, GeneralDispenserManager GDM)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;
            string devtype = "FP";
            string devid = string.Empty;
            string fseqno = string.Empty;


            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;

                XmlNode ServiceRequest = requestxml["ServiceRequest"];
                XmlNode POSdata = ServiceRequest["POSdata"];
                XmlNode DeviceClass = POSdata["DeviceClass"];

                devid = DeviceClass.Attributes["DeviceID"].InnerText;
            }
            catch
            {
                errorcode = IfsfResult.MissingMandatoryData;
            }

            GeneralDispenser gd = null;
            foreach (GeneralDispenser disp in GDM.GeneralDispensers)
            {
                if (disp.dispenserid == General.parseint(devid))
                {
                    gd = disp;
                }
            }
            if (gd == null) gd = new GeneralDispenser(General.ParseInt(devid));

            object RESdata =
                new
                {

                    ServiceResponse = new
                    {
                        xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                        MessageType = "GetCurrentFuellingStatus",
                        ApplicationSender = requestSource,
                        WorkstationID = workstationid,
                        RequestID = messageid,
                        OverallResult = errorcode,
                        Schema = "./Schemas/FDC_GetCurrentFuellingStatus_Response.xsd",
                        FDCdata = new
                        {
                            FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            DeviceClass = new
                            {
                                Type = devtype,                                
                                DeviceID = devid,
                                PumpNo = devid,
                                CurrentSalesTrxNo = fseqno,
                                gd.SaleDollar,
                                gd.SaleVolume,
                                gd.SaleHose,
                                gd.SalePPU
                            },
                            ErrorCode = "ERRCD_OK"
                        }
                    }
                };

            return Utils.XMLFromObject(RESdata);
        }

        /// <summary>
        /// Echoes the device id under type FP; no dispenser method is called.
        /// </summary>
        string BuildProcessFreeFuelPoint(XmlDocument requestxml)
        {
            string messageid = string.Empty;
            string requestSource = string.Empty;
            string workstationid = string.Empty;
            string errorcode = IfsfResult.Success;
            string devtype = "FP";
            string devid = string.Empty;
            

            try
            {
                messageid = requestxml["ServiceRequest"].Attributes["RequestID"].InnerText;
                requestSource = requestxml["ServiceRequest"].Attributes["ApplicationSender"].InnerText;
                workstationid = requestxml["ServiceRequest"].Attributes["WorkstationID"].InnerText;

                XmlNode ServiceRequest = requestxml["ServiceRequest"];
                XmlNode POSdata = ServiceRequest["POSdata"];
                XmlNode DeviceClass = POSdata["DeviceClass"];

                devid = DeviceClass.Attributes["DeviceID"].InnerText;
            }
            catch
            {
                errorcode = IfsfResult.MissingMandatoryData;
            }

            object RESdata =
                new
                {

                    ServiceResponse = new
                    {
                        xsiTag = "http://www.w3.org/2001/XMLSchema-instance",
                        MessageType = "FreeFuelPoint",
                        ApplicationSender = requestSource,
                        WorkstationID = workstationid,
                        RequestID = messageid,
                        OverallResult = errorcode,
                        Schema = "./Schemas/FDC_FreeFuelPoint_Response.xsd",
                        FDCdata = new
                        {
                            FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            DeviceClass = new
                            {
                                Type = devtype,
                                DeviceID = devid,
                                ErrorCode = "ERRCD_OK"
                            }
                        }
                    }
                };

            return Utils.XMLFromObject(RESdata);
        }
        #endregion

        /// <summary>
        /// Upserts one limit record per product, mode and dispenser in the LiteDB file
        /// dsplimits.db, which is opened on each call in the working directory and closed by the
        /// using block. With no match a new record is inserted; otherwise every match gets the new
        /// amount and volume. Every write sets informed to false. The result is true after an
        /// insert, the result of the last Update otherwise, and false on any exception.
        /// </summary>
        bool SaveDSPLimit(int productno, int modeno, int dispenserid, decimal maxtransamount, decimal maxtransvolume)
        {
            try
            {
                bool worked = false;
                using (LiteDatabase db = new LiteDatabase(@"dsplimits.db"))
                {
                    // New documents get an ObjectId as their id, so records are found by the
                    // three-field query below rather than by a key built from those fields.
                    ILiteCollection<DSPLimit> col = db.GetCollection<DSPLimit>("dsplimits", LiteDB.BsonAutoId.ObjectId);

                    List<DSPLimit> dls = col.Query().Where(x => x.productno.Equals(productno) && x.modeno.Equals(modeno) && x.dispenserid.Equals(dispenserid)).ToList();

                    if (dls.Count == 0)
                    {
                        DSPLimit newlimit = new DSPLimit() { productno = productno, modeno = modeno, dispenserid = dispenserid, maxtransamount = maxtransamount, maxtransvolume = maxtransvolume, informed = false };
                        col.Insert(newlimit);
                        worked = true;
                    }
                    else
                    {
                        foreach (DSPLimit limit in dls)
                        {
                            limit.productno = productno;
                            limit.modeno = modeno;
                            limit.dispenserid = dispenserid;
                            limit.maxtransvolume = maxtransvolume;
                            limit.maxtransamount = maxtransamount;
                            limit.informed = false;
                            // worked is overwritten on each pass, so with several matching records
                            // only the last Update decides the result.
                            worked = col.Update(limit);
                        }
                    }
                }
                return worked;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Queues one copy of the message for every thread in activethreads, each tagged with that
        /// thread's ManagedThreadId. This runs on a thread-pool task, so the caller returns before
        /// the copies exist, and client threads send their copies on their next pass. With no
        /// active threads the message reaches nobody, and a client that connects after the task has
        /// run does not receive it.
        /// </summary>
        void AddUnsolicitedMsg(string msg)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                lock (activethreads)
                foreach (Thread thread in activethreads)
                {
                    // The list lock is held for the whole loop while the semaphore is taken per
                    // entry, so a client thread draining its messages waits for at most one add at
                    // a time.
                    this.UnsolicitedMsgLock.WaitOne();
                    try
                    {                        
                        UnsolicitedMessage um = new UnsolicitedMessage(msg, thread.ManagedThreadId);
                        this.unsolicitedmessagestosend.Add(um);
                    }
                    catch (Exception) { }
                    this.UnsolicitedMsgLock.Release();
                }
            });
        }

        public void SendFPStateChange(GeneralDispenser d)
        {
            // Each Send method builds its message with POSIFSFHandler and the next message id,
            // then fans it out with AddUnsolicitedMsg. All three kinds draw from one id sequence,
            // so an FP state change, a fuelling status and a sale sent in that order get ids n,
            // n+1 and n+2.
            AddUnsolicitedMsg(POSIFSFHandler.BuildFPStateChangeCommand(d, this.UnsolicitedMsgID++));
        }

        public void SendCurrentFuellingStatus(GeneralDispenser d)
        {
            AddUnsolicitedMsg(POSIFSFHandler.BuildFuelingStatusCommand(d, this.UnsolicitedMsgID++));
        }

        public void SendFuelSaleTrx(GeneralDispenser d)
        {
            AddUnsolicitedMsg(POSIFSFHandler.BuildFuelSaleTrxCommand(d, this.UnsolicitedMsgID++));
        }
    }
}
