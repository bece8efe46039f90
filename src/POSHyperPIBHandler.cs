/*
 * Turns framed request strings into reply strings for a pump interface, reading and changing the
 * dispensers, grades and options held in a shared GeneralDispenserManager. ProcessMessage first
 * calls GetCoreMessage, which checks the frame's XOR checksum (CalculateLRC) and returns the text
 * between the leading character and ETX (0x03), or an empty string on a mismatch. The first
 * character of that text picks a handler, and each handler reads fields at fixed positions in it.
 * Replies are either a command letter followed by data or a result digit, or a single ASCII ACK
 * (0x06) or NAK (0x15). Handlers write GDM fields and dispenser options directly, so a later read
 * command returns what an earlier write stored.
 */
using System;
using System.Text;
using System.Xml.Serialization;
namespace TelroLia
{
    public static class POSHyperPIBHandler
    {
        /// <summary>
        /// Takes the raw framed message and returns the reply to send back; portname is passed
        /// through only to the pump status command. An exception anywhere in parsing or dispatch
        /// returns an empty string, not NAK.
        /// </summary>
        public static string ProcessMessage(string message, GeneralDispenserManager GDM, string portname)
        {
            try
            {
                // NAK is the default reply, so a command letter with no case below is answered
                // with NAK.
                string retval = System.Convert.ToChar(0x15).ToString();
                string coremessage = GetCoreMessage(message);
                // When the checksum fails, coremessage is empty and Substring(1, ...) throws, so a
                // bad frame ends in the catch and gets an empty reply. The Math.Min keeps this
                // from throwing on a one-character core such as "T".
                int reqid = General.parseint(coremessage.Substring(1, Math.Min(2, coremessage.Length - 1)));

                // Dispatch is case-sensitive: upper- and lower-case forms of one letter are
                // different commands with different handlers.
                switch (coremessage[0])
                {
                    case 'a':
                        retval = HandleGradeUnitPrice(coremessage, GDM);
                        break;
                    case 'A':
                        retval = HandleReadPumpSalesValues(coremessage, GDM);
                        break;
                    case 'B':
                        retval = HandleReadPumpStatus(coremessage, GDM, portname);
                        break;
                    case 'b':
                        retval = HandleReadSystemPumpStatus(coremessage, GDM);
                        break;
                    case 'C':
                        retval = HandleReadPumpGradeTotalizers(coremessage, GDM);
                        break;
                    case 'c':
                        retval = HandleGradesInTank(coremessage, GDM);
                        break;
                    case 'D':
                        retval = HandleReadFuelingPointProductSelection(coremessage, GDM);
                        break;
                    case 'd':
                        retval = HandleTanksAtPumpPositions(coremessage, GDM);
                        break;
                    case 'E':
                        retval = HandlePumpStopDeauthorize(coremessage, GDM);
                        break;
                    case 'e':
                        retval = HandleBlendRatiosGrades6To9(coremessage, GDM);
                        break;
                    case 'F':
                        retval = HandleGradeMapping(coremessage, GDM);
                        break;
                    case 'f':
                        retval = HandlePreCutOff(coremessage, GDM);
                        break;
                    case 'G':
                        retval = HandlePumpStart(coremessage, GDM);
                        break;
                    case 'g':
                        retval = HandleGradesAtPump(coremessage, GDM);
                        break;
                    case 'h':
                        retval = HandlePumpAutoAuthorizeOption(coremessage, GDM);
                        break;
                    case 'I':
                        retval = HandleHyperPIBCommandSet();
                        break;
                    case 'i':
                        retval = HandleReadPumpConfigurationData(coremessage, GDM);
                        break;
                    case 'J':
                        retval = HandleWriteFuelingPointUnitDiscountsWhole(coremessage, GDM);
                        break;
                    case 'j':
                        retval = HandleSaleOption(coremessage, GDM);
                        break;
                    case 'K':
                        retval = HandleWriteFuelingPointUnitDiscountsFractional(coremessage, GDM);
                        break;
                    case 'k':
                        retval = HandlePumpAutoPayOption(coremessage, GDM);
                        break;
                    case 'L':
                        retval = HandleAuthorizeFleetSaleWithUnitPriceBlanking(coremessage, GDM);
                        break;
                    case 'l':
                        retval = HandleGradePositionOption(coremessage, GDM);
                        break;
                    case 'm':
                        retval = HandleWriteRemoteDispenserModeControl(coremessage, GDM);
                        break;
                    case 'N':
                        retval = HandleSetNumberOfPumpsPricingModeAllStart(coremessage, GDM);
                        break;
                    case 'n':
                        retval = HandleReadAuthorizeErrorCode(coremessage, GDM);
                        break;
                    case 'o':
                        retval = HandleSetPriorityPolling(coremessage, GDM);
                        break;
                    case 'P':
                        retval = HandleAuthorizePresetSale(coremessage, GDM);
                        break;
                    case 'p':
                        retval = HandleReadPumpTotalizersPump329(coremessage, GDM);
                        break;
                    case 'q':
                        retval = HandlePumpUnitPriceTierLevel(coremessage, GDM);
                        break;
                    case 'R':
                        retval = HandlePayout(coremessage, GDM);
                        break;
                    case 'r':
                        retval = HandleSetReleaseInterlock(coremessage, GDM);
                        break;
                    case 'S':
                        retval = HandleFillup(coremessage, GDM);
                        break;
                    case 's':
                        retval = HandleAuthorizePresetInterlock(coremessage, GDM);
                        break;
                    case 'T':
                        retval = ReturnAck();
                        break;
                    case 't':
                        retval = HandleAuthorizeFillupInterlock(coremessage, GDM);
                        break;
                    case 'U':
                        retval = HandleModifyFPDeliveryLimit(coremessage, GDM);
                        break;
                    case 'u':
                        retval = HandlePayoutTicketSequence(coremessage, GDM);
                        break;
                    case 'v':
                        retval = HandleEnhancedReadPumpSaleValues(coremessage, GDM);
                        break;
                    case 'w':
                        retval = HandleReadHyperPIBFirmwareID();
                        break;
                    case 'X':
                        retval = HandleGradeUnitPriceOrMap(coremessage, GDM);
                        break;
                }
                return retval;
            }
            catch (Exception unknown)
            { return String.Empty; }
        }
        /// <summary>
        /// Always replies with just "b"; no dispenser state is read.
        /// </summary>
        private static string HandleReadSystemPumpStatus(string message, GeneralDispenserManager GDM)
        {
            try
            {
                string retval = "b";
                return retval;
            }
            catch { return System.Convert.ToChar(0x15).ToString(); }
        }
        /// <summary>
        /// Handles both reading and writing one grade's price. The form is chosen by the last
        /// character: a trailing 'a' means read. Layout: [1] grade character, [2] price level digit
        /// used as an index into the price arrays, [3] price type, where '1' is cash and anything
        /// else credit.
        /// </summary>
        private static string HandleGradeUnitPrice(string message, GeneralDispenserManager GDM)
        {
            try
            {
                if (message[message.Length-1] == 'a') //reading price
                {
                    char grade = message[1];
                    int mop = General.parseint(message[2].ToString());
                    string pricetype = message[3].ToString();
                    FuelGrade fuelgrade = null;
                    // The loop has no break, so if two grades share the character, the last one in
                    // GDM.Grades is used.
                    foreach (FuelGrade fg in GDM.Grades)
                    {
                        if (grade == fg.grade)
                        {
                            fuelgrade = fg;
                        }
                    }
                    if (fuelgrade == null)
                    { 
                        return System.Convert.ToChar(0x15).ToString(); 
                    }
                    decimal price = 0;
                    if (pricetype[0] == '1') //cash
                    {
                        price = fuelgrade.cashprice[mop];
                    }
                    else //credit
                    {
                        price = fuelgrade.creditprice[mop];
                    }
                    // The price goes out in thousandths as four digits: 1.234 becomes 1234.000 and
                    // is sent as "a1234". A price of 10 or more gives five or more digits, which
                    // lengthens the reply.
                    return "a" + (price * 1000).ToString("0000");
                }
                else //setting price
                {
                    try
                    {
                        char grade = message[1];
                        int mop = General.parseint(message[2].ToString());
                        int pricetype = General.parseint(message[3].ToString());
                        // Four digits at offset 4 are thousandths: "2459" gives 2.459. The reply
                        // is "a1" when GDM.SetPrice accepts the price and "a0" when it refuses or
                        // the message is too short.
                        decimal price = General.parsedecimal(message.Substring(4, 4)) / 1000;
                        if(GDM.SetPrice(grade,price,pricetype,mop))
                        { return "a1"; }
                        else
                        { return "a0"; }
                    }
                    catch
                    {
                        return "a0";
                    }
                }
            }
            catch(Exception unknown)
            { return System.Convert.ToChar(0x15).ToString(); }
        }
        /// <summary>
        /// Reply layout: "A", dispenser id (2 digits), sale hose, the requested grade digit echoed
        /// back, volume in thousandths (8 digits), amount in thousandths (8 digits), unit price in
        /// thousandths (5 digits), then a flag digit.
        /// </summary>
        private static string HandleReadPumpSalesValues(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                int grade = General.parseint(message.Substring(3, 1));
                string retval = "A" + dispenserid.ToString("00");
                retval += GDM.GetSaleHose(dispenserid).ToString();
                retval += grade.ToString();
                decimal volume = GDM.GetSaleVolume(dispenserid);
                // The cast to int truncates extra decimals. A volume of 12.3456 becomes 12345 and
                // is sent as "00012345".
                int volumeint = (int)(volume * (decimal)Math.Pow(10, 3));
                retval += volumeint.ToString("00000000");
                decimal amount = GDM.GetSaleAmount(dispenserid);
                volumeint = (int)(amount * (decimal)Math.Pow(10, 3));
                retval += volumeint.ToString("00000000");
                decimal unitprice = GDM.GetSalePrice(dispenserid);
                volumeint = (int)(unitprice * (decimal)Math.Pow(10, 3));
                retval += volumeint.ToString("00000");
                // The valid-sale flag is always sent as 0.
                retval += "0"; //for empty/idle pump always send 0, send 1 if there is a valid sale. As no click to die concept, no need to send 1
                return retval;
            }
            catch (Exception unknown)
            { return System.Convert.ToChar(0x15).ToString(); }
        }
        /// <summary>
        /// The reply starts with the whole request text, followed by one status character per
        /// dispenser from GetDispenserStatus.
        /// </summary>
        private static string HandleReadPumpStatus(string message, GeneralDispenserManager GDM, string portname)
        {
            try
            {
                string retval = message;
                int dispenserid = General.parseint(message.Substring(1, 2));
                // Dispenser id 00 asks for every position: 48 status characters for ids 1 to 48.
                // An id with no configured dispenser reports '7'.
                if (dispenserid == 0)
                {
                    for (int i = 1; i <= 48; i++)
                    {
                        retval += GetDispenserStatus(i,true,GDM,portname).ToString();
                    }
                }
                else
                {
                    retval += GetDispenserStatus(dispenserid,true,GDM,portname).ToString();
                }
                return retval;
            }
            catch(Exception unknown)
            { return System.Convert.ToChar(0x15).ToString(); }
        }
        /// <summary>
        /// Layout: [1..2] dispenser id, [3] hose number counting from 1, [4] request type. The hose
        /// number is used minus one as an index into the totalizer arrays, so hose 0, or one past
        /// the arrays, throws and ends in the catch.
        /// </summary>
        private static string HandleReadPumpGradeTotalizers(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                int hoseno = General.parseint(message.Substring(3, 1));
                int reqtype = General.parseint(message.Substring(4, 1));

                GeneralDispenser dispenser = null;
                foreach (GeneralDispenser di in GDM.GeneralDispensers)
                {
                    if (di.dispenserid == dispenserid)
                    {
                        dispenser = di;
                    }
                }
                // An unknown dispenser is answered with ACK, not NAK, and so is any exception in
                // this handler.
                if (dispenser == null)
                { return System.Convert.ToChar(0x06).ToString(); }

                string resmessage = "C" + dispenserid.ToString("00") + hoseno.ToString() + reqtype.ToString();
                resmessage += "0";
                // The volume totalizer is sent in thousandths as 8 digits. A value whose scaled
                // form exceeds the int range makes the decimal-to-int cast throw
                // OverflowException, which also leads to the ACK reply.
                int totalizervolint = (int)(dispenser.volumetotal[hoseno - 1] * (decimal)Math.Pow(10, 3));
                resmessage += totalizervolint.ToString("00000000");
                resmessage += "0";
                int totalizeramount = 0;
                // Type 1 sends the cash total, 2 the credit total, and 0 or any other value their
                // sum. Amounts are in hundredths: cash 150.25 plus credit 49.75 gives 20000, sent
                // as "0000020000".
                switch (reqtype)
                {
                    case 0:
                        totalizeramount = (int)((dispenser.cashtotal[hoseno - 1] + dispenser.credittotal[hoseno - 1]) * (decimal)Math.Pow(10, 2));
                        break;
                    case 1:
                        totalizeramount = (int)(dispenser.cashtotal[hoseno - 1] * (decimal)Math.Pow(10, 2));
                        break;
                    case 2:
                        totalizeramount = (int)(dispenser.credittotal[hoseno - 1] * (decimal)Math.Pow(10, 2));
                        break;
                    default:
                        totalizeramount = (int)((dispenser.cashtotal[hoseno - 1] + dispenser.credittotal[hoseno - 1]) * (decimal)Math.Pow(10, 2));
                        break;
                }
                resmessage += totalizeramount.ToString("0000000000");
                resmessage += "00000";
                return resmessage;
            }
            catch (Exception unknown)
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// "cc" reads the nine tank configuration entries as one digit each. Any other text is
        /// taken as a write of nine digits from positions 1 to 9.
        /// </summary>
        private static string HandleGradesInTank(string message, GeneralDispenserManager GDM)
        {
            try
            {
                if (message.Trim() == "cc")
                {
                    string retval = "c";
                    for (int i = 0; i < 9; i++)
                    {
                        retval += GDM.tankconfiguration[i].ToString();
                    }
                    return retval;
                }
                else
                {
                    try
                    {
                        // The entries are written in order, so a message shorter than ten
                        // characters throws partway through. The entries already written stay
                        // changed, and the reply is "c0".
                        for (int i = 0; i < 9; i++)
                        {
                            GDM.tankconfiguration[i] = General.parseint(message[i + 1].ToString());
                        }
                        return "c1";
                    }
                    catch
                    {
                        return "c0";
                    }
                }
            }
            catch
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// Reply: "D", id, the dispenser's current sale hose, the grade assigned to that hose, then
        /// "0". SaleHose counts from 1, so it is reduced by one to index assignedgrades.
        /// </summary>
        private static string HandleReadFuelingPointProductSelection(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                GeneralDispenser dispenser = null;
                foreach (GeneralDispenser di in GDM.GeneralDispensers)
                {
                    if (di.dispenserid == dispenserid)
                    {
                        dispenser = di;
                    }
                }
                if (dispenser == null)
                { return System.Convert.ToChar(0x06).ToString(); }
                
                string retval = "D" + dispenserid.ToString("00");
                retval += dispenser.SaleHose.ToString();
                retval += dispenser.assignedgrades[dispenser.SaleHose - 1].ToString();
                retval += "0";
                return retval;
            }
            catch
            {
                return System.Convert.ToChar(0x06).ToString();
            }
        }
        /// <summary>
        /// A read (the letter 'd' at both position 0 and position 3) is answered with just "d" and
        /// the id. Any other form is answered "d1" and nothing is stored.
        /// </summary>
        private static string HandleTanksAtPumpPositions(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                if (message[0] == 'd' && message[3] == 'd')
                {
                    string retval = "d"+dispenserid.ToString("00");
                    return retval;
                }
                else
                { return "d1"; }
            }
            catch 
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// The reply depends only on GDM.Stop: ACK when it returns true, NAK when it returns false
        /// or parsing fails.
        /// </summary>
        private static string HandlePumpStopDeauthorize(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                if (GDM.Stop(dispenserid))
                {
                    return System.Convert.ToChar(0x06).ToString();
                }
                else
                {
                    return System.Convert.ToChar(0x15).ToString();
                }
            }
            catch
            {
                return System.Convert.ToChar(0x15).ToString();
            }
        }
        /// <summary>
        /// Only the exact text "ee" reads. The reply is "e" followed by three digits for each of
        /// grades 6 to 9, 12 digits in all.
        /// </summary>
        private static string HandleBlendRatiosGrades6To9(string message, GeneralDispenserManager GDM)
        {
            try
            {
                if (message == "ee")
                {
                    string retval = "e";
                    // Each grade starts at "101". A grade whose character parses to the loop
                    // number and whose blend is above zero replaces that with its blend in 3
                    // digits, so a grade with blend 50 adds "050".
                    for (int i = 6; i < 10; i++) //grades 6-9 always blend
                    {
                        string blend = "101";
                        foreach (FuelGrade fg in GDM.Grades)
                        {
                            if(General.parseint(fg.grade.ToString()) == i)
                            {
                                if (fg.blend > 0)
                                { blend = fg.blend.ToString("000"); }
                            }
                        }

                        retval += blend;
                    }
                    return retval;
                }
                else
                { return "e1"; }
            }
            catch
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// "FF" returns "F" and the first nine GDM.grademap entries. Every other form is answered
        /// "F1" without storing anything.
        /// </summary>
        private static string HandleGradeMapping(string message, GeneralDispenserManager GDM)
        {
            try
            {
                if (message == "FF")
                {
                    string retval = "F";
                    for (int i = 0; i < 9; i++)
                    {
                        retval += GDM.grademap[i].ToString();
                    }
                    return retval;
                }
                else
                { return "F1"; }
            }
            catch
            { return "F0"; }
        }
        /// <summary>
        /// The pre-cutoff volume is one value shared by all dispensers. The id is only echoed in
        /// the read reply and does not pick a dispenser.
        /// </summary>
        private static string HandlePreCutOff(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                if (message[0] == 'f' && message[3] == 'f')
                {
                    // The volume is sent in thousandths as four digits: 0.25 becomes "0250".
                    string retval = "f"+dispenserid.ToString("00")+(GDM.precutoffvolume*1000).ToString("0000");
                    return retval;
                }
                else
                {
                    try
                    {
                        // A write takes four digits after the id as thousandths: "f010250" sets
                        // 0.250 and replies "f1".
                        GDM.precutoffvolume = General.parsedecimal(message.Substring(3, 4))/1000;
                        return "f1";
                    }
                    catch
                    {
                        return "f0";
                    }
                }
            }
            catch 
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// The reply depends only on GDM.Resume: ACK when it returns true, otherwise NAK.
        /// </summary>
        private static string HandlePumpStart(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1,2));
                if (GDM.Resume(dispenserid))
                { return System.Convert.ToChar(0x06).ToString(); }
                else
                { return System.Convert.ToChar(0x15).ToString(); }
            }
            catch
            {
                return System.Convert.ToChar(0x15).ToString();
            }
        }
        /// <summary>
        /// A read is marked by 'g' at positions 0 and 3 and returns the first seven assigned grades
        /// of the dispenser. Any other form writes seven grade characters from positions 3 to 9.
        /// </summary>
        private static string HandleGradesAtPump(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                if (message[0] == 'g' && message[3] == 'g')
                {
                    GeneralDispenser dispenser = null;
                    foreach(GeneralDispenser di in GDM.GeneralDispensers)
                    {
                        if(di.dispenserid==dispenserid)
                        { dispenser = di; }
                    }
                    if(dispenser == null)
                    { return System.Convert.ToChar(0x06).ToString(); }
                    string retval = "g"+dispenserid.ToString("00");
                    for (int i = 0; i < 7; i++)
                    {
                        retval += dispenser.assignedgrades[i];
                    }
                    return retval;
                }
                else
                {
                    try
                    {
                        for (int i=0;i<7;i++)
                        {
                            // Each character is stored for pump position i + 1, counting from 1. A
                            // short message throws partway through, leaves earlier positions
                            // already mapped, and replies "g0".
                            GDM.SetGradeMap(dispenserid, message[i + 3], i + 1);
                        }
                        return "g1";
                    }
                    catch
                    {
                        return "g0";
                    }
                }
            }
            catch 
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// An unknown dispenser is answered with ACK before the read/write test, so nothing is
        /// stored for it. A read ('h' at positions 0 and 3) returns both option values.
        /// </summary>
        private static string HandlePumpAutoAuthorizeOption(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                GeneralDispenser dispenser = null;
                foreach (GeneralDispenser di in GDM.GeneralDispensers)
                {
                    if (di.dispenserid == dispenserid)
                    {
                        dispenser = di;
                    }
                }
                if (dispenser == null)
                { return System.Convert.ToChar(0x06).ToString(); }
                if (message[0] == 'h' && message[3] == 'h')
                {
                    string retval = "h" + dispenserid.ToString("00")+dispenser.autoauthorize1.ToString()+dispenser.autoauthorize2.ToString();
                    return retval;
                }
                else
                {
                    try
                    {
                        // A write stores the digits at positions 3 and 4 as the two auto-authorize
                        // options and replies "h1".
                        dispenser.autoauthorize1 = General.parseint(message[3].ToString());
                        dispenser.autoauthorize2 = General.parseint(message[4].ToString());
                        return "h1";
                    }
                    catch
                    {
                        return "h0";
                    }
                }
            }
            catch 
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// Returns the list of command letters reported as supported. Its letters are not checked
        /// against the switch in ProcessMessage.
        /// </summary>
        private static string HandleHyperPIBCommandSet()
        {
            return "ABCDEFGIJKLNPRSTUXabcdefghijklmnopqrstuvw";
        }
        private static string HandleReadPumpConfigurationData(string message, GeneralDispenserManager GDM)
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        /// <summary>
        /// Always replies "J1"; the message is not read.
        /// </summary>
        private static string HandleWriteFuelingPointUnitDiscountsWhole(string message, GeneralDispenserManager GDM)
        {
            try
            {
                return "J1";
            }
            catch
            { return "J0"; }
        }
        private static string HandleSaleOption(string message, GeneralDispenserManager GDM)
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        /// <summary>
        /// Always replies "K1"; the message is not read.
        /// </summary>
        private static string HandleWriteFuelingPointUnitDiscountsFractional(string message, GeneralDispenserManager GDM)
        {
            try
            {
                return "K1";
            }
            catch 
            { return "K0"; }
        }
        /// <summary>
        /// Works like the auto-authorize option handler, but reads and writes autopay1 and
        /// autopay2. It returns ACK for an unknown dispenser and "k0" for a write that is too
        /// short.
        /// </summary>
        private static string HandlePumpAutoPayOption(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                GeneralDispenser dispenser = null;
                foreach (GeneralDispenser di in GDM.GeneralDispensers)
                {
                    if (di.dispenserid == dispenserid)
                    {
                        dispenser = di;
                    }
                }
                if (dispenser == null)
                { return System.Convert.ToChar(0x06).ToString(); }
                if (message[0] == 'k' && message[3] == 'k')
                {
                    string retval = "k" + dispenserid.ToString("00") + dispenser.autopay1.ToString() + dispenser.autopay2.ToString();
                    return retval;
                }
                else
                {
                    try
                    {
                        dispenser.autopay1 = General.parseint(message[3].ToString());
                        dispenser.autopay2 = General.parseint(message[4].ToString());
                        return "k1";
                    }
                    catch
                    {
                        return "k0";
                    }
                }
            }
            catch 
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// Layout: [1..2] id, [3] limit type flag, [4] a digit that is parsed but not used below,
        /// [5..12] the limit as 8 digits, [13] grade. Flag 1 reads the limit in thousandths and any
        /// other flag in hundredths: "00001500" gives 1.5 or 15.00.
        /// </summary>
        private static string HandleAuthorizeFleetSaleWithUnitPriceBlanking(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                int limittypeflag = General.parseint(message.Substring(3, 1));
                int intdecpoint = General.parseint(message.Substring(4, 1));
                decimal limit = General.parseint(message.Substring(5, 8));
                if (limittypeflag == 1)
                { limit = limit / 1000; }
                else
                { limit = limit / 100; }
                int grade = General.parseint(message.Substring(13, 1));
                // With grade position option 0, the grade digit is used as an index into the
                // dispenser's assigned grades, counting from 0, and is replaced by the grade
                // stored there. If no dispenser has the id, the null reference throws and the
                // reply is NAK.
                if (GDM.gradepositionoption == 0)
                {
                    GeneralDispenser dispenser = null;
                    foreach (GeneralDispenser di in GDM.GeneralDispensers)
                    {
                        if (di.dispenserid == dispenserid)
                        {
                            dispenser = di;
                        }
                    }
                    grade = General.parseint(dispenser.assignedgrades[grade].ToString());

                    // The second argument is 1 for a positive limit and 2 for zero. The limit goes
                    // in hundredths truncated to int, so 1.234 becomes 123. The flag digit becomes
                    // 1 for flag 1 and 0 otherwise.
                    GDM.Authorize(dispenserid, limit > 0 ? 1 : 2, (int)(limit * 100), 0, grade, limittypeflag == 1 ? 1 : 0, 0, false, "", "", "", "");
                }
                else
                {
                    GDM.Authorize(dispenserid, limit > 0 ? 1 : 2, (int)(limit * 100), 0, grade, limittypeflag == 1 ? 1 : 0, 0, false, "", "", "", "");
                }
            }
            catch(Exception unknown)
            { return System.Convert.ToChar(0x15).ToString(); }
            // ACK is sent whenever parsing and Authorize finish without an exception; the result
            // of Authorize is not checked.
            return System.Convert.ToChar(0x06).ToString();
        }
        /// <summary>
        /// Only the exact text "ll" reads the option. Any other text stores the digit at position 1
        /// in GDM.gradepositionoption, which the fleet sale handler then uses to interpret its
        /// grade digit.
        /// </summary>
        private static string HandleGradePositionOption(string message, GeneralDispenserManager GDM)
        {
            try
            {
                if (message == "ll")
                {
                    return "l" + GDM.gradepositionoption.ToString();
                }
                else
                {
                    try
                    {
                        GDM.gradepositionoption = General.parseint(message.Substring(1, 1));
                        return "l1";
                    }
                    catch
                    {
                        return "l0";
                    }
                }
            }
            catch 
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        private static string HandleWriteRemoteDispenserModeControl(string message, GeneralDispenserManager GDM)
        {
            return "m1";
        }
        private static string HandleSetNumberOfPumpsPricingModeAllStart(string message, GeneralDispenserManager GDM)
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        /// <summary>
        /// Echoes the request with "00" appended.
        /// </summary>
        private static string HandleReadAuthorizeErrorCode(string message, GeneralDispenserManager GDM)
        {
            return message + "00";
        }
        private static string HandleSetPriorityPolling(string message, GeneralDispenserManager GDM)
        {
            return "o1";
        }
        /// <summary>
        /// Layout: [1..2] id, [3] decimal flag, [4] hose, [5..12] limit as 8 digits. A hose other
        /// than 1 is sent to Authorize as 0.
        /// </summary>
        private static string HandleAuthorizePresetSale(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                int intdecpoint = General.parseint(message.Substring(3, 1));
                int hoseno = General.parseint(message.Substring(4, 1));
                if (hoseno != 1)
                { hoseno = 0; }
                // The limit is read in hundredths and divided by ten again when the flag is 1.
                // "00001234" gives 12.34, sent as 1234, or 1.234 with flag 1, sent as 123 after
                // truncation.
                decimal limit = (decimal)General.parseint(message.Substring(5, 8)) / 100;
                if (intdecpoint == 1)
                { limit = limit / 10; }
                int intlimit = (int)(limit * 100);
                GDM.Authorize(dispenserid, hoseno, intlimit, 0, 0, 0, 0, false, "", "", "", "");
            }
            catch
            { return System.Convert.ToChar(0x15).ToString(); }
            return System.Convert.ToChar(0x06).ToString();
        }
        private static string HandleReadPumpTotalizersPump329(string message, GeneralDispenserManager GDM)
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        /// <summary>
        /// After the dispenser lookup, a read ('q' at positions 0 and 3) always returns "q00" and a
        /// write always returns "q1"; nothing is stored.
        /// </summary>
        private static string HandlePumpUnitPriceTierLevel(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                GeneralDispenser dispenser = null;
                foreach (GeneralDispenser di in GDM.GeneralDispensers)
                {
                    if (di.dispenserid == dispenserid)
                    {
                        dispenser = di;
                    }
                }
                if (dispenser == null)
                { return System.Convert.ToChar(0x06).ToString(); }
                if (message[0] == 'q' && message[3] == 'q')
                {
                    return "q00";
                }
                else
                {
                    return "q1";
                }
            }
            catch 
            { return System.Convert.ToChar(0x06).ToString(); }
        }
        /// <summary>
        /// The catch is empty, so ACK is sent whether or not the payout call succeeded or the id
        /// could be parsed.
        /// </summary>
        private static string HandlePayout(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                GDM.Payout(dispenserid);
            }
            catch
            {}
            return System.Convert.ToChar(0x06).ToString();
        }
        private static string HandleSetReleaseInterlock(string message, GeneralDispenserManager GDM)
        {
            return "r1";
        }
        /// <summary>
        /// Layout: [1..2] id, [3] decimal flag, [4] hose. A flag value of 3 deauthorizes the
        /// dispenser. Any other value authorizes it with 2, a zero limit, and the hose number
        /// passed as the fifth argument.
        /// </summary>
        private static string HandleFillup(string message, GeneralDispenserManager GDM)
        {
            try
            {
                int dispenserid = General.parseint(message.Substring(1, 2));
                int intdecpoint = General.parseint(message.Substring(3, 1));
                int hoseno = General.parseint(message.Substring(4, 1));
                if (intdecpoint == 3)
                {
                    GDM.Deauth(dispenserid);
                }
                else
                {
                    GDM.Authorize(dispenserid, 2, 0, 0.00m, hoseno, 0,0,false,"","","","");
                }
            }
            catch
            { return System.Convert.ToChar(0x15).ToString(); }
            return System.Convert.ToChar(0x06).ToString();
        }
        private static string HandleAuthorizePresetInterlock(string message, GeneralDispenserManager GDM)
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        /// <summary>
        /// Reply to 'T': a plain ACK.
        /// </summary>
        private static string ReturnAck()
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        private static string HandleAuthorizeFillupInterlock(string message, GeneralDispenserManager GDM)
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        private static string HandleModifyFPDeliveryLimit(string message, GeneralDispenserManager GDM)
        {
            return "U1";
        }
        private static string HandlePayoutTicketSequence(string message, GeneralDispenserManager GDM)
        {
            return "u0";
        }
        private static string HandleEnhancedReadPumpSaleValues(string message, GeneralDispenserManager GDM)
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        /// <summary>
        /// Returns a fixed identification string; nothing from GDM is included.
        /// </summary>
        private static string HandleReadHyperPIBFirmwareID()
        {
            return "w600090022000000";
        }
        private static string HandleGradeUnitPriceOrMap(string message, GeneralDispenserManager GDM)
        {
            return System.Convert.ToChar(0x06).ToString();
        }
        /// <summary>
        /// Works out one status character for a dispenser. '7' means it is not shown as available:
        /// there is no such dispenser, it is not logged on, it is reserved to another port, or an
        /// exception occurred.
        /// </summary>
        private static char GetDispenserStatus(int dispenserid, bool extended, GeneralDispenserManager GDM, string portname)
        {
            try
            {
                GeneralDispenser gd = null;
                foreach (GeneralDispenser d in GDM.GeneralDispensers)
                {
                    if(d.dispenserid==dispenserid)
                    {
                        gd = d;
                        break;
                    }
                }
                if (gd == null)
                { return '7'; }
                int loggedon = gd.LoggedOn;
                // An empty reservedport means no reservation. Otherwise only requests arriving on
                // that port name see the dispenser as logged on.
                if (gd.reservedport.Length > 0)
                {
                    if (gd.reservedport != portname)
                    { loggedon = 0; }
                }
                if (loggedon == 1)
                {
                    // The first matching state wins, in this order: stopped '8', sale ready '3',
                    // fuel flowing '2', authorized '9', off hook '5', otherwise idle '1'. For
                    // example, a stopped dispenser with fuel still flowing reports '8'.
                    if (gd.Stopped == 1)
                    { return '8'; }
                    else if (gd.SaleReady == 1)
                    { return '3'; }
                    else if (gd.FuelFlowing == 1)
                    { return '2'; }
                    else if (gd.Authorized == 1)
                    { return '9'; }
                    else if (gd.OffHook == 1)
                    { return '5'; }
                    else
                    { return '1'; }
                }
                else
                {
                    return '7';
                }
            }
            catch
            {
                return '7';
            }
        }
        /// <summary>
        /// Expects a leading character, the core text, ETX, and one checksum character as the last
        /// character. The checksum covers everything after the leading character up to and
        /// including ETX, because the slice drops only the first and last characters.
        /// </summary>
        private static string GetCoreMessage(string message)
        {
            try
            {
                string retval = string.Empty;
                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] byteMessage = encoding.GetBytes(message.Substring(1, message.Length - 2));
                byte calculatedlrc = CalculateLRC(byteMessage);
                // The character after the first ETX is turned into a byte from its character code.
                // If there is no ETX, IndexOf gives -1 and the leading character is compared
                // instead.
                byte receivedlrc = Convert.ToByte(message[message.IndexOf(Convert.ToChar(0x03)) + 1]);
                if (calculatedlrc == receivedlrc)
                {
                    // On a match, returns only the text between the leading character and ETX, so
                    // handlers see the command letter at index 0.
                    retval = message.Substring(1, message.IndexOf(Convert.ToChar(0x03)) - 1);
                }
                return retval;
            }
            catch (Exception unknown)
            { return string.Empty; }
        }
        /// <summary>
        /// Computes the XOR of all bytes. Starting from the first byte gives the same result as
        /// starting from zero. For 0x41 and 0x30 the result is 0x71, and an empty array gives 0.
        /// </summary>
        public static byte CalculateLRC(byte[] bytes)
        {
            byte LRC = 0;
            bool FirstSum = true;
            foreach (byte b in bytes)
            {
                if (FirstSum)
                { LRC = b; FirstSum = false; }
                else
                { LRC = (byte)(LRC ^ b); }
            }
            return LRC;
        }
    }
}
