/*
 * Bridges raw TCP bytes to the PCC handler. The first length bytes are decoded as Latin-1, which
 * maps each byte value 0-255 to one character, and processed under the port name "FDS". The reply
 * is re-encoded into output, and its byte count is returned.
 */
using System;

namespace TelroLia
{
    //FuelDirect socket: the PCC commands over TCP, as bytes
    public static class POSFDSocketHandler
    {
        public static int ProcessMessage(GeneralDispenserManager GDM, GeneralReaderManager GRM, GeneralCWManager GCWM, ATGManager ATGM, GeneralPriceSignManager GPSM, byte[] message, int length, ref byte[] output)
        {
            string reply = POSPCCHandler.ProcessMessage(System.Text.Encoding.Latin1.GetString(message, 0, length), GDM, GRM, ATGM, GCWM, GPSM, "FDS");
            output = System.Text.Encoding.Latin1.GetBytes(reply);
            return output.Length;
        }
    }
}
