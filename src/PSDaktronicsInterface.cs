namespace TelroLia
{
    /*
     Daktronics fuel price display. No Daktronics wire format is held in this code, so the sign is driven
     with the framing of the EverBrite sign (STX data ETX BCC, ACK/NAK) and its price commands, plus:
       "S"            -> status frame: [1] price status as EverBrite, [2] dim mode (1 manual, 2 automatic), [3..4] intensity
       "D" m ii       -> display control: dim mode m, intensity ii (00-99); ACK
    */
    class PSDaktronicsInterface : PSEverBriteInterface
    {
        private const char DAK_DISPLAY_CONTROL = 'D';

        public PSDaktronicsInterface(PriceSignChannel parent) : base(parent)
        {
        }

        /// <summary>
        /// SECTION_START sets up the port and then reads status. An unknown Func does nothing and
        /// returns 0.
        /// </summary>
        public int DAKTronicsInterface(int Func, ref GeneralPriceSignManager.PriceSignDataStruct Ptr)
        {
            switch (Func)
            {
                case PIEUtilities.SECTION_START:
                    SetupPort();
                    return (GetDeviceStatus(ref Ptr));
                case PriceSignChannel.PSD_GET_STATUS:
                    return (GetDeviceStatus(ref Ptr));
                case PriceSignChannel.PSD_DISPLAY_CTRL:
                    return (SendDisplayControl(ref Ptr));
                case PriceSignChannel.PSD_SET_PRICES:
                    return (SendPrices(ref Ptr));
            }
            return (0);
        }

        private int GetDeviceStatus(ref GeneralPriceSignManager.PriceSignDataStruct psPtr)
        {
            int e = EverBriteInterface(PriceSignChannel.PSD_GET_STATUS, ref psPtr);
            // The status fields are ASCII digits. For example, bytes 2..4 of '2','4','7' give
            // DimMode 2 and Intensity 47.
            if (e == 0 && receive_count_ >= 5)
            {
                psPtr.DimMode = receive_buffer_[2] - '0';
                psPtr.Intensity = (receive_buffer_[3] - '0') * 10 + (receive_buffer_[4] - '0');
            }
            return (e);
        }

        private int SendDisplayControl(ref GeneralPriceSignManager.PriceSignDataStruct psPtr)
        {
            // The values are cut to one and two digits to fit the frame. SetMode 2 with
            // SetIntensity 75 sends "D275", and an intensity of 150 would send 50.
            string cmnd = string.Format("{0}{1:D1}{2:D2}", DAK_DISPLAY_CONTROL, psPtr.SetMode % 10, psPtr.SetIntensity % 100);
            PIEUtilities.sprintf(ref command_buffer_, cmnd);
            command_count_ = cmnd.Length;
            e_receive_flag_ = 0;
            return (RunIO());
        }
    }
}
