/*
 * Parses framed text commands that arrive on a named port and turns each one into calls on a
 * GeneralDispenserManager, then answers with a framed text reply or a bare single-character
 * acknowledgement. ProcessMessage is the only public entry point. It first unwraps and
 * checksum-checks the frame with GetCoreMessage. It then dispatches on the first character of the
 * body, and for '@' commands on a two-digit sub-code, to the private handlers. Dispenser state is
 * read straight from GDM.GeneralDispensers by a linear search on dispenserid. Text replies go back
 * out through PrepareMessage, which adds the same XOR checksum that GetCoreMessage verifies.
 */
using System;
using System.Linq;
using System.Text;
 

namespace TelroLia
{
    /// <summary>
    /// Stateless: every method works only on its arguments and the manager passed in, so calls from
    /// several ports share state only through that manager and its dispensers.
    /// </summary>
    public static class POSPAMHandler
    {
        /// <summary>
        /// Returns either a framed reply built by PrepareMessage or an unframed single character: 6
        /// (ASCII ACK) when the manager call succeeds and 21 (ASCII NAK) when it fails or the input
        /// is rejected. Any exception, including a Substring past the end of a short message, lands
        /// in the outer catch and yields NAK.
        /// </summary>
        public static string ProcessMessage(string message,GeneralDispenserManager GDM,string portname)
        {
            try
            {
                // Default reply. Cases that break out of the switch without setting response send
                // NAK inside a frame rather than bare.
                string response = Convert.ToChar(21).ToString();
                // When the frame fails its checksum or is malformed, msg is empty, so the
                // Substring on the next line throws and the outer catch answers NAK.
                string msg = GetCoreMessage(message);
                // Characters 1 and 2 of every body are read as the dispenser number. For '@'
                // messages these same two characters are the sub-command code, so this value is
                // not a dispenser there.
                int dispenserid = General.parseint(msg.Substring(1, 2));

                int userid = 0;
                char fuelgrade = '0';
                int pulsoroutput = 0;
                int armmode = 0;
                int tieroverride = 0;
                decimal sellamount = 0;
                decimal maxamount = 0;
                int grade = 0;

                switch (msg[0])
                {
                    case '@':
                        // Each sub-handler returns a complete reply body that starts with "@" and
                        // its own code. The break falls through to PrepareMessage so these replies
                        // are framed.
                        string cmd = msg.Substring(1, 2);
                        switch (cmd)
                        {
                            case "02": response = HandleMHL(GDM, msg); break;
                            case "03": response = HandleCustomerActionStatus(GDM, msg); break;
                            case "04": response = "@041"; break;//Customer selection menu not available
                            // Gives an empty body, which PrepareMessage still frames as start
                            // character, end character and checksum.
                            case "07": ResetPAM(); response = ""; break;
                            case "08": response = SetPriceDiscount(GDM, msg); break;
                            case "09": response = CancelPriceDiscount(GDM, msg); break;
                            case "10": response = RequestSuperPumpTotals(GDM, msg); break;
                            case "11": response = RequestMiscPumpData(GDM, msg); break;
                            case "12": response = SetorGetPriceChangeDelay(GDM, msg); break;

                        }
                        break;

                    case 'L':
                        // Dispenser 0 is never added; any id of 1 or more is passed to
                        // AddDispenser and its result decides ACK or NAK.
                        if (dispenserid > 0)
                        {
                            if (GDM.AddDispenser(dispenserid))
                            {
                                return Convert.ToChar(6).ToString();
                            }
                        }
                        return Convert.ToChar(21).ToString();
                    case 'U':
                        // RemoveDispenser's result is not checked, so any id above zero is
                        // acknowledged.
                        if (dispenserid > 0)
                        {
                            response = Convert.ToChar(6).ToString();
                            GDM.RemoveDispenser(dispenserid);
                        }
                        else 
                        {
                            response = Convert.ToChar(21).ToString();
                        }
                        return response;

                    case 'S':
                        try
                        {
                            // The arm mode is optional: if character 3 is missing or not a number,
                            // the exception is swallowed and armmode stays 0.
                            armmode = General.parseint(msg.Substring(3, 1));
                        }
                        catch (Exception)
                        {
                            
                        }
                        if (GDM.Authorize(dispenserid, 0x02, 0, 0, armmode, 0, 0, false, "", "","",""))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'P':
                        // Layout used here: character 3 arm mode, 4 the flag passed on as
                        // pulsoroutput, and 8 to 12 a five-digit tier override value. Characters 5
                        // to 7 are not read.
                        armmode = General.parseint(msg.Substring(3, 1));
                        pulsoroutput = General.parseint(msg.Substring(4, 1));
                        // Only the value 1 is passed through; every other digit, including 2 to 9,
                        // is sent to Authorize as 0.
                        if (pulsoroutput != 1)
                        {
                            pulsoroutput = 0;
                        }
                        tieroverride = General.parseint(msg.Substring(8, 5));
                        if (GDM.Authorize(dispenserid, pulsoroutput, tieroverride, 0, armmode, 0, 0, false, "", "","",""))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'E':
                        
                        // A dispenser reporting '9' (authorized or armed, per GetDispenserStatus)
                        // is deauthorized. In every other state, including not found ('6'), Stop
                        // is tried instead.
                        char status = GetDispenserStatus(dispenserid, false, GDM, portname);
                        if (status == '9')
                        {
                            if (GDM.Deauth(dispenserid))
                            {
                                return Convert.ToChar(6).ToString();
                            }
                            return Convert.ToChar(21).ToString();
                        }
                        else if (GDM.Stop(dispenserid))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'G':
                        if (GDM.Resume(dispenserid))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'R':
                        if (GDM.Payout(dispenserid))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'N':
                        userid = General.parseint(msg.Substring(3, 1));
                        pulsoroutput = General.parseint(msg.Substring(4, 1));
                        // The four digits are multiplied, not divided, by 10 to the dispenser's
                        // price decimals. For example "0150" with 3 decimals becomes 150 × 1000 =
                        // 150000 before it reaches Authorize.
                        sellamount = General.parseint(msg.Substring(5, 4)) * (decimal)Math.Pow(10, GDM.GetPriceDecimals(dispenserid));
                        if (GDM.Authorize(dispenserid, userid, 0, sellamount, 0, 0, 0, false, "", "","",""))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'M':
                        userid = General.parseint(msg.Substring(3, 1));
                        pulsoroutput = General.parseint(msg.Substring(4, 1));
                        sellamount = General.parseint(msg.Substring(5, 4)) * (decimal)Math.Pow(10, GDM.GetPriceDecimals(dispenserid));
                        // Characters 9 to 13 are scaled by 100. For example "00250" becomes 25000,
                        // and it is passed to Authorize as an int in the slot where the 'N' case
                        // passes 0.
                        maxamount = General.parseint(msg.Substring(9, 5)) * (decimal)Math.Pow(10, 2);
                        // Unlike 'N', this command needs a nonzero user digit; user 0 is refused
                        // before the manager is called.
                        if (userid == 0)
                        {
                            return Convert.ToChar(21).ToString();
                        }
                        if (GDM.Authorize(dispenserid, userid, (int)maxamount, sellamount, 0, 0, 0, false, "", "","",""))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'B':
                    case 'K':
                        // The reply echoes the request body and then appends one status character
                        // per dispenser, so the caller can match the answer to its query.
                        response = msg;
                        bool Extended = false;
                        if (msg[0] == 'K')
                        {
                            Extended = true;
                        }
                        if (dispenserid == 0)
                        {
                            // Dispenser 0 asks for all positions 1 to 36 in order, giving exactly
                            // 36 status characters. Positions with no configured dispenser report
                            // '6'.
                            for (int i = 1; i <= 36; i++)
                            {
                                response += GetDispenserStatus(i, Extended, GDM,portname).ToString();
                            }
                        }
                        else
                        {
                            response += GetDispenserStatus(dispenserid, Extended, GDM,portname).ToString();
                        }
                        break;
                    case 'T':
                        tieroverride = General.parseint(msg.Substring(3, 1));
                        if(GDM.SetOperatingTier(dispenserid,tieroverride))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'F':
                        // Character 3 is the grade character and characters 4 to 6 a three-digit
                        // percentage value, passed unchanged to SetBlendPercent.
                        fuelgrade = msg.Substring(3, 1)[0];
                        grade = General.parseint(msg.Substring(4, 3));
                        if (GDM.SetBlendPercent(dispenserid,fuelgrade,grade))
                        {
                            return Convert.ToChar(6).ToString();
                        }
                        return Convert.ToChar(21).ToString();
                    case 'X':
                        fuelgrade = msg.Substring(3, 1)[0];
                        // Dispenser 0 means a price change for a grade across the site. A nonzero
                        // dispenser means mapping a grade to a hose number on that one dispenser.
                        if (dispenserid == 0)
                        {
                            tieroverride = General.parseint(msg.Substring(4, 1));
                            int pricedecimals = 0;
                            // The loop keeps no early exit, so the decimals of the last dispenser
                            // in the collection are used for everyone. With no dispensers the
                            // value stays 0.
                            foreach (GeneralDispenser disp in GDM.GeneralDispensers)
                            {
                                pricedecimals = disp.pricedecimals;
                            }
                            // Here the digits are divided by the decimal scale. For example "1239"
                            // with 3 price decimals gives 1.239, passed with the tier digit from
                            // character 4.
                            sellamount = General.parseint(msg.Substring(7, 4))/(decimal)Math.Pow(10,pricedecimals);
                            if (GDM.SetPrice(fuelgrade, sellamount, tieroverride, 0))
                            {
                                return Convert.ToChar(6).ToString();
                            }
                            return Convert.ToChar(21).ToString();
                        }
                        else
                        {
                            // Hose 0 is refused; the digit is otherwise passed as is to
                            // SetGradeMap.
                            int pump = General.parseint(msg.Substring(4, 1));
                            if (pump == 0)
                            {
                                return Convert.ToChar(21).ToString();
                            }
                            if (GDM.SetGradeMap(dispenserid, fuelgrade, pump))
                            {
                                return Convert.ToChar(6).ToString();
                            }
                            return Convert.ToChar(21).ToString();
                        }
 
                    case 'A':
                        // Only dispensers 1 to 96 are queried; 0 or anything higher gets a framed
                        // NAK.
                        if (dispenserid > 96 || dispenserid == 0)
                        {
                            response = Convert.ToChar(21).ToString();
                        }
                        else
                        {
                            // The extended status decides the layout. Status '3' sends product,
                            // method-of-payment digit, volume, amount and price. Any other status
                            // sends zero padding around the amount alone. Both branches give 30
                            // characters after the three-character prefix when each value fits its
                            // field.
                            char tmp = GetDispenserStatus(dispenserid, true, GDM, portname);
                            response = msg.Substring(0, 3);
                            if (tmp == '3')//Need volume,amount,mop and price
                            {
                                response += GDM.GetDispensedProduct(dispenserid).ToString();
                                response += GDM.GetDispenserMop(dispenserid).ToString();
                                decimal val = GDM.GetSaleVolume(dispenserid);
                                // Values are scaled by 1000 and truncated. For example a volume of
                                // 12.345 becomes 12345, written as "00012345". The same scaling is
                                // used for amount and, into four digits, for price.
                                int tval = (int)(val * (decimal)Math.Pow(10,3));
                                response += tval.ToString("00000000");
                                val = GDM.GetSaleAmount(dispenserid);
                                tval = (int)(val * (decimal)Math.Pow(10, 3));
                                response += tval.ToString("00000000");
                                response += "0";
                                val = GDM.GetSalePrice(dispenserid);
                                tval = (int)(val * (decimal)Math.Pow(10, 3));
                                response += tval.ToString("0000");
                                response += "0";
                            }
                            else//Just need amount but no price
                            {
                                // Ten zeros stand where product, payment digit and volume would
                                // be, so the amount lands in the same position as in the '3'
                                // layout.
                                response += "0000000000";
                                decimal val = GDM.GetSaleAmount(dispenserid);
                                int tval = (int)(val * (decimal)Math.Pow(10, 3));
                                response += tval.ToString("00000000");
                                response += "000000";
                            }
                        }
                        break;

                    case 'C':
                        // Character 3 selects the grade and character 4 the totals wanted: 0 cash
                        // plus credit, 1 cash only, 2 credit only. Any other digit leaves the
                        // amount at 0.
                        fuelgrade = msg.Substring(3, 1)[0];
                        pulsoroutput = General.parseint(msg.Substring(4, 1));
                        // If no dispenser has this id, the reply is just the echoed request with
                        // no totals.
                        response = msg;
                        GeneralDispenser totaldisp = null;
                        foreach (GeneralDispenser gd in GDM.GeneralDispensers)
                        {
                            if (gd.dispenserid == dispenserid)
                            {
                                totaldisp = gd;
                                break;
                            }
                        }
                        if (totaldisp != null)
                        {
                            int gradeindex = -1;
                            // The loop does not stop at the first match, so if a grade is assigned
                            // to several hoses the last hose holding it is reported.
                            for (int i = 0; i < General.MAX_HOSES; i++)
                            {
                                if (totaldisp.assignedgrades[i] == fuelgrade)
                                {
                                    gradeindex = i;
                                }
                            }
                            if (gradeindex < 0) return Convert.ToChar(21).ToString();   //the grade is on no hose of this pump
                            decimal volume = totaldisp.volumetotal[gradeindex];
                            decimal amount = 0;
                            switch (pulsoroutput)
                            {
                                case 0: amount = totaldisp.cashtotal[gradeindex] + totaldisp.credittotal[gradeindex]; break;
                                case 1: amount = totaldisp.cashtotal[gradeindex]; break;
                                case 2: amount = totaldisp.credittotal[gradeindex]; break;
                            }
                            // Selector 0 gives a combined amount but no single price, so the price
                            // field is 0 for it and for any unknown selector.
                            decimal price = 0;
                            switch (pulsoroutput)
                            {
                                case 1: price = totaldisp.cashprices[gradeindex]; break;
                                case 2: price = totaldisp.creditprices[gradeindex]; break;
                            }
                            // Volume and amount are scaled by 100 and rounded by the format into
                            // ten digits. For example a volume of 1234.56 becomes "0000123456".
                            // The price is scaled by 1000 into four digits after a fixed "0".
                            response += (volume * (decimal)Math.Pow(10, 2)).ToString("0000000000");
                            response += (amount * (decimal)Math.Pow(10, 2)).ToString("0000000000");
                            response += "0";
                            response += (price * (decimal)Math.Pow(10, 3)).ToString("0000");
                        }
                        break;

                    case 'W':
                        // 'W' and 'H' are acknowledged by echoing the body back in a frame without
                        // touching the manager.
                        response = msg;
                        break;

                    case 'H':
                        response = msg;
                        break;

                    default:
                        return Convert.ToChar(21).ToString();
                }

                return PrepareMessage(response);
            }
            catch (Exception e)
            {
                return Convert.ToChar(21).ToString();
            }
        }

