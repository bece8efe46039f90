/*
 * Builds XML command strings for a payment terminal and hands them to the channel's send helpers,
 * covering soft keys, the barcode reader, the EMV module, chip card APDUs and keypad PIN blocks.
 * Each inner command element carries tData.sq as its SequenceNumber, and TerminalData is passed by
 * ref into TerminalCommand, ChipCardCommand or KeypadCommand. EMV bodies go through
 * EMVModuleCommand, which wraps them and adds a timeout, and barcode bodies are wrapped by
 * BarcodeCommand. SeperateEMVTags, GetEMVTagAndLen and HexToInt split a hex TLV string into whole
 * tag strings, which CompleteTransaction inspects and forwards. APDU and PIN block requests are
 * recorded in per-terminal pending lists under a queue lock before they are sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace TelroLia
{
    public partial class ConexxusChannel
    {
        /// <summary>
        /// Builds one EnableFunctionKeysCommand. Normally each non-empty entry of
        /// tData.SoftKeyStrings becomes a key whose Function and Location are its index plus one,
        /// so entry 0 is key 1, and an empty entry 2 leaves a gap at key 3. With functionOnly the
        /// strings are ignored, and keys 1 to 8 are enabled with no text.
        /// </summary>
        private void ActivateSoftKeys(ref TerminalData tData, bool functionOnly = false)
        {
                string xmlstr = "<EnableFunctionKeysCommand ClearOnSoftKeyPress=\"false\" SequenceNumber=\"" + tData.sq.ToString() + "\">";
                if (!functionOnly)
                {
                    for (int i = 0; i < tData.SoftKeyStrings.Length; i++)
                    {
                        String s = tData.SoftKeyStrings[i];
                        if (s != null && s.Length > 0)
                        {
                            // The label is inserted as given, followed by an escaped " >", so a
                            // string "Credit" gives the Text attribute "Credit >".
                            xmlstr += "<FunctionKey Function=\"" + (i + 1).ToString() + "\" Location=\"" + (i + 1).ToString() + "\" Text=\"" + s + " &gt;\"/>";
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < 8; i++)
                    {
                        xmlstr += "<FunctionKey Function=\"" + (i + 1).ToString() + "\" Location=\"" + (i + 1).ToString() + "\"/>";
                    }
                }
                xmlstr += "</EnableFunctionKeysCommand>";
                TerminalCommand(xmlstr, ref tData, tData.TerminalID);
        }

        /// <summary>
        /// Disables the function keys with a single self-closing command, so no key list is needed.
        /// </summary>
        private void DeactivateSoftKeys(ref TerminalData tData)
        {
            string xmlstr = "<DisableFunctionKeysCommand SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
            TerminalCommand(xmlstr, ref tData, tData.TerminalID);
        }

        /// <summary>
        /// Maps a soft key digit to a letter by plain arithmetic, so '1' gives 'a' and '2' gives
        /// 'b'. Digits outside the expected range give other characters; '0' gives the character
        /// just before 'a'.
        /// </summary>
        private char GetSoftKeyMapped(ref TerminalData tData, char softKeyID)
        {
            return (char)('a' + (softKeyID - '0' - 1));
        }

        /// <summary>
        /// Enabling sends open before light on, and disabling sends close before light off. Each
        /// step is a separate BarcodeReaderCommand, and the second one reads tData.sq again after
        /// the first send has completed.
        /// </summary>
        private void EnableBarcodeReader(ref TerminalData tData, bool doEnable)
        {
            string xmlstr;
            if (doEnable)
            {
                //turn on the barcode light
                xmlstr = "<OpenBarcodeReaderCommand SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                BarcodeCommand(ref tData, xmlstr);
                
                xmlstr = "<TurnLightOnCommand SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                BarcodeCommand(ref tData, xmlstr);
            }
            else
            {
                xmlstr = "<CloseBarcodeReaderCommand SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                BarcodeCommand(ref tData, xmlstr);

                xmlstr = "<TurnLightOffCommand SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                BarcodeCommand(ref tData, xmlstr);
            }
        }

        /// <summary>
        /// Wraps an already built inner barcode element in a BarcodeReaderCommand element. The
        /// SequenceNumber is supplied by the caller inside cmd.
        /// </summary>
        private void BarcodeCommand(ref TerminalData tData, string cmd)
        {
            string xmlstr = string.Format("<BarcodeReaderCommand>{0}</BarcodeReaderCommand>",cmd);
            TerminalCommand(xmlstr, ref tData, tData.TerminalID);
        }

        /// <summary>
        /// Every EMV body goes out through this wrapper. It passes true and the timeout to
        /// TerminalCommand, and the timeout is 5000 ms unless a caller gives another value.
        /// </summary>
        private void EMVModuleCommand(ref TerminalData tData, string cmd, int timeoutms = 5000)
        {
            string xmlstr = string.Format("<EMVModuleCommand>{0}</EMVModuleCommand>", cmd);
            TerminalCommand(xmlstr, ref tData, tData.TerminalID, true, timeoutms);
        }

        private void ContinueTransaction(ref TerminalData tData)
        {
            string xmlstr;
            // QuickChip="true" is always set for BENNETT terminals. For other models it is set
            // only when this terminal's XMLData entry has is_quickchip. XMLData is indexed by
            // TerminalID - 1, so TerminalID is expected to start at 1.
            if (tData.model == CNX_ModelType.BENNETT)
                xmlstr = "<ContinueTransactionCommand SequenceNumber=\"" + tData.sq.ToString() + "\" QuickChip=\"true\">";
            else if (XMLData[tData.TerminalID - 1].is_quickchip)
                xmlstr = "<ContinueTransactionCommand SequenceNumber=\"" + tData.sq.ToString() + "\" QuickChip=\"true\">";
            else
                xmlstr = "<ContinueTransactionCommand SequenceNumber=\"" + tData.sq.ToString() + "\">";

            // The fixed list of EMV tag numbers below is sent as EmvDataElement children, in this
            // order, in every variant of the command.
            xmlstr += "<EmvDataElement>9C00</EmvDataElement>";
            xmlstr += "<EmvDataElement>57</EmvDataElement>";
            xmlstr += "<EmvDataElement>5A</EmvDataElement>";
            xmlstr += "<EmvDataElement>5F24</EmvDataElement>";
            xmlstr += "<EmvDataElement>5F28</EmvDataElement>";
            xmlstr += "<EmvDataElement>5F2A</EmvDataElement>";
            xmlstr += "<EmvDataElement>5F34</EmvDataElement>";
            xmlstr += "<EmvDataElement>82</EmvDataElement>";
            xmlstr += "<EmvDataElement>84</EmvDataElement>";
            xmlstr += "<EmvDataElement>95</EmvDataElement>";
            xmlstr += "<EmvDataElement>9A</EmvDataElement>";
            xmlstr += "<EmvDataElement>9B</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F03</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F06</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F07</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F08</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F09</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F0D</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F10</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F11</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F1A</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F1E</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F20</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F21</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F26</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F27</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F33</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F34</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F35</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F36</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F37</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F39</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F41</EmvDataElement>";
            xmlstr += "<EmvDataElement>9F6E</EmvDataElement>";

            xmlstr += "</ContinueTransactionCommand>";

            EMVModuleCommand(ref tData, xmlstr);
        }

        /// <summary>
        /// emvtags is split into complete TLV strings, and each is compared in upper case against
        /// fixed values. BENNETT terminals forward none of the incoming tags: a match sets
        /// is_failed and stops the scan, and one fixed 8A element is appended after the loop. Other
        /// models forward each tag unchanged. With is_quickchip, each processed tag is instead
        /// replaced by the fixed 8A element, and a match stops the scan after that element has
        /// already been added.
        /// </summary>
        private void CompleteTransaction(ref TerminalData tData, string emvtags)
        {
            bool is_failed = false;
            string xmlstr = "<CompleteOnlineTransactionCommand SequenceNumber=\""+tData.sq.ToString()+"\">";
            foreach (string tag in SeperateEMVTags(emvtags))
            {
                if (tData.model == CNX_ModelType.BENNETT)
                {
                    if (tag.ToUpper() == "8A023030")
                    {
                        is_failed = true;
                        break;
                    }

                    if (tag.ToUpper() == "8A023032")
                    {
                        is_failed = true;
                        break;
                    }

                    if (tag.ToUpper() == "8A025A33")
                    {
                        is_failed = true;
                        break;
                    }
                }
                else
                {
                    if (XMLData[tData.TerminalID - 1].is_quickchip)
                    {
                        xmlstr += "<EmvDataElement>8A025A33</EmvDataElement>";
                    }
                    else
                    {
                        xmlstr += "<EmvDataElement>" + tag + "</EmvDataElement>";
                    }

                    if (XMLData[tData.TerminalID - 1].is_quickchip)
                    {
                        if (tag.ToUpper() == "8A023030")
                        {
                            is_failed = true;
                            break;
                        }

                        if (tag.ToUpper() == "8A023032")
                        {
                            is_failed = true;
                            break;
                        }
                    }
                }
            }

            if (tData.model == CNX_ModelType.BENNETT)
            {
                xmlstr += "<EmvDataElement>8A025A33</EmvDataElement>";
            }

            xmlstr += "</CompleteOnlineTransactionCommand>";

            if (tData.model == CNX_ModelType.WAYNE)
            {
                EMVModuleCommand(ref tData, xmlstr);
            }
            else
            {
                EMVModuleCommand(ref tData, xmlstr);
            }

            // Only BENNETT or quick chip terminals get a result message: prompt E1 when a listed
            // tag was seen, and E2 otherwise. The || short-circuits, so XMLData is not read for
            // BENNETT.
            if (tData.model == CNX_ModelType.BENNETT || XMLData[tData.TerminalID - 1].is_quickchip)
            {
                if (is_failed)
                {
                    DisplayMessage(ref tData, GetPLMByTypeAndNumber('E', 1), false);
                }
                else
                {
                    DisplayMessage(ref tData, GetPLMByTypeAndNumber('E', 2), false);
                }
            }
        }

        /// <summary>
        /// The filter list is built from LoadedAppData once per terminal and cached in
        /// tData.AIDFilterListStr. If no application data is loaded yet, the flag stays false, so a
        /// later call can still build the list.
        /// </summary>
        private void SendAIDFilterList(ref TerminalData tData)
        {
            bool useDefaultAID = true;
            if (!tData.BuiltAIDFilterListStr && LoadedAppData.Count > 0)
            {
                // The flag is set before the loop, so a build that throws is not retried while the
                // flag stays true. Whatever was appended before the exception stays in the cached
                // string.
                tData.BuiltAIDFilterListStr = true;
                tData.AIDFilterListStr = "";
                // EMVAppDataLock is held across the whole enumeration and is released after the
                // catch, so a row that throws still lets the lock go.
                EMVAppDataLock.WaitOne();
                try
                {
                    foreach (EMVApplicationData row in LoadedAppData)
                    {
                        // The AID is Rid followed by Pix as text, and the application Name becomes
                        // the soft key label.
                        tData.AIDFilterListStr += "<RemoteAIDData AID=\"" + row.Rid + row.Pix + "\" SoftkeyLabel=\"" + row.Name + "\"/>";
                    }
                }
                catch (Exception ex)
                {
                    General.LogMsg("Conexxus - Unable to build AIDFilter List, sending default values: " + ex.Message, "fdserror.txt");
                }
                EMVAppDataLock.Release();
            }

            // A null or empty cached string falls back to the built-in AID list below. This
            // happens, for example, when LoadedAppData was empty.
            if (tData.AIDFilterListStr != null && tData.AIDFilterListStr.Length > 0)
                useDefaultAID = false;

            string xmlstr = "<RemoteAIDFilteredListCommand SequenceNumber=\"" + tData.sq.ToString() + "\">";

            if (!useDefaultAID)
            {
                xmlstr += tData.AIDFilterListStr;
            }
            else
            {
                xmlstr += "<RemoteAIDData AID=\"A0000000031010\" SoftkeyLabel=\"Visa Credit\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000032010\" SoftkeyLabel=\"Visa Electron\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000033010\" SoftkeyLabel=\"Visa Interlink\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000041010\" SoftkeyLabel=\"MasterCard Credit\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000042203\" SoftkeyLabel=\"US Maestro\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000043060\" SoftkeyLabel=\"Maestro\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000049999C00016\" SoftkeyLabel=\"Voyager\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000049999D8\" SoftkeyLabel=\"Citi Private Label\"/>";
                xmlstr += "<RemoteAIDData AID=\"A00000002501\" SoftkeyLabel=\"American Express Credit\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000651010\" SoftkeyLabel=\"JCB\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000000980840\" SoftkeyLabel=\"Visa Debit\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000001523010\" SoftkeyLabel=\"Discover Credit\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000001524010\" SoftkeyLabel=\"Discover Debit\"/>";
                xmlstr += "<RemoteAIDData AID=\"A0000002771010\" SoftkeyLabel=\"Interac\"/>";
                xmlstr += "<RemoteAIDData AID=\"A000000333010101\" SoftkeyLabel=\"China UnionPay Debit\"/>";
                xmlstr += "<RemoteAIDData AID=\"A000000333010102\" SoftkeyLabel=\"China UnionPay\"/>";
                xmlstr += "<RemoteAIDData AID=\"A000000333010103\" SoftkeyLabel=\"China UnionPay Quasi Credit\"/>";
                xmlstr += "<RemoteAIDData AID=\"A000000333010108\" SoftkeyLabel=\"China UnionPay Quasi Credit\"/>";
            }
            xmlstr += "</RemoteAIDFilteredListCommand>";

            //Send the command to the terminal
            EMVModuleCommand(ref tData, xmlstr);
        }

        /// <summary>
        /// Walks a hex TLV string and returns each element as its own substring of tag, length and
        /// value. For "9F26080102030405060708", the tag is 9F26 and the length is 08, so i = 8 * 2
        /// + 4 + 2 = 22 characters. pos then jumps by 21, and the loop's increment lands on the
        /// next element. Any exception, such as a null input or a value shorter than its length
        /// claims, returns an empty list and drops any elements already found.
        /// </summary>
        public static List<string> SeperateEMVTags(string emvtags)
        {
            try
            {
                List<string> listout = new List<string>();
                int len = emvtags.Length;
                String nextStr = "";
                int i = 0;
                String str = "", lenstr = "";

                for (int pos = 0; pos < len; pos++)
                {
                    i = GetEMVTagAndLen(emvtags.Substring(pos, len - pos), ref str, ref lenstr);
                    i *= 2;
                    i += str.Length + lenstr.Length;
                    nextStr = emvtags.Substring(pos, i);
                    listout.Add(nextStr);
                    pos += i - 1;
                }

                return listout;
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Reads the tag and its one-byte hex length from the start of rawStr and returns the
        /// length in bytes. If the first byte's low five bits are all set, as in 9F (0x9F &amp;
        /// 0x1F = 0x1F), the tag is four hex characters; otherwise it is two, as in 8A. A length of
        /// "12" gives 1 * 16 + 2 = 18. A non-hex first digit adds nothing, and a non-hex second
        /// digit skips the shift.
        /// </summary>
        private static int GetEMVTagAndLen(string rawStr, ref string tag, ref string len)
        {
            int res = HexToInt(rawStr[0]) * 16;
            res += HexToInt(rawStr[1]);
            if((res & 0x1F) == 0x1F)
            {
                tag = rawStr.Substring(0, 4);
            }
            else
            {
                tag = rawStr.Substring(0, 2);
            }
            len = rawStr.Substring(tag.Length, 2);
            int lenn = 0;
            res = HexToInt(len[0]);
            if (res != -1) lenn += res;
            res = HexToInt(len[1]);
            if (res != -1)
            {
                lenn *= 16;
                lenn += res;
            }
            return lenn;
        }

        /// <summary>
        /// Converts one hex digit in either case to a value from 0 to 15, and returns -1 for any
        /// other character.
        /// </summary>
        private static int HexToInt(char ch)
        {
            ch = Char.ToUpper(ch);
            if (ch >= '0' && ch <= '9') return ch - '0';
            else if (ch >= 'A' && ch <= 'F') return 10 + (ch - 'A');
            else return -1;
        }
        
        /// <summary>
        /// Records the APDU, with the terminal ID and current sequence number, in
        /// tData.PendingAPDUCommands under the queue lock. Only after that does it send the
        /// ChipCardProcessAPDUCommand carrying the CAPDU unchanged.
        /// </summary>
        private void ProcessAPDU(ref TerminalData tData, string CAPDU)
        {
            GeneralReaderManager.APDUDataStruct packdata = new GeneralReaderManager.APDUDataStruct();
            packdata.TerminalID = tData.TerminalID;
            packdata.sq = tData.sq;
            packdata.CAPDU = CAPDU; //for debugging
            LocalLockQueLock(ref tData);
            tData.PendingAPDUCommands.Add(packdata);
            LocalUnlockQueLock(ref tData);
            //the CAPDU is what we get from EMV Kernel this must be processed by the chip
            
            string xmlstr = "<ChipCardProcessAPDUCommand SequenceNumber=\"" + tData.sq.ToString() + "\" CAPDU=\"" + CAPDU + "\"/>";
            
            ChipCardCommand(xmlstr, ref tData, tData.TerminalID);
        }

        /// <summary>
        /// Follows the same pattern as ProcessAPDU: the PIN block is added to
        /// tData.PendingPINBlockCommands under the queue lock before the ValidatePINBlockCommand is
        /// sent.
        /// </summary>
        private void ValidatePINBlock(ref TerminalData tData, string PINBlock)
        {
            GeneralReaderManager.PINBlockDataStruct packdata = new GeneralReaderManager.PINBlockDataStruct();
            packdata.TerminalID = tData.TerminalID;
            packdata.sq = tData.sq;
            packdata.PINBlock = PINBlock; //for debugging
            LocalLockQueLock(ref tData);
            tData.PendingPINBlockCommands.Add(packdata);
            LocalUnlockQueLock(ref tData);

            //the PIN Block is what we get from EMV Kernel this must be processed by the keypad device
            string xmlstr = "<ValidatePINBlockCommand SequenceNumber=\"" + tData.sq.ToString() + "\" PINBlock=\"" + PINBlock + "\"/>";
            
            // KeypadCommand receives a fixed 1 as its third argument, whereas the other senders
            // here pass tData.TerminalID.
            KeypadCommand(xmlstr, ref tData, 1);
        }
    }
}
