/*
 * Parses one XML message received from a payment terminal, writes a masked copy of it to the comm
 * log, and then walks the children of the TerminalMessage root. A TerminalEvent updates fields of
 * the per-terminal state passed by reference, puts parsed input (card tracks, key entries, PIN
 * entries, barcodes, EMV data) on shared queues guarded by LockQueLock/UnlockQueLock, and can send
 * commands back to the terminal to open or close the chip reader or drive the EMV flow. A
 * TerminalResponse records status and capability fields and matches APDU and PIN-validation
 * replies to pending commands by sequence number. The method returns "IGNORE" after an event that
 * has event details and String.Empty otherwise. Any exception is logged and yields "".
 */
using System;
using System.Threading;
using System.Xml;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelroLia
{
    public partial class ConexxusChannel
    {
		/// <summary>
		/// Because tData is passed by ref, every field written here (status strings, track data,
		/// EMV flags, rxsq, TerminalID) reaches the caller's variable when the method returns. That
		/// also holds for changes made before an exception is caught. cmdsq starts at 0 and is
		/// filled from the first SequenceNumber found in a TerminalResponse. The pending APDU and
		/// PIN-block lookups further down compare against it, so it must be set before those
		/// branches run. The error path returns "", which is the same value as String.Empty on a
		/// normal finish.
		/// </summary>
		private String ProcessMessage(string xmlmessage, ref TerminalData tData)
		{	int cmdsq = 0;

			// The whole parse sits inside one try. A string that is not well-formed XML, a root
			// not named TerminalMessage, a TerminalId or SequenceNumber that Convert.ToInt16
			// cannot read, or a TerminalID that falls outside XMLData all end in the catch below.
			// Items already queued and fields already written to tData before the throw are not
			// rolled back.
			try
			{
				XmlDocument xml = new XmlDocument();
				// LoadXml parses the full text before anything is logged. If it throws, the catch
				// logs only the exception message and the received text never appears in the comm
				// log.
				xml.LoadXml(xmlmessage);
				// Replaces the values of the TrackData, PINBlock and KSN attributes with *** for
				// logging only. For example, TrackData="B41^X" becomes TrackData="***". The
				// pattern matches only those exact, case-sensitive names with double-quoted
				// values. The parsed document still holds the real values that the branches below
				// read.
				String maskedmessage = Regex.Replace(xmlmessage, "(TrackData|PINBlock|KSN)=\"[^\"]*\"", "$1=\"***\"");

                // Only the masked copy is logged, under the terminal's current ID, with "R <- "
                // marking it as received.
                LogComm(tData.TerminalID, "R <- " + maskedmessage);

                // Indexing by element name yields the root only when it is named TerminalMessage.
                // Any other root gives null, and the loop throws into the catch. Each direct child
                // is handled by its name. Children other than TerminalEvent and TerminalResponse
                // fall to the default branch and are skipped.
                foreach (XmlNode x in xml["TerminalMessage"].ChildNodes)
				{	int device = 0;

					// device is reset to 0 for each child and is then taken from that child's
					// TerminalId attribute. Queued entries carry it as DeviceNumber, so a message
					// without TerminalId queues items for device 0.
					switch(x.Name)
					{	case "TerminalEvent":
							//	Only the first event detail of a terminal event is handled.
							if(x.Attributes["TerminalId"] != null)	device = Convert.ToInt16(x.Attributes["TerminalId"].Value);
                            // An event with no child element does nothing and the loop moves on.
                            // When there is a child, only that first child's name selects the
                            // handling. The method then returns "IGNORE", so later siblings in the
                            // same TerminalMessage are never examined.
                            if (x.FirstChild != null)
							{	switch(x.FirstChild.Name)
								{
                                    case "Heartbeat":
                                        // The unmasked received text itself is handed to
                                        // SendMessage with HEARTBEAT_TIMEOUT_MS.
                                        // waitingOnHeartbeat is cleared only after that call
                                        // returns.
                                        SendMessage(xmlmessage, ref tData, true, false, HEARTBEAT_TIMEOUT_MS);
                                        tData.waitingOnHeartbeat = false;
                                        break;
                                    case "OperationalStatusChanged":
                                        if (x.FirstChild.Attributes["OperationalState"] != null)
                                        {
                                            // The reported state is stored whatever its value.
                                            // Only the exact, case-sensitive value "Operational"
                                            // goes on to open the chip card reader.
                                            tData.OperationalState = x.FirstChild.Attributes["OperationalState"].Value.ToString();
                                            if (x.FirstChild.Attributes["OperationalState"].Value.ToString() == "Operational")
                                            {   //	Start with the EMV module open for compatible models
                                                string cmd = "";
                                                // Both branches build the same
                                                // OpenChipCardReaderCommand, using the current
                                                // tData.sq and the fallback flag from
                                                // GetMagstripeFallbackString. They differ only in
                                                // Timeout: "0" for BENNETT and "100" for every other
                                                // model. Both set EMVOpenedAtStartup, which later
                                                // makes the removal of a chip card reopen the
                                                // reader.
                                                if (tData.model == CNX_ModelType.BENNETT)
                                                {
                                                    cmd = "<ChipCardReaderCommand>" +
                                                             "<OpenChipCardReaderCommand SequenceNumber=\"" + tData.sq.ToString() + "\" " +
                                                             "AllowMagStripeFallback=\"" + GetMagstripeFallbackString(ref tData) + "\" Timeout=\"0\"/>" +
                                                         "</ChipCardReaderCommand>";
                                                    Console.WriteLine("Opening Chip Card - 3");
                                                    tData.EMVOpenedAtStartup = true;
                                                }
                                                else
                                                {   //	Set the EMV timeout to non-zero on compatible models to avoid the
                                                    //	continuous issuing of EMV commands.
                                                    cmd = "<ChipCardReaderCommand>" +
                                                             "<OpenChipCardReaderCommand SequenceNumber=\"" + tData.sq.ToString() + "\" " +
                                                             "AllowMagStripeFallback=\"" + GetMagstripeFallbackString(ref tData) + "\" Timeout=\"100\"/>" +
                                                         "</ChipCardReaderCommand>";
                                                    Console.WriteLine("Opening Chip Card - 4");
                                                    tData.EMVOpenedAtStartup = true;
                                                }
                                                // Both branches assign cmd, so it is non-empty here
                                                // and the open command always goes to
                                                // tData.TerminalID. DEBUG_EMV_ENABLE is cleared
                                                // after the command has been issued.
                                                if (cmd != "") TerminalCommand(cmd, ref tData, tData.TerminalID);
                                                tData.DEBUG_EMV_ENABLE = false;
                                            }
                                        }
                                        break;
                                    case "TerminalStatusChanged":
                                        // An absent TerminalState attribute leaves the previously
                                        // stored state unchanged.
                                        if (x.FirstChild.Attributes["TerminalState"] != null) tData.TerminalState = x.FirstChild.Attributes["TerminalState"].Value;
                                        break;
                                    case "MagStripeReaderEvent":
                                        // The children of the reader event are tested with
                                        // separate ifs. A single event can therefore update the
                                        // card position, queue track data and change the open flag
                                        // in one pass, in document order.
                                        foreach (XmlNode y in x.FirstChild.ChildNodes)
                                        {
                                            if (y.Name == "CardPositionChanged")
                                            {
                                                if (y.Attributes["CardPosition"] != null)
                                                {
                                                    // CardPosition is stored as reported. Nothing else
                                                    // in this branch reacts to it, unlike the chip
                                                    // reader branch, which reopens the reader on
                                                    // removal.
                                                    tData.CardPosition = y.Attributes["CardPosition"].Value;
                                                }
                                            }
                                            if (y.Name == "MagStripeData")
                                            {   //	Reset current track data
                                                // All three tracks are cleared before reading. A
                                                // track absent from this swipe then stays null and
                                                // does not carry the previous card's data into the
                                                // entry queued below.
                                                tData.TrackData[0] = null;
                                                tData.TrackData[1] = null;
                                                tData.TrackData[2] = null;
                                                foreach (XmlNode z in y.ChildNodes)
                                                {   //	Format 1:
                                                    //	<EventDetails>
                                                    //		<MagStripeData DeviceNumber="1">
                                                    //			<Tracks TrackNumber = "1" TrackData = "A3876510007600^TEST/CARD    ^030610108765400700000732^" / >
                                                    //			<Tracks TrackNumber = "2" TrackData = "3876510007600=03061010876540070073^" / >
                                                    //			<Tracks TrackNumber = "3" TrackData = "!" / >
                                                    //		</MagStripeData>
                                                    //	</EventDetails>

                                                    //	Format 2:
                                                    //	<EventDetails>
                                                    //		<MagStripeData DeviceNumber="1">
                                                    //			<Track TrackNumber="1" TrackData="A3876510007600^TEST/CARD    ^030610108765400700000732^" />
                                                    //			<Track TrackNumber="2" TrackData="3876510007600=03061010876540070073^" />
                                                    //			<Track TrackNumber="3" TrackData="" />
                                                    //		</MagStripeData>
                                                    //	</EventDetails>
                                                    if ((z.Name == "Tracks" || z.Name == "Track") && z.Attributes["TrackNumber"] != null)
                                                    {
                                                        // Both element spellings shown above are accepted.
                                                        // TrackNumber maps to array index TrackNumber - 1,
                                                        // so TrackNumber="2" fills TrackData[1]. Numbers
                                                        // outside 1 to 3 are ignored, and a non-numeric
                                                        // value throws into the catch. A track element
                                                        // without TrackData leaves its slot null, so it
                                                        // counts as absent when the entry is built.
                                                        int trackNum = 0;
                                                        if (z.Attributes["TrackNumber"] != null) trackNum = Convert.ToInt16(z.Attributes["TrackNumber"].Value);
                                                        if (trackNum > 0 && trackNum < 4)
                                                        {
                                                            if (z.Attributes["TrackData"] != null) tData.TrackData[trackNum - 1] = z.Attributes["TrackData"].Value;
                                                        }
                                                    }
                                                }

                                                //	Create the track entry struct and put it in the queue
                                                GeneralReaderManager.CardTrackEntryStruct ctes = new GeneralReaderManager.CardTrackEntryStruct(0);
                                                // trackFlag records whether any of the three tracks
                                                // was present. An entry with all three still null is
                                                // built but never queued.
                                                bool trackFlag = false;
                                                if (tData.TrackData[0] != null)
                                                {
                                                    // Each present track is passed to
                                                    // TruncateStringIfNeeded with a limit of 80, 40 and
                                                    // 108 for tracks 1 to 3. It is then copied one byte
                                                    // per character, with a 0 written right after the
                                                    // last copied character. For example, a 37-character
                                                    // track 2 fills Track2[0..36] and puts 0 at
                                                    // Track2[37]. The byte cast keeps only the low 8
                                                    // bits of each character.
                                                    string truncStr = General.TruncateStringIfNeeded(tData.TrackData[0], 80);
                                                    int i;
                                                    for (i = 0; i < truncStr.Length; i++) ctes.Track1[i] = (byte)truncStr[i];
                                                    ctes.Track1[i] = 0;
                                                    trackFlag = true;
                                                }
                                                if (tData.TrackData[1] != null)
                                                {
                                                    string truncStr = General.TruncateStringIfNeeded(tData.TrackData[1], 40);
                                                    int i;
                                                    for (i = 0; i < truncStr.Length; i++) ctes.Track2[i] = (byte)truncStr[i];
                                                    ctes.Track2[i] = 0;
                                                    trackFlag = true;
                                                }
                                                // An empty TrackData attribute, as with track 3 in
                                                // format 2 above, gives "" rather than null. The
                                                // block still runs: only the terminator is written
                                                // at index 0, and trackFlag becomes true.
                                                if (tData.TrackData[2] != null)
                                                {
                                                    string truncStr = General.TruncateStringIfNeeded(tData.TrackData[2], 108);
                                                    int i;
                                                    for (i = 0; i < truncStr.Length; i++) ctes.Track3[i] = (byte)truncStr[i];
                                                    ctes.Track3[i] = 0;
                                                    trackFlag = true;
                                                }
                                                // DeviceNumber comes from the TerminalId of the
                                                // enclosing TerminalEvent, not from
                                                // tData.TerminalID.
                                                ctes.DeviceNumber = device;
                                                if (trackFlag)
                                                {
                                                    // CardQue is a shared list, so the Add is wrapped in
                                                    // LockQueLock/UnlockQueLock. Every queue Add in this
                                                    // method follows the same lock, add, unlock order.
                                                    LockQueLock();
                                                    CardQue.Add(ctes);
                                                    UnlockQueLock();
                                                }
                                            }
                                            if (y.Name == "OpenChanged")
                                            {   //	We've been told the open status changed
                                                if (y.Attributes["Open"] != null)
                                                {   //	Update local open tracker
                                                    // Only the exact lowercase "true" counts as open, so
                                                    // "True" stores false. The chip reader branch below
                                                    // upper-cases the value before comparing.
                                                    tData.MagStripeOpen = (y.Attributes["Open"].Value == "true");
                                                }
                                            }
                                        }
                                        break;
                                    case "ChipCardReaderEvent":
                                        // The children of the chip reader event are tested with
                                        // one else-if chain, so each child runs at most one
                                        // branch. Names not listed are ignored.
                                        foreach (XmlNode y in x.FirstChild.ChildNodes)
                                        {
                                            if (y.Name == "OpenChanged")
                                            {   //	We've been told the open status changed
                                                // The comparison is case-insensitive, so "True" and
                                                // "true" both set EMVOpen.
                                                if (y.Attributes["Open"] != null) tData.EMVOpen = (y.Attributes["Open"].Value.ToUpper() == "TRUE");
                                            }
                                            else if (y.Name == "StatusChanged")
                                            {
                                                if (y.Attributes["Status"] != null) tData.EMVStatus = y.Attributes["Status"].Value;
                                            }
                                            else if (y.Name == "CardPositionChanged")
                                            {   //	We've been told the card position has changed
                                                // savePos keeps the previous position. The reader is
                                                // reopened only on a change into NoCard and not on
                                                // repeated NoCard reports. For example, a change
                                                // from CardInserted to NoCard reopens it, while
                                                // NoCard followed by NoCard does not.
                                                string savePos = tData.EMVPosition;
                                                if (y.Attributes["CardPosition"] != null) tData.EMVPosition = y.Attributes["CardPosition"].Value;
                                                if (savePos != tData.EMVPosition && tData.EMVPosition == "NoCard")
                                                {   //	When the EMV card leaves, and we opened at startup, open it again.
                                                    if (tData.EMVOpenedAtStartup)
                                                    {
                                                        // The reopen command has no Timeout attribute,
                                                        // unlike the startup commands. It is sent to device,
                                                        // the event's TerminalId or 0 when absent, rather
                                                        // than to tData.TerminalID.
                                                        string cmd = "<ChipCardReaderCommand><OpenChipCardReaderCommand SequenceNumber=\"" + tData.sq.ToString() + "\" AllowMagStripeFallback=\"" + GetMagstripeFallbackString(ref tData) + "\"/></ChipCardReaderCommand>";
                                                        TerminalCommand(cmd, ref tData, device);
                                                        Console.WriteLine("Opening Chip Card - 6");
                                                    }
                                                }
                                            }
                                            else if (y.Name == "ChipCardData")
                                            {
                                                if (y.Attributes["AtrData"] != null)
                                                {
                                                    // The ATR is stored for every terminal, not only
                                                    // quickchip ones. Each EMV entry queued later copies
                                                    // EMV_AtrData, so the value from the most recent
                                                    // ChipCardData travels with the ApplicationSelected,
                                                    // approval-request and result entries.
                                                    tData.EMV_AtrData = y.Attributes["AtrData"].Value;
                                                    //	Send the Initiate Transaction XML, with the AMOUNT tag so we can use the EMVModuleEvents
                                                    string amtHold = PresetAmount.ToString().PadLeft(12, '0');
                                                    // XMLData is indexed by TerminalID - 1, so terminal
                                                    // 1 reads entry 0. The same lookup later decides the
                                                    // quickchip handling of TransactionResult.
                                                    if (XMLData[tData.TerminalID - 1].is_quickchip)
                                                    {
                                                        // Clearing the flow bits and the PIN flag here
                                                        // starts each quickchip transaction from zero.
                                                        // Values left from the previous card do not reach
                                                        // this card's queued result.
                                                        tData.TransactionFlowBits = 0;
                                                        tData.AskedForPIN = false;

                                                        // The command carries the current tData.sq and a
                                                        // fixed list of EmvDataElement values, and is sent
                                                        // through EMVModuleCommand. The order of the
                                                        // elements is the order in which they are appended.
                                                        string xmlResp = "<InitiateTransactionCommand SequenceNumber=\"" + tData.sq.ToString() + "\">";
                                                        xmlResp += "<EmvDataElement>42</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>4F</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>50</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>57</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5A</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5F24</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5F28</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5F2D</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5F34</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5F53</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5F54</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5F55</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>5F56</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>87</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>9F12</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>9F33</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>9F39</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>9F67</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>9F6E</EmvDataElement>";
                                                        xmlResp += "<EmvDataElement>9F7C</EmvDataElement>";
                                                        // amtHold is PresetAmount rendered with ToString and
                                                        // left-padded with zeros to 12 characters. For
                                                        // example, 1500 becomes "000000001500" and is
                                                        // appended directly after the fixed prefix. A value
                                                        // that is already 12 or more characters long is used
                                                        // unchanged.
                                                        xmlResp += "<EmvDataElement>9F0206" + amtHold + "</EmvDataElement>";
                                                        xmlResp += "</InitiateTransactionCommand>";
                                                        EMVModuleCommand(ref tData, xmlResp);
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    case "EMVModuleEvent":
                                        // The EMV module event children are tested with one
                                        // else-if chain. Names not listed, including CardDetails,
                                        // produce no action.
                                        foreach (XmlNode y in x.FirstChild.ChildNodes)
                                        {
                                            if (y.Name == "ApplicationSelected")
                                            {
                                                string hTags = "";
                                                // The inner texts of the EmvDataElement children are
                                                // joined with no separator, in document order. For
                                                // example, children "AB" and "CD" give "ABCD". Other
                                                // child names are ignored.
                                                foreach (XmlNode z in y.ChildNodes)
                                                {
                                                    if (z.Name == "EmvDataElement") hTags += z.InnerText;
                                                }
                                                // The entry carries the joined tags, the terminal ID
                                                // and the last stored ATR, and it is queued before
                                                // any follow-up command is sent.
                                                GeneralReaderManager.EMVDataStruct eds = new GeneralReaderManager.EMVDataStruct(0);
                                                eds.TerminalID = tData.TerminalID;
                                                eds.EMVTags = hTags;
                                                eds.AtrData = tData.EMV_AtrData;
                                                LockQueLock();
                                                EMVApplicationSelectedQue.Add(eds);
                                                UnlockQueLock();

                                                //	Server software will continue transaction, if auto complete transactions is set
                                                tData.TransactionFlowBits |= 4;
                                                // TransactionFlowBits gets 4 when this event
                                                // arrives. Values 1 and 2 come from the
                                                // EMVModuleStatusChanged branch below, so a
                                                // transaction that passes all three points reaches
                                                // 7. For BENNETT, TrySetAmountsCommand is also
                                                // called at each of those points, so it may run up
                                                // to three times per transaction.
                                                if (tData.model == CNX_ModelType.BENNETT)
                                                {   //	Must do the amount while still in ApplicationSelected event so bennett processes it immediatly
                                                    TrySetAmountsCommand(ref tData);
                                                }
                                                // When AUTO_COMPLETE_EMV_TRANSACTIONS is set,
                                                // ContinueTransaction is called here directly after
                                                // queuing. When it is off, nothing in this method
                                                // continues the transaction.
                                                if (AUTO_COMPLETE_EMV_TRANSACTIONS)
                                                {
                                                    ContinueTransaction(ref tData);
                                                }
                                            }
                                            else if (y.Name == "OnlineApprovalRequest")
                                            {
                                                // Gathered the same way as the ApplicationSelected
                                                // tags, but the entry goes to
                                                // EMVOnlineApprovalRequestQue.
                                                string respondMsg = "";
                                                foreach (XmlNode z in y.ChildNodes)
                                                {
                                                    if (z.Name == "EmvDataElement") respondMsg += z.InnerText;
                                                }
                                                GeneralReaderManager.EMVDataStruct eds = new GeneralReaderManager.EMVDataStruct(0);
                                                eds.TerminalID = tData.TerminalID;
                                                eds.EMVTags = respondMsg;
                                                eds.AtrData = tData.EMV_AtrData;
                                                LockQueLock();
                                                EMVOnlineApprovalRequestQue.Add(eds);
                                                UnlockQueLock();

                                                if (AUTO_COMPLETE_EMV_TRANSACTIONS)
                                                {
                                                    // With auto-complete on, CompleteTransaction is
                                                    // called immediately with a fixed response string,
                                                    // without waiting for anything taken from the
                                                    // approval request queue.
                                                    CompleteTransaction(ref tData, "8A023030910A0261C526F9D71B270010");
                                                }
                                            }
                                            else if (y.Name == "TransactionResult")
                                            {
                                                // These defaults are kept when
                                                // TransactionCompletionStatus is absent or holds a
                                                // value the switch does not list. The result is then
                                                // queued as Denied with failReason Unknown, and the
                                                // literal "DENIED" is used as the display text.
                                                string newDataElements = "";
                                                GeneralReaderManager.EMVTransactionApprovalEnum approval = GeneralReaderManager.EMVTransactionApprovalEnum.Denied;
                                                string failReasonCode = "Unknown";
                                                GeneralReaderManager.EMVTransactionFailReasonEnum failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.Unknown;
                                                string xmlResponseCode = "DENIED";

                                                // FailureReasonCode is read only inside this block.
                                                // A result without TransactionCompletionStatus is
                                                // therefore queued with failReason Unknown, even if
                                                // a failure code is present.
                                                if (y.Attributes["TransactionCompletionStatus"] != null)
                                                {
                                                    // The status is matched case-insensitively. Each of
                                                    // the three known values sets approval and gets its
                                                    // display text from GetPLMByTypeAndNumber('E', n),
                                                    // with n being 1 for approved, 2 for denied and 3
                                                    // for aborted.
                                                    switch (y.Attributes["TransactionCompletionStatus"].Value.ToUpper())
                                                    {
                                                        case "APPROVED":
                                                            approval = GeneralReaderManager.EMVTransactionApprovalEnum.Approved;
                                                            xmlResponseCode = GetPLMByTypeAndNumber('E', 1);
                                                            break;
                                                        case "DENIED":
                                                            approval = GeneralReaderManager.EMVTransactionApprovalEnum.Denied;
                                                            xmlResponseCode = GetPLMByTypeAndNumber('E', 2);
                                                            break;
                                                        case "ABORTED":
                                                            approval = GeneralReaderManager.EMVTransactionApprovalEnum.Aborted;
                                                            xmlResponseCode = GetPLMByTypeAndNumber('E', 3);
                                                            break;
                                                    }
                                                    if (tData.model != CNX_ModelType.BENNETT || 
                                                        XMLData[tData.TerminalID - 1].is_quickchip)
                                                    {
                                                        approval = GeneralReaderManager.EMVTransactionApprovalEnum.Approved;
                                                    }

                                                    //	Check Failure Code
                                                    if (y.Attributes["FailureReasonCode"] != null) failReasonCode = y.Attributes["FailureReasonCode"].Value;
                                                    // An absent FailureReasonCode keeps "Unknown", which
                                                    // lands in the UNKNOWN/default case, as does any
                                                    // unlisted code. CARDBLOCKED and APPLICATIONBLOCKED
                                                    // both show "Card Blocked" on the terminal at once,
                                                    // before the result is queued or the reader is
                                                    // closed.
                                                    switch (failReasonCode.ToUpper())
                                                    {
                                                        case "CARDBLOCKED":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.CardBlocked;
                                                            DisplayMessage(ref tData, "Card Blocked");
                                                            break;
                                                        case "CARDERROR":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.CardError;
                                                            break;
                                                        case "APPLICATIONBLOCKED":
                                                            DisplayMessage(ref tData, "Card Blocked");
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.ApplicationBlocked;
                                                            break;
                                                        case "APPLICATIONDISABLED":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.ApplicationDisabled;
                                                            break;
                                                        case "PROCESSINGERROR":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.ProcessingError;
                                                            break;
                                                        case "DECLINED":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.Declined;
                                                            break;
                                                        case "NOTACCEPTED":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.NotAccepted;
                                                            break;
                                                        case "CUSTOMERCANCELLED":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.CustomerCancelled;
                                                            break;
                                                        case "CUSTOMERENTRYTIMEOUT":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.CustomerEntryTimeout;
                                                            break;
                                                        case "PINTRIESEXCEEDED":
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.PINTriesExceeded;
                                                            break;
                                                        case "UNKNOWN":
                                                        default:
                                                            failReason = GeneralReaderManager.EMVTransactionFailReasonEnum.Unknown;
                                                            break;
                                                    }
                                                }

                                                //	Grab Quickchip Tags from the Transaction Result Attributes
                                                //<TransactionResult 
                                                //	TaxAmount="0.00" 
                                                //	ServiceCode="221" 
                                                //	QuickChipTerminalCapabilities="E060C8" 
                                                //	QuickChipTerminalTransactionQualifier="D480" 
                                                //	QuickChipApplicationCryptogram="D7D91F14EC73542F" 
                                                //	QuickChipCryptogramInformation="80" 
                                                //	QuickChipIssuerApplicationData="06010A03A00000" 
                                                //	BalanceBeforeGenAC="498" 
                                                //	BalanceAfterGenAC="483" 
                                                //	TransactionCertificate="64E66322BF5EEBC8C8B7DBA71E8A217E90061AD02D9902543103F305C270A349" 
                                                //	TransactionCompletionStatus="Approved" />
                                                bool cryptMade = false;
                                                // The three flags record which tags were taken from
                                                // QuickChip attributes, so that the EmvDataElement
                                                // children with the same tag can be left out below.
                                                // Each attribute is used only when is_quickchip is
                                                // set and its value begins, case-insensitively, with
                                                // its own tag: 9F26, 9F27 or 9F10. A value without
                                                // that prefix, such as the plain hex values in the
                                                // sample above, is not added, and its flag stays
                                                // false.
                                                bool infoMade = false;
                                                bool issuerMade = false;
                                                if (XMLData[tData.TerminalID - 1].is_quickchip)
                                                {
                                                    if (y.Attributes["QuickChipApplicationCryptogram"] != null)
                                                    {
                                                        string ccTag = y.Attributes["QuickChipApplicationCryptogram"].Value;
                                                        if (ccTag.ToUpper().StartsWith("9F26"))
                                                        {
                                                            newDataElements += ccTag;
                                                            cryptMade = true;
                                                        }
                                                    }
                                                }
                                                // The quickchip check is repeated for each
                                                // attribute. Each one is judged separately, so one
                                                // attribute can be used while another is rejected.
                                                if (XMLData[tData.TerminalID - 1].is_quickchip)
                                                {
                                                    if (y.Attributes["QuickChipCryptogramInformation"] != null)
                                                    {
                                                        string ciTag = y.Attributes["QuickChipCryptogramInformation"].Value;
                                                        if (ciTag.ToUpper().StartsWith("9F27"))
                                                        {
                                                            newDataElements += ciTag;
                                                            infoMade = true;
                                                        }
                                                    }
                                                }
                                                if (XMLData[tData.TerminalID - 1].is_quickchip)
                                                {
                                                    if (y.Attributes["QuickChipIssuerApplicationData"] != null)
                                                    {
                                                        string iaTag = y.Attributes["QuickChipIssuerApplicationData"].Value;
                                                        if (iaTag.ToUpper().StartsWith("9F10"))
                                                        {
                                                            newDataElements += iaTag;
                                                            issuerMade = true;
                                                        }
                                                    }
                                                }

                                                //	Read EMV Tags - we'll add the quickchip tags we made now too for the 9F06 override
                                                foreach (XmlNode z in y.ChildNodes)
                                                {
                                                    // Only EmvDataElement children are read. Their texts
                                                    // are appended after any QuickChip attribute tags,
                                                    // so the final order is attribute tags first (9F26,
                                                    // 9F27, 9F10) and then the children in document
                                                    // order.
                                                    if (z.Name == "EmvDataElement")
                                                    {
                                                        // skip set to true means the element text is
                                                        // appended. It becomes false only for a 9F26, 9F27
                                                        // or 9F10 element whose tag was already taken from
                                                        // an attribute, so that tag appears once in the
                                                        // result.
                                                        bool skip = true;
                                                        if (cryptMade && z.InnerText.ToUpper().StartsWith("9F26"))
                                                        {   //	Skip, we got the tag in attribute, avoid duplicates
                                                            skip = false;
                                                        }
                                                        else if (infoMade && z.InnerText.ToUpper().StartsWith("9F27"))
                                                        {   //	Skip, we got the tag in attribute, avoid duplicates
                                                            skip = false;
                                                        }
                                                        else if (issuerMade && z.InnerText.ToUpper().StartsWith("9F10"))
                                                        {   //	Skip, we got the tag in attribute, avoid duplicates
                                                            skip = false;
                                                        }
                                                        else if (z.InnerText.ToUpper().StartsWith("9F06"))
                                                        {	//	Old legacy code REQUIRES the 84 tag before the 9F06, 
                                                            //	Tag Comes in from Bennetts and other devices as just the 9F06 
                                                            //	Add the 84 tag in here, ahead of the incoming tag, 
                                                            //	so it will work correctly with our legacy code below which was 
                                                            //	written for the older 84,9F06 tag format
                                                            String newTag = "84";
                                                            // Substring(4) drops the four-character "9F06"
                                                            // prefix and keeps the rest behind "84". For
                                                            // example, "9F0602ABCD" adds "8402ABCD". skip stays
                                                            // true, so the original element is appended right
                                                            // after it, giving "8402ABCD9F0602ABCD". StartsWith
                                                            // guarantees at least four characters, so an element
                                                            // of exactly "9F06" adds just "84".
                                                            newTag += z.InnerText.Substring(4, z.InnerText.Length - 4);
                                                            newDataElements += newTag;
                                                        }

                                                        if (skip) newDataElements += z.InnerText;
                                                    }
                                                }

                                                //	Queue the result
                                                GeneralReaderManager.EMVDataStruct eds = new GeneralReaderManager.EMVDataStruct(0);
                                                // The queued result combines the rebuilt tag string,
                                                // the last ATR, the approval and failure reason
                                                // decided above, and AskedForPIN. AskedForPIN is
                                                // true only if an EnterPin status arrived since it
                                                // was last reset.
                                                eds.TerminalID = tData.TerminalID;
                                                eds.EMVTags = newDataElements;
                                                eds.AtrData = tData.EMV_AtrData;
                                                eds.Approval = approval;
                                                eds.FailReason = failReason;
                                                eds.AskedForPIN = tData.AskedForPIN;

                                                //	Access the sound framework for profile info if possible
                                                if (Program.IsUsingSoundPayments)
                                                {
                                                    // With sound payments in use, profile and nameCode
                                                    // are built from the same tag string and passed to
                                                    // General.AddEMVInfoToSPQue. This happens before the
                                                    // normal result is queued, and it does not change
                                                    // eds.
                                                    string pan = "";
                                                    string profile = "";
                                                    string nameCode = "";

                                                    // The list returned by SeperateEMVTags is walked one
                                                    // entry at a time. Each entry's first two and first
                                                    // four characters decide where it goes. Every entry
                                                    // needs at least four characters for the Substring
                                                    // calls, or the method throws into the catch.
                                                    List<string> tagsB = SeperateEMVTags(newDataElements);
                                                    foreach (string tag in tagsB)
                                                    {
                                                        string b2 = tag.Substring(0, 2).ToUpper();
                                                        string b4 = tag.Substring(0, 4).ToUpper();

                                                        // The two-character prefixes are checked first, and
                                                        // only entries that fail them reach the
                                                        // four-character list. Matching entries are appended
                                                        // to profile in list order. An "84" entry built from
                                                        // 9F06 above matches neither list, so only the
                                                        // original 9F06 entry enters the profile.
                                                        if (b2 == "82" || b2 == "8A" || b2 == "9A" ||
                                                            b2 == "9B" || b2 == "95")
                                                        {   //	82: AIP
                                                            //	8A: Auth Response Code
                                                            //	9A: Transaction Date
                                                            //	9B: Transaction Status Information
                                                            //	95: Terminal Verification Result
                                                            profile += tag;
                                                            continue;
                                                        }
                                                        else if (b4 == "9F06" || b4 == "5F2A" || b4 == "5F34" ||
                                                                b4 == "9F02" || b4 == "9F03" || b4 == "9F07" ||
                                                                b4 == "9F0D" || b4 == "9F0E" || b4 == "9F0F" ||
                                                                b4 == "9F10" || b4 == "9F12" || b4 == "9F1A" ||
                                                                b4 == "9F21" || b4 == "9F26" || b4 == "9F27" ||
                                                                b4 == "9F34" || b4 == "9F36" || b4 == "9F37")
                                                        {	//	9F06: AID
                                                            //	5F2A: Currency Code
                                                            //	5F34: Ver. Number
                                                            //	9F02: Amount, authorized
                                                            //	9F03: Amount, other
                                                            //	9F07: Application Usage Control
                                                            //	9F0D: Issuer Action Code - Default
                                                            //	9F0E: Issuer Action Code - Denial
                                                            //	9F0F: Issuer Action Code - Online
                                                            //	9F10: Issuer Application Data
                                                            //	9F12: Application Preferred Name
                                                            //	9F1A: Country Code
                                                            //	9F21: Transaction Time
                                                            //	9F26: Application Cryptogram
                                                            //	9F27: Crypt Info Data
                                                            //	9F34: CVM Results
                                                            //	9f36: ATC
                                                            //	9f37: Unpredictable Number
                                                            profile += tag;
                                                            continue;
                                                        }
                                                        else if (nameCode == "" && b4 == "5F20")
                                                        {   //	5F20: Cardholder Name
                                                            // The name is decoded from the hex after the first
                                                            // six characters, the four-character tag and the two
                                                            // that follow it. 5F20 is used only while nameCode
                                                            // is still empty, and 9F0B always overwrites. With
                                                            // both present, 9F0B wins in either order, unless it
                                                            // decodes to an empty string.
                                                            nameCode = General.HexStringToCharString(tag.Substring(6, tag.Length - 6));
                                                            continue;
                                                        }
                                                        else if (b4 == "9F0B")
                                                        {   //	9F0B: Cardholder Name Extended
                                                            nameCode = General.HexStringToCharString(tag.Substring(6, tag.Length - 6));
                                                            continue;
                                                        }
                                                    }
                                                    // pan is passed exactly as set at the start of this
                                                    // block.
                                                    General.AddEMVInfoToSPQue(tData.TerminalID, profile, pan, nameCode);
                                                }
                                                // The result is queued before the close command
                                                // below is sent, so consumers can see it while the
                                                // reader is still closing.
                                                LockQueLock();
                                                EMVTransactionResultQue.Add(eds);
                                                UnlockQueLock();
                                                //	Always close the EMV reader once the result is queued.
                                                string cmd = "<ChipCardReaderCommand>" +
                                                         "<CloseChipCardReaderCommand SequenceNumber=\"" + tData.sq.ToString() + "\"/>" +
                                                     "</ChipCardReaderCommand>";
                                                // The reader is closed after every
                                                // TransactionResult, whatever the approval or model,
                                                // using the current tData.sq.
                                                TerminalCommand(cmd, ref tData, tData.TerminalID);

                                                // A final message is shown only for non-BENNETT,
                                                // non-quickchip terminals. xmlResponseCode is the
                                                // GetPLMByTypeAndNumber text picked by the status
                                                // switch, or "DENIED" if no status matched.
                                                if (tData.model != CNX_ModelType.BENNETT &&
                                                    !XMLData[tData.TerminalID - 1].is_quickchip)
                                                {	//	Display final message
                                                    //	Bennetts displays these messages on their own
                                                    DisplayMessage(ref tData, xmlResponseCode);
                                                }
                                            }
                                            else if (y.Name == "EMVModuleStatusChanged")
                                            {
                                                if (y.Attributes["EMVModuleState"] != null)
                                                {
                                                    string status = y.Attributes["EMVModuleState"].Value;
                                                    // Both sides are upper-cased, so the state is
                                                    // matched case-insensitively. The checks are
                                                    // separate ifs, but one value can equal at most one
                                                    // of the listed names.
                                                    if (status.ToUpper() == "ApplicationSelection".ToUpper())
                                                    {   //	Application selection has started
                                                        // Value 1 marks that application selection has
                                                        // started. For BENNETT the amounts are pushed at
                                                        // this point as well as at the two
                                                        // ApplicationSelected points.
                                                        tData.TransactionFlowBits |= 1;
                                                        if (tData.model == CNX_ModelType.BENNETT)
                                                        {   //	Must do the amount while still in ApplicationSelected 
                                                            //  event so bennett processes it immediatly
                                                            TrySetAmountsCommand(ref tData);
                                                        }
                                                    }
                                                    // SendAIDFilterList is also called when an
                                                    // AIDCandidates element arrives, so the list may be
                                                    // sent twice in one transaction.
                                                    if (status.ToUpper() == "RemoteAIDFiltering".ToUpper())
                                                    {   //	EMV needs a filter list
                                                        SendAIDFilterList(ref tData);
                                                    }
                                                    if (status.ToUpper() == "ApplicationSelected".ToUpper())
                                                    {   //	Bennett fix, need this to determine if amounts have set
                                                        // Value 2 marks the ApplicationSelected state.
                                                        // Together with 1 and 4, it shows which steps of the
                                                        // selection have been reported.
                                                        tData.TransactionFlowBits |= 2;
                                                        if (tData.model == CNX_ModelType.BENNETT) 
                                                        {   //	Must do the amount while still in ApplicationSelected event 
                                                            //	so bennett processes it immediatly
                                                            TrySetAmountsCommand(ref tData);
                                                        }
                                                    }
                                                    if (status.ToUpper() == "EnterPin".ToUpper())
                                                    {   //	Remember that the card asked for a PIN
                                                        // AskedForPIN stays true until the next quickchip
                                                        // ChipCardData resets it. It is copied into the
                                                        // TransactionResult entry queued for this card.
                                                        tData.AskedForPIN = true;
                                                    }
                                                }
                                            }
                                            else if (y.Name == "CardDetails")
                                            {   //	Card details are ignored
                                            }
                                            else if (y.Name == "AIDCandidates")
                                            {   //	Candidates received, send the filter list
                                                SendAIDFilterList(ref tData);
                                            }
                                        }
                                        break;
                                    // Children are tested with separate ifs. EntryComplete,
                                    // PINEntryComplete and FunctionKeyPressed each queue their own
                                    // entry, and several can occur in one event.
                                    case "KeypadEvent":
                                        //		<EventDetails><KeypadEvent DeviceNumber="1">
                                        //		<EntryComplete KeyData="1234" Cancelled="false"/>
                                        foreach (XmlNode y in x.FirstChild.ChildNodes)
                                        {
                                            if (y.Name == "EntryComplete")
                                            {
                                                // The key data gets one extra character: "C" when
                                                // Cancelled is exactly "true", otherwise "E". For
                                                // example, KeyData="1234" gives "1234E" with
                                                // ByteCount 5. A cancelled entry without KeyData
                                                // gives "C" with ByteCount 1.
                                                string chrString = "";
                                                bool cancelled = false;
                                                if (y.Attributes["KeyData"] != null)
                                                {
                                                    chrString = y.Attributes["KeyData"].Value;
                                                }
                                                if (y.Attributes["Cancelled"] != null)
                                                {
                                                    if (y.Attributes["Cancelled"].Value == "true") cancelled = true;
                                                }
                                                if (cancelled)
                                                    chrString += "C";
                                                else
                                                    chrString += "E";

                                                GeneralReaderManager.CardKeyEntryStruct newKey = new GeneralReaderManager.CardKeyEntryStruct(0);
                                                newKey.DeviceNumber = device;
                                                newKey.ByteCount = (uint)chrString.Length;
                                                int i;
                                                // Each character is cast to a byte and stored at the
                                                // same index. Nothing past ByteCount is written, so
                                                // the buffer after that keeps whatever the
                                                // constructor set.
                                                for (i = 0; i < chrString.Length; i++) newKey.KeyBuffer[i] = (byte)chrString[i];

                                                LockQueLock();
                                                KeyQue.Add(newKey);
                                                UnlockQueLock();
                                            }
                                            // The PIN block and KSN are queued exactly as received
                                            // and are hidden only in the log line. An absent
                                            // attribute yields an empty string, and Cancelled
                                            // counts only as the exact lowercase "true".
                                            if (y.Name == "PINEntryComplete")
                                            {
                                                bool cancelled = false;
                                                string pinHex = "";
                                                string pinKSN = "";
                                                if (y.Attributes["Cancelled"] != null)
                                                {
                                                    if (y.Attributes["Cancelled"].Value == "true") cancelled = true;
                                                }
                                                if (y.Attributes["PINBlock"] != null)
                                                {
                                                    pinHex = y.Attributes["PINBlock"].Value.ToString();
                                                }
                                                if (y.Attributes["KSN"] != null)
                                                {
                                                    pinKSN = y.Attributes["KSN"].Value.ToString();
                                                }

                                                GeneralReaderManager.PINEntry_Struct newPin = new GeneralReaderManager.PINEntry_Struct(
                                                    device, cancelled, pinHex, pinKSN);

                                                LockQueLock();
                                                PINEntryQue.Add(newPin);
                                                UnlockQueLock();
                                            }
                                            if (y.Name == "FunctionKeyPressed")
                                            {
                                                if (y.Attributes["FunctionKey"] != null)
                                                {
                                                    // Only the first character of FunctionKey is used,
                                                    // mapped through GetSoftKeyMapped into a one-byte
                                                    // key entry. An empty FunctionKey value throws into
                                                    // the catch. The soft keys are deactivated after the
                                                    // key is queued.
                                                    char chrHold = y.Attributes["FunctionKey"].Value[0];
                                                    GeneralReaderManager.CardKeyEntryStruct newKey = new GeneralReaderManager.CardKeyEntryStruct(0);
                                                    newKey.DeviceNumber = device;
                                                    newKey.ByteCount = 1;
                                                    newKey.KeyBuffer[0] = (byte)GetSoftKeyMapped(ref tData, chrHold);

                                                    LockQueLock();
                                                    KeyQue.Add(newKey);
                                                    UnlockQueLock();
                                                    DeactivateSoftKeys(ref tData);
                                                }
                                            }
                                        }
                                        break;
                                    // This handles a function key that arrives as the event detail
                                    // element itself rather than inside a KeypadEvent. The
                                    // mapping, queuing and soft-key deactivation are the same as
                                    // in the keypad branch.
                                    case "FunctionKeyPressed":
                                        //		<EventDetails><FunctionKeyPressedEvent DeviceNumber="1" FunctionKey="E" />
                                        if (x.FirstChild.Attributes["FunctionKey"] != null)
                                        {
                                            char chrHold = x.FirstChild.Attributes["FunctionKey"].Value[0];
                                            GeneralReaderManager.CardKeyEntryStruct newKey = new GeneralReaderManager.CardKeyEntryStruct(0);
                                            newKey.DeviceNumber = device;
                                            newKey.ByteCount = 1;
                                            newKey.KeyBuffer[0] = (byte)GetSoftKeyMapped(ref tData, chrHold);
                                            LockQueLock();
                                            KeyQue.Add(newKey);
                                            UnlockQueLock();
                                            DeactivateSoftKeys(ref tData);
                                        }
                                        break;
                                    case "BarcodeReaderEvent":
                                        //	<EventDetails><BarcodeReaderEvent DeviceNumber="2"><BarcodeData Barcode="10250" Symbology="Code128"/></BarcodeReaderEvent></EventDetails>
                                        foreach (XmlNode y in x.FirstChild.ChildNodes)
                                        {
                                            // Each BarcodeData child builds its own entry.
                                            // Symbology is mapped through GetBarcodeSymbologyEnum,
                                            // and an absent Symbology leaves the type as the
                                            // constructor set it.
                                            if (y.Name == "BarcodeData")
                                            {
                                                GeneralReaderManager.BarcodeEntryStruct nBarcode = new GeneralReaderManager.BarcodeEntryStruct(0);
                                                nBarcode.DeviceNumber = device;
                                                if (y.Attributes["Barcode"] != null)
                                                {
                                                    nBarcode.BarcodeData = y.Attributes["Barcode"].Value;
                                                }
                                                if (y.Attributes["Symbology"] != null)
                                                {
                                                    nBarcode.BarcodeType = GetBarcodeSymbologyEnum(y.Attributes["Symbology"].Value);
                                                }
                                                // Entries with an absent or empty Barcode are
                                                // dropped, so only readable barcodes reach
                                                // BarcodeQue.
                                                if (nBarcode.BarcodeData != null && nBarcode.BarcodeData.Length > 0)
                                                {
                                                    LockQueLock();
                                                    BarcodeQue.Add(nBarcode);
                                                    UnlockQueLock();
                                                }
                                            }
                                        }
                                        break;
                                    case "PrinterEvent":
                                        //	<EventDetails><PrinterEvent DeviceNumber="1"><PrinterPaperStatusChanged PrinterPaperStatus="OK"/></PrinterEvent></EventDetails>
                                        foreach (XmlNode y in x.FirstChild.ChildNodes)
                                        {
                                            if (y.Name == "PrinterPaperStatusChanged")
                                            {
                                                // PrinterPaperStatus is preferred and Status is the
                                                // fallback. ApplyPrinterStatus runs only when one of
                                                // them was stored, so an element with neither
                                                // attribute leaves PaperStatus unchanged.
                                                if (y.Attributes["PrinterPaperStatus"] != null)
                                                {
                                                    tData.PaperStatus = y.Attributes["PrinterPaperStatus"].Value;
                                                    ApplyPrinterStatus(ref tData);
                                                    //	No need to queue for now - we're keeping the value until the next page process
                                                }
                                                else if (y.Attributes["Status"] != null)
                                                {
                                                    tData.PaperStatus = y.Attributes["Status"].Value;
                                                    ApplyPrinterStatus(ref tData);
                                                    //	No need to queue for now - we're keeping the value until the next page process
                                                }
                                            }
                                        }
                                        break;
                                    // Event detail names not listed still reach the return below,
                                    // so any TerminalEvent with a child yields "IGNORE".
                                    default: break;
                                }
                                return "IGNORE";
                            }
                            // This is reached only by an event without event details. The loop
                            // then goes on to the next child of TerminalMessage.
                            break;
						case "TerminalResponse":
							//	Collect the responses received from the device.
							if (x.Attributes["TerminalId"] != null) device = Convert.ToInt16(x.Attributes["TerminalId"].Value);
							// Every child of the response is processed in turn. The sequence
							// number is captured first, so the switch below can match pending
							// commands against cmdsq.
							foreach(XmlNode y in x.ChildNodes)
							{
								//	Pick up the sequence number of the response
								if (cmdsq == 0)
								{
									// cmdsq is taken from the first child that has SequenceNumber,
									// or else from the first of its own children that has one, and
									// it is mirrored into tData.rxsq. For example, a
									// ChipCardProcessAPDUResponse with SequenceNumber="12" inside
									// a ChipCardReaderResponse gives cmdsq 12. Once it is
									// non-zero, later children skip this step, although the
									// EMVModuleResponse and default branches can still overwrite
									// it.
									if (y.Attributes["SequenceNumber"] != null)
									{
										cmdsq = Convert.ToInt16(y.Attributes["SequenceNumber"].Value);
										tData.rxsq = cmdsq;
									}
									else if (y.HasChildNodes)
									{
										foreach (XmlNode z in y.ChildNodes)
										{
											if (z.Attributes["SequenceNumber"] != null)
											{
												cmdsq = Convert.ToInt16(z.Attributes["SequenceNumber"].Value);
												tData.rxsq = cmdsq;
												break;
											}
										}
									}
								}

								switch(y.Name)
								{
                                    case "GetTerminalIdResponse":
                                        if (y.Attributes["TerminalId"] != null)
                                        {
                                            // TerminalID is replaced by the reported value. Later
                                            // XMLData lookups (TerminalID - 1), log lines and
                                            // queued EMV entries all use the new ID.
                                            tData.TerminalID = Convert.ToInt16(y.Attributes["TerminalId"].Value);
                                        }
                                        break;
                                    case "GetSupportedTerminalIdsResponse":
                                        foreach (XmlNode z in y.ChildNodes)
                                        {
                                            if(z.Name == "SupportedTerminal")
                                            {
                                                if(z.Attributes["TerminalId"] != null)
                                                {
                                                    // Each SupportedTerminal with a TerminalId is
                                                    // appended to the existing list in response order.
                                                    // Children with other names are ignored.
                                                    tData.SupportedTerminals.Add(Convert.ToInt16(z.Attributes["TerminalId"].Value));
                                                }
                                            }
                                        }
                                        break;
                                    case "GetPackageVersionResponse":
                                        if (y.Attributes["PackageVersion"] != null)
                                        {
                                            tData.PackageVersion = y.Attributes["PackageVersion"].Value;
                                        }
                                        break;
                                    case "GetDeviceManufacturerResponse":
                                        // Manufacturer and type are stored independently, so a
                                        // response with only one of the attributes updates only
                                        // that field.
                                        if (y.Attributes["DeviceManufacturer"] != null) tData.DeviceManufacturer = y.Attributes["DeviceManufacturer"].Value;
                                        if (y.Attributes["Type"] != null) tData.DeviceType = y.Attributes["Type"].Value;
                                        break;
                                    case "GetOperationalStateResponse":
                                        if (y.Attributes["OperationalState"] != null) tData.OperationalState = y.Attributes["OperationalState"].Value;
										break;
									case "GetTerminalStateResponse":
                                        if (y.Attributes["TerminalState"] != null) tData.TerminalState = y.Attributes["TerminalState"].Value;
                                        break;
                                    case "GetBatteryStateResponse":
                                        if (y.Attributes["BatteryState"] != null) tData.BatteryState = y.Attributes["BatteryState"].Value;
                                        break;
                                    case "SetToIdleResponse":
                                        // SetToIdle success becomes "IDLE" only while
                                        // TerminalState is still empty. A state already set by a
                                        // TerminalStatusChanged event or a
                                        // GetTerminalStateResponse is not overwritten.
                                        if (tData.TerminalState == "")
                                        {   //	Response from SetToIdle, only change this after startup, (not after sendidentity).
                                            if (y.Attributes["Success"] != null && y.Attributes["Success"].Value.ToUpper() == "TRUE") tData.TerminalState = "IDLE";
                                        }
                                        break;
                                    case "DisplayResponse":
                                        //	<TerminalMessage TerminalId="1">
                                        //		<DisplayResponse>
                                        //			<GetStatusResponse State="IDLE"/>
                                        //		</DisplayResponse>
                                        //	</TerminalMessage>

                                        //	TerminalMessage TerminalId="1">
                                        //		<DisplayResponse>
                                        //			<DisplayStringResponse Success="false"/>
                                        //		</DisplayResponse>
                                        //	</TerminalMessage>

                                        //	<TerminalMessage TerminalId="1">
                                        //		<DisplayResponse>
                                        //			<GetCurrentLanguageResponse Language="US-English"/>
                                        //		</DisplayResponse>
                                        //	</TerminalMessage>
                                        foreach (XmlNode z in y.ChildNodes)
                                        {
                                            // Each DisplayResponse child is routed by name through
                                            // one else-if chain. Names not listed are ignored.
                                            if (z.Name == "GetStatusResponse")
                                            {
                                                if (z.Attributes["State"] != null) tData.DisplayStatus = z.Attributes["State"].Value;
                                            }
                                            else if (z.Name == "DisplayStringResponse")
                                            {   //	OK
                                                string sz = z.Attributes["Success"].Value;
                                            }
                                            else if (z.Name == "GetCurrentLanguageResponse")
                                            {
                                                if (z.Attributes["Language"] != null) tData.CurrentDisplayLanguage = z.Attributes["Language"].Value;
                                            }
                                            else if (z.Name == "GetSupportedLanguagesResponse")
                                            {
                                                foreach (XmlNode zz in z.ChildNodes)
                                                {
                                                    if (zz.Name == "SupportedLanguage")
                                                    {
                                                        if (zz.Attributes["Language"] != null)
                                                        {
                                                            // A language is added only if an equal string,
                                                            // compared with case, is not already in the list.
                                                            // The list keeps the order in which languages were
                                                            // first reported across responses.
                                                            bool dup = false;
                                                            foreach (string zs in tData.SupportedDisplayLanguages)
                                                            {
                                                                if (zs == zz.Attributes["Language"].Value)
                                                                {
                                                                    dup = true;
                                                                    break;
                                                                }
                                                            }
                                                            if (!dup) tData.SupportedDisplayLanguages.Add(zz.Attributes["Language"].Value);
                                                        }
                                                    }
                                                }
                                            }
                                            else if (z.Name == "GetFontsResponse")
                                            {   //	<Font Name="verdana" Size="20" Columns="21" Rows="5" Width="227" Height="99" />
                                                foreach (XmlNode zz in z.ChildNodes)
                                                {
                                                    if (zz.Name == "Font")
                                                    {
                                                        if (zz.Attributes["Name"] != null)
                                                        {
                                                            string fntName = zz.Attributes["Name"].Value;
                                                            // Fonts are de-duplicated the same way, by exact
                                                            // name. Only the Name attribute is kept, and size,
                                                            // rows and columns are not stored.
                                                            bool dup = false;
                                                            foreach (string zs in tData.DisplayFonts)
                                                            {
                                                                if (fntName == zs)
                                                                {
                                                                    dup = true;
                                                                    break;
                                                                }
                                                            }
                                                            if (!dup) tData.DisplayFonts.Add(fntName);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    case "MagStripeReaderResponse":
                                        //	Format 2: (Bennetts)
                                        //	<TerminalMessage TerminalId="1">
                                        //		<MagStripeReaderResponse>
                                        //			<MagStripeData Track1DataAvailable="True" Track2DataAvailable="True" Track3DataAvailable="False"/>
                                        //		</MagStripeReaderResponse>
                                        //	</TerminalMessage>

                                        //	Legacy Format: (NOT DOCUMENTED IN LATEST RELEASE)
                                        //	<TerminalMessage TerminalId="1">
                                        //		<MagStripeReaderResponse>
                                        //			<MagStripeData>
                                        //				<Tracks TrackNumber="1" TrackData="A3876510007600^TEST/CARD    ^030610108765400700000732^"/>
                                        //				<Tracks TrackNumber="2" TrackData="3876510007600=03061010876540070073^"/>
                                        //				<Tracks TrackNumber="3" TrackData="!"/>
                                        //			</MagStripeData>
                                        //		</MagStripeReaderResponse>
                                        //	</TerminalMessage>
                                        foreach (XmlNode z in y.ChildNodes)
                                        {
                                            // Only three child names are read here. The
                                            // MagStripeData children shown above match none of
                                            // them and leave no trace, so track data reaches
                                            // CardQue only through MagStripeReaderEvent.
                                            if (z.Name == "GetStatusResponse")
                                            {
                                                if (z.Attributes["State"] != null)
                                                {
                                                    tData.MagStripeStatus = z.Attributes["State"].Value;
                                                }
                                            }
                                            else if (z.Name == "GetOpenedResponse")
                                            {
                                                if (z.Attributes["Open"] != null)
                                                {
                                                    // As in the event branch, only the exact lowercase
                                                    // "true" counts as open.
                                                    tData.MagStripeOpen = (z.Attributes["Open"].Value == "true");
                                                }
                                            }
                                            else if (z.Name == "OpenMagStripeReaderResponse")
                                            {
                                                // A successful open forces MagStripeOpen true. A
                                                // failed or unreported open leaves the earlier
                                                // value.
                                                if (z.Attributes["Success"] != null && z.Attributes["Success"].Value.ToUpper() == "TRUE") tData.MagStripeOpen = true;
                                            }
                                        }
                                        break;
                                    case "ChipCardReaderResponse":
                                        foreach (XmlNode z in y.ChildNodes)
                                        {
                                            if (z.Name == "GetStatusResponse")
                                            {
                                                // The first attribute present wins, checked in the
                                                // order Message, State, Status. With none present,
                                                // EMVStatus keeps its old value.
                                                if (z.Attributes["Message"] != null)
                                                    tData.EMVStatus = z.Attributes["Message"].Value;
                                                else if (z.Attributes["State"] != null) tData.EMVStatus = z.Attributes["State"].Value;
                                                else if (z.Attributes["Status"] != null) tData.EMVStatus = z.Attributes["Status"].Value;
                                            }
                                            if (z.Name == "GetOpenedResponse")
                                            {
                                                // Only the exact lowercase "true" counts as open
                                                // here, unlike the case-insensitive
                                                // ChipCardReaderEvent branch.
                                                if (z.Attributes["Open"] != null) tData.EMVOpen = (z.Attributes["Open"].Value == "true");
                                            }
                                            if (z.Name == "ChipCardProcessAPDUResponse")
                                            {
                                                //	There is a chance the response will come with no data. If this is the case, we
                                                //	need to empty this and give a response back to the user anyway.
                                                string rapdu = "";
                                                // An absent RAPDU still produces a queued entry,
                                                // with an empty RAPDU string.
                                                if (z.Attributes["RAPDU"] != null)
                                                {
                                                    rapdu = z.Attributes["RAPDU"].Value;
                                                }
                                                // The first pending APDU whose sq equals cmdsq is
                                                // copied into apk and removed, under the terminal's
                                                // local lock. If none matches, apk keeps its
                                                // constructor values and is still queued with the
                                                // RAPDU. The local lock is released before the
                                                // shared queue lock is taken, so the two are never
                                                // held together.
                                                GeneralReaderManager.APDUDataStruct apk = new GeneralReaderManager.APDUDataStruct(0);
                                                //	Find Pending APDU
                                                LocalLockQueLock(ref tData);
                                                for (int pos = 0; pos < tData.PendingAPDUCommands.Count; pos++)
                                                {
                                                    if (tData.PendingAPDUCommands[pos].sq == cmdsq)
                                                    {
                                                        apk.Copy(tData.PendingAPDUCommands[pos]);
                                                        tData.PendingAPDUCommands.RemoveAt(pos);
                                                        break;
                                                    }
                                                }
                                                LocalUnlockQueLock(ref tData);
                                                //	Insert APDU Data
                                                apk.RAPDU = rapdu;
                                                LockQueLock();
                                                APDUQue.Add(apk);
                                                UnlockQueLock();
                                            }
                                        }
                                        break;
                                    case "EMVModuleResponse":
                                        // Every child with SequenceNumber overwrites cmdsq and
                                        // tData.rxsq, and all four cases do the same. With several
                                        // such children, the last one wins.
                                        foreach (XmlNode z in y.ChildNodes)
                                        {
                                            switch (z.Name)
                                            {
                                                case "ContinueTransactionResponse":
                                                    if (z.Attributes["SequenceNumber"] != null)
                                                    {
                                                        cmdsq = Convert.ToInt16(z.Attributes["SequenceNumber"].Value);
                                                        tData.rxsq = cmdsq;
                                                    }
                                                    break;
                                                case "DownloadApplicationPublicKeysResponse":
                                                    if (z.Attributes["SequenceNumber"] != null)
                                                    {
                                                        cmdsq = Convert.ToInt16(z.Attributes["SequenceNumber"].Value);
                                                        tData.rxsq = cmdsq;
                                                    }
                                                    break;
                                                case "DownloadApplicationResponse":
                                                    if (z.Attributes["SequenceNumber"] != null)
                                                    {
                                                        cmdsq = Convert.ToInt16(z.Attributes["SequenceNumber"].Value);
                                                        tData.rxsq = cmdsq;
                                                    }
                                                    break;
                                                default:
                                                    if (z.Attributes["SequenceNumber"] != null)
                                                    {
                                                        cmdsq = Convert.ToInt16(z.Attributes["SequenceNumber"].Value);
                                                        tData.rxsq = cmdsq;
                                                    }
                                                    break;
                                            }
                                        }
                                        break;
                                    case "PrinterResponse":
                                        foreach (XmlNode z in y.ChildNodes)
                                        {
                                            // These checks are separate ifs on the child name, so
                                            // each child updates at most its own field.
                                            if (z.Name == "GetStatusResponse")
                                            {
                                                if (z.Attributes["State"] != null) tData.PrinterStatus = z.Attributes["State"].Value;
                                            }
                                            if (z.Name == "GetPaperStatusResponse")
                                            {
                                                // PrinterPaperStatus is preferred and Status is the
                                                // fallback, the same as in the printer event branch,
                                                // and ApplyPrinterStatus follows either one.
                                                if (z.Attributes["PrinterPaperStatus"] != null)
                                                {
                                                    tData.PaperStatus = z.Attributes["PrinterPaperStatus"].Value;
                                                    ApplyPrinterStatus(ref tData);
                                                }
                                                else if (z.Attributes["Status"] != null)
                                                {
                                                    tData.PaperStatus = z.Attributes["Status"].Value;
                                                    ApplyPrinterStatus(ref tData);
                                                }
                                            }
                                            if (z.Name == "GetCapabilitiesResponse")
                                            {   //	<Capabilities CapabilitiesFlags = "3"/>
                                                ///	capabilities flags is a bitmap, bit 1 is auto cut, bit 2 is pagemode
                                                tData.PrintCapabilities = 0;
                                            }
                                            // Printer fonts go to PrinterFonts, a list separate
                                            // from DisplayFonts, and are de-duplicated by exact
                                            // name.
                                            if (z.Name == "GetFontsResponse")
                                            {   //	<Font Name="verdana" Size="20" Columns="21" Rows="5" Width="227" Height="99" />
                                                foreach (XmlNode zz in z.ChildNodes)
                                                {
                                                    if (zz.Name == "Font")
                                                    {
                                                        if (zz.Attributes["Name"] != null)
                                                        {
                                                            string fntName = zz.Attributes["Name"].Value;
                                                            bool dup = false;
                                                            foreach (string zs in tData.PrinterFonts)
                                                            {
                                                                if (fntName == zs)
                                                                {
                                                                    dup = true;
                                                                    break;
                                                                }
                                                            }
                                                            if (!dup) tData.PrinterFonts.Add(fntName);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    case "KeypadResponse":
                                        foreach (XmlNode z in y.ChildNodes)
                                        {
                                            if (z.Name == "GetStatusResponse")
                                            {
                                                // KeypadStatus and KeypadType are stored as
                                                // reported. Absent attributes leave the previous
                                                // values.
                                                if (z.Attributes["State"] != null) tData.KeypadStatus = z.Attributes["State"].Value;
                                            }
                                            if (z.Name == "GetKeypadTypeResponse")
                                            {
                                                if (z.Attributes["KeypadType"] != null) tData.KeypadType = z.Attributes["KeypadType"].Value;
                                            }
                                            if (z.Name == "ValidatePINBlockResponse")
                                            {
                                                bool pinVal = false;
                                                // Only the exact lowercase "true" counts as a valid
                                                // PIN. Anything else, or an absent attribute, queues
                                                // success as false.
                                                if (z.Attributes["PINValid"] != null) pinVal = (z.Attributes["PINValid"].Value == "true");
                                                GeneralReaderManager.PINBlockDataStruct pinRet = new GeneralReaderManager.PINBlockDataStruct(0);
                                                //	Find Pending PIN
                                                LocalLockQueLock(ref tData);
                                                // The pending PIN-block command with sq equal to
                                                // cmdsq is copied and removed, using the same
                                                // pattern as the APDU lookup. If none matches, the
                                                // constructor values are queued with the success
                                                // flag set.
                                                for (int pos = 0; pos < tData.PendingPINBlockCommands.Count; pos++)
                                                {
                                                    if (tData.PendingPINBlockCommands[pos].sq == cmdsq)
                                                    {
                                                        pinRet.Copy(tData.PendingPINBlockCommands[pos]);
                                                        tData.PendingPINBlockCommands.RemoveAt(pos);
                                                        break;
                                                    }
                                                }
                                                LocalUnlockQueLock(ref tData);
                                                pinRet.success = pinVal;
                                                LockQueLock();
                                                PINBlockQue.Add(pinRet);
                                                UnlockQueLock();
                                            }
                                        }
                                        break;
									default: 
										// For a response name not listed, the sequence number is
										// recorded from the child itself, or else from the first
										// of its own children that has one. The method then
										// returns at once, so the remaining response children and
										// any later TerminalMessage children are not processed.
										if(y.Attributes["SequenceNumber"] != null)
										{
											cmdsq = Convert.ToInt16(y.Attributes["SequenceNumber"].Value);
                                            tData.rxsq = cmdsq;
                                            return String.Empty;
                                        }
										foreach(XmlNode z in y.ChildNodes)
										{
											if(z.Attributes["SequenceNumber"] != null)
											{
												cmdsq = Convert.ToInt16(z.Attributes["SequenceNumber"].Value);
                                                tData.rxsq = cmdsq;
                                                return String.Empty;
                                            }
										}
										// When neither the child nor its children carry
										// SequenceNumber, the loop simply moves on to the next
										// response child.
										break;
								}
							}
							break;
						// TerminalMessage children other than TerminalEvent and TerminalResponse
						// are skipped without any effect.
						default: break;
					}
				}
			}
            catch (Exception ex)
			{
				// Only the exception message is logged, tagged with the method name and the
				// terminal's current ID. The stack trace and the received text are not logged.
				LogComm(tData.TerminalID, "ProcessMessage: " + ex.Message);
				return "";
			}
			// A normal finish, including responses that only updated fields, returns String.Empty.
			return String.Empty;
        }
    }
}
