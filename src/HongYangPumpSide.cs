using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using TelroLia.Com;

namespace TelroLia
{
    /// <summary>
    /// This class polls the Hongyang dispensers of channel DC.channelid on its own thread over one
    /// shared serial line. It turns their replies into GeneralDispenser state and carries out each
    /// dispenser's queued commands. Each frame is address, length, command, data, then checksum.
    /// </summary>
    class HongYangPumpSide
    {
        /// <summary>
        /// Serial Port connecting to Hongyang fuel dispensers. for multipump connectivity a single serial
        /// port will be enough.
        /// </summary>
        SerialPortFDS serialPort;
        /// <summary>
        /// COM Port Name to serial port for the multipump connectivity
        /// </summary>
        string comport;
        /// <summary>
        /// Baud Rate to serial port for the multipump connectivity
        /// </summary>
        int baud;
        /// <summary>
        /// Databits Rate to serial port for the multipump connectivity
        /// </summary>
        int databits;
        /// <summary>
        /// Parity to serial port for the multipump connectivity
        /// </summary>
        Parity parity;
        /// <summary>
        /// Stop bits to serial port for the multipump connectivity
        /// </summary>
        int stopbits;
        /// <summary>
        /// Indicates if a Time Out has occured
        /// </summary>
        bool timeOut;
        /// <summary>
        /// for times a command to the dispenser needs a retry to get a response
        /// </summary>
        int retries;
        /// <summary>
        /// indicates If Previous Loop was confirmed
        /// </summary>
        bool prevconfirm;
        /// <summary>
        /// Thread for comms to the dispenser nozzles
        /// </summary>
        Thread refreshThread;
        /// <summary>
        /// Flag to enable the thread
        /// </summary>
        bool enableRefreshThread = false;
        /// <summary>
        /// The Dispenser Channel Class Object
        /// </summary>
        DispenserChannel DC;
        bool confirmed;
        public HongYangPumpSide(string comport, DispenserChannel DC,
            int baud = 2400, Parity parity = Parity.Mark, int databits = 8, int stopbits = 1)
        {
            this.comport = comport;
            this.baud = baud;
            this.parity = parity;
            this.databits = databits;
            this.stopbits = stopbits;
            this.prevconfirm = false;
            this.confirmed = false;
            timeOut = false;
            retries = 0;
            this.DC = DC;

            startRefreshThread();
        }
        /// <summary>
        /// Refresh thread start action
        /// </summary>
        void startRefreshThread()
        {
            refreshThread = new Thread(new ThreadStart(DoProcess));

            // The flag is set before Start so the loop in DoProcess sees true on its first check.
            // The thread is a foreground thread, so it keeps the process alive while it runs.
            enableRefreshThread = true;
            refreshThread.Start();
        }

