/*
 * Wraps a System.IO.Ports.SerialPort so that callers get a true/false result instead of
 * exceptions, with the failure text left in Error. A caller opens the port, either by copying
 * settings from a configured SerialPort or by reopening the current instance. It then sends bytes
 * one at a time with a delay or as one buffer, reads single bytes with a timeout, and closes the
 * port. Every method works on the single serialPort field, which OpenPort(SerialPort) replaces.
 */
using System;
using System.Security.Permissions;
using System.IO.Ports;

namespace TelroLia.Com
{
    public class SerialPortFDS
    {
        /// <summary>
        /// Replaced by OpenPort(SerialPort), so settings made earlier through SetParity do not
        /// carry over to the new instance.
        /// </summary>
        SerialPort serialPort;

        /// <summary>
        /// Holds the message of the most recent failure and is never cleared, so it is only
        /// meaningful right after a method returns false.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Written only when ReadByte gets a byte; otherwise it keeps the previous value.
        /// </summary>
        public byte ByteRead { get; set; }

        public SerialPortFDS()
        {
            serialPort = new SerialPort();
        }

        public void SetParity(Parity parity)
        {
            serialPort.Parity = parity;
        }

        /// <summary>
        /// Copies the name, baud rate, parity, data bits and stop bits from portConfig into a fresh
        /// SerialPort; portConfig itself is never opened.
        /// </summary>
        public bool OpenPort(SerialPort portConfig)
        {
            bool res = true;
            try
            {
                serialPort = new SerialPort();
                serialPort.PortName = portConfig.PortName;
                serialPort.BaudRate = portConfig.BaudRate;
                serialPort.Parity = portConfig.Parity;
                serialPort.DataBits = portConfig.DataBits;
                serialPort.StopBits = portConfig.StopBits;
                serialPort.Handshake = Handshake.None;
                // A write that cannot finish within 50 ms raises TimeoutException, which WritePort
                // and WriteBuffer report as false.
                serialPort.WriteTimeout = 50;
                serialPort.Open();
                // Both control lines are raised only after Open succeeds, since handshaking is off
                // and nothing else drives them.
                serialPort.DtrEnable = true;
                serialPort.RtsEnable = true;
            }
            catch (System.IO.IOException errGen1)
            {
                Error = String.Format("{0}: Port Configuration Error.", errGen1.GetType().Name);
                res = false;
            }
            catch (ArgumentOutOfRangeException errGen2)
            {
                // ArgumentOutOfRangeException derives from ArgumentException, so this handler must
                // come before the ArgumentException one to be reachable.
                Error = String.Format("{0}: Out of Range Parameters.", errGen2.GetType().Name);
                res = false;
            }
            catch (InvalidOperationException errGen3)
            {
                Error = String.Format("{0}: Operation Error.", errGen3.GetType().Name);
                res = false;
            }
            catch (ArgumentException errGen4)
            {
                Error = String.Format("{0}: Error Parameters.", errGen4.GetType().Name);
                res = false;
            }
            catch (UnauthorizedAccessException errGen5)
            {
                // The message is the exception type name plus fixed text, e.g.
                // "UnauthorizedAccessException:The Port is Open.".
                Error = String.Format("{0}:The Port is Open.", errGen5.GetType().Name);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Opens the current instance with whatever settings it already has and turns any exception
        /// into false.
        /// </summary>
        public bool OpenPort()
        {
            try
            {
                serialPort.Open();
                return true;
            }
            catch (Exception errGen)
            {
                Error = String.Format("{0}: Port Open Error.", errGen.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Sends tData one byte per Write call, sleeping tInterval milliseconds between bytes but
        /// not after the last one. For example, three bytes with tInterval 10 give two sleeps,
        /// about 20 ms of added delay.
        /// </summary>
        public bool WritePort(byte[] tData, int tInterval)
        {
            bool res = true;
            byte[] m = new byte[1];

            if (!serialPort.IsOpen)
            {
                Error = "The  Serial Port  Is Opened.";
                res = false;
            }
            else
            {
                try
                {
                    // Unread input is dropped first, so a later ReadByte sees only bytes that
                    // arrive after this write.
                    serialPort.DiscardInBuffer();
                    // The loop stops one short of the end because the last byte is written below
                    // without a trailing sleep.
                    for (int i = 0; i < (tData.Length - 1); i++)
                    {
                        m[0] = tData[i];
                        serialPort.Write(m, 0, 1);
                        System.Threading.Thread.Sleep(tInterval);
                    }
                    m[0] = tData[tData.Length - 1];
                    serialPort.Write(m, 0, 1);
                }
                catch (ArgumentNullException errGen1)
                {
                    Error = String.Format("{0}: Parameter Null", errGen1.GetType().Name);
                    res = false;
                }
                catch (InvalidOperationException errGen2)
                {
                    Error = String.Format("{0}: Error  Operation.", errGen2.GetType().Name);
                    res = false;
                }
                catch (ArgumentOutOfRangeException errGen3)
                {
                    Error = String.Format("{0}: Parameters Out  Range.", errGen3.GetType().Name);
                    res = false;
                }
                catch (ArgumentException errGen4)
                {
                    Error = String.Format("{0}: Error  Parameters.", errGen4.GetType().Name);
                    res = false;
                }
                catch (TimeoutException errGen5)
                {
                    Error = String.Format("{0}: Time Out", errGen5.GetType().Name);
                    res = false;
                }
            }
            return res;
        }

        public int BytesToRead()
        {
            return serialPort.BytesToRead;
        }

        /// <summary>
        /// Same checks as WritePort, but the whole array goes out in one Write call with no pacing.
        /// </summary>
        public bool WriteBuffer(byte[] entrada)
        {
            bool res = true;

            if (!serialPort.IsOpen)
            {
                Error = "The Serial Is Not Opened";
                res = false;
            }
            else
            {
                try
                {
                    serialPort.DiscardInBuffer();
                    serialPort.Write(entrada, 0, entrada.Length);
                }
                catch (ArgumentNullException errGen1)
                {
                    Error = String.Format("{0}: Parameter Null", errGen1.GetType().Name);
                    res = false;
                }
                catch (InvalidOperationException errGen2)
                {
                    Error = String.Format("{0}: Error  Operation.", errGen2.GetType().Name);
                    res = false;
                }
                catch (ArgumentOutOfRangeException errGen3)
                {
                    Error = String.Format("{0}: Parameters out Range.", errGen3.GetType().Name);
                    res = false;
                }
                catch (ArgumentException errGen4)
                {
                    Error = String.Format("{0}: Error  Parameters.", errGen4.GetType().Name);
                    res = false;
                }
                catch (TimeoutException errGen5)
                {
                    Error = String.Format("{0}: Time out.", errGen5.GetType().Name);
                    res = false;
                }
            }
            return res;
        }

        /// <summary>
        /// tWait is the read timeout in milliseconds and is set again on every call. No byte within
        /// that time gives false with a "Time out." message.
        /// </summary>
        public bool ReadByte(int tWait)
        {
            int m;
            bool res = true;
            try
            {
                serialPort.ReadTimeout = tWait;
                m = serialPort.ReadByte();
                // SerialPort.ReadByte returns -1 at end of stream. In that case the method still
                // returns true but leaves ByteRead unchanged.
                if (m >= 0)
                {
                    ByteRead = (byte)m;
                }
            }
            catch (InvalidOperationException errGen2)
            {
                Error = String.Format("{0}: Error Operation.", errGen2.GetType().Name);
                res = false;
            }
            catch (TimeoutException errGen3)
            {
                Error = String.Format("{0}: Time out.", errGen3.GetType().Name);
                res = false;
            }
            catch (System.IO.IOException errGen4)
            {
                Error = String.Format("{0}: Error  Operation.", errGen4.GetType().Name);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Returns false without touching Error when the port is already closed. After Close the
        /// instance is disposed, so OpenPort(SerialPort) is the way to open again.
        /// </summary>
        public bool ClosePort()
        {
            bool res = false;
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Close();
                    serialPort.Dispose();
                    res = true;
                }
                catch (InvalidOperationException errGen1)
                {
                    Error = "Error Close Port : " + errGen1.Message;
                }
            }
            return res;
        }

        /// <summary>
        /// Reports the open state of the current instance only.
        /// </summary>
        public bool Conected()
        {
            return serialPort.IsOpen;
        }
    }
}
