/*
 * Parses one framed PCC command string and routes it by its first letter to a device handler that
 * calls the matching manager. Handlers return ACK or NAK for actions, a data string that is framed
 * with the command echoed back, or null for an unknown command, which becomes NAK. Reader results
 * are pulled from channel queues through GeneralReaderManager.TakeTopEntry, so each poll removes
 * the entry it returns. Any exception is logged and answered with NAK, including a Substring past
 * the end of short data and a failed numeric parse.
 */
using System;
using System.Text;

namespace TelroLia
{
    /*
     PCC: STX, body, ETX, then one byte (the serial reader takes one byte after ETX; the POS client sends the
     LRC of body and ETX there). The body starts with a 2-character command; the first character names the device:
       D dispenser, R card reader, W car wash, S price sign, T tank gauge.
     Replies: ACK or NAK for a command without data, else STX, command, data, ETX.
    */
    public static class POSPCCHandler
    {
        private const char STX = (char)0x02;
        private const char ETX = (char)0x03;
        private const string ACK = "\x06";
        private const string NAK = "\x15";

        /// <summary>
        /// portname is passed only to dispenser commands, where reserve and release use it.
        /// </summary>
        public static string ProcessMessage(string message, GeneralDispenserManager GDM, GeneralReaderManager GRM, ATGManager ATGM, GeneralCWManager GCWM, GeneralPriceSignManager GPSM, string portname)
        {
            try
            {
                int start = message.IndexOf(STX);
                int end = start < 0 ? -1 : message.IndexOf(ETX, start);
                // The body must hold at least the two command characters. For "\x02DR01\x03",
                // start is 0 and end is 5, so msg is "DR01", cmd is "DR" and data is "01". Text
                // before STX and the byte after ETX are ignored.
                if (start < 0 || end < start + 3) return NAK;
                string msg = message.Substring(start + 1, end - start - 1);
                string cmd = msg.Substring(0, 2);
                string data = msg.Substring(2);
                string reply = null;

                // An unknown first letter leaves reply null, and the check below answers NAK.
                switch (cmd[0])
                {
                    case 'D': reply = DispenserCommand(cmd, data, GDM, portname); break;
                    case 'R': reply = ReaderCommand(cmd, data, GRM); break;
                    case 'W': reply = CarWashCommand(cmd, data, GCWM); break;
                    case 'S': reply = PriceSignCommand(cmd, data, GPSM); break;
                    case 'T': reply = TankGaugeCommand(cmd, data, ATGM); break;
                }
                if (reply == null) return NAK;
                // Plain ACK or NAK is returned bare. Any other text is framed with the command
                // echoed back, so "01..." from RS becomes STX "RS01..." ETX, with no byte after
                // ETX.
                if (reply == ACK || reply == NAK) return reply;
                return STX + cmd + reply + ETX;
            }
            catch (Exception e)
            {
                // The raw message and the exception are written to fdserror.txt before NAK is
                // returned.
                General.LogMsg("POSPCCHandler (" + message + ")", "fdserror.txt", e);
                return NAK;
            }
        }

        private static string Result(bool ok)
        {
            return ok ? ACK : NAK;
        }

        // DR NN reserve, DL NN release, DH NN h cccccc kkkkkk hose credit/cash price (thousandths), DM NN ff multi-hose lock flags (hex)
        private static string DispenserCommand(string cmd, string data, GeneralDispenserManager GDM, string portname)
        {
            // Every D command starts with a two-digit dispenser number. Data shorter than two
            // characters throws and is answered NAK.
            int dispenserid = General.parseint(data.Substring(0, 2));
            switch (cmd)
            {
                case "DR": return Result(GDM.Reserve(dispenserid, portname));
                case "DL": return Result(GDM.Release(dispenserid, portname));
                // The data positions are: 0-1 dispenser, 2 hose, 3-8 first price and 9-14 second
                // price, with both prices passed on as text. For example, "012001999001899" gives
                // dispenser 01, hose 2, prices "001999" and "001899".
                case "DH": return Result(GDM.SetHosePrice(dispenserid, General.parseint(data.Substring(2, 1)), data.Substring(3, 6), data.Substring(9, 6)));
                case "DM":
                    // The two hex digits become one flag byte, so "0A" gives 10. The reply is ACK
                    // regardless of what the manager does, but a bad hex digit throws and gives
                    // NAK.
                    GDM.SetMultiHoseLock(dispenserid, Convert.ToByte(data.Substring(2, 2), 16));
                    return ACK;
            }
            return null;
        }