        void DoProcess()
        {
            serialPort = new SerialPortFDS();
            // stopbits is cast straight to StopBits: 1 is One, 2 is Two, 3 is OnePointFive, and 0
            // (None) is rejected by SerialPort.
            serialPort.OpenPort(new SerialPort() { BaudRate = this.baud, PortName = comport, Parity = this.parity, DataBits = databits, StopBits = (StopBits)this.stopbits });
            // After an open that throws, the loop waits one second before trying again. Polling
            // starts only once the port is connected.
            while(!serialPort.Conected())
            {
                try
                {
                    serialPort.OpenPort(new SerialPort() { BaudRate = this.baud, PortName = comport, Parity = this.parity, DataBits = databits, StopBits = (StopBits)this.stopbits });
                }
                catch
                {
                    Thread.Sleep(1000);
                }

            }
            while (enableRefreshThread)
            {
                try
                {
                    string Answer = string.Empty;

                    // ToList iterates a copy, so dispensers added or removed during a pass are
                    // picked up only on the next pass.
                    foreach (GeneralDispenser generalDispenser in this.DC.generalDispensers.ToList())
                    {
                        //Get the DispenserChannel Id
                        int currenttempchannel = generalDispenser.dispenserid / 16 + 1;
                        //Get the DispenserChannelid
                        int currentdispenserchannelid = generalDispenser.dispenserid % 16;
                        //Determine the ChannelDispenser ID
                        if (currentdispenserchannelid == 0)
                        {
                            // Addresses run from 1 to 16 within a channel, so a multiple of 16
                            // belongs to the lower channel. Dispenserid 16 gives channel 1,
                            // address 16. Dispenserid 17 gives channel 2, address 1.
                            currentdispenserchannelid = 16;
                            currenttempchannel--;
                        }
                        if (currenttempchannel == DC.channelid)
                        {
                            // Prices are sent only while the nozzle is down and no fuel flows.
                            // sendprices stays true when SendPrice fails, so the send is retried
                            // every pass. GetSale runs either way to refresh price and totals.
                            if (generalDispenser.sendprices && generalDispenser.OffHook == 0 && generalDispenser.FuelFlowing == 0)
                            {
                                if (SendPrice(generalDispenser, currentdispenserchannelid))
                                {
                                    generalDispenser.sendprices = false;
                                }
                                GetSale(generalDispenser, currentdispenserchannelid);
                            }
                            //Start interrogating the pump. Commands are not in any particular order
                            //1)GetState Command
                            List<byte> commandState;
                            GetState(out Answer, currentdispenserchannelid, out commandState);
                            if (Answer == null || Answer.Length == 0)
                            {
                                // An unanswered poll marks every dispenser on this channel for a
                                // price resend, so they get prices again once they answer. The
                                // loop reuses currenttempchannel and currentdispenserchannelid, so
                                // afterwards they no longer refer to generalDispenser.
                                generalDispenser.LoggedOn = 0;
                                foreach (GeneralDispenser otherDispenser in this.DC.generalDispensers.ToList())
                                {
                                    //Get the DispenserChannel Id
                                    currenttempchannel = otherDispenser.dispenserid / 16 + 1;
                                    //Get the DispenserChannelid
                                    currentdispenserchannelid = otherDispenser.dispenserid % 16;
                                    //Determine the ChannelDispenser ID
                                    if (currentdispenserchannelid == 0)
                                    {
                                        currentdispenserchannelid = 16;
                                        currenttempchannel--;
                                    }
                                    if (currenttempchannel == DC.channelid)
                                    {
                                        otherDispenser.sendprices = true;
                                    }
                                }
                            }
                            else
                            {
                                // The status is the second character of the ASCII-decoded reply. A
                                // reply shorter than two characters throws, and the outer catch
                                // then abandons the rest of this pass. ASCII decoding turns any
                                // byte above 0x7F into '?'.
                                String hex = General.CharStringToHexString(Answer.Substring(1, 1));
                                String bin = General.HexStringToBinaryString(hex);
                                generalDispenser.LoggedOn = 1;
                                //0 = hook down 1 = hook up
                                generalDispenser.OffHook = Int32.Parse(bin.Substring(4, 1)) == 1 ? 1 : Int32.Parse(bin.Substring(2, 1));
                                // FuelFlowing still holds the previous poll's value here, because
                                // it is updated only below. Flowing then and nozzle down now means
                                // the sale has ended. If GetSale fails, continue skips that
                                // update, so the same condition holds at the next poll and the
                                // sale is read again.
                                if (generalDispenser.FuelFlowing == 1 && generalDispenser.OffHook == 0)
                                {
                                    generalDispenser.SaleHose = 1;
                                    if (!GetSale(generalDispenser, currentdispenserchannelid))
                                        continue;   //the sale is read again at the next poll
                                    generalDispenser.Armed = 0;
                                    generalDispenser.SaleReady = 1;
                                    generalDispenser.Authorized = 0;
                                    generalDispenser.Stopped = 0;
                                }
                                generalDispenser.FuelFlowing = Int32.Parse(bin.Substring(4, 1));

                                // While fuel flows, the running amount and volume are read on
                                // every poll.
                                if (generalDispenser.FuelFlowing == 1)
                                {
                                    FuelledAmount(generalDispenser, currentdispenserchannelid);
                                }
                                //Check to see if there are messages to be handled by the pump
                                while (generalDispenser.commands.Count > 0)
                                {
                                    // The whole queue is drained on each poll, and a command that
                                    // fails is not queued again.
                                    GeneralDispenserCommand command = generalDispenser.commands.Dequeue();
                                    switch (command.type)
                                    {
                                        case GeneralDispenserCommand.commandtype.authorize:
                                            // An authorize is dropped while a sale waits for
                                            // payout. The amount is in hundredths, so 1250 becomes
                                            // 12.50. Only state is set here; the authorize frame
                                            // goes out below, and only once the nozzle is lifted.
                                            if (generalDispenser.SaleReady == 0)
                                            {
                                                generalDispenser.PresetDollar = (decimal)command.authorizeamount / 100;
                                                generalDispenser.Armed = generalDispenser.Authorized = 1;
                                                generalDispenser.Stopped = 0;
                                            }
                                            break;
                                        case GeneralDispenserCommand.commandtype.payout:
                                            // Clearing SaleReady lets the next authorize through.
                                            generalDispenser.SaleReady = 0;
                                            break;
                                        case GeneralDispenserCommand.commandtype.resume:
                                            generalDispenser.Stopped = 0;
                                            ResumeDispenser(generalDispenser, currentdispenserchannelid);
                                            break;
                                        case GeneralDispenserCommand.commandtype.stop:
                                            if (StopDispenser(currentdispenserchannelid))
                                            {
                                                generalDispenser.Stopped = 1;
                                                generalDispenser.Armed = generalDispenser.Authorized = 0;

                                            }
                                            else
                                            {
                                                // A stop that gets no answer leaves Stopped at 0 and
                                                // the authorization as it was.
                                                generalDispenser.Stopped = 0;
                                            }
                                            break;
                                        case GeneralDispenserCommand.commandtype.deauth:
                                            // If the deauthorize gets no answer, the flags and
                                            // presets stay as they were.
                                            if (DeauthDispenser(currentdispenserchannelid))
                                            {
                                                generalDispenser.Armed = generalDispenser.Authorized = 0;
                                                generalDispenser.PresetDollar = generalDispenser.PresetVolume = 0;
                                                generalDispenser.Stopped = 0;
                                            }
                                            break;
                                    }
                                }
                                //Only attempt to authorize when pump is not busy
                                if (generalDispenser.Authorized == 1)
                                {
                                    // The state is read again so the hook check uses a fresh
                                    // answer. Here OffHook comes from character 2 alone, without
                                    // the flow character.
                                    GetState(out Answer, currentdispenserchannelid, out commandState);
                                    if (Answer == null || Answer.Length == 0)
                                        continue;   //no answer: authorized at the next poll
                                    hex = General.CharStringToHexString(Answer.Substring(1, 1));
                                    bin = General.HexStringToBinaryString(hex);
                                    //0 = hook down 1 = hook up
                                    generalDispenser.OffHook = Int32.Parse(bin.Substring(2, 1));
                                    if (generalDispenser.OffHook == 1)
                                    {
                                        if (AuthDispenser(generalDispenser, currentdispenserchannelid))
                                        {
                                            generalDispenser.Armed = 1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    Thread.Sleep(100);

                }
                catch (Exception e)
                {
                    // An exception ends the pass early and skips the 100 ms sleep, so the next
                    // pass starts at once.
                    Console.WriteLine("Error" + e.Message);
                }
            }
        }

        /// <summary>
        /// This command gets the current state of the dispenser
        /// </summary>
        /// <param name="answer"></param>
        /// <param name="channeldispenserid"></param>
        /// <param name="commandState"></param>
        void GetState(out string answer, int channeldispenserid, out List<byte> commandState)
        {
            // The state request is address, length 3, command 18 and checksum, and 10 reply bytes
            // are awaited. The answer is empty when nothing came back.
            commandState = new List<byte>();

            commandState.Add((byte)channeldispenserid);
            commandState.Add(3);
            commandState.Add(18);
            commandState.Add(GetCheckSum(commandState.ToArray()));
            //Send the command to the dispenser
            List<byte> rec = SendCommand(commandState.ToArray(), 10);
            //Is the Response null or empty string?
            if (rec != null && rec.Any())
            {
                ASCIIEncoding encoding = new ASCIIEncoding();
                answer = encoding.GetString(rec.ToArray());
            }
            else
            {
                answer = string.Empty;
            }
        }


        bool GetSale(GeneralDispenser d, int channeldispenserid)
        {
            try
            {
                //Indicates Sale was taken on Hose 1 = Normal Hose 2=Premium Hose
                d.SaleHose = 1;

                // && stops at the first failing read, so price and totals are read only after the
                // amount succeeds. SaleHose is set to 1 even when a read fails.
                return (FuelledAmount(d, channeldispenserid) &&
                        GetPrice(d, channeldispenserid) &&
                        GetTotals(d, channeldispenserid));
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool PayoutSale()
        {
            try
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool AuthDispenser(GeneralDispenser dispenser, int channeldispenserid)
        {
            try
            {
                // The cash price is set before each authorize. Its result is not checked, so the
                // authorize goes out even when the price got no answer.
                SetPrice(dispenser, channeldispenserid, dispenser.cashprices[0]);
                double pp = Math.Pow(10, dispenser.amountdecimals);
                Double pv = Math.Pow(10, dispenser.volumedecimals);
                //This will hold the bytes for the 
                var data = new long[4];
                //Convert double to integer value
                int preset = 0;
                List<byte> commandsauth;
                //Check if authorized amount is monetary or volume and 
                preset = dispenser.PresetType == 0 ? (int)(dispenser.PresetDollar * (decimal)pp) : (int)(dispenser.PresetVolume * (decimal)pv);
                //// Check what type of payction is to be executed
                commandsauth = new List<byte>();
                // The length byte counts everything after the address, itself and the checksum
                // included. It is 7 for a frame with 4 data bytes and 3 for a bare command.
                commandsauth.Add((byte)channeldispenserid);                  //channel + dispenser Id              xx = channel xx = dispenser
                if (dispenser.PresetType == 0)
                {
                    commandsauth.Add(7);
                    commandsauth.Add(137);                 //command authorize
                }
                else
                {
                    commandsauth.Add(7);                 // length 7 = authorize with volume
                    commandsauth.Add(139);               //command authorize with volume
                }
                //The preset is
                //Least significant bit
                data[0] = (preset & 0x000000FF);
                data[1] = (preset & 0x0000FF00) / 256;
                data[2] = (preset & 0x00FF0000) / 65536;
                data[3] = (preset & 0xFF000000) / 16777216;

                // The preset goes out high byte first, so 1250 is sent as 0, 0, 4, 226.
                commandsauth.Add((byte)data[3]);        //first byte high order byte
                commandsauth.Add((byte)data[2]);        //second byte high order byte
                commandsauth.Add((byte)data[1]);        // third byte high order byte
                commandsauth.Add((byte)data[0]);        // fourth byte high order byte

                commandsauth.Add(GetCheckSum(commandsauth.ToArray()));

                List<byte> rec = SendCommand(commandsauth.ToArray(), 3);
                return rec.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool ResumeDispenser(GeneralDispenser dispenser, int channeldispenserid)
        {
            try
            {
                List<byte> commandsauth = new List<byte>();
                commandsauth.Add((Byte)channeldispenserid);                  //channel + dispenser Id              xx = channel xx = dispenser
                commandsauth.Add(3);                 // length
                commandsauth.Add(17);                 //command resume
                commandsauth.Add(GetCheckSum(commandsauth.ToArray()));

                List<byte> rec = SendCommand(commandsauth.ToArray(), 3);
                return rec.Any();
            }
            catch (Exception)
            {
                return false;
            }

        }

        bool StopDispenser(int channeldispenserid)
        {
            try
            {
                List<byte> commandsauth = new List<byte>();
                commandsauth.Add((Byte)channeldispenserid);                  //channel + dispenser Id              xx = channel xx = dispenser
                commandsauth.Add(3);                 // length
                commandsauth.Add(16);                 //command stop
                commandsauth.Add(GetCheckSum(commandsauth.ToArray()));

                List<byte> rec = SendCommand(commandsauth.ToArray(), 3);
                return rec.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }


        bool SendPrice(GeneralDispenser generalDispenser, int channeldispenserid)
        {
            try
            {
                //The amounts and volumes are given in the decimal format to
                //the value established by the hongyang dispenser Setup 
                //volume and amount displayed can be given by the decimals parameter in the datacontainer.xml
                //the price can be changed manually as it is expected that the displays shows the selling price of items
                //in the correct decimals. for example for the number of decimals being only 2 then the price should be given
                //in the same 2 decimal format for example 1.50
                //Division not needed for prices but saved in the case in the future it is needed.
                var cashprice = generalDispenser.cashprices[0];
                var creditprice = generalDispenser.creditprices[0];
                Double p = Math.Pow(10, generalDispenser.pricedecimals);
                // Only the cash price is written to the dispenser, and the credit price counts
                // only toward this check. With both at zero or below nothing is sent and false is
                // returned, so the caller keeps sendprices set.
                if (cashprice > 0 || creditprice > 0)
                {
                    return SetPrice(generalDispenser, channeldispenserid, cashprice);
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool SetPrice(GeneralDispenser generalDispenser, int channeldispenserid, decimal price)
        {
            try
            {
                // Convert.ToInt32 rounds to the nearest integer with halves going to the even one,
                // unlike the truncating cast in AuthDispenser. With 2 price decimals, 1.505 gives
                // 150 and 1.515 gives 152.
                long h = Convert.ToInt32(price * (decimal)Math.Pow(10, generalDispenser.pricedecimals));
                var data = new long[4];
                data[0] = (h & 0x000000FF);
                data[1] = (h & 0x0000FF00) / 256;
                data[2] = (h & 0x00FF0000) / 65536;
                data[3] = (h & 0xFF000000) / 16777216;
                List<byte> commandsauth;
                commandsauth = new List<byte>();
                commandsauth.Add((byte)channeldispenserid);                  //channel + dispenser Id              xx = channel xx = dispenser
                commandsauth.Add(7);                 // length 7 = set price
                commandsauth.Add(128);                 //command set price
                // This uses the same high-byte-first order as the preset, so a price of 150 is
                // sent as 0, 0, 0, 150.
                commandsauth.Add((byte)data[3]);        //first byte high order byte
                commandsauth.Add((byte)data[2]);        //second byte high order byte
                commandsauth.Add((byte)data[1]);        // third byte high order byte
                commandsauth.Add((byte)data[0]);        // fourth byte high order byte
                commandsauth.Add(GetCheckSum(commandsauth.ToArray()));
                List<byte> rec = SendCommand(commandsauth.ToArray(), 3);
                return rec.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool DeauthDispenser(int channeldispenserid)
        {
            try
            {
                List<byte> commandsauth = new List<byte>();
                commandsauth.Add((Byte)channeldispenserid);                  //channel + dispenser Id              xx = channel xx = dispenser
                commandsauth.Add(3);                 // length
                commandsauth.Add(4);                 //command deauthorize
                commandsauth.Add(GetCheckSum(commandsauth.ToArray()));

                List<byte> rec = SendCommand(commandsauth.ToArray(), 3);
                return rec.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool FuelledAmount(GeneralDispenser d, int channelDispenserId)
        {
            try
            {
                List<byte> commands = new List<byte>();

                commands.Add((Byte)channelDispenserId);                  //channel + dispenser Id              xx = channel xx = dispenser
                commands.Add(3);                    // length
                commands.Add(143);                  //command amount fueled

                commands.Add(GetCheckSum(commands.ToArray()));
                List<byte> rec = SendCommand(commands.ToArray(), 13);
                if (rec.Any())
                {
                    // The reply must hold at least 10 bytes. A shorter one throws on indexing and
                    // the method returns false.
                    var answerarray = rec.ToArray();
                    double amount = 0;
                    double volume = 0;
                    // Get amount
                    amount += answerarray[2] * 16777216;       // first byte high order byte
                    amount += answerarray[3] * 65536;           //second byte high order byte
                    amount += answerarray[4] * 256;           // third byte high order byte
                    amount += answerarray[5];
                    Double pp = Math.Pow(10, d.amountdecimals);
                    d.SaleDollar = (decimal)(amount / pp);
                    //Get VOlume				
                    volume += answerarray[6] * 16777216;       // first byte high order byte
                    volume += answerarray[7] * 65536;           //second byte high order byte
                    volume += answerarray[8] * 256;           // third byte high order byte
                    volume += answerarray[9];           //fourth byte high order byte
                    Double pv = Math.Pow(10, d.volumedecimals);
                    d.SaleVolume = (decimal)(volume / pv);
                    d.SaleHose = 1;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool GetTotals(GeneralDispenser d, int channelDispenserId)
        {
            List<byte> commands = new List<byte>();

            commands.Add((Byte)channelDispenserId);                  //channel + dispenser Id              xx = channel xx = dispenser
            commands.Add(3);                    // length
            commands.Add(141);                  //command total

            commands.Add(GetCheckSum(commands.ToArray()));
            // There is no try here. A null or too short reply throws to the caller, and GetSale
            // catches it and returns false.
            List<byte> rec = SendCommand(commands.ToArray(), 15);
            if (rec.Any())
            {
                var answerarray = rec.ToArray();
                string amou = string.Empty;
                string volu = string.Empty;

                // The totals are BCD, least significant byte first. Bytes 7 down to 2 are each
                // printed as two hex digits, so 0x56, 0x34, 0x12, 0, 0, 0 becomes "000000123456",
                // which is 1234.56 with 2 volume decimals. The amount comes from bytes 13 down to
                // 8 in the same way. A hex letter makes TryParse fail and the method return false.
                for (int i = 7; i >= 2; i--)
                {
                    if (answerarray[i] <= 9)
                    {
                        volu += string.Format("{0}{1}", ("0"), answerarray[i].ToString("X"));
                    }
                    else
                    {
                        volu += string.Format("{0}", (answerarray[i].ToString("X")));
                    }
                }
                for (int i = 13; i >= 8; i--)
                {
                    if (answerarray[i] <= 9)
                    {
                        amou += string.Format("{0}{1}", ("0"), answerarray[i].ToString("X"));
                    }
                    else
                    {
                        amou += string.Format("{0}", (answerarray[i].ToString("X")));
                    }
                }
                double volume = 0;
                if (!double.TryParse(volu, out volume)) { return false; }

                Double pv = Math.Pow(10, d.volumedecimals);
                d.volumetotal[0] = (decimal)(volume / pv);
                double amount = 0;
                // volumetotal has already been written when an amount that fails to parse makes
                // this return false.
                if (!double.TryParse(amou, out amount)) { return false; }

                Double pp = Math.Pow(10, d.amountdecimals);
                d.cashtotal[0] = (decimal)(amount / pp);
                return true;
            }
            return false;
        }

        /// <summary>
        /// This command gets the fuel price from the dispenser
        /// </summary>
        /// <param name="dispenser"></param>
        /// <returns></returns>
        bool GetPrice(GeneralDispenser dispenser, int channeldispenserid)
        {
            try
            {
                List<byte> commandprice = new List<byte>();

                commandprice.Add((Byte)channeldispenserid);                  //channel + dispenser Id              xx = channel xx = dispenser
                commandprice.Add(3);                 // length
                commandprice.Add(140);                 //command get price

                commandprice.Add(GetCheckSum(commandprice.ToArray()));

                List<byte> rec = SendCommand(commandprice.ToArray(), 8);
                if (rec.Any())
                {
                    var answerarray = rec.ToArray();
                    long pricenum = 0;
                    // Get amount
                    pricenum += answerarray[2] * 16777216;       // first byte high order byte
                    pricenum += answerarray[3] * 65536;           //second byte high order byte
                    pricenum += answerarray[4] * 256;           // third byte high order byte
                    pricenum += answerarray[5];
                    string a = Convert.ToString(pricenum);
                    double pn = 0;
                    if (!double.TryParse(a, out pn)) { return false; }
                    dispenser.SalePPU = (decimal)pn / (decimal)Math.Pow(10, dispenser.pricedecimals);
                    dispenser.cashprices[0] = dispenser.SalePPU;
                    return true;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// This method execuites the commands requested for retrieving and updating sales
        /// </summary>
        /// <param name="commands"></param>
        /// <returns></returns>
        private List<byte> SendCommand(byte[] commands, int bytesToRead = 0)
        {
            string serialerror = string.Empty;
            try
            {
                // A dropped port is reopened before each exchange.
                if (!serialPort.Conected())
                {
                    serialPort.OpenPort();
                }
                List<byte> commandsaux = new List<byte>();
                commandsaux.Add(commands[0]);
                //Send Address on Mark Parity
                serialPort.SetParity(Parity.Mark);
                if (serialPort.WriteBuffer(commandsaux.ToArray()))//if address frame writen on buffer then listen for ack
                {
                    Thread.Sleep(200);

                    commandsaux = new List<byte>();

                    serialPort.SetParity(Parity.Space);
                    // The copy drops the address byte, which has already gone out with mark
                    // parity. The checksum stays at the end.
                    commandsaux = commands.ToList();
                    commandsaux.RemoveAt(0);
                    //Write to log file what was requested
                    File.AppendAllText("hongyangLoop" + Path.GetFileName(comport) + ".txt", "T-> " + Encoding.ASCII.GetString(commandsaux.ToArray()) + " " + DateTime.Now.ToString() + Environment.NewLine);
                    if (serialPort.WriteBuffer(commandsaux.ToArray()))//if command frame writen on buffer then wait for response
                    {
                        commandsaux = new List<byte>();

                        #region  Response gathering Code

                        Stopwatch stopWatch = new Stopwatch();
                        stopWatch.Start();
                        Thread.Sleep(200);
                        int attempts = 0;

                        // Reading stops once bytesToRead bytes are in, or 4200 ms after the
                        // stopwatch start just before the sleep. Each pass tries bytesToRead
                        // single-byte reads. With bytesToRead left at 0 the loop never runs and
                        // the call counts as timed out.
                        while (stopWatch.ElapsedMilliseconds < 4200 && commandsaux.Count < bytesToRead)
                        {
                            for (int i = 0; i < bytesToRead; i++)
                            {
                                if (serialPort.ReadByte(800))
                                {
                                    commandsaux.Add(serialPort.ByteRead);
                                }
                                else
                                {
                                    serialerror = serialPort.Error;
                                }
                            }
                            attempts++;
                        }
                        if (commandsaux.Count == 0)
                        {
                            try
                            {
                                File.AppendAllText("HYloop" + Path.GetFileName(comport) + ".txt", "R-> TIMED OUT " +
                                DateTime.Now.ToString() + Environment.NewLine);
                            }
                            catch (Exception) { }
                            timeOut = true;
                        }
                        else
                        {
                            timeOut = false;
                        }
                        string responseData = string.Empty;
                        if (commandsaux != null)
                        {
                            if (commandsaux.Any())
                            {
                                StringBuilder bytesreceived = new StringBuilder();

                                foreach (byte b in commandsaux)
                                {
                                    bytesreceived.Append(b.ToString("X") + String.Empty);
                                }
                                File.AppendAllText("HYloop" + Path.GetFileName(comport) + ".txt", "R-> " + bytesreceived + " " + DateTime.Now.ToString() + Environment.NewLine);
                                serialerror = string.Empty;
                                return commandsaux;
                            }
                            else
                            {
                                if(!string.IsNullOrEmpty(serialerror))
                                {
                                    File.AppendAllText("HYloopError" + Path.GetFileName(comport) + ".txt", "R-> ERROR " + serialerror + " " +
                                    DateTime.Now.ToString() + Environment.NewLine);
                                }
                                // An empty reply returns null, not an empty list. Callers that
                                // call rec.Any() directly throw here, and their catch turns that
                                // into false. GetState is the only caller that checks for null.
                                return null;
                            }
                        }
                        else { return null; }
                        #endregion
                    }
                    else//Not able to send information in write buffer
                    {
                        return null;
                    }
                }
                else//Not able to open serialport
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                serialerror = ex.Message;
                File.AppendAllText("HYloopError" + Path.GetFileName(comport) + ".txt", "R-> ERROR " + serialerror + " " +
                    DateTime.Now.ToString() + Environment.NewLine);
                return null;
            }

        }

        private string StripPacket(string received)
        {
            try
            {
                string rec = received;
                #region Fuel Packet Handling

                if (rec.Length > 0)//if dispenser has returned something
                {
                    File.AppendAllText("strippacket.txt", "Answer Received " + rec + " " + DateTime.Now.ToString("o") + Environment.NewLine);
                    int start = rec.IndexOf(Convert.ToChar(2));
                    File.AppendAllText("strippacket.txt", "Lenght of Answer: " + rec.Length.ToString() + "  Index of Start Indicator " + start.ToString() + " " + DateTime.Now.ToString("o") + Environment.NewLine);
                    start++;
                    if (start < 1)
                    {
                        start = 1;
                    }
                    if (start >= rec.Length)
                    {
                        return rec;
                    }
                    rec = rec.Substring(start);
                    File.AppendAllText("strippacket.txt", "Answer: " + rec + "  Index of Adjusted Start Indicator " + start.ToString() + " " + DateTime.Now.ToString("o") + Environment.NewLine);
                    char checksum = rec[rec.Length - 1];
                    rec = rec.Substring(0, rec.Length - 1);
                    // compute checksum
                    var fromresponseencoded = new ASCIIEncoding();
                    var fromresponsenonencoded = fromresponseencoded.GetBytes(rec);
                    var checksumrec = GetCheckSum(fromresponsenonencoded);
                    if (checksumrec == checksum)//then ack
                    {
                        rec = rec.Replace(Convert.ToChar(3).ToString(), string.Empty);
                    }
                    else
                    {
                        rec = string.Empty;
                    }
                }
                #endregion
                return rec;
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText("HongYang_ERROR.txt", ex.Message + ex.StackTrace + " [" + received + "] " + DateTime.Now.ToString() + Environment.NewLine);
                    return string.Empty;
                }
                catch (Exception) { }
            }
            return string.Empty;
        }
        private static byte GetCheckSum(byte[] data)
        {
            int sum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // The + binds tighter than &, so each step keeps (sum + byte) modulo 256 before
                // the result is narrowed to a byte.
                sum = (byte)(sum + data[i] & 0xFF);
            }
            // The checksum makes all frame bytes, itself included, add up to 0 modulo 256. For
            // address 5 and command 18 the sum is 5 + 3 + 18 = 26 and the checksum is 230. A zero
            // sum gives 256, which the cast turns into 0.
            byte checksum = (byte)(256 - sum);
            return checksum;
        }
        

    }
}