        /// <summary>
        /// Wraps a body as character 2 (STX), body, character 3 (ETX), then one checksum character.
        /// The checksum covers everything after STX including ETX, which is the same range
        /// GetCoreMessage checks on input. For example body "AB" gives the checksum 0x41 ^ 0x42 ^
        /// 0x03 = 0x00.
        /// </summary>
        private static string PrepareMessage(string message)
        {
            try
            {
                message = Convert.ToChar(2).ToString() + message + Convert.ToChar(3).ToString();
                ASCIIEncoding encoding = new ASCIIEncoding();
                // ASCIIEncoding turns any character above 127 into '?', so the checksum is
                // computed over those substituted bytes rather than the original characters.
                byte[] byteArray=encoding.GetBytes(message.Substring(1));
                byte lrc = CalculateLRC(byteArray);
                message = message + Convert.ToChar(lrc).ToString();
                return message;
            }
            catch (Exception e)
            {
                return Convert.ToChar(21).ToString();
            }
        }

        /// <summary>
        /// Maps a dispenser's flags to one status character. The flags are tested in a fixed
        /// priority order: stopped '8', sale ready '3', fuel flowing '2', authorized or armed '9',
        /// off hook '5', otherwise '1'. A dispenser that is logged on, stopped and flowing
        /// therefore reports '8'. The extended argument is accepted but not read in this method.
        /// </summary>
        private static char GetDispenserStatus(int dispenserid, bool extended, GeneralDispenserManager GDM,string portname)
        {
            try
            {
                GeneralDispenser disp = null;
                foreach (GeneralDispenser d in GDM.GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        disp = d;
                        break;
                    }
                }

                // An id with no matching dispenser reports '6', which the 'B', 'K' and 'E' cases
                // rely on.
                if (disp == null)
                {
                    return '6';
                }
                int status = disp.LoggedOn;
                // A dispenser reserved for another port is reported as '0', as if not logged on,
                // so one port does not see activity claimed by another. An empty reservedport
                // means no reservation.
                if (disp.reservedport.Length > 0 && disp.reservedport != portname)
                {
                    status = 0;
                }
                // Only a LoggedOn value of exactly 1 counts; any other number falls through to
                // '0'.
                if (status == 1)
                {
                    if (disp.Stopped == 1)
                    {
                        return '8';
                    }
                    if (disp.SaleReady == 1)
                    {
                        return '3';
                    }
                    if (disp.FuelFlowing == 1)
                    {
                        return '2';
                    }
                    if (disp.Authorized == 1 || disp.Armed == 1)
                    {
                        return '9';
                    }
                    if (disp.OffHook == 1)
                    {
                        return '5';
                    }
                    return '1';
                }
                return '0';
            }
            catch (Exception e)
            {
                // Any exception, for example a null reservedport, is reported as '0' instead of
                // propagating into the reply.
                return '0';
            }
        }

