/*
 * Fetches the EMV preset amount once, until GotFinalPresetAmount is cleared, and copies it into
 * SentTxnAmt_ToSave.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using TelroLia;
using System.Data.SqlTypes;

namespace TelroLia
{
    public partial class ConexxusChannel
    {
        private void GetFinalPresetAmount()
        {
            if (!GotFinalPresetAmount)
            {
                PresetAmount = GRM.GetEMVPresetAmount();
                GotFinalPresetAmount = true;
                // Holding EMVAppDataLock while writing serialises this update with other code that
                // takes the same lock.
                EMVAppDataLock.WaitOne();
                SentTxnAmt_ToSave = PresetAmount;
                EMVAppDataLock.Release();
            }
        }
    }
}
