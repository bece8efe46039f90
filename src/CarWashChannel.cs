/*
 * Drives one car wash controller through a background polling thread, choosing a Ryko or Unitec
 * interface object by protocol. The constructor builds that interface and starts the thread. The
 * thread requests instructions once, then every 50 ms runs any queued command and about once a
 * second refreshes status into the shared CarWashData. Callers go through CarWashInterfaceSection:
 * setting a command copies data into CarWashData and raises CWCommandReady. CWIOStatus can then be
 * polled until the loop stores the command's result, and the report function copies the buffered
 * report out and marks the status idle. CWDataLock guards CarWashData where the loop and the
 * command setter touch it.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace TelroLia
{
    public class CarWashChannel
    {
        //*****************************************************************************
        //*****************************************************************************

        const int CAR_WASH_GET_DATA_FUNC = 400;
        const int CAR_WASH_SEND_COMMAND_FUNC = 401;
        const int CAR_WASH_STOP_LISTEN = 490;
        const int CAR_WASH_GET_IO_STATUS = 500;
        const int CAR_WASH_SET_COMMAND = 501;
        const int CAR_WASH_GET_REPORT_FUNC = 502;
        const int CAR_WASH_SET_CONFIGURATION_FUNC = 1000;

        const uint CW_CMD_SEND_INSTRUCTIONS = 424;
        const uint CW_CMD_SET_INSTRUCTIONS = 425;

        /// <summary>
        /// Number of report entries copied by the report function; both structures' ReportData
        /// arrays are indexed up to this size.
        /// </summary>
        const int CW_REPORT_BUFFER_SIZE = 5000;

        public int channelid;
        private string ComPort;

        General.CarWashProtocols CWProtocol;
        private Thread LoopThread;

        CWRykoInterface RykoPtr;
        CWUnitecInterface UnitecPtr;

        GeneralCarwashCommand.CarWashDataStruct CarWashData;                   // All data used to interface UNITEC and RYKO...
        GeneralCarwashCommand.CarWashConfigStruct CarWashConfigData;         // Used to set and recv the CarWashConfig part of the data struct...

       /// <summary>
       /// Checked on each loop pass; MainLoop keeps running while it stays true.
       /// </summary>
       private bool enableRefreshThread = false;

        /// <summary>
        /// Holds CW_IO_BUSY while a command is queued or running, then the value the interface
        /// returned for that command.
        /// </summary>
        ushort CWIOStatus = 0;
        /// <summary>
        /// Set by CarWashInterfaceSection and cleared by MainLoop when it picks up the command.
        /// </summary>
        bool CWCommandReady = false;
        readonly object CWDataLock = new object();   //CarWashData, between the loop and its callers

        public enum CWFunctions
        {
            SECTION_START,
        }

        //*****************************************************************************
        //*****************************************************************************

        public CarWashChannel(int channelid, string port, General.CarWashProtocols protocol, string model)
        {
            this.channelid = channelid;
            ComPort = port;
            CWProtocol = protocol;

            CarWashData = new GeneralCarwashCommand.CarWashDataStruct(0);
            CarWashConfigData = new GeneralCarwashCommand.CarWashConfigStruct(0);

            // Only the object for the chosen protocol is created; CWInterface dispatches on the
            // same protocol, so the other reference stays null.
            if (protocol == General.CarWashProtocols.RYKO)
                RykoPtr = new CWRykoInterface(port, model);
            else
                UnitecPtr = new CWUnitecInterface(port, protocol);

            LoopThread = new Thread(new ThreadStart(MainLoop));
            // Background thread, so it does not keep the process alive.
            LoopThread.IsBackground = true;
            // Set before Start so MainLoop's while condition is already true when the thread
            // begins.
            this.enableRefreshThread = true;
            LoopThread.Start();
        }

        //*****************************************************************************
        //*****************************************************************************

        void MainLoop()
        {
            try
            {
                PIEUtilities.PassiveTimer_t timer = default(PIEUtilities.PassiveTimer_t);

                PIEUtilities.passive_timer_initialize_inactive(ref timer);

                // Status polling begins only after this 1000 ms timer first expires.
                PIEUtilities.passive_timer_set_ms(ref timer, 1000);

                // Force an initial refresh...

                CarWashData.Command = CW_CMD_SEND_INSTRUCTIONS;
                // Runs before the loop, so the configuration it returns can be saved as the
                // baseline that later price updates are merged into.
                CWInterface(CAR_WASH_SEND_COMMAND_FUNC, ref CarWashData);

                GeneralCarwashCommand.CarWashConfigStruct.Copy(ref CarWashConfigData, CarWashData.CarWashConfig);           // Store this...

                while (enableRefreshThread)
                {
                    if (CWCommandReady)
                    {
                        // Perform a command as requested...

                        lock (CWDataLock)
                        {
                            CWCommandReady = false;
                            // Status reads busy during the send and is then replaced by the
                            // interface's return value.
                            CWIOStatus = GeneralCarwashCommand.CW_IO_BUSY;
                            CWIOStatus = (ushort)CWInterface(CAR_WASH_SEND_COMMAND_FUNC, ref CarWashData);
                        }
                    }

                    if (PIEUtilities.passive_timer_has_expired(ref timer) != 0)
                    {
                        // Do a normal status request...

                        PIEUtilities.passive_timer_set_ms(ref timer, 1000);

                        lock (CWDataLock) CWInterface(CAR_WASH_GET_DATA_FUNC, ref CarWashData);
                    }
                    // This 50 ms pause sets how quickly a queued command is picked up.
                    Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the thread after logging, so no further commands or status
                // refreshes happen for this channel.
                General.LogMsg("Carwash Channel " + channelid.ToString() + " crash.  Error: " + ex.Message, "fdserror.txt");
            }
        }

        //*****************************************************************************
        //*****************************************************************************

        public int CarWashInterfaceSection(int Func, ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            if (Func == CAR_WASH_STOP_LISTEN)
            {
                // Runs on the caller's thread with the caller's structure, not through the loop.
                CWInterface(CAR_WASH_SET_CONFIGURATION_FUNC, ref Ptr);
                return 0;
            }

            if (Func == CAR_WASH_GET_IO_STATUS)
            {
                // If zero, the module is idle i.e. done processing...

                return CWIOStatus;
            }

            // Used to read the current display info...

            if (Func == CAR_WASH_GET_DATA_FUNC)
            {
                // Only these three status fields are copied, taken from the data the loop last
                // refreshed.
                Ptr.CustomerStatus = CarWashData.CustomerStatus;
                Ptr.ControllerStatus = CarWashData.ControllerStatus;
                Ptr.WashStatus = CarWashData.WashStatus;

                return 0;
            }

            // Used to send carwash a cmd...

            if (Func == CAR_WASH_SET_COMMAND)
            {
                // The lock covers only the following if/else; the busy status and the ready flag
                // are set after it.
                lock (CWDataLock)
                if (Ptr.Command == CW_CMD_SET_INSTRUCTIONS)
                {
                    CarWashData.Command = Ptr.Command;

                    // Place the updated pricing list in the config part of the data...

                    int i = 0;

                    // Program prices are copied index for index. Only the three price fields
                    // change; other item data stays as in the saved configuration.
                    for (int c = 0; c < Ptr.CarWashConfig.ProgramCount; c++)
                    {
                        CarWashConfigData.ItemInfo[i].FullPrice = Ptr.CarWashConfig.ItemInfo[i].FullPrice;
                        CarWashConfigData.ItemInfo[i].Discount1Price = Ptr.CarWashConfig.ItemInfo[i].Discount1Price;
                        CarWashConfigData.ItemInfo[i].Discount2Price = Ptr.CarWashConfig.ItemInfo[i].Discount2Price;
                        i++;
                    }

                    // Option prices are written after the saved program count but read after the
                    // incoming one. With 4 saved programs, 3 incoming and 2 options, incoming
                    // items 3 and 4 land in saved items 4 and 5.
                    i = (int)CarWashConfigData.ProgramCount;

                    int j = (int)Ptr.CarWashConfig.ProgramCount;

                    for (int c = 0; c < Ptr.CarWashConfig.OptionCount; c++)
                    {
                        CarWashConfigData.ItemInfo[i].FullPrice = Ptr.CarWashConfig.ItemInfo[j].FullPrice;
                        CarWashConfigData.ItemInfo[i].Discount1Price = Ptr.CarWashConfig.ItemInfo[j].Discount1Price;
                        CarWashConfigData.ItemInfo[i].Discount2Price = Ptr.CarWashConfig.ItemInfo[j].Discount2Price;
                        i++;
                        j++;
                    }

                    // Copy entire data structure over...

                    GeneralCarwashCommand.CarWashConfigStruct.Copy(ref CarWashData.CarWashConfig, CarWashConfigData);
                }
                else
                {
                    // Any other command replaces the whole shared structure with the caller's.
                    GeneralCarwashCommand.CarWashDataStruct.Copy(ref CarWashData, Ptr);
                }

                CWIOStatus = GeneralCarwashCommand.CW_IO_BUSY;
                // MainLoop sends CarWashData on its next pass; callers poll CAR_WASH_GET_IO_STATUS
                // for the result.
                CWCommandReady = true;

                return 0;
            }

            // Used to read the current car wash report...

            if (Func == CAR_WASH_GET_REPORT_FUNC)
            {
                // The label names the protocol; values outside the listed cases give "UNKNOWN".
                switch (CWProtocol)
                {
                    case General.CarWashProtocols.UNITECPOS4000:

                        Ptr.CarWashTypePtr = GeneralCarwashCommand.szUNITEC_POS4000;

                        break;

                    case General.CarWashProtocols.UNITECE3000:

                        Ptr.CarWashTypePtr = GeneralCarwashCommand.szUNITEC_E3000;

                        break;

                    case General.CarWashProtocols.UNITECE4000:

                        Ptr.CarWashTypePtr = GeneralCarwashCommand.szUNITEC_E4000;
                        break;

                    case General.CarWashProtocols.UNITECENTERLINK:

                        Ptr.CarWashTypePtr = GeneralCarwashCommand.szUNITEC_ENTERLINK;
                        break;

                    case General.CarWashProtocols.RYKO:

                        Ptr.CarWashTypePtr = GeneralCarwashCommand.szRYKO;
                        break;

                    default:

                        Ptr.CarWashTypePtr = "UNKNOWN";
                        break;
                }

                // Copies every entry from the data the loop last received.
                for (int i = 0; i < CW_REPORT_BUFFER_SIZE; i++)
                    Ptr.ReportData[i] = CarWashData.ReportData[i];

                // Fetching the report sets the status back to idle.
                CWIOStatus = GeneralCarwashCommand.CW_IO_IDLE;

                return 0;
            }

            // Unrecognized function codes do nothing and return 0.
            return 0;
        }

        //*****************************************************************************
        //*****************************************************************************

        int CWInterface(int Func, ref GeneralCarwashCommand.CarWashDataStruct Ptr)
        {
            // Determine what carwash interface to call...

            switch (CWProtocol)
            {
                case General.CarWashProtocols.RYKO:
                    return RykoPtr.RykoInterfaceSection(Func, ref Ptr);

                case General.CarWashProtocols.UNITECPOS4000:
                case General.CarWashProtocols.UNITECE3000:
                case General.CarWashProtocols.UNITECE4000:
                case General.CarWashProtocols.UNITECENTERLINK:
                // default shares the Unitec branch, matching the constructor, which builds the
                // Unitec object for every protocol other than RYKO.
                default:

                    return UnitecPtr.UnitecInterfaceSection(Func, ref Ptr);
            }
        }
    }
}