        private static string HandleMHL(GeneralDispenserManager GDM, string message)
        {
            try
            {
                if (message.Length < 20)
                {
                    return "@022";
                }
                int dispenserid = General.parseint(message.Substring(4, 2));
                // Single digits are read by subtracting '0'; a non-digit gives a value outside 0
                // to 9 without throwing.
                int type = message[6] - '0';
                int limit = message[7] - '0';
                int amount = General.parseint(message.Substring(8, 6));
                int grade = 0;
                byte next = 1;
                // Each of the six flag characters that is '1' sets one bit, in order from bit 0.
                // For example "100100" sets bits 0 and 3, giving a grade mask of 9.
                for (int i = 14; i < 20; i++)
                {
                    if (message[i] == '1')
                        grade = grade | next;
                    next <<= 1;
                }
                if (GDM.Authorize(dispenserid, limit, amount, 0, 0, type, grade, false, "", "", "", ""))
                {
                    return "@020";
                }
                return "@022";
            }
            catch
            {
                return "@021";
            }
        }

        private static string HandleCustomerActionStatus(GeneralDispenserManager GDM, string message)
        {
            try
            {
                int dispid = General.parseint(message.Substring(4, 2));
                GeneralDispenser disp = null;
                string response = "@030";
                foreach (GeneralDispenser gd in GDM.GeneralDispensers)
                {
                    if (gd.dispenserid == dispid)
                    {
                        disp = gd;
                        break;
                    }
                }

                if (disp == null)
                {
                    return "@032";
                }
                response += string.Format("{0:00}", dispid);
                response += "0";//Timer counting down
                response += "0";//Sockets in use
                // Any nonzero SaleHose counts as a hose in use.
                if (disp.SaleHose == 0) response += "0"; else response += "1";//Hose being used
                // OffHook, CustomerMadeSelection and SaleHose are appended with ToString, so each
                // fills one character only while its value stays between 0 and 9.
                response += disp.OffHook.ToString();
                response += disp.CustomerMadeSelection.ToString();
                response += disp.SaleHose.ToString();

                return response;
            }
            catch
            {
                return "@031";
            }
        }