        // R? NN ...: a command for reader NN, or RQ NN q: the oldest result of queue q, RS NN: reader status
        private static string ReaderCommand(string cmd, string data, GeneralReaderManager GRM)
        {
            // Every R command starts with a two-digit reader number. arg is the remainder and may
            // be empty.
            int readerid = General.parseint(data.Substring(0, 2));
            string arg = data.Substring(2);
            GeneralReaderCommand.CmdSettings s = new GeneralReaderCommand.CmdSettings();
            GeneralReaderCommand.commandtype type;
            switch (cmd)
            {
                case "RQ": return ReaderResult(readerid, arg, GRM);
                case "RS":
                    // GetReader creates a status object if none exists, so RS answers for any
                    // two-digit id. The status fields follow the id in the order shown, each as
                    // its ToString text.
                    ReaderChannel.reader_status_struct rs = GRM.GetReader(readerid).GetStatus();
                    return data.Substring(0, 2) + rs.reader_exists + rs.logged_on + rs.customer_made_selection + rs.key_entry_type + rs.key_entry_echo
                        + rs.printer_idle + rs.printer_error + rs.printer_paper_low + rs.printer_paper_out;
                case "RD": type = GeneralReaderCommand.commandtype.displaydata; s.displayString = arg; break;
                // The first character of arg is the print job and the rest is the text. An empty
                // arg throws and becomes NAK.
                case "RP": type = GeneralReaderCommand.commandtype.printoutput; s.printJob = arg[0]; s.printBuffer = arg.Substring(1); break;
                case "RB": type = GeneralReaderCommand.commandtype.beepercontrol; s.beepCnt = General.parseint(arg); break;
                case "RK":   // t e mm MM secure prompt id
                    type = GeneralReaderCommand.commandtype.keyentrytype;
                    // For example, arg "10041207" gives type 1, echo 0, minimum 04, maximum 12 and
                    // secure prompt id 07.
                    s.keyEntry_type = General.parseint(arg.Substring(0, 1));
                    s.keyEntry_echo = General.parseint(arg.Substring(1, 1));
                    s.keyEntry_spMin = General.parseint(arg.Substring(2, 2));
                    s.keyEntry_spMax = General.parseint(arg.Substring(4, 2));
                    s.keyEntry_securePromptID = General.parseint(arg.Substring(6));
                    break;
                case "RN":   // t e mm MM PAN
                    type = GeneralReaderCommand.commandtype.pinprompt;
                    s.keyEntry_type = General.parseint(arg.Substring(0, 1));
                    s.keyEntry_echo = General.parseint(arg.Substring(1, 1));
                    s.keyEntry_spMin = General.parseint(arg.Substring(2, 2));
                    s.keyEntry_spMax = General.parseint(arg.Substring(4, 2));
                    // RN reads the same first six positions as RK. Everything after them is the
                    // PAN passed to the PIN prompt.
                    s.PANforPIN = arg.Substring(6);
                    break;
                case "RF":   // a (S set, C clear, D deactivate, E enable) k text
                    type = GeneralReaderCommand.commandtype.softkeydata;
                    // Only the action character is required. The key id and the text are read only
                    // when arg is long enough to hold them.
                    s.softkeyaction = arg[0];
                    if (arg.Length > 1) s.softkeyID = General.parseint(arg.Substring(1, 1));
                    if (arg.Length > 2) s.softkeyString = arg.Substring(2);
                    break;
                case "RM":   // t n text: pre-loaded message
                    type = GeneralReaderCommand.commandtype.preloaddisplaymessage;
                    // For example, data "01A3Welcome" gives reader 01, type 'A', number 3 and text
                    // "Welcome". QueueCommand stores it under "A3" and returns true without
                    // queuing. Only one digit is read for the number.
                    s.PLM_msgType = arg[0];
                    s.PLM_msgNum = General.parseint(arg.Substring(1, 1));
                    s.PLM_message = arg.Substring(2);
                    break;
                // Only the exact text "1" enables. Any other text, including an empty one,
                // disables.
                case "RC": type = GeneralReaderCommand.commandtype.barcodecontrol; s.enableBarcodeReader = arg == "1"; break;
                case "RE": type = GeneralReaderCommand.commandtype.chipcardcommand; s.ChipCardEnable = arg == "1"; break;
                // RT and RW carry no data beyond the reader number.
                case "RT": type = GeneralReaderCommand.commandtype.emv_continuetransaction; break;
                case "RX": type = GeneralReaderCommand.commandtype.emv_completetransaction; s.EMVTags = arg; break;
                case "RA": type = GeneralReaderCommand.commandtype.apdurequest; s.CAPDU = arg; break;
                case "RV": type = GeneralReaderCommand.commandtype.validatepinblock; s.PINBlock = arg; break;
                case "RY": type = GeneralReaderCommand.commandtype.setemvappdata; s.EmvAppData = EMVData(readerid, arg); break;
                case "RZ": type = GeneralReaderCommand.commandtype.setemvpublickey; s.EmvAppData = EMVData(readerid, arg); break;
                case "RW": type = GeneralReaderCommand.commandtype.sendemvdata; break;
                // Unknown R commands return null, which becomes NAK.
                default: return null;
            }
            // Gives NAK when the reader number is outside 1..READER_COUNT, and ACK once the
            // command is stored or queued.
            return Result(GRM.QueueCommand(readerid, new GeneralReaderCommand(type, s)));
        }

