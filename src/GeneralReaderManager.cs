/*
 * Manages the card reader side of the system. At construction it reads READERCHANNEL entries from
 * the configuration and opens a ConexxusChannel for each one, and every channel is handed the same
 * list of GeneralReader status objects. POS commands arrive through QueueCommand, which keeps
 * pre-loaded display messages in a local dictionary and puts other commands on the target reader's
 * queue. Status setters change a reader's flags under its StatusLock. TakeTopEntry hands out
 * results the channels have queued, removing each one under that channel's lock. GetReader creates
 * a reader the first time an id is used, so every id a caller names gets a status object.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace TelroLia
{
    public class GeneralReaderManager
    {
        /// <summary>
        /// Every ConexxusChannel created in LoadDefinedChannels gets this same list, and GetReader
        /// guards it by locking the list itself. The code in this class adds entries and never
        /// removes them.
        /// </summary>
        public List<GeneralReader> GeneralReaders = new List<GeneralReader>();
        /// <summary>
        /// Holds one channel for each Conexxus READERCHANNEL element that loaded. TakeTopEntry
        /// searches the channels in this order.
        /// </summary>
        public List<ConexxusChannel> ReaderChannels = new List<ConexxusChannel>();
        public XmlDocument configuration;
        public int EMVPresetAmount = 0;
        /// <summary>
        /// The key is the message type character followed by the message number in decimal, so type
        /// 'A' with number 3 gives "A3". QueueCommand writes it and GetPLM reads it, and both take
        /// its lock.
        /// </summary>
        private Dictionary<string, string> PLMessages = new Dictionary<string, string>();

        public enum PrinterPaperStatus { IDLE, ERROR, PAPER_LOW, PAPER_OUT }
        public enum EMVTransactionApprovalEnum { Approved, Denied, Aborted }
        public enum EMVTransactionFailReasonEnum { Unknown, CardBlocked, CardError, ApplicationBlocked, ApplicationDisabled, ProcessingError, Declined, NotAccepted, CustomerCancelled, CustomerEntryTimeout, PINTriesExceeded }
        public enum BarcodeSymbology { Unknown, Code128, Code39, Code93, Codabar, EAN8, EAN13, UPCA, UPCE, ITF, PDF417, QRCode, DataMatrix }

        public struct CardTrackEntryStruct
        {
            public int DeviceNumber;
            public byte[] Track1, Track2, Track3;
            /// <summary>
            /// A struct's default value has null arrays, so this constructor exists to allocate the
            /// three track buffers. Its int argument only selects the constructor and its value is
            /// ignored.
            /// </summary>
            public CardTrackEntryStruct(int dummy)
            {
                DeviceNumber = 0;
                Track1 = new byte[81];
                Track2 = new byte[41];
                Track3 = new byte[109];
            }
        }

        public struct CardKeyEntryStruct
        {
            public int DeviceNumber;
            public uint ByteCount;
            public byte[] KeyBuffer;
            /// <summary>
            /// Follows the same pattern: the argument is ignored and a 64-byte key buffer is
            /// allocated. ByteCount starts at 0, so no bytes count as entered until it is set.
            /// </summary>
            public CardKeyEntryStruct(int dummy)
            {
                DeviceNumber = 0;
                ByteCount = 0;
                KeyBuffer = new byte[64];
            }
        }

        public struct PINEntry_Struct
        {
            public int DeviceNumber;
            public bool Cancelled;
            public string PINBlock, KSN;
            public PINEntry_Struct(int device, bool cancelled, string pinBlockHex, string ksn)
            {
                DeviceNumber = device;
                Cancelled = cancelled;
                PINBlock = pinBlockHex;
                KSN = ksn;
            }
        }

        public struct BarcodeEntryStruct
        {
            public int DeviceNumber;
            public string BarcodeData;
            public BarcodeSymbology BarcodeType;
            public BarcodeEntryStruct(int dummy)
            {
                DeviceNumber = 0;
                BarcodeData = "";
                BarcodeType = BarcodeSymbology.Unknown;
            }
        }

        public struct EMVDataStruct
        {
            public int TerminalID;
            public string EMVTags, AtrData;
            public EMVTransactionApprovalEnum Approval;
            public EMVTransactionFailReasonEnum FailReason;
            public bool AskedForPIN;
            public EMVDataStruct(int dummy)
            {
                // Zeroes every field first, giving TerminalID 0, Approval Approved, FailReason
                // Unknown and AskedForPIN false. It then replaces the two null strings with empty
                // ones so they can be read without a null check.
                this = default(EMVDataStruct);
                EMVTags = "";
                AtrData = "";
            }
        }

        public struct APDUDataStruct
        {
            public int TerminalID, sq;
            public string CAPDU, RAPDU;
            public APDUDataStruct(int dummy)
            {
                TerminalID = 0;
                sq = 0;
                CAPDU = "";
                RAPDU = "";
            }
            /// <summary>
            /// Overwrites all fields at once with those of o. Because this is a struct method, it
            /// changes only the variable it is called on.
            /// </summary>
            public void Copy(APDUDataStruct o)
            {
                this = o;
            }
        }

        public struct PINBlockDataStruct
        {
            public int TerminalID, sq;
            public string PINBlock;
            public bool success;
            public PINBlockDataStruct(int dummy)
            {
                TerminalID = 0;
                sq = 0;
                PINBlock = "";
                success = false;
            }
            public void Copy(PINBlockDataStruct o)
            {
                this = o;
            }
        }

        /// <summary>
        /// The configuration must be stored before LoadDefinedChannels runs, because that method
        /// reads it. All reader channels are created during construction.
        /// </summary>
        public GeneralReaderManager(XmlDocument configuration)
        {
            this.configuration = configuration;
            LoadDefinedChannels();
        }

        /// <summary>
        /// Walks the document's top-level nodes looking for a CONFIG element, comparing names
        /// trimmed and case-insensitively. It then reads each READERCHANNEL child inside that
        /// element.
        /// </summary>
        private void LoadDefinedChannels()
        {
            try
            {
                foreach (XmlNode node in configuration)
                {
                    if (node.Name.Trim().ToUpper() == "CONFIG")
                    {
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            if (child.Name.Trim().ToUpper() == "READERCHANNEL")
                            {
                                int channelid = 0;
                                int port = 0;
                                string protocol = "";
                                X509Certificate2 certificate = null;
                                // Holds one config slot per reader number, at index number minus
                                // one. The slots are filled below from Reader elements.
                                ConexxusChannel.ReaderConfigData[] readers = new ConexxusChannel.ReaderConfigData[ConexxusChannel.READER_COUNT];

                                try
                                {
                                    // If the ChannelID, Port or Protocol element is missing, the
                                    // indexer returns null and the InnerText access throws. The
                                    // catch below logs this and skips only this channel.
                                    channelid = General.parseint(child["ChannelID"].InnerText.Trim());
                                    port = General.parseint(child["Port"].InnerText.Trim());
                                    protocol = child["Protocol"].InnerText.Trim().ToUpper();
                                    // When SSL is "1", the Certificate element names a PKCS#12
                                    // file, and a missing CertificatePassword element means an
                                    // empty password. A failed certificate load also skips the
                                    // channel.
                                    if (child["SSL"] != null && child["SSL"].InnerText.Trim() == "1")
                                        certificate = X509CertificateLoader.LoadPkcs12FromFile(child["Certificate"].InnerText.Trim(),
                                            child["CertificatePassword"] != null ? child["CertificatePassword"].InnerText : "");
                                }
                                catch (Exception e)
                                {
                                    General.WriteConsole("Reader LoadDefinedChannels: " + e.Message);
                                    continue;
                                }
                                // Only channels whose protocol text equals the CONEXXUS enum name
                                // are opened. Protocol was upper-cased above, so "conexxus" in the
                                // file also matches.
                                if (protocol != General.ReaderProtocols.CONEXXUS.ToString())
                                    continue;

                                foreach (XmlNode r in child.ChildNodes)
                                {
                                    if (r.Name.Trim().ToUpper() != "READER" || r.Attributes["No"] == null) continue;
                                    int readerid = General.parseint(r.Attributes["No"].Value);
                                    // Reader numbers outside 1..READER_COUNT are skipped, so
                                    // readerid - 1 is always a valid slot; for example No="1"
                                    // fills slot 0.
                                    if (readerid < 1 || readerid > ConexxusChannel.READER_COUNT) continue;
                                    // When the text matches no model name, Enum.TryParse sets the
                                    // model to the enum's default value.
                                    if (r["Model"] != null)
                                        Enum.TryParse(r["Model"].InnerText.Trim().ToUpper(), out readers[readerid - 1].model);
                                    // Each flag is true only when the element text is exactly "1".
                                    // A missing element gives false.
                                    readers[readerid - 1].contactless = r["Contactless"] != null && r["Contactless"].InnerText.Trim() == "1";
                                    readers[readerid - 1].is_quickchip = r["QuickChip"] != null && r["QuickChip"].InnerText.Trim() == "1";
                                    GeneralReaders.Add(new GeneralReader(readerid));
                                }

                                // The channel receives the shared GeneralReaders list, the filled
                                // reader slots and the certificate, which is null when SSL is off.
                                ReaderChannels.Add(new ConexxusChannel(port, this, GeneralReaders, readers, certificate));
                                Console.WriteLine("Reader (Ethernet): port=" + port + " Protocol=" + protocol + (certificate != null ? " SSL" : ""));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure stops the scan of the remaining channels. Channels already
                // created stay in ReaderChannels.
                General.WriteConsole("Reader LoadDefinedChannels: " + e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns the existing status object for the id, or creates and registers a new one. All
        /// of this happens under the list lock, so two callers asking for the same new id get the
        /// same object.
        /// </summary>
        public GeneralReader GetReader(int readerid)
        {
            lock (GeneralReaders)
            {
                foreach (GeneralReader gr in GeneralReaders)
                {
                    if (gr.readerid == readerid) return gr;
                }
                GeneralReader n = new GeneralReader(readerid);
                GeneralReaders.Add(n);
                return n;
            }
        }

        /// <summary>
        /// Ids below 1 are ignored. Logging on also marks the reader as existing, and logging off
        /// clears both flags.
        /// </summary>
        public void SetReaderLoggedOn(int readerid, bool loggedon)
        {
            if (readerid < 1) return;
            GeneralReader gr = GetReader(readerid);
            // StatusLock guards the reader's status fields. Every status writer in this class
            // waits on it before writing and releases it afterwards.
            gr.StatusLock.WaitOne();
            gr.LoggedOn = loggedon ? 1 : 0;
            gr.exists = loggedon ? 1 : 0;
            gr.StatusLock.Release();
        }

        /// <summary>
        /// Returns the public field, which is 0 until assigned; nothing in this class changes it.
        /// </summary>
        public int GetEMVPresetAmount()
        {
            return EMVPresetAmount;
        }

        public void SetPrinterPaperStatus(int readerid, PrinterPaperStatus status)
        {
            ChangePrinterPaperStatus(readerid, status, 1);
        }

        public void RemovePrinterPaperStatus(int readerid, PrinterPaperStatus status)
        {
            ChangePrinterPaperStatus(readerid, status, 0);
        }

        /// <summary>
        /// SetPrinterPaperStatus passes 1 and RemovePrinterPaperStatus passes 0, so each status is
        /// an independent flag. For example, setting PAPER_LOW leaves PAPER_OUT as it was.
        /// </summary>
        private void ChangePrinterPaperStatus(int readerid, PrinterPaperStatus status, int value)
        {
            GeneralReader gr = GetReader(readerid);
            gr.StatusLock.WaitOne();
            switch (status)
            {
                case PrinterPaperStatus.IDLE: gr.PrinterIdle = value; break;
                case PrinterPaperStatus.ERROR: gr.PrinterError = value; break;
                case PrinterPaperStatus.PAPER_LOW: gr.PrinterPaperLow = value; break;
                case PrinterPaperStatus.PAPER_OUT: gr.PrinterPaperOut = value; break;
            }
            gr.StatusLock.Release();
        }

        //a POS command for the terminal; pre-loaded messages are kept here for the channel
        public bool QueueCommand(int readerid, GeneralReaderCommand command)
        {
            // Out-of-range ids return false, which the PCC handler reports as NAK. No reader
            // object is created for them.
            if (readerid < 1 || readerid > ConexxusChannel.READER_COUNT) return false;
            GeneralReader gr = GetReader(readerid);
            // Pre-loaded messages are stored here and never reach the reader queue. A later
            // message with the same type and number replaces the earlier one.
            if (command.type == GeneralReaderCommand.commandtype.preloaddisplaymessage)
            {
                lock (PLMessages) PLMessages[command.settings.PLM_msgType.ToString() + command.settings.PLM_msgNum] = command.settings.PLM_message;
                return true;
            }
            // The key entry type and echo are written into the reader's status fields as soon as
            // the command is accepted. The command itself is still queued below.
            if (command.type == GeneralReaderCommand.commandtype.keyentrytype)
            {
                gr.StatusLock.WaitOne();
                gr.KeyEntryType = command.settings.keyEntry_type;
                gr.KeyEntryEcho = command.settings.keyEntry_echo;
                gr.StatusLock.Release();
            }
            // All command types except pre-loaded messages end up on the reader's own commands
            // queue.
            gr.commands.Enqueue(command);
            return true;
        }

        /// <summary>
        /// Builds the same key as QueueCommand, so ('A', 3) looks up "A3". An unknown key gives an
        /// empty string.
        /// </summary>
        public string GetPLM(char type, int num)
        {
            string msg;
            lock (PLMessages) return PLMessages.TryGetValue(type.ToString() + num, out msg) ? msg : "";
        }

        //takes the oldest result of one reader from a result queue of the channels
        public bool TakeTopEntry<T>(Func<ConexxusChannel, List<T>> que, Predicate<T> ofReader, out T entry)
        {
            // entry keeps the default value when nothing matches, so callers must check the bool
            // result before using it.
            entry = default(T);
            foreach (ConexxusChannel c in ReaderChannels)
            {
                List<T> q = que(c);
                // The channel's queue lock is held across both the search and the removal, so the
                // two steps happen together.
                c.LockQueLock();
                int i = q.FindIndex(ofReader);
                // FindIndex picks the first match in list order. The first channel holding a match
                // wins, and later channels are not searched.
                if (i >= 0) { entry = q[i]; q.RemoveAt(i); }
                c.UnlockQueLock();
                if (i >= 0) return true;
            }
            return false;
        }
    }
}