        private static void ResetPAM()
        {
        }

        private static string SetPriceDiscount(GeneralDispenserManager GDM,string message)
        {
            try
            {
                int dispid = General.parseint(message.Substring(4, 2));
                GeneralDispenser disp = null;
                foreach (GeneralDispenser gd in GDM.GeneralDispensers)
                {
                    if (gd.dispenserid == dispid)
                    {
                        disp = gd;
                        break;
                    }
                }

                if (disp == null)
                {
                    return "@082";
                }
                int mod = message[6] - '0';
                int duration = message[7] - '0';//1 for timer, 2 for setless
                int decimalplaces = message[8] - '0';//1 for 2dp,2 for 3dp
                int discounttype = message[9] - '0';//1 for exact, 2 for - discount, 3 for + discount
                int measure = message[10] - '0';//1 for absolute,2 for percentage
                int enable = message[11] - '0';
                // Each option digit is range-checked before any price is touched, so a rejected
                // message changes nothing.
                if (mod < 0 || mod > 6)
                    return "@082";
                if (duration < 0 || duration > 2)
                    return "@082";
                if (decimalplaces < 1 || decimalplaces > 2)
                    return "@082";
                if (discounttype < 1 || discounttype > 3)
                    return "@082";
                if (measure < 1 || measure > 2)
                    return "@082";
                if (enable < 1 || enable > 2)
                    return "@082";
                //Multiply each price by 10^priceDP, then apply discount USING THIS NUMBER. Each value has 4 digits
                int[] discounts = new int[12];//12 FOR ALL PUMPS
                int pntr = 12;
                int len = 6;//6 normally and 12 for 5,6 as more discounts for diff payment types
                int geta = 0;
                // Modes 5 and 6 carry twelve values: the first six are cash discounts per grade
                // and the next six credit discounts. Other modes carry six values used for both.
                if (mod > 4)
                    len = 12;
                for (int i = 0; i < len; i++)
                {
                    // A value that is missing or unreadable, for example because the message is
                    // shorter than 12 + 4 × len characters, is taken as 0 rather than failing the
                    // whole command.
                    try
                    {
                        int val = General.parseint(message.Substring(pntr, 4));

                        discounts[geta] = val;
                    }
                    catch (Exception)
                    {
                        discounts[geta] = 0;
                    }
                    geta++;
                    pntr += 4;
                }
            
                for(int i=0;i<6;i++)
                {
                    //Work out discounts for every grade
                    if (disp.cashprices[i] == 0 || disp.creditprices[i] == 0)
                    {
                        GDM.SetDiscountPrice(dispid, i, 0, 1);
                        GDM.SetDiscountPrice(dispid, i, 0, 0);
                        continue;
                    }
                    //Get ints to COMBAT DOUBLE ERRORS..
                    int cashprice = (int)(disp.cashprices[i] * (decimal)Math.Pow(10, disp.pricedecimals));
                    // Prices are scaled to whole units of the last price decimal. For example
                    // 1.239 with 3 decimals becomes 1239, and the four-digit discounts apply in
                    // those same units.
                    int creditprice = (int)(disp.creditprices[i] * (decimal)Math.Pow(10, disp.pricedecimals));
                    int cashdiscount = 0;
                    int creditdiscount = 0;
                    int discount = discounts[i];//is in the correct units already. Value of reduction based on setting in register
                    int tmpd = discount;
                    if (mod > 4)
                        tmpd = discounts[i + 6];
                    
                    // The first time only, element 0 of the stored discount arrays is seeded from
                    // the current grade's prices. The flag stops later calls from seeding it
                    // again.
                    if (!disp.hasDiscoutBeenSet)
                    {
                        disp.cashdiscountprices[0] = (decimal)(cashprice / (double)Math.Pow(10, disp.pricedecimals));
                        disp.creditdiscountprices[0] = (decimal)(creditprice / (double)Math.Pow(10, disp.pricedecimals));
                        disp.hasDiscoutBeenSet = true;
                    }

                    cashdiscount = (int)(disp.cashdiscountprices[0] * (decimal)Math.Pow(10, disp.pricedecimals));
                    creditdiscount = (int)(disp.creditdiscountprices[0] * (decimal)Math.Pow(10, disp.pricedecimals));

                    // Type 1 takes the sent value as the new price, type 2 subtracts it and type 3
                    // adds it. For example cash 1239 with type 2 and discount 50 gives 1189.
                    if (discounttype == 1)
                    {
                        cashdiscount = discount;
                        creditdiscount = tmpd;
                    }
                    else if (discounttype == 2)
                    {
                        //Discount response, minus from customer displayed price
                        cashdiscount = cashprice - discount;
                        creditdiscount = creditprice - tmpd;
                    }
                    else if (discounttype == 3)
                    {
                        cashdiscount = cashprice + discount;
                        creditdiscount = creditprice + tmpd;
                    }

                    // With measure 1 the result is clamped to 0 to 9999. Otherwise a result
                    // outside 1 to 9999 aborts with "@081". Grades processed before the failing
                    // one keep the prices already sent to the manager.
                    if (measure == 1)
                    {
                        //Clipping
                        cashdiscount=Math.Min(9999,cashdiscount);
                        cashdiscount = Math.Max(0, cashdiscount);
                        creditdiscount=Math.Min(9999,creditdiscount);
                        creditdiscount = Math.Max(0, creditdiscount);
                        
                    }
                    else
                    {
                        //Error catching, discount price should never be invalid
                        if (!(cashdiscount > 0 && cashdiscount <= 9999 && creditdiscount > 0 && creditdiscount <= 9999))
                        {
                            return "@081";
                        }
                    }

                    // Scales back to a money value. For example 1189 with 3 decimals becomes
                    // 1.189. The final flag is 1 for the cash price and 0 for the credit price.
                    decimal finalcash = (decimal)(cashdiscount / Math.Pow(10, disp.pricedecimals));
                    decimal finalcredit = (decimal)(creditdiscount / Math.Pow(10, disp.pricedecimals));

                    GDM.SetDiscountPrice(dispid, i, finalcash, 1);
                    GDM.SetDiscountPrice(dispid, i, finalcredit, 0);

                }
                // The decimalplaces digit is only used here: 2 enables the discount without the
                // single-sale restriction, and 1 keeps it for one sale.
                bool onlyforonesale = true;
                if (decimalplaces == 2)
                    onlyforonesale = false;
                if (GDM.EnableDiscountPrices(dispid, true, onlyforonesale))
                {
                    return "@080";
                }
                return "@082";
            }
            catch
            {
                return "@081";
            }
        }