        // the fields of EMVApplicationData in their order, separated by '|'
        private static ConexxusChannel.EMVApplicationData EMVData(int readerid, string arg)
        {
            // The arg must split into at least 22 fields; with fewer, an index throws and the
            // whole command gets NAK. Extra fields are ignored, and empty fields come through as
            // empty strings.
            string[] f = arg.Split('|');
            ConexxusChannel.EMVApplicationData d = new ConexxusChannel.EMVApplicationData();
            d.ReaderID = readerid;
            d.Rid = f[0]; d.Name = f[1]; d.Pix = f[2]; d.Version = f[3]; d.TAC_Default = f[4]; d.TAC_Denial = f[5]; d.TAC_Online = f[6];
            d.DDOL = f[7]; d.TDOL = f[8]; d.SelectionIndicator = f[9]; d.FloorLimit = f[10]; d.ThresholdValue = f[11];
            d.TargetPercentage = f[12]; d.MaxPercentage = f[13]; d.TermCap = f[14]; d.SignAlgorithm = f[15]; d.Exponent = f[16];
            // PinBypass is true only for exactly "Y".
            d.Number = f[17]; d.HashAlgorithm = f[18]; d.HashValue = f[19]; d.Modulus = f[20]; d.PinBypass = f[21] == "Y";
            return d;
        }

        // q: C card, K keys, P PIN, B barcode, A APDU, V PIN block, S EMV selected, O EMV online request, T EMV result
        private static string ReaderResult(int readerid, string q, GeneralReaderManager GRM)
        {
            // The reply starts with the two-digit reader number and the queue letter. Reader 3
            // polling "C" gives "03C", which ProcessMessage frames as STX "RQ03C..." ETX.
            string id = readerid.ToString("00") + q;
            switch (q)
            {
                case "C":
                    GeneralReaderManager.CardTrackEntryStruct card;
                    // Card, key, PIN and barcode entries are matched on DeviceNumber, while APDU,
                    // PIN block and EMV entries are matched on TerminalID. NAK means nothing is
                    // waiting for this reader.
                    if (!GRM.TakeTopEntry(c => c.CardQue, e => e.DeviceNumber == readerid, out card)) return NAK;
                    // Sends three tracks separated by '|', each cut at its first zero byte. For
                    // example, tracks "A", "B" and an empty one give "03CA|B|".
                    return id + Track(card.Track1) + "|" + Track(card.Track2) + "|" + Track(card.Track3);
                case "K":
                    GeneralReaderManager.CardKeyEntryStruct key;
                    if (!GRM.TakeTopEntry(c => c.KeyQue, e => e.DeviceNumber == readerid, out key)) return NAK;
                    // Only the first ByteCount bytes of the key buffer are sent, decoded as ASCII.
                    return id + Encoding.ASCII.GetString(key.KeyBuffer, 0, (int)key.ByteCount);
                case "P":
                    GeneralReaderManager.PINEntry_Struct pin;
                    if (!GRM.TakeTopEntry(c => c.PINEntryQue, e => e.DeviceNumber == readerid, out pin)) return NAK;
                    // Sends one digit for the cancel flag, then the PIN block and KSN separated by
                    // '|'.
                    return id + (pin.Cancelled ? "1" : "0") + pin.PINBlock + "|" + pin.KSN;
                case "B":
                    GeneralReaderManager.BarcodeEntryStruct barcode;
                    if (!GRM.TakeTopEntry(c => c.BarcodeQue, e => e.DeviceNumber == readerid, out barcode)) return NAK;
                    // BarcodeType appears as its enum name, as in "03BEAN13|" followed by the
                    // data.
                    return id + barcode.BarcodeType + "|" + barcode.BarcodeData;
                case "A":
                    GeneralReaderManager.APDUDataStruct apdu;
                    if (!GRM.TakeTopEntry(c => c.APDUQue, e => e.TerminalID == readerid, out apdu)) return NAK;
                    return id + apdu.RAPDU;
                case "V":
                    GeneralReaderManager.PINBlockDataStruct pinblock;
                    if (!GRM.TakeTopEntry(c => c.PINBlockQue, e => e.TerminalID == readerid, out pinblock)) return NAK;
                    // The success flag is sent as "1" or "0".
                    return id + (pinblock.success ? "1" : "0");
                case "S": return EMVResult(id, GRM, c => c.EMVApplicationSelectedQue, readerid);
                case "O": return EMVResult(id, GRM, c => c.EMVOnlineApprovalRequestQue, readerid);
                case "T": return EMVResult(id, GRM, c => c.EMVTransactionResultQue, readerid);
            }
            // Unknown queue letters return null, which becomes NAK.
            return null;
        }

