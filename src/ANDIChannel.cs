/*
 * Opens a TCP listener on the given port on all local addresses and runs an accept loop on a
 * background thread, starting a separate thread for each client that connects. Each client thread
 * polls its stream about every 800 ms, copies any waiting bytes out of a 4096-byte buffer and
 * stamps the public lastcomm field. It closes the connection once more than 600 seconds pass
 * without data. The accept loop and the client threads share the activethreads list, always
 * locking on the list itself, and both loops run only while keeplistening is true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.IO.Ports;
using System.Linq;

namespace TelroLia
{
    public class ANDIChannel
    {
        #region Variable declaration

        TcpListener tcpListener;
        Thread listenThread;
        SerialPort spPOS;
        GeneralDispenserManager GDM = null;
        GeneralReaderManager GRM = null;
        GeneralCWManager GCWM = null;
        ATGManager ATGM = null;
        GeneralPriceSignManager GPSM = null;
        public General.POSProtocol protocoltype;
        string portname = string.Empty;
        public DateTime lastcomm;
        internal string logfile = string.Empty;
        internal string logfilehex = string.Empty;
        internal string logfileunsent = string.Empty;

        /// <summary>
        /// Loop condition for both the accept loop and every client loop.
        /// </summary>
        bool keeplistening = true;

        /// <summary>
        /// Threads serving connected clients. Each entry is added by the accept loop and removed by
        /// its own thread, matched by ManagedThreadId.
        /// </summary>
        List<Thread> activethreads = new List<Thread>();



        #endregion

        #region methods
        public ANDIChannel(int port, General.POSProtocol protocoltype, GeneralDispenserManager GDM, GeneralReaderManager GRM, GeneralCWManager GCWM, ATGManager ATGM, GeneralPriceSignManager GPSM)
        {
            try
            {
                //define channel log filename
                logfile = "POS-" + protocoltype.ToString() + "-" + port.ToString() + ".txt";
                // Unlike logfile, these two names always contain IFSF whatever the protocol. With
                // port 5000 they are POS-IFSF-5000-HEX.txt and POS-IFSF-5000-unsent.txt.
                logfilehex = "POS-IFSF-" + port.ToString() + "-HEX.txt";
                logfileunsent = "POS-IFSF-" + port.ToString() + "-unsent.txt";

                this.GDM = GDM;
                this.GRM = GRM;
                this.GCWM = GCWM;
                this.ATGM = ATGM;
                this.GPSM = GPSM;

                this.protocoltype = protocoltype;
                this.portname = port.ToString();

                General.WriteConsole("POS Channel Started");
                General.LogMsg("======================================================== POS CHANNEL STARTED", logfile);

                //Listen on specified port number for client connection.
                tcpListener = new TcpListener(IPAddress.Any, port);
                // The listener is only created here and is started on the new thread, so the
                // constructor returns without waiting for the bind. Errors are logged and not
                // rethrown, so the caller still gets an object.
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Start();
            }
            catch (Exception ex)
            {
                General.LogMsg("POSChannel", logfile, ex);
            }
        }


        private void ListenForClients()
        {
            try
            {
                // If Start fails, for example because the port is already bound, the error is
                // logged and the thread ends without accepting any clients.
                tcpListener.Start();
            }
            catch (Exception ex)
            {
                General.LogMsg("ListenForClients", logfile, ex);
                return;
            }

            //accept a connection from a client and passes redirection to
            //HandleClientComm in an independent parallel thread
            while (keeplistening)
            {
                try
                {
                    // Blocks until a client connects.
                    TcpClient client = tcpListener.AcceptTcpClient();
                    try
                    {
                        string cip = string.Empty;
                        string cport = string.Empty;
                        cip = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                        cport = ((IPEndPoint)client.Client.RemoteEndPoint).Port.ToString();
                        General.LogMsg("Client Connected " + cip + ":" + cport, logfile);
                    }
                    catch (Exception) { }
                    Thread pt = new Thread(new ParameterizedThreadStart(HandleClientComm));
                    // The thread id is read before Start, so the handler can later remove its own
                    // list entry by that id.
                    HandleClientCommParameters pm = new HandleClientCommParameters(client, pt.ManagedThreadId);
                    pt.Start(pm);
                    lock (this.activethreads) this.activethreads.Add(pt);
                    try { General.LogMsg("Active Thread Count: " + this.activethreads.Count.ToString(), logfile); }
                    catch { }
                }
                catch (Exception ex)
                {
                    try { General.LogMsg("ListenForClients", logfile, ex); } catch (Exception) { }
                }
            }

        }



        /// <summary>
        /// Receives messages originated from POS/customer and/or client application. 
        /// </summary>
        /// <param name="parameters"></param>
        private void HandleClientComm(object parameters)
        {
            // Progress marker. The outer catch adds it to the log entry to show how far the loop
            // got before an exception.
            string step = string.Empty;
            try
            {
                HandleClientCommParameters pm = (HandleClientCommParameters)parameters;

                string cip = string.Empty;
                string cport = string.Empty;
                cip = ((IPEndPoint)pm.client.Client.RemoteEndPoint).Address.ToString();
                cport = ((IPEndPoint)pm.client.Client.RemoteEndPoint).Port.ToString();

                step = "001";
                TcpClient tcpClient = pm.client;
                byte[] message = new byte[4096];
                byte[] receivedbytes = null;
                Queue<string> replytosend = new Queue<string>();
                int bytesRead;
                DateTime timestamp = DateTime.Now;
                DateTime lastscan = DateTime.Now;
                DateTime lastreceived = DateTime.Now;
                step = "002";
                bool stayalive = true;

                // Non-short-circuit &: both flags are checked on every pass.
                while (keeplistening & stayalive)
                {
                    timestamp = DateTime.Now;
                    bytesRead = 0;
                    // After the read handler closes the client, this call throws on the next pass.
                    // The outer catch then logs the step and the thread ends.
                    NetworkStream clientStream = tcpClient.GetStream();

                    step = "003";

                    #region receive client incoming messages
                    //Check if the client has sent some data
                    try
                    {
                        // Read would block until data arrives. Without this check, the thread
                        // could wait forever and never reach the idle-timeout test.
                        if (clientStream.DataAvailable)   //to avoid stream read loop unless there is something to read
                        {
                            bytesRead = clientStream.Read(message, 0, 4096);
                            // The copy holds exactly the bytes read: a 37-byte message gives a
                            // 37-byte array. A message longer than 4096 bytes is split across
                            // passes.
                            receivedbytes = new byte[bytesRead];
                            Array.Copy(message, receivedbytes, bytesRead);
                            lastreceived = DateTime.Now;

                        }
                        step = "004";
                    }
                    catch (Exception ex)
                    {
                        try { General.LogMsg("HandleClientComm-Read", logfile, ex); }
                        catch (Exception) { }
                        tcpClient.Close();
                        step = "005";
                    }

                    if (bytesRead == 0)
                    {
                        step = "006";
                    }
                    else
                    {
                        // Updated only when bytes were actually read. The field is shared by all
                        // client threads of this channel, so it reflects the latest data from any
                        // client.
                        lastcomm = DateTime.Now;
                        step = "007";
                    }
                    #endregion
                    step = "010";

                    replytosend = new Queue<string>();

                    step = "011";
                    step = "014";

                    step = "018";


                    // timestamp is taken at the start of the pass. Data last seen at 10:00:00 with
                    // a pass at 10:10:00.5 gives 600.5, so the connection closes; a gap of exactly
                    // 600 does not.
                    if ((timestamp - lastreceived).TotalSeconds > 600)
                    {
                        //client tcp connection has timed out
                        step = "019";
                        try { General.LogMsg("(" + cip + ":" + cport + ") Ending thread and closing network socket [" + pm.tid.ToString() + "] ", logfile); }
                        catch (Exception) { }
                        // The loop ends after the sleep below, when the condition is checked
                        // again.
                        stayalive = false; //close thread
                        tcpClient.Close();
                        try { lock (this.activethreads) this.activethreads.RemoveAll(item => (item.ManagedThreadId == pm.tid)); }
                        catch (Exception ex) { General.LogMsg("Exception while removing unactive threads", logfile, ex); }
                        try { General.LogMsg("Active Thread Count: " + this.activethreads.Count.ToString(), logfile); }
                        catch { }
                        step = "020";
                    }

                    // Poll interval. Idle detection can lag by up to about 800 ms, and each idle
                    // client thread still wakes about 75 times a minute.
                    Thread.Sleep(800);
                }
            }
            catch (Exception exe)
            {
                //Error management - log errors
                try { General.LogMsg("HandleClientComm - " + step, logfile, exe); }
                catch (Exception) { }

            }
            finally
            {
                // Also runs when the loop exits through an exception, so the entry is removed on
                // every exit path. After a timeout the entry is already gone, so this removes
                // nothing.
                lock (this.activethreads) this.activethreads.RemoveAll(item => item.ManagedThreadId == Thread.CurrentThread.ManagedThreadId);
            }
        }
        #endregion
    }
}