        private static string CancelPriceDiscount(GeneralDispenserManager GDM, string message)
        {
            //The option to cancel seems to have been removed from the register but assuming
            //it still exists lets tell the dispenser manager to cancel it too
            try
            {
                // Only the dispenser number is read; "@090" when EnableDiscountPrices accepts the
                // switch-off, "@092" when it refuses, "@091" on a parse failure.
                int dispid = General.parseint(message.Substring(4, 2));
                if (GDM.EnableDiscountPrices(dispid, false, true))
                    return "@090";
                return "@092";
            }
            catch (Exception)
            {
                return "@091";
            }
        }

        private static string RequestSuperPumpTotals(GeneralDispenserManager GDM, string message)
        {
            try
            {
                string response = "@100";
                int dispid = General.parseint(message.Substring(4, 2));
                GeneralDispenser disp = null;
                foreach (GeneralDispenser gd in GDM.GeneralDispensers)
                {
                    if (gd.dispenserid == dispid)
                    {
                        disp = gd;
                        break;
                    }
                }

                if (disp == null)
                    return "@102";

                response += string.Format("{0:00}", dispid);

                string lastpart = "";

                int cntr = 0;

                for (int i = 0; i < General.MAX_HOSES; i++)
                {
                    
                    // Each decimal is scaled by its own decimals setting and truncated. For
                    // example a volume of 123.45 with two volume decimals becomes 12345 and is
                    // written as "0000012345".
                    uint credit = (uint)(disp.creditprices[i] * (decimal)Math.Pow(10, disp.pricedecimals));
                    uint cash = (uint)(disp.cashprices[i] * (decimal)Math.Pow(10, disp.pricedecimals));
                    uint creditdisc = (uint)(disp.creditdiscountprices[i] * (decimal)Math.Pow(10, disp.pricedecimals));
                    uint cashdisc = (uint)(disp.cashdiscountprices[i] * (decimal)Math.Pow(10, disp.pricedecimals));
                    ulong creditvol = (ulong)(disp.credittotal[i] * (decimal)Math.Pow(10, disp.amountdecimals));
                    ulong cashvol = (ulong)(disp.cashtotal[i] * (decimal)Math.Pow(10, disp.amountdecimals));
                    ulong volume = (ulong)(disp.volumetotal[i] * (decimal)Math.Pow(10, disp.volumedecimals));
                    char grade = disp.assignedgrades[i];
                    // Hoses with neither a cash nor a credit price are left out and not counted.
                    if (credit == 0 && cash == 0)
                        continue;

                    cntr++;
                    // A hose with no grade character assigned is marked with "/" so the field
                    // keeps its width.
                    if (grade == 0)
                        lastpart += "/";
                    else
                        lastpart += grade.ToString();
                    lastpart += string.Format("{0:0000000000}", volume);
                    // The money field is the sum of the credit and cash totals, both scaled by the
                    // amount decimals.
                    lastpart += string.Format("{0:0000000000}", creditvol+cashvol);
                    // While discounts are enabled the discounted cash and credit prices are
                    // reported in place of the normal ones.
                    if (disp.isDiscountEnabled)
                    {
                        lastpart += string.Format("{0:0000}", cashdisc);
                        lastpart += string.Format("{0:0000}", creditdisc);
                    }
                    else
                    {
                        lastpart += string.Format("{0:0000}", cash);
                        lastpart += string.Format("{0:0000}", credit);
                    }
                }

                if (cntr == 0)
                    return "@102";
                // The count is written without padding, so it takes one character only while fewer
                // than ten hoses are listed.
                response += string.Format("{0}{1}", cntr, lastpart);
                return response;
            }
            catch (Exception)
            {
                return "@101";
            }
        }

