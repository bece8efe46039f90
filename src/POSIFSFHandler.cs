/*
 * Routes raw IFSF POS data to one IFSFPOSChannel processor per POSChannel, and builds unsolicited
 * FDC XML messages from a GeneralDispenser's sale and state fields. A processor is created the
 * first time its channel sends data and is kept in a locked static map. The three builders differ
 * only in the DeviceClass object they fill. Each passes it to BuildFDCMessage, which wraps it in a
 * shared FDCMessage envelope carrying sender, workstation, message ID and a local timestamp, then
 * turns the whole object into XML with Utils.XMLFromObject.
 */
using System;
using System.Collections.Generic;
using TelroLia.Utilities;

namespace TelroLia
{
    /// <summary>
    /// Static, so every IFSF POS channel in the process shares the one processors map.
    /// </summary>
    public static class POSIFSFHandler
    {
        //one IFSF processor (the IFSFPOSChannel processing, not listening) per POSChannel
        private static Dictionary<POSChannel, IFSFPOSChannel> processors = new Dictionary<POSChannel, IFSFPOSChannel>();

        public static List<byte[]> ProcessMessages(byte[] message, GeneralDispenserManager GDM, string portname, POSChannel ch)
        {
            IFSFPOSChannel processor;
            lock (processors)
            {
                // A channel's first message creates its processor, and every later message on that
                // channel reuses it, so the processor's state carries across calls.
                if (!processors.TryGetValue(ch, out processor))
                {
                    // Built from the GDM passed with this first message; later calls for the same
                    // channel keep this processor even when they pass another GDM.
                    processor = new IFSFPOSChannel(0, GDM, null, null, null, ch.ifsfproducts, ch.ifsfmodes);
                    processors[ch] = processor;
                }
            }
            // Processing runs outside the lock, so a slow message on one channel does not hold up
            // processor lookups for other channels.
            return processor.ProcessReceivedData(message);
        }

        public static string BuildFPStateChangeCommand(GeneralDispenser d, int msgId)
        {
            // NozzleUp reports the sale hose only while the dispenser is off hook: OffHook 1 with
            // SaleHose 2 gives 2, and OffHook 0 gives 0.
            return BuildFDCMessage("FPStateChange", d, msgId, new
            {
                Type = "FP",
                DeviceID = d.dispenserid,
                PumpNo = d.dispenserid,
                DeviceState = d.IFSF_FPState,
                NozzleUp = d.OffHook != 0 ? d.SaleHose : 0,
                ErrorCode = "ERRCD_OK"
            });
        }

        public static string BuildFuelingStatusCommand(GeneralDispenser d, int msgId)
        {
            return BuildFDCMessage("CurrentFuellingStatus", d, msgId, new
            {
                Type = "FP",
                DeviceID = d.dispenserid,
                PumpNo = d.dispenserid,
                CurrentSalesTrxNo = d.IFSF_AuthTransSeqNum,
                d.SaleDollar,
                d.SaleVolume,
                d.SaleHose,
                d.SalePPU,
                ErrorCode = "ERRCD_OK"
            });
        }

        public static string BuildFuelSaleTrxCommand(GeneralDispenser d, int msgId)
        {
            // State changes from Fuelling to Payable once SaleReady is nonzero.
            return BuildFDCMessage("FuelSaleTrx", d, msgId, new
            {
                Type = "FP",
                DeviceID = d.dispenserid,
                PumpNo = d.dispenserid,
                TransactionSeqNo = d.IFSF_AuthTransSeqNum,
                ReleaseToken = d.IFSF_ReleaseToken,
                State = d.SaleReady != 0 ? "Payable" : "Fuelling",
                NozzleNo = d.SaleHose,
                Amount = d.SaleDollar,
                Volume = d.SaleVolume,
                UnitPrice = d.SalePPU,
                ErrorCode = "ERRCD_OK"
            });
        }

        private static string BuildFDCMessage(string messagetype, GeneralDispenser d, int msgId, object deviceclass)
        {
            // MessageType, ApplicationSender, WorkstationID and MessageID sit directly under the
            // FDCMessage root, so XMLFromObject makes them attributes. MessageType keeps its name
            // because the root is FDCMessage. FDCdata and everything inside it, DeviceClass
            // members included, become child elements such as <DeviceState>. The timestamp is
            // local time to the second, with no offset.
            object fdcmessage =
                new
                {
                    FDCMessage = new
                    {
                        MessageType = messagetype,
                        ApplicationSender = d.IFSF_AuthAppSender,
                        WorkstationID = d.IFSF_AuthWorkstationID,
                        MessageID = msgId.ToString(),
                        FDCdata = new
                        {
                            FDCTimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            DeviceClass = deviceclass
                        }
                    }
                };
            return Utils.XMLFromObject(fdcmessage);
        }
    }
}