        private static string EMVResult(string id, GeneralReaderManager GRM, Func<ConexxusChannel, System.Collections.Generic.List<GeneralReaderManager.EMVDataStruct>> que, int readerid)
        {
            GeneralReaderManager.EMVDataStruct emv;
            // Approval and FailReason are sent as their enum names, for example
            // "Approved|Unknown|0|" followed by the ATR and tag data separated by '|'.
            if (!GRM.TakeTopEntry(que, e => e.TerminalID == readerid, out emv)) return NAK;
            return id + emv.Approval + "|" + emv.FailReason + "|" + (emv.AskedForPIN ? "1" : "0") + "|" + emv.AtrData + "|" + emv.EMVTags;
        }

        private static string Track(byte[] track)
        {
            // Stops at the first zero byte, so the unused tail of the fixed-size buffer is
            // dropped. A buffer with no zero byte is sent whole.
            int len = Array.IndexOf(track, (byte)0);
            return Encoding.ASCII.GetString(track, 0, len < 0 ? track.Length : len);
        }

        // WS c status, WO c operator (IO) status, WR c returned text;
        // WC c pp l code request, WV c code cancel, WK c code status, WP c price list, WU c l + 12 x ppppp set prices, WA c audit report
        private static string CarWashCommand(string cmd, string data, GeneralCWManager GCWM)
        {
            // Every W command starts with a one-digit car wash channel, and the replies repeat
            // that digit as text.
            int channelid = General.parseint(data.Substring(0, 1));
            // The request cases below fill only the fields they need in this fresh struct before
            // it is sent.
            GeneralCarwashCommand.CarWashDataStruct p = new GeneralCarwashCommand.CarWashDataStruct(0);
            switch (cmd)
            {
                case "WS":
                    p = GCWM.GetCWStatus(channelid);
                    // Each status is padded to three digits, so 1, 20 and 3 on channel 2 give
                    // "2001020003".
                    return data.Substring(0, 1) + p.CustomerStatus.ToString("000") + p.ControllerStatus.ToString("000") + p.WashStatus.ToString("000");
                case "WO":
                    // The operator status is padded to five digits.
                    return data.Substring(0, 1) + GCWM.GetOperatorStatus(channelid).ToString("00000");
                case "WR":
                    // GetReturnData fills p and returns how many ReportData characters to send.
                    // The type pointer and the report text are separated by a newline.
                    int len = GCWM.GetReturnData(channelid, ref p);
                    return data.Substring(0, 1) + p.CarWashTypePtr + "\n" + new string(p.ReportData, 0, len);
                case "WC":
                    p.Command = GeneralCarwashCommand.CW_GET_CODE;
                    // Positions 1-2 hold the program number and position 3 the price level, so
                    // data "1052" asks channel 1 for program 05 at level 2.
                    p.RequestCodeInfo.ProgramNumber = (uint)General.parseint(data.Substring(1, 2));
                    p.RequestCodeInfo.PriceLevel = (uint)General.parseint(data.Substring(3, 1));
                    break;
                case "WV":
                case "WK":
                    // The code is everything in data after the channel digit.
                    p.Command = cmd == "WV" ? (uint)GeneralCarwashCommand.CW_CANCEL_CODE : GeneralCarwashCommand.CW_GET_CODE_STAUS;
                    p.CarWashCodeData.CarWashCode = (uint)General.parseint(data.Substring(1));
                    break;
                case "WP": p.Command = GeneralCarwashCommand.CW_GET_PRICE_DATA; break;
                case "WU":
                    p.Command = GeneralCarwashCommand.CW_SET_PRICE_DATA;
                    int level = General.parseint(data.Substring(1, 1));
                    // After one level digit come 5-digit prices, so the count is (length - 2) / 5.
                    // For example, "1001500" followed by "01200" is 12 characters long and gives 2
                    // programs priced 1500 and 1200. A partial trailing group is dropped, and the
                    // loop also stops at the size of ItemInfo.
                    p.CarWashConfig.ProgramCount = (uint)((data.Length - 2) / 5);
                    for (int i = 0; i < p.CarWashConfig.ProgramCount && i < p.CarWashConfig.ItemInfo.Length; i++)
                    {
                        uint price = (uint)General.parseint(data.Substring(2 + i * 5, 5));
                        // Level 0 sets full prices, level 1 the first discount, and any other
                        // digit the second discount.
                        if (level == 0) p.CarWashConfig.ItemInfo[i].FullPrice = price;
                        else if (level == 1) p.CarWashConfig.ItemInfo[i].Discount1Price = price;
                        else p.CarWashConfig.ItemInfo[i].Discount2Price = price;
                    }
                    break;
                case "WA": p.Command = GeneralCarwashCommand.CW_GET_REPORT_DATA; break;
                default: return null;
            }
            return Result(GCWM.RequestData(channelid, p));
        }

