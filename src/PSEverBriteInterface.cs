/*
 * Drives a price sign over a serial port: the caller passes a function code and a shared price
 * sign record, and the matching handler fills or reads that record. Each request is written into
 * command_buffer_ with command_count_ set, then RunIO frames it as STX, payload, ETX and an XOR
 * checksum, writes it, and reads the reply into receive_buffer_. e_receive_flag_ must be set
 * before each RunIO call; it tells the reader whether a bare ACK is a full reply or whether a
 * framed data reply is needed. SectionStart has to run first, because ComPort is only set up
 * through SetupPort.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace TelroLia
{
    class PSEverBriteInterface
    {
        public PSEverBriteInterface(PriceSignChannel parent)
        {
            ParentPSChannel = parent;
            command_count_ = 0;
            receive_count_ = 0;
            transmit_count_ = 0;
            com_error_counter_ = 0;
            e_receive_flag_ = 0;
            command_buffer_ = new char[PriceSignChannel.MAX_PS_DRIVER_BUFFER_LEN];
            receive_buffer_ = new char[PriceSignChannel.MAX_PS_DRIVER_BUFFER_LEN];
            transmit_buffer_ = new byte[PriceSignChannel.MAX_PS_DRIVER_BUFFER_LEN];
        }

        /// <summary>
        /// ASCII control bytes used to frame requests and to acknowledge them.
        /// </summary>
        private const int EB_STX = 0x02;
        private const int EB_ETX = 0x03;
        private const int EB_EOT = 0x04;
        private const int EB_ACK = 0x06;
        private const int EB_NAK = 0x15;

        private const char EB_STATUS_REQUEST = 'S';
        private const char EB_SET_NEW_PRICE = 'J';
        private const char EB_READ_PRICE = 'R';

        /// <summary>
        /// Status characters that the sign returns at receive_buffer_[1], the second byte after STX
        /// in a status reply.
        /// </summary>
        private const char EB_SIGN_PRICE_READY = '0';
        private const char EB_SIGN_PRICE_CHANGE_IN_PROGRESS = '1';
        private const char EB_SIGN_PRICE_COMM_ERROR = '2';
        private const char EB_SIGN_PRICE_DISPLAY_ERROR = '3';

        private const int EB_MAX_LINES = 5;

        private const int BAUD = 9600;
        private const char PARITY = 'N';
        private const int DATA_BITS = 8;
        private const int STOP_BITS = 1;

        private SerialPort ComPort;
        private PriceSignChannel ParentPSChannel;
        protected char[] command_buffer_;
        protected char[] receive_buffer_;
        private byte[] transmit_buffer_;
        protected int command_count_;
        protected int receive_count_;
        private int transmit_count_;
        private int com_error_counter_;
        private int com_retry_counter_;
        /// <summary>
        /// When 0, a lone ACK ends GetString with success. When 1, the ACK is skipped and a full
        /// STX to ETX reply is awaited.
        /// </summary>
        protected int e_receive_flag_;

        /*
         common routine to make simple changes to channels that use their interface.
        */
        public int EverBriteInterface(int Func, ref GeneralPriceSignManager.PriceSignDataStruct Ptr)
        {
            // Function codes that are not listed fall through and return 0, so the caller sees
            // them as successes.
            switch (Func)
            {
                case PIEUtilities.SECTION_START:
                    return (SectionStart(ref Ptr));
                case PriceSignChannel.PSD_GET_STATUS:
                    return (GetDeviceStatus(ref Ptr));
                case PriceSignChannel.PSD_DISPLAY_CTRL:
                    return (SendDisplayControl(ref Ptr));
                case PriceSignChannel.PSD_SET_PRICES:
                    return (SendPrices(ref Ptr));
            }
            return (0);
        }

        /// <summary>
        /// ComPort is set up through the parent channel here, so this call has to come before any
        /// request that writes or reads the port.
        /// </summary>
        private int SectionStart(ref GeneralPriceSignManager.PriceSignDataStruct Ptr)
        {
            SetupPort();
            return (GetDeviceStatus(ref Ptr));
        }

        protected void SetupPort()
        {
            ParentPSChannel.psc_setup_serialport(ref ComPort, BAUD, PARITY, DATA_BITS, STOP_BITS);
        }

        protected int RunIO()
        {
            // One try runs with each of the values 5, 4, 3, 2, 1 and 0, which gives six send and
            // receive tries in all, and only then is a com error counted.
            int retry_count = 5;
            while (true)
            {
                if (SendString() == 0)
                {
                    if (GetString() == 0)
                    {
                        // Resetting command_count_ lets the next request start writing from index
                        // 0.
                        command_count_ = 0;
                        return (0);  // return 0 on success
                    }
                }
                if (retry_count == 0)
                {
                    com_error_counter_++;
                    command_count_ = 0;
                    return (PIEUtilities.SYSTEM_SERIAL_COM_ERROR);
                }
                com_retry_counter_++;
                retry_count--;
            }
        }

        private int SendString()
        {
            byte chk_sum = 0;
            transmit_count_ = 0;
            // Worked example for the status command "S": 0x02 ^ 0x53 gives 0x51, then ^ 0x03 (ETX)
            // gives 0x52, which is sent as the last byte.
            transmit_buffer_[transmit_count_++] = EB_STX;       // at front of string
            chk_sum = EB_STX;
            for (int i = 0; i < command_count_; i++)
            {
                transmit_buffer_[transmit_count_++] = (byte)command_buffer_[i];
                chk_sum ^= (byte)command_buffer_[i];
            }
            transmit_buffer_[transmit_count_++] = EB_ETX;
            chk_sum ^= EB_ETX;
            transmit_buffer_[transmit_count_++] = (byte)(chk_sum & 0xff);
            try
            {
                ComPort.Write(transmit_buffer_, 0, transmit_count_);
            }
            catch (Exception)
            {
                return (PIEUtilities.SYSTEM_SERIAL_COM_ERROR);
            }
            return (0);
        }

        /// <summary>
        /// Clears receive_buffer_ first. It then skips bytes until NAK, an ACK that counts as the
        /// reply, or STX. After STX it stores each byte from index 0 until ETX, then checks the
        /// byte that follows.
        /// </summary>
        private int GetString()
        {
            int e;
            byte ch = 0;
            byte chk_sum;
            for (int i = 0; i < receive_buffer_.Length; i++)
                receive_buffer_[i] = '\0';
            receive_count_ = 0;
            while (true)
            {
                // first char could be an ACK/NAK
                if ((e = GetReceiveByte(ref ch)) != 0)
                    return (e);
                if (ch == EB_NAK)	// device responded with a checksum or problem with string
                    return (PIEUtilities.SYSTEM_SERIAL_COM_ERROR);
                // With e_receive_flag_ set to 1, an ACK is not equal to STX, so the scan keeps
                // going and waits for the data frame.
                if (ch == EB_ACK)
                {
                    if (e_receive_flag_ == 0)
                        return (0);
                }
                if (ch != EB_STX)   // not properly formatted, so keep looking
                    continue;
                else
                {
                    receive_buffer_[0] = '\0';
                    receive_count_ = 0;
                    chk_sum = EB_STX;
                    break;
                }
            }
            while (true)
            {
                if ((e = GetReceiveByte(ref ch)) != 0)
                {
                    break;
                }
                // ETX is stored in the buffer, but the loop breaks before the increment. So
                // receive_count_ counts only the bytes before ETX.
                receive_buffer_[receive_count_] = (char)ch;
                chk_sum ^= ch;
                if (ch == EB_ETX)
                {
                    if ((e = GetReceiveByte(ref ch)) != 0)
                    {
                        break;
                    }
                    // The running XOR already covers STX, the data and ETX. Adding the received
                    // checksum byte must give zero. Any bit that is left over is reported as a
                    // check digit error.
                    if ((ch ^= (byte)(chk_sum & 0xff)) > 0)
                    {
                        e = PIEUtilities.SYSTEM_SERIAL_CHECK_DIGIT_ERROR;
                        break;
                    }
                    else
                    {
                        e = 0;
                        break;
                    }
                }
                receive_count_++;
                // A reply longer than the buffer is given up as a com error, so the writes never
                // go past the array.
                if (receive_count_ >= receive_buffer_.Length)
                {
                    e = PIEUtilities.SYSTEM_SERIAL_COM_ERROR;
                    break;
                }
            }
            return (e);
        }

        /// <summary>
        /// A timeout sets up the port again and returns no-data. Any other read exception discards
        /// the output buffer and returns a com error.
        /// </summary>
        private int GetReceiveByte(ref byte ch)
        {
            try
            {
                ch = (byte)ComPort.ReadByte();
                return (0);
            }
            catch (System.TimeoutException)
            {  // something has gone wrong.. retrigger port
                SetupPort();
                return (PIEUtilities.SYSTEM_NO_IO_DATA);
            }
            catch (System.Exception)
            {
                ComPort.DiscardOutBuffer();
                return (PIEUtilities.SYSTEM_SERIAL_COM_ERROR);
            }
        }

        private int GetDeviceStatus(ref GeneralPriceSignManager.PriceSignDataStruct psPtr)
        {
            command_count_ = 0;
            command_buffer_[command_count_++] = EB_STATUS_REQUEST;
            e_receive_flag_ = 1;
            int eb_status = RunIO();
            if (eb_status == 0)
            {
                psPtr.Intensity = 5;
                // A status value that is not listed, including the '\0' left when the reply is
                // shorter, is treated the same as ready.
                switch (receive_buffer_[1])
                {
                    case EB_SIGN_PRICE_CHANGE_IN_PROGRESS:
                        psPtr.PriceStatus = 2;
                        psPtr.COMStatus = 1;
                        break;
                    case EB_SIGN_PRICE_COMM_ERROR:
                        psPtr.COMStatus = 2;
                        psPtr.PriceStatus = 0;
                        break;
                    case EB_SIGN_PRICE_DISPLAY_ERROR:
                        psPtr.PriceStatus = 0;
                        psPtr.COMStatus = 1;
                        break;
                    case EB_SIGN_PRICE_READY:
                    default:
                        psPtr.PriceStatus = 1;
                        psPtr.COMStatus = 1;
                        break;
                }
            }
            return (eb_status);
        }

        private int SendDisplayControl(ref GeneralPriceSignManager.PriceSignDataStruct psPtr)
        {
            // don't support display dimming functions on the EverBrite
            // so return without error
            return (0);
        }

        /// <summary>
        /// Writes each non-zero price line and then reads it back, and keeps writing until the sign
        /// reports the same value. A zero price is never sent, so a record with only zeros returns
        /// 0 without any I/O.
        /// </summary>
        protected int SendPrices(ref GeneralPriceSignManager.PriceSignDataStruct psPtr)
        {
            int i;
            int e = 0;
            int itmp;
            int[] data;
            int retry_count;
            string cmnd = "";
            data = new int[EB_MAX_LINES];
            itmp = 0;
            // Only the last four digits are kept, for example 12345 becomes 2345, so each value
            // fits the D4 field.
            data[itmp++] = psPtr.Price[0] % 10000;
            data[itmp++] = psPtr.Price[1] % 10000;
            data[itmp++] = psPtr.Price[2] % 10000;
            data[itmp++] = psPtr.Price[3] % 10000;
            data[itmp++] = psPtr.Price[4] % 10000;

            i = 0;
            for (; i < EB_MAX_LINES; i++)
            {
                if (data[i] != 0)
                {
                    retry_count = 5;
                    int tst_data;
                    do
                    {
                        // The values 5 to 0 pass this check, so one line is written at most six
                        // times before the invalid data error is returned.
                        if (retry_count-- < 0)
                        {
                            return (PIEUtilities.SYSTEM_SERIAL_INVALID_DATA_ERROR);	// failed to program once
                        }
                        // For example, line index 0 with price 399 gives "J10399": the command
                        // letter, the 1-based line digit, and the price padded to four digits.
                        cmnd = string.Format("{0}{1:D1}{2:D4}", EB_SET_NEW_PRICE, i + 1, data[i]);
                        PIEUtilities.sprintf(ref command_buffer_, cmnd);
                        command_count_ = cmnd.Length;
                        // The set command is answered with a bare ACK, so the flag is cleared and
                        // that ACK counts as success.
                        e_receive_flag_ = 0;
                        e = RunIO();
                        if (e != 0)
                            return (e);
                        Thread.Sleep(250);   // give the sign some thinking time
                        // The read-back command is the line digit made from i, so index 0 sends
                        // "R1". The reply has to be a data frame, so the flag is set to 1.
                        command_buffer_[0] = EB_READ_PRICE;
                        command_buffer_[1] = (char)(i + '1');
                        command_count_ = 2;
                        e_receive_flag_ = 1;
                        e = RunIO();
                        if (e != 0 || receive_count_ == 0)
                            return (PIEUtilities.SYSTEM_SERIAL_INVALID_DATA_ERROR);
                        tst_data = 0;
                        // Reads up to four digits starting at receive_buffer_[2] and stops early
                        // at ETX. For example, "0399" gives 399, which is then compared with
                        // data[i].
                        for (int j = 0; j < 4; j++)
                        {
                            if (receive_buffer_[2 + j] == EB_ETX)
                                break;
                            tst_data *= 10;
                            tst_data += receive_buffer_[2 + j] - '0';
                        }
                    } while (tst_data != data[i]);  // failed to program, so try again
                }
            }
            // After the last line is checked, e holds 0 from the read-back that succeeded.
            return (e);
        }
    }
}
