/*
 * Drives a price sign over a serial port with a framed, length-prefixed protocol, and answers the
 * same function codes through SkylineInterface. GetDeviceStatus sends a status request and caches
 * the sign's commodity list, version and description. SendPrices needs that commodity list to
 * address each display, so SectionStart or a status call has to come before setting prices. Each
 * request goes through RunIO, which calls SendString and then GetString and shares
 * command_buffer_, receive_buffer_ and their counts between them. A frame is STX, a length byte,
 * '0', the payload, a two's-complement checksum and then ETX.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace TelroLia
{
    class PSSkylineInterface
    {
        public PSSkylineInterface(PriceSignChannel parent)
        {
            ParentPSChannel = parent;
            command_count_ = 0;
            receive_count_ = 0;
            transmit_count_ = 0;
            com_error_counter_ = 0;
            e_receive_flag_ = 0;
            s_status_ = 0;
            s_commodity_count = 0;
            s_status_flags_ = 0;
            command_buffer_ = new char[PriceSignChannel.MAX_PS_DRIVER_BUFFER_LEN];
            receive_buffer_ = new char[PriceSignChannel.MAX_PS_DRIVER_BUFFER_LEN];
            transmit_buffer_ = new byte[PriceSignChannel.MAX_PS_DRIVER_BUFFER_LEN];
            // Six commodity codes are filled from each status reply. The version and description
            // arrays are larger than the 8 and 16 characters copied in, which leaves room for the
            // zero that is written after the last character.
            s_commodity_list_ = new int[10];
            s_version_ = new int[25];
            s_description_ = new int[25];
        }
        private const int SKLN_STX = 0x02;
        private const int SKLN_ETX = 0x03;
        private const int SKLN_ACK = 0x06;
        private const int SKLN_NAK = 0x15;

        /// <summary>
        /// SKLN_CMD_BASE is sent as the first byte after the length byte in every request and is
        /// included in the checksum. The other characters are the command codes put at
        /// command_buffer_[0].
        /// </summary>
        private const char SKLN_CMD_BASE = '0';
        private const char SKLN_SET_PRICE = '1';
        private const char SKLN_REQUEST_STATUS = '2';
        private const char SKLN_REQUEST_PRICE_SIGN_INFO = '3';
        private const char SKLN_REQUEST_ERROR_DESCRIPTION = '4';

        private const int SKLN_VERSION_LEN = 8;
        private const int SKLN_DESCRIPTION_LEN = 16;
        private const int SKLN_COMMODITY_LEN = 6;
        private const int SKLN_MAX_DISPLAYS = 6;

        private const int BAUD = 1200;
        private const char PARITY = 'N';
        private const int DATA_BITS = 8;
        private const int STOP_BITS = 1;

        private SerialPort ComPort;
        private PriceSignChannel ParentPSChannel;
        private char[] command_buffer_;
        private char[] receive_buffer_;
        private byte[] transmit_buffer_;
        private int command_count_;
        private int receive_count_;
        private int transmit_count_;
        private int com_error_counter_;
        private int com_retry_counter_;
        private int e_receive_flag_;

        /// <summary>
        /// These are filled only by a successful GetDeviceStatus. s_commodity_list_ keeps the codes
        /// that SendPrices uses to address each display.
        /// </summary>
        private int s_status_;
        private int s_commodity_count;
        private int s_status_flags_;
        private int[] s_commodity_list_;
        private int[] s_version_;
        private int[] s_description_;

        /*
         common routine to make simple changes to channels that use their interface.
        */
        public int SkylineInterface(int Func, ref GeneralPriceSignManager.PriceSignDataStruct Ptr)
        {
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

        private int SectionStart(ref GeneralPriceSignManager.PriceSignDataStruct Ptr)
        {
            SetupPort();
            return (GetDeviceStatus(ref Ptr));
        }

        private void SetupPort()
        {
            ParentPSChannel.psc_setup_serialport(ref ComPort, BAUD, PARITY, DATA_BITS, STOP_BITS);
        }

        private int RunIO()
        {
            // As in the other price sign driver, one try runs with each of the values 5 to 0, so
            // six tries are made before a com error is returned.
            int retry_count = 5;
            while (true)
            {
                if (SendString() == 0)
                {
                    if (GetString() == 0)
                    {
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
            transmit_buffer_[transmit_count_++] = SKLN_STX;       // at front of string
            // The length equals the number of bytes written after it: the base byte, the
            // command_count_ payload bytes, the checksum and ETX. For the status request of two
            // bytes the length is 5.
            transmit_buffer_[transmit_count_++] = (byte)(command_count_ + 3);
            transmit_buffer_[transmit_count_++] = (byte)SKLN_CMD_BASE;    // add in the channel
            chk_sum = (byte)SKLN_CMD_BASE;			// STX is not part of the checksum
            for (int i = 0; i < command_count_; i++)
            {
                transmit_buffer_[transmit_count_++] = (byte)command_buffer_[i];
                chk_sum += (byte)command_buffer_[i];
            }
            // Worked example for the status request: 0x30 + 0x32 + 0x01 gives 0x63, and 0x100 -
            // 0x63 gives 0x9D, so the frame is 02 05 30 32 01 9D 03.
            transmit_buffer_[transmit_count_++] = (byte)((0x100 - (chk_sum & 0xff)) & 0xff);
            transmit_buffer_[transmit_count_++] = SKLN_ETX;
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
        /// Skips bytes until STX and reads the length byte. It stores length minus 2 bytes from
        /// index 0, then reads the checksum byte and ETX and checks them. The stored bytes include
        /// the base byte that the sign sends back, which is why replies are read from index 2
        /// onward.
        /// </summary>
        private int GetString()
        {
            int e;
            byte ch = 0;
            byte chk_sum;
            int bytes_to_get;
            uint cal_chk_sum;

            while (true)
            {
                // look for starting character
                if ((e = GetReceiveByte(ref ch)) != 0)
                    return (e);
                if (ch != SKLN_STX)   // not properly formatted, so keep looking
                    continue;
                else
                {
                    for (int i = 0; i < receive_buffer_.Length; i++)
                        receive_buffer_[i] = '\0';
                    receive_count_ = 0;
                    // get buffer length
                    if ((e = GetReceiveByte(ref ch)) != 0)
                        return (e);
                    bytes_to_get = ch;

                    chk_sum = 0;
                    receive_count_ = 0;
                    // After the 3 is taken away, the loop stores bytes_to_get + 1 bytes, which is
                    // 3 for a length of 5. A length below 3 makes this value negative, so the loop
                    // ends only on a read error or when the buffer is full.
                    bytes_to_get -= 3;  // remove three bytes from expected length
                    break;
                }

            }
            while (true)
            {
                if ((e = GetReceiveByte(ref ch)) != 0)
                {
                    break;
                }
                chk_sum += ch;
                receive_buffer_[receive_count_++] = (char)ch;
                if (bytes_to_get == 0)
                {
                    if ((e = GetReceiveByte(ref ch)) != 0)
                    {
                        break;
                    }
                    // The checksum is worked out the same way as in SendString, but without STX
                    // and the length byte. The received checksum is then held in chk_sum so it can
                    // be compared after the ETX check.
                    cal_chk_sum = (uint)((0x100 - (chk_sum & 0xff)) & 0xff);
                    chk_sum = ch;
                    if ((e = GetReceiveByte(ref ch)) != 0)
                    {
                        break;
                    }
                    if (ch != SKLN_ETX)
                    {
                        e = PIEUtilities.SYSTEM_SERIAL_COM_ERROR;
                        break;
                    }
                    if (cal_chk_sum != chk_sum)
                    {
                        e = PIEUtilities.SYSTEM_SERIAL_CHECK_DIGIT_ERROR;
                        break;
                    }
                    // command_buffer_ is cleared only after a reply that fully checks out, so a
                    // failed try keeps its command for the next send in RunIO.
                    for (int i = 0; i < command_buffer_.Length; i++)
                    {
                        command_buffer_[i] = '\0';
                    }
                    return (0);
                }
                else if (receive_count_ >= receive_buffer_.Length)
                {
                    e = PIEUtilities.SYSTEM_SERIAL_COM_ERROR;
                    break;
                }
                bytes_to_get--;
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
            int skln_status = 0;
            // These values are set even when the exchange later fails. Only PriceStatus depends on
            // the reply.
            psPtr.COMStatus = 1;
            psPtr.DimMode = 3;
            psPtr.Intensity = 5;
            // The two writes start at command_count_, which the constructor and RunIO leave at 0.
            // The count is then set to 2 for the command code and its argument byte.
            command_buffer_[command_count_++] = SKLN_REQUEST_STATUS;
            command_buffer_[command_count_++] = (char)1;
            command_count_ = 2;
            skln_status = RunIO();
            if (skln_status == 0)
            {
                int i = 2;
                // The status is three ASCII digits at indexes 2 to 4. For example, "002" gives 2
                // and sets PriceStatus to 2, and any other value sets it to 1.
                s_status_ = receive_buffer_[i++] - '0';
                s_status_ = s_status_ * 10 + receive_buffer_[i++] - '0';
                s_status_ = s_status_ * 10 + receive_buffer_[i++] - '0';
                s_commodity_count = receive_buffer_[i++];
                s_status_flags_ = receive_buffer_[i++];
                switch (s_status_)
                {
                    case 2:
                        psPtr.PriceStatus = 2;
                        break;
                    case 0:
                    case 1:
                    default:
                        psPtr.PriceStatus = 1;
                        break;
                }
                // Index 7 plus 18 gives 25. The 18 bytes that are skipped are the six 3-byte price
                // fields that SendPrices checks, starting at index 7.
                i += 18;
                for (int j = 0; j < SKLN_MAX_DISPLAYS; j++)
                    s_commodity_list_[j] = receive_buffer_[i++];
                for (int j = 0; j < SKLN_VERSION_LEN; j++)
                {
                    s_version_[j] = receive_buffer_[i++];
                    // Each copy also writes a zero after the character just stored, so the array
                    // always ends with a terminator.
                    s_version_[j + 1] = (char)0;
                }
                for (int j = 0; j < SKLN_DESCRIPTION_LEN; j++)
                {
                    s_description_[j] = receive_buffer_[i++];
                    s_description_[j + 1] = (char)0;
                }
            }
            else
            {
                psPtr.PriceStatus = 0;
            }
            return (skln_status);
        }

        private int SendDisplayControl(ref GeneralPriceSignManager.PriceSignDataStruct psPtr)
        {
            // don't support display dimming functions on the SknL so return
            // without error
            return (0);
        }

        /// <summary>
        /// Sends every non-zero price to the display picked by its cached commodity code. It then
        /// requests status once and checks all programmed fields. The whole pass is repeated until
        /// every field matches or the retries run out.
        /// </summary>
        private int SendPrices(ref GeneralPriceSignManager.PriceSignDataStruct psPtr)
        {
            int i;
            int e = 0;
            int tmpd;
            int[] data;
            int retry_count;
            string cmnd = "";
            data = new int[SKLN_MAX_DISPLAYS];
            i = 0;
            for (; i < SKLN_MAX_DISPLAYS; i++)
            {
                // Divides by 10 and keeps four digits. For example, 2990 becomes 299, and 123456
                // becomes 2345.
                data[i] = psPtr.Price[i] / 10 % 10000;
            }
            retry_count = 5;
            bool verified = false;
            while (!verified)
            {
                if (retry_count-- < 0)
                {
                    return (PIEUtilities.SYSTEM_SERIAL_INVALID_DATA_ERROR);	// failed to program once
                }
                i = 0;
                for (; i < SKLN_MAX_DISPLAYS; i++)
                {
                    if (data[i] == 0) continue;
                    // After the pass whose counter goes from 0 to -1, this check returns before
                    // the first non-zero line is sent. So at most five passes send prices.
                    if (retry_count < 0)
                    {
                        return (PIEUtilities.SYSTEM_SERIAL_INVALID_DATA_ERROR);	// failed to program once
                    }
                    // For example, commodity code 3 with price 299 gives "1030299". If no status
                    // reply was read, the code is 0 and the command is formatted as "00".
                    cmnd = string.Format("{0}{1:D2}{2:D4}", SKLN_SET_PRICE, s_commodity_list_[i], data[i]);
                    PIEUtilities.sprintf(ref command_buffer_, cmnd);
                    command_count_ = cmnd.Length;
                    e = RunIO();
                    if (e != 0)
                        return (e);
                    // The reply's first byte after the base byte has to be ACK, or else the set
                    // command counts as a com error.
                    if (receive_buffer_[2] != SKLN_ACK)
                        return (PIEUtilities.SYSTEM_SERIAL_COM_ERROR);

                    Thread.Sleep(250);   // give the sign some thinking time
                }
                command_buffer_[0] = SKLN_REQUEST_STATUS;   // get the prices back from the device
                command_buffer_[1] = (char)1;
                command_count_ = 2;
                e = RunIO();
                if (e != 0)
                    return (e);
                // now compare prices from device after programming
                verified = true;
                // Price fields start at index 7 and take 3 bytes for each display, in the same
                // order as the prices.
                int j = 7;
                i = 0;
                for (; i < SKLN_MAX_DISPLAYS && verified; i++)
                {
                    // A field of 0xff or a zero price still moves j past its three bytes, so the
                    // next display's field lines up.
                    if (receive_buffer_[j] == 0xff || data[i] == 0)   //an unprogrammed line is not compared
                    {
                        j += 3;
                        continue;
                    }
                    tmpd = 0;
                    for (int k = 0; k < 3; k++)    // to validate response matches programming
                    {
                        // Each byte has to carry the same digit in both nibbles, for example 0x99
                        // for 9. If the nibbles differ, the whole pass is marked unverified and is
                        // tried again.
                        if ((receive_buffer_[j] & 0xf) != ((receive_buffer_[j] & 0xf0) >> 4))
                        {
                            verified = false;	// things didn't match, so try again
                            break;
                        }
                        tmpd *= 10;
                        tmpd += receive_buffer_[j++] & 0xf;
                    }
                    // For example, the bytes 0x22 0x99 0x99 give 299, which matches a price of
                    // 2990 after it is divided by 10.
                    if (verified && tmpd != data[i])  // failed to program
                        verified = false;
                }
            }
            return (e);
        }
    }
}