        // SP c + 10 x pppp store prices, SD c ii m display control, SS c price data
        private static string PriceSignCommand(string cmd, string data, GeneralPriceSignManager GPSM)
        {
            // Every S command starts with a one-digit channel number.
            int channelid = General.parseint(data.Substring(0, 1));
            switch (cmd)
            {
                case "SP":
                    int[] prices = new int[GeneralPriceSignManager.MAX_PS_PRICES];
                    // Reads 4-digit prices after the channel digit until MAX_PS_PRICES is reached
                    // or the data runs out. For example, "129993199" fills prices 2999 and 3199
                    // and leaves the rest at 0.
                    for (int i = 0; i < prices.Length && 1 + i * 4 + 4 <= data.Length; i++)
                        prices[i] = General.parseint(data.Substring(1 + i * 4, 4));
                    GPSM.StorePrices(channelid, prices);
                    return ACK;
                case "SD":
                    // Positions 1-2 and position 3 are passed as two numbers. The reply is ACK
                    // only when SetDisplayControl returns 0.
                    return Result(GPSM.SetDisplayControl(channelid, General.parseint(data.Substring(1, 2)), General.parseint(data.Substring(3, 1))) == 0);
                case "SS":
                    GeneralPriceSignManager.PriceSignDataStruct ps = GPSM.ReturnPriceData(channelid);
                    // A null price array is answered NAK instead of building a reply.
                    if (ps.Price == null) return NAK;
                    // The status fields are concatenated as text, with intensity padded to two
                    // digits, and each price is then appended as four digits.
                    string reply = data.Substring(0, 1) + ps.COMStatus + ps.PriceStatus + ps.DimMode + ps.Intensity.ToString("00");
                    foreach (int price in ps.Price) reply += price.ToString("0000");
                    return reply;
            }
            return null;
        }

        // TR tt iiiiiiiiii start a report for tank tt, TS iiiiiiiiii its status, TG iiiiiiiiii the report
        private static string TankGaugeCommand(string cmd, string data, ATGManager ATGM)
        {
            switch (cmd)
            {
                // TR takes a two-digit tank number and a request id from the rest of the data.
                // uint.Parse throws on an empty id or non-digits, which gives NAK. The manager's
                // result is sent as text.
                case "TR": return ATGM.StartReport(General.parseint(data.Substring(0, 2)), uint.Parse(data.Substring(2))).ToString();
                // The whole of data is the request id.
                case "TS": return ATGM.GetReportStatus(uint.Parse(data)).ToString();
                case "TG":
                    ATGChannel.ATG_report_struct r = ATGM.GetReport(uint.Parse(data));
                    // The reply holds the two-digit tank and the report status, then the
                    // inventory, alarm, leak and delivery reports separated by '|'.
                    return r.TankNum.ToString("00") + r.report_status + "|" + General.CharArrayToString(r.inventory_report) + "|" + General.CharArrayToString(r.alarm_report)
                        + "|" + General.CharArrayToString(r.leak_report) + "|" + General.CharArrayToString(r.delivery_report);
            }
            return null;
        }
    }
}