        private static string RequestMiscPumpData(GeneralDispenserManager GDM, string message)
        {
            try
            {
                string response = "@110";
                int dispid = General.parseint(message.Substring(4, 2));
                GeneralDispenser disp = null;
                foreach (GeneralDispenser gd in GDM.GeneralDispensers)
                {
                    if (gd.dispenserid == dispid)
                    {
                        disp = gd;
                        break;
                    }
                }

                if (disp == null)
                {
                    return "@112";
                }

                response += string.Format("{0:00}", dispid);
                int maxres = 2514;
                int maxcum = 123198;
                int maxamount = 0;
                int cumsaleamount = 0;
                int maxquantity = 10;
                int quantitydecimals = 1;
                // The amount and price decimal fields are the dispenser's settings plus one.
                int amountdecimals = disp.amountdecimals + 1;
                int quantitydp = 0;
                // Volume decimals of 3 are reported as 1 and 2 as 2; any other setting is reported
                // as 0.
                if (disp.volumedecimals == 3)
                    quantitydp = 1;
                else if (disp.volumedecimals == 2)
                    quantitydp = 2;
                int pricedp = disp.pricedecimals + 1;
                int mop = 1;
                int tank = 0;

                // Field widths in order: 4, 6, 8, 4, then seven two-digit fields, which adds up to
                // 36 digits when every value fits.
                response += string.Format("{0:0000}{1:000000}{2:00000000}{3:0000}{4:00}{5:00}{6:00}{7:00}{8:00}{9:00}{10:00}",
                    maxres, maxcum, maxamount, cumsaleamount,
                    maxquantity, quantitydecimals, amountdecimals,
                    quantitydp, pricedp, mop, tank);
                return response;
            }
            catch (Exception)
            {
                return "@111";
            }
        }

        private static string SetorGetPriceChangeDelay(GeneralDispenserManager GDM, string message)
        {
            try
            {
                string response = "@120";
                int dispid = General.parseint(message.Substring(4, 2));//01-16,20-35 fuel,36 lubes (ignore 17-19)
                //20s are no display, so dont need them
                bool setorget;
                if (message[6] == '1')//get
                {
                    setorget = true;
                }
                else if (message[6] == '2')//Set
                {
                    setorget = false;
                }
                else
                {
                    return "@122";//wrong format
                }
                if (!setorget)//Set
                {
                    bool setto;
                    if (message[7] == '1')
                        setto = true;
                    else if (message[7] == '2')
                        setto = false;
                    else
                        return "@122";

                    // Dispenser 0 applies the setting to ids 1 to 16. Ids among these with no
                    // dispenser are skipped silently.
                    if (dispid == 0)
                    {
                        //Global set
                        for (int i = 0; i < 16; i++)
                        {
                            int lookfor = i + 1;
                            GeneralDispenser gd = null;
                            foreach (GeneralDispenser d in GDM.GeneralDispensers)
                            {
                                if (d.dispenserid == lookfor)
                                {
                                    gd = d;
                                    break;
                                }
                            }

                            if(gd!=null)
                                gd.isPriceDelayEnabled = setto;
                        }
                    }
                    else
                    {
                        GeneralDispenser gd = null;
                        foreach (GeneralDispenser d in GDM.GeneralDispensers)
                        {
                            if (d.dispenserid == dispid)
                            {
                                gd = d;
                                break;
                            }
                        }

                        if(gd!=null)
                            gd.isPriceDelayEnabled=setto;
                    }

                    response += string.Format("{0:00}1", dispid);
                    return response;
                }
                else//get
                {
                    // A get reply carries "2" after the id, then one digit per dispenser: "1"
                    // enabled, "2" disabled or absent.
                    response += string.Format("{0:00}2", dispid);
                    if (dispid == 0)
                    {
                        //respond with all 16 fuel grades
                        for (int i = 0; i < 16; i++)
                        {
                            int lookfor = i + 1;
                            bool cur=false;
                            GeneralDispenser gd = null;
                            foreach (GeneralDispenser d in GDM.GeneralDispensers)
                            {
                                if (d.dispenserid == lookfor)
                                {
                                    gd = d;
                                    break;
                                }
                            }

                            if (gd != null)
                            {
                                if(gd.isPriceDelayEnabled)
                                    cur=true;
                            }

                            if (cur)
                                response += "1";
                            else
                                response += "2";

                        }
                        for (int i = 16; i < 24; i++)//send 2(disabled) for empty pumps
                            response += "2";

                    }
                    else
                    {
                        bool cur = false;
                        GeneralDispenser gd = null;
                        foreach (GeneralDispenser d in GDM.GeneralDispensers)
                        {
                            if (d.dispenserid == dispid)
                            {
                                gd = d;
                                break;
                            }
                        }

                        if (gd != null)
                        {
                            if (gd.isPriceDelayEnabled)
                                cur = true;
                        }

                        if (cur)
                            response += "1";
                        else
                            response += "2";
                    }
                    return response;
                }
            }
            catch (Exception)
            {
                return "@121";
            }
        }
        /// <summary>
        /// Expects a frame of one leading character, the body, character 3 (ETX) and one checksum
        /// character. It returns the body when the checksum matches and an empty string when it
        /// does not or when the frame is malformed.
        /// </summary>
        private static string GetCoreMessage(string message)
        {
            try
            {
                string result = string.Empty;

                ASCIIEncoding encoding = new ASCIIEncoding();
                // The checksum range runs from after the leading character up to and including the
                // character before the last one. In a well-formed frame that is the body plus ETX,
                // which matches what PrepareMessage covers.
                byte[] byteArray = encoding.GetBytes(message.Substring(1, message.Length - 2));
                byte lrc = CalculateLRC(byteArray);

                // The received checksum is the character right after the first ETX. If there is no
                // ETX or nothing follows it, the index is out of range and the catch returns
                // empty.
                byte gottenlrc = Convert.ToByte(message[message.IndexOf(Convert.ToChar(3)) + 1]);
                if (lrc == gottenlrc)
                {
                    result = message.Substring(1, message.IndexOf(Convert.ToChar(3)) - 1);
                }
                else
                {
                    return string.Empty;
                }
                return result;
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// XOR of all bytes. Seeding with the first byte gives the same result as starting from 0,
        /// and an empty array gives 0. For example 0x31 and 0x32 give 0x03.
        /// </summary>
        private static byte CalculateLRC(byte[] bytes)
        {
            byte LRC = 0x00;
            bool first = true;
            foreach (byte b in bytes)
            {
                if (first)
                {
                    LRC = b;
                    first = false;
                }
                else
                {
                    LRC ^= b;
                }
            }

            return LRC;
        }

    }
}
