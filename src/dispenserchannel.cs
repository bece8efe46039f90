/*
 * Runs one channel of up to 16 fuel dispensers. The constructor stores the channel's settings and
 * starts a refresh thread. For protocol values below 500 that thread hands the pumps to the native
 * pielibs library: StartPumpChannel builds a connection record and sixteen per-pump configurations
 * from defaults and XML, then starts the native controller on its own thread. Meanwhile the loop
 * polls each dispenser of this channel, pushing prices down, copying status, sale and totals into
 * the shared GeneralDispenser objects, raising IFSF messages and draining command queues. Global
 * pump number is (channelid - 1) * 16 + local number.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace TelroLia
{
    using DispenserProtocols = General.DispenserProtocols;

    public class DispenserChannel
    {
        /// <summary>
        /// Each extern below binds an export of the pielibs native library with the C calling
        /// convention. Structs passed by value are copied in only; structs passed by ref are copied
        /// in and copied back after the call. The managed struct layouts further down must
        /// therefore match the library field for field.
        /// </summary>
        [DllImport("pielibs", EntryPoint = "StartPumpController", CallingConvention = CallingConvention.Cdecl)]
        static extern void StartPumpController(DISPENSER_CFG_t Ptr, pump_startup_config_struct Ptr2);

        [DllImport("pielibs", EntryPoint = "SendPrices", CallingConvention = CallingConvention.Cdecl)]
        static extern void SendPrices(price_struct Ptr);

        [DllImport("pielibs", EntryPoint = "SendAuth", CallingConvention = CallingConvention.Cdecl)]
        static extern void SendAuth(auth_struct Ptr);

        [DllImport("pielibs", EntryPoint = "GetPumpStaus", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetPumpStaus(ref pump_status_struct Ptr);

        [DllImport("pielibs", EntryPoint = "GetSaleInfo", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetSaleInfo(ref sale_struct Ptr);

        [DllImport("pielibs", EntryPoint = "PayoutSale", CallingConvention = CallingConvention.Cdecl)]
        static extern void PayoutSale(int p_num);

        [DllImport("pielibs", EntryPoint = "StopPump", CallingConvention = CallingConvention.Cdecl)]
        static extern void StopPump(int pNum);

        [DllImport("pielibs", EntryPoint = "ResumePump", CallingConvention = CallingConvention.Cdecl)]
        static extern void ResumePump(int pNum);

        [DllImport("pielibs", EntryPoint = "SendDeatuh", CallingConvention = CallingConvention.Cdecl)]
        static extern void SendDeatuh(int Ptr);

        [DllImport("pielibs", EntryPoint = "ShutdownDLL", CallingConvention = CallingConvention.Cdecl)]
        static extern void ShutdownDLL();

        [DllImport("pielibs", EntryPoint = "GetError", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetError(ref error_struct Ptr);

        [DllImport("pielibs", EntryPoint = "SetBlendRatio", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetBlendRatio(blend_ratio_struct Ptr);

        [DllImport("pielibs", EntryPoint = "ConfigurePumpDLL", CallingConvention = CallingConvention.Cdecl)]
        static extern void ConfigurePumpDLL(pump_config_struct Ptr);

        [DllImport("pielibs", EntryPoint = "GetDispenserInfo", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetDispenserInfo(ref pump_info_struct Ptr);

        [DllImport("pielibs", EntryPoint = "GetPumpTotals", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetPumpTotals(ref pump_totals_struct Ptr);

        [DllImport("pielibs", EntryPoint = "StartDiagnostics", CallingConvention = CallingConvention.Cdecl)]
        static extern void StartDiagnostics(int diagPort);

        /// <summary>
        /// Clears most per-pump configuration fields before StartPumpChannel writes its defaults.
        /// Gilbarco_5_6_digit, Gilbacro_No_Hose_Auth, Bennett_Hydrogen and Slowdown are not touched
        /// here. They start at zero only because the array that holds these structs is freshly
        /// allocated.
        /// </summary>
        void InitializeConfig(ref pump_config_struct Ptr)
        {
            Ptr.DeviceNumber = 0;
            Ptr.VolumeDP = 0;
            Ptr.DollarDP = 0;
            Ptr.PPUDP = 0;
            Ptr.NumOfDisplays = 0;
            Ptr.ModelType = 0;
            Ptr.IsGallons = 0;
            Ptr.Gilbarco_SFC = 0;
            Ptr.Gilbarco_HoseTest = 0;
            Ptr.Wayne_BCD = 0;
            Ptr.Wayne_MOPButtons = 0;
            Ptr.Wayne_SingleHose = 0;
            Ptr.Bennet_B2FO = 0;
            Ptr.Deer_4DigitPreset = 0;
            Ptr.PMC_VolumePreset = 0;
        }

        /// <summary>
        /// Cast to int, this decides which path DoProcess takes: values below 500 go through the
        /// native library, the rest through StartPumpChannel(protocolid). On the native path the
        /// same int is sent as cfg.brand.
        /// </summary>
        public DispenserProtocols protocoltype;
        /// <summary>
        /// Refers to the same list object as GDM.GeneralDispensers, which holds dispensers of every
        /// channel. Each pass of the refresh loop filters it by channel.
        /// </summary>
        public List<GeneralDispenser> generalDispensers;
        public Queue<error_struct> errq = new Queue<error_struct>();
        /// <summary>
        /// Both fields are set from the same constructor argument. StartPumpChannel reads
        /// ethernetaddress when commtype is ETHERNET, and portname when commtype is SERIAL or when
        /// the protocol is HONGYANG.
        /// </summary>
        public string portname = string.Empty, ethernetaddress = string.Empty;
        private Thread refreshThread;
        /// <summary>
        /// 1-based channel number. Channel n owns global pump numbers (n-1)*16+1 through n*16; for
        /// example channel 2 owns 17 to 32. The same number indexes each grade's changed flags.
        /// </summary>
        public int channelid = 0;
        /// <summary>
        /// Passed unchanged to the native library in cfg.should_log.
        /// </summary>
        public int should_log = 0;
        /// <summary>
        /// Copied into a fixed buffer of 512 characters. A null name, or one of 512 characters or
        /// more, reaches the library as an empty string.
        /// </summary>
        public string log_filename = "";

        /// <summary>
        /// StartPumpChannel compares this, case-sensitively, against only "ETHERNET" and "SERIAL".
        /// Any other value leaves both the address and the connection type unset.
        /// </summary>
        public string commtype = "ETHERNET";

        private const int PUMPSIDE_LOG_FILENAME_LEN = 512;
        private const int INFO_STREAM_DATA_SIZE = 420;
        /// <summary>
        /// Number of pumps per channel. It sizes the startup config array and both hydrogen arrays,
        /// and it is the divisor in every conversion between global and local pump numbers.
        /// </summary>
        private const int LOCAL_PUMP_QUANTITY = 16;
        /// <summary>
        /// With default sequential layout and ANSI character marshalling, each char field crosses
        /// to native code as one byte. The field order is the binary layout the library uses.
        /// </summary>
        public struct error_struct
        {
            public char flag;
            public int DeviceNumber;
            public int DeviceType;
            public int ErrorCode;
            public int Operation;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
            public char[] ErrorMsg;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
            public char[] SectionID;
        }
        /// <summary>
        /// Built fresh for each authorize command. Only one of DolPreset and VolPreset is filled,
        /// chosen by MOP; the other stays zero.
        /// </summary>
        private struct auth_struct
        {
            public int pumpNum;
            public int hoseNum;
            public int IsHoseLock;
            public int MHLFlag;
            public int MOP;
            public int tier;
            public double DolPreset;
            public double VolPreset;
        }
        /// <summary>
        /// Connection record for the whole channel. ethernet_addr and log_filename are marshalled
        /// as inline arrays of 4 and 512 elements, so they occupy fixed space in the record the
        /// library reads.
        /// </summary>
        private struct DISPENSER_CFG_t
        {
            public int index;
            public int brand;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public int[] ethernet_addr;
            public int comNumber;
            public int connectionType;
            public int should_log;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = PUMPSIDE_LOG_FILENAME_LEN)]
            public char[] log_filename;
        }
        private struct blend_ratio_struct
        {
            public int pumpNum;
            public int hoseNum;
            public int blendRatio;
        }
        /// <summary>
        /// The prices are doubles, but DoProcess stores whole-number thousandths in them; for
        /// example a price of 3.459 is sent as 3459.
        /// </summary>
        private struct price_struct
        {
            public int pumpNum;
            public int hoseNum;
            public double CreditPPG;
            public double CashPPG;
            public int slowdown;
        }
        /// <summary>
        /// Nineteen one-byte settings for one pump. Sixteen copies sit inline inside
        /// pump_startup_config_struct, so adding, removing or reordering a field changes the layout
        /// the library reads for every pump after the first.
        /// </summary>
        public struct pump_config_struct
        {
            public byte DeviceNumber;
            public byte VolumeDP;
            public byte DollarDP;
            public byte PPUDP;
            public byte NumOfDisplays;
            public byte ModelType;
            public byte IsGallons;
            public byte Gilbarco_SFC;
            public byte Gilbarco_HoseTest;
            public byte Gilbarco_5_6_digit;
            public byte Gilbacro_No_Hose_Auth;
            public byte Wayne_BCD;
            public byte Wayne_MOPButtons;
            public byte Wayne_SingleHose;
            public byte Bennet_B2FO;
            public byte Deer_4DigitPreset;
            public byte PMC_VolumePreset;
            public byte Bennett_Hydrogen;
            public byte Slowdown;
        }
        /// <summary>
        /// DoProcess turns all 420 characters into a string, so any trailing null characters stay
        /// in g.dispenserInfo and take part in its change comparison.
        /// </summary>
        private struct pump_info_struct
        {
            public int pumpNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = INFO_STREAM_DATA_SIZE)]
            public char[] infoString;
        }
        private struct pump_startup_config_struct
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LOCAL_PUMP_QUANTITY)]
            public pump_config_struct[] startup_configs;
        }
        /// <summary>
        /// Apart from pumpNumber, each field is a flag that counts as set when nonzero. DoProcess
        /// compares several of them with the previous poll to detect changes.
        /// </summary>
        public struct pump_status_struct
        {
            public int pumpNumber;
            public int pump_exists;
            public int sale_complete;
            public int flowing;
            public int drive_away;
            public int stopped;
            public int off_hook;
            public int logged_on;
            public int auth_sent;
            public int armed;
            public int customer_made_selection;
            public int hose_handle;
        }
        /// <summary>
        /// Raw totals from the library. DoProcess divides VolTotals by 1000, the money totals by
        /// 100 and StateOfCharge by 10,000,000; for example VolTotals 1234567 becomes 1234.567.
        /// </summary>
        private struct pump_totals_struct
        {
            public int pumpNumber;
            public int hoseNumber;
            public ulong VolTotals;
            public ulong CashTotals;
            public ulong CreditTotals;
            public int totalsType;
            public uint CashPPG;
            public uint CreditPPG;
            public byte Blend;
            public uint StateOfCharge;
        }
        /// <summary>
        /// Raw sale values. salePPU and saleVolume are scaled by 1/1000, and saleDollar and
        /// salePreset by 1/100; for example saleDollar 4325 becomes 43.25.
        /// </summary>
        private struct sale_struct
        {
            public int pumpNum;
            public int hose;
            public int MOP;
            public int salePPU;
            public int salePreset;
            public double saleDollar;
            public double saleVolume;
            public int totalsType;
            public uint StateOfCharge;
        }
        /// <summary>
        /// In this file only MOP_VOLUME and MOP_FILLUP are checked: a volume method of payment puts
        /// the preset into VolPreset, and tier 2 forces fill-up.
        /// </summary>
        public enum MOP_t
        {
            MOP_DOLLAR = 0,
            MOP_VOLUME = 1,
            MOP_FILLUP = 2,
            MOP_NEW_PRESET = 3
        }

        /// <summary>
        /// Only PT_SERIAL and PT_ETH_DBOX are sent here, as cfg.connectionType.
        /// </summary>
        private enum PortType_t
        {
            PT_NONE = 110,
            PT_TERM1 = 84,
            PT_SERIAL = 83,
            PT_ETH_CLIENT = 99,
            PT_ETH_SERVER = 115,
            PT_ETH_DBOX = 100,
            PT_make_32bits = 305419896
        }

        public enum TIER_t
        {
            TIER_CREDIT,
            TIER_CASH
        }
        /// <summary>
        /// General.DLLDiagThread is a static slot shared by all channels. Only a call that finds it
        /// empty starts a diagnostics thread, so later channels reuse whichever one was started
        /// first.
        /// </summary>
        private void StartDiagThread()
        {
            if (General.DLLDiagThread == null)
            {
                General.DLLDiagThread = new Thread(DiagThreadFunc);
                General.DLLDiagThread.Start();
            }
        }

        /// <summary>
        /// A managed exception from the native diagnostics call is logged to fdserror.txt instead
        /// of escaping the thread, which would end the process. The thread then ends, and the
        /// shared slot still holds it, so no new one is started.
        /// </summary>
        private void DiagThreadFunc()
        {
            try
            {
                StartDiagnostics(Program.DiagPort);
            }
            catch (Exception ex)
            {
                General.LogMsg("Diagnostics crash in pie_libs dependancy.  Error: " + ex.Message, "fdserror.txt", null);
            }
        }

        /// <summary>
        /// Owns the grades, the dispenser list, the slowdown table and the decimal-place store that
        /// this channel reads and writes.
        /// </summary>
        private GeneralDispenserManager GDM = null;
        /// <summary>
        /// The channel's XML settings node. It may be null, in which case only the built-in
        /// defaults reach the library.
        /// </summary>
        private XmlNode pumpsettings = null;
        private int dllindex = 0;
        /// <summary>
        /// Every field is stored before the refresh thread starts, so DoProcess sees them all. That
        /// thread may begin work before the constructor returns.
        /// </summary>
        public DispenserChannel(int channelid, string portoraddress,
                                DispenserProtocols protocoltype, string commtype,
                                GeneralDispenserManager GDM, int dllindex, XmlNode pumpsettings,
                                int should_log, string log_filename)
        {
            this.channelid = channelid;
            this.commtype = commtype;
            this.protocoltype = protocoltype;
            generalDispensers = GDM.GeneralDispensers;
            this.GDM = GDM;
            this.ethernetaddress = portoraddress;
            this.portname = portoraddress;
            this.dllindex = dllindex;
            this.pumpsettings = pumpsettings;
            this.should_log = should_log;
            this.log_filename = log_filename;
            startRefreshThread();
        }
        /// <summary>
        /// Volatile, so the loops in DoProcess see the false written by StopControl from another
        /// thread and exit after their current pass.
        /// </summary>
        volatile bool enableRefreshThread = false;
        /// <summary>
        /// Set only after the native configuration is built. Until then the refresh loop skips
        /// every pump, so no prices, polls or commands reach a library that has not started. It
        /// stays false for good if the serial port number is invalid.
        /// </summary>
        bool channelinitialized = false;
        private void startRefreshThread()
        {
            // The flag is raised before Start so that DoProcess cannot read it as false and leave
            // its loop at once.
            refreshThread = new Thread(DoProcess);
            this.enableRefreshThread = true;
            refreshThread.Start();
        }
        /// <summary>
        /// The refresh loop ends after its current pass. ShutdownDLL is called only if the native
        /// controller thread exists; the managed protocol path never creates it, so only the loop
        /// flag changes there.
        /// </summary>
        public void StopControl()
        {
            enableRefreshThread = false;
            if (PumpControllerThread != null)
            {
                ShutdownDLL();
            }
        }
        /// <summary>
        /// Managed protocols, used when the protocol value is 500 or more. HONGYANG builds a
        /// HongYangPumpSide on portname with mark parity and is given this channel. WAYNEDART does
        /// nothing here, and any other value falls through silently.
        /// </summary>
        void StartPumpChannel(DispenserProtocols protocolid)
        {
            try
            {
                switch (protocolid)
                {
                    case DispenserProtocols.HONGYANG:
                        new HongYangPumpSide(portname, this, 2400, System.IO.Ports.Parity.Mark, 8, 1);
                        break;
                    case DispenserProtocols.WAYNEDART:
                        break;
                }
            }
            catch (Exception e)
            {
                // A failure while constructing the protocol object is logged to this channel's DC
                // file, and the channel does no further work.
                General.LogMsg("StartPumpChannel", "DC" + channelid.ToString() + ".txt", e);
            }
        }
        /// <summary>
        /// Runs on PumpControllerThread. It fills the connection record, then builds the sixteen
        /// pump configs in three layers: built-in defaults, then channel-wide XML, then
        /// per-dispenser XML. Each later layer overwrites what the earlier one set for the same
        /// field.
        /// </summary>
        void StartPumpChannel()
        {
            DISPENSER_CFG_t cfg = new DISPENSER_CFG_t();
            pump_startup_config_struct pump_cfgs = new pump_startup_config_struct();
            cfg.brand = (int)protocoltype;
            // dllindex comes from the constructor and is sent to the library unchanged as the
            // channel's index.
            cfg.index = this.dllindex;
            int ind;
            if (commtype == "ETHERNET")
            {
                // General.ParseIPAddr turns the text address into the four-int array that the
                // record holds inline.
                cfg.ethernet_addr = General.ParseIPAddr( ethernetaddress);
                cfg.comNumber = 0;
                cfg.connectionType = (int)PortType_t.PT_ETH_DBOX;
            }
            else if (commtype == "SERIAL")
            {
                // Strips a COM or com prefix and parses what remains; for example "COM3" gives 3.
                int comPortNumber = General.parseint(portname.Replace("COM", string.Empty).Replace("com", string.Empty));
                // On Linux a device path such as "/dev/ttyS0" becomes "ttyS0", and a positive
                // number found for that name replaces the one parsed above.
                if (Program.IsLinux())
                    if (portname != "")
                    {
                        string name = portname.Replace("/dev/", string.Empty).Replace("dev/", string.Empty).Replace("/", string.Empty);
                        int linuxComNumber = Program.GetLinuxComPortNumber(name);
                        if (linuxComNumber>0)
                            comPortNumber = linuxComNumber;
                    }
                // A number of zero or less stops the method before the channel flags are set. The
                // refresh loop then never serves this channel, and nothing retries.
                if (comPortNumber > 0)
                {
                    cfg.comNumber = comPortNumber;
                    cfg.connectionType = (int)PortType_t.PT_SERIAL;
                }
                else
                {
                    General.LogMsg("INVALID SERIAL PORT NUMBER ", "DC" + channelid.ToString() + ".txt", null);
                    return;
                }
            }
            cfg.should_log = should_log;
            ind = 0;
            
            // The buffer starts as 512 null characters. A name is copied only if it leaves room
            // for a terminator; for example "pump.log" fills positions 0 to 7 and the terminator
            // goes at 8. A null or over-long name leaves ind at 0, so the library gets an empty
            // name.
            cfg.log_filename = new char[PUMPSIDE_LOG_FILENAME_LEN];
            if (null != log_filename)
                if (log_filename.Length < PUMPSIDE_LOG_FILENAME_LEN)
                {
                    foreach (char c in log_filename)
                        cfg.log_filename[ind++] = c;
                }
            if (ind < PUMPSIDE_LOG_FILENAME_LEN)
                cfg.log_filename[ind] = '\0';
            pump_cfgs.startup_configs = new pump_config_struct[LOCAL_PUMP_QUANTITY];

            // Built-in defaults for every pump. DeviceNumber is the local number 1 to 16, not the
            // global pump number.
            for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
            {
                InitializeConfig(ref pump_cfgs.startup_configs[i]);
                pump_cfgs.startup_configs[i].DeviceNumber = (byte)(i + 1);
                pump_cfgs.startup_configs[i].DollarDP = 2;
                pump_cfgs.startup_configs[i].VolumeDP = 3;
                pump_cfgs.startup_configs[i].PPUDP = 3;
                pump_cfgs.startup_configs[i].NumOfDisplays = 1;
                pump_cfgs.startup_configs[i].Deer_4DigitPreset = 1;
                pump_cfgs.startup_configs[i].Gilbarco_SFC = 0;
                pump_cfgs.startup_configs[i].Gilbarco_5_6_digit = 0;
                pump_cfgs.startup_configs[i].Gilbacro_No_Hose_Auth = 0;
                pump_cfgs.startup_configs[i].Wayne_BCD = 0;
                pump_cfgs.startup_configs[i].PMC_VolumePreset = 0;
                pump_cfgs.startup_configs[i].Slowdown=15;
            }

            // Channel-wide pass: each setting found here is written to all sixteen pumps.
            if (pumpsettings != null)
            {
                foreach (XmlNode x in pumpsettings.ChildNodes)
                {
                    // The element name is matched case-insensitively here, but the child lookups
                    // further down are case-sensitive.
                    if (x.Name.ToUpper() == "DISPENSER")
                        continue;   //a dispenser's own settings are read for it alone
                    // For Gilbarco only, a NOHOSEAUTH element's own text sets the no-hose-auth
                    // flag for all pumps, and the element is then done.
                    if (protocoltype == DispenserProtocols.GILBARCO)
                        if (x.Name.ToUpper() == "NOHOSEAUTH")
                        {
                            int val = General.parseint(x.InnerText);
                            for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                pump_cfgs.startup_configs[i].Gilbacro_No_Hose_Auth = (byte)val;
                            continue;
                        }
                    // A SLOWDOWN element's text overrides the default of 15 for all pumps. Unlike
                    // the per-dispenser Slowdown, it is not recorded in GDM.XMLSlowdowns.
                    if (x.Name.ToUpper() == "SLOWDOWN")
                    {
                        int val = General.parseint(x.InnerText);
                        for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                            pump_cfgs.startup_configs[i].Slowdown = (byte)val;
                    }
                    else
                    {
                        // Any other element is treated as a group. Each try looks up one child by
                        // exact name; a missing child gives null, and the resulting exception
                        // moves on to the next try. The first child found is applied, and continue
                        // ends this element, so a group that holds both DollarDP and VolumeDP
                        // applies only DollarDP.
                        try
                        {
                            int val = General.parseint(x["DollarDP"].InnerText);
                            {
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                {
                                    pump_cfgs.startup_configs[i].DollarDP = (byte)val;
                                    // The decimal places are also stored in the manager under the
                                    // global pump number; for example on channel 2, i = 0 is
                                    // stored for pump 17.
                                    GDM.StoreDPFromConfig(i + 1 + ((channelid - 1) * LOCAL_PUMP_QUANTITY), GeneralDispenserManager.DPType.DOL, val);
                                }
                            }
                            continue;
                        }
                        catch
                        { }
                        try
                        {
                            int val = General.parseint(x["VolumeDP"].InnerText);
                            {
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                {
                                    pump_cfgs.startup_configs[i].VolumeDP = (byte)val;
                                    GDM.StoreDPFromConfig(i + 1 + ((channelid - 1) * LOCAL_PUMP_QUANTITY), GeneralDispenserManager.DPType.VOL, val);
                                }
                            }
                            continue;
                        }
                        catch
                        { }
                        try
                        {
                            int val = General.parseint(x["PPUDP"].InnerText);
                            {
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                {
                                    pump_cfgs.startup_configs[i].PPUDP = (byte)val;
                                    GDM.StoreDPFromConfig(i + 1 + ((channelid - 1) * LOCAL_PUMP_QUANTITY), GeneralDispenserManager.DPType.PPU, val);
                                }
                            }
                            continue;
                        }
                        catch
                        { }
                        try
                        {
                            int val = General.parseint(x["NumOfDisplays"].InnerText);
                            {
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].NumOfDisplays = (byte)val;
                            }
                            continue;
                        }
                        catch
                        { }
                        try
                        {
                            int val = General.parseint(x["IsGallons"].InnerText);
                            {
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].IsGallons = (byte)val;
                            }
                            continue;
                        }
                        catch
                        { }
                        try
                        {
                            // Folds the configured value into the three codes the library takes: 0
                            // or 8 becomes 0, 1 or 7 becomes 1, and anything else, such as 5,
                            // becomes 2.
                            int val = General.parseint(x["B2FO"].InnerText);
                            switch (val)
                            {
                                case 0:
                                case 8:
                                    val = 0;
                                    break;
                                case 1:
                                case 7:
                                    val = 1;
                                    break;
                                default:
                                    val = 2;
                                    break;
                            }
                            for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                pump_cfgs.startup_configs[i].Bennet_B2FO = (byte)val;
                            continue;
                        }
                        catch
                        { }
                        try
                        {
                            // "1", "ON" or "YES", in any letter case, turn the hydrogen flag on;
                            // any other text turns it off.
                            string val = x["Hydrogen"].InnerText;
                            int val2 = 0;
                            switch (val.ToUpper())
                            {
                                case "1":
                                case "ON":
                                case "YES":
                                    val2 = 1;
                                    break;
                                default:
                                    val2 = 0;
                                    break;
                            }
                            for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                pump_cfgs.startup_configs[i].Bennett_Hydrogen = (byte)val2;
                            continue;
                        }
                        catch
                        { }

                        try
                        {
                            // Convert.ToDecimal reads the text using the current culture. The
                            // values are kept in this class, indexed by local pump, and DoProcess
                            // uses them to compute state of charge.
                            string val = x["HydrogenTankSize"].InnerText;
                            for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                this.HydrogenTankSizes[i] = Convert.ToDecimal(val);
                            continue;
                        }
                        catch
                        { }

                        try
                        {
                            // A positive value here makes DoProcess report this fixed state of
                            // charge instead of one computed from volume.
                            string val = x["HardcodeSoC"].InnerText;
                            for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                this.HardCodeSoC[i] = Convert.ToDecimal(val);
                            continue;
                        }
                        catch
                        { }


                        try
                        {
                            // 0 or 6 clear the four-digit preset flag; any other value sets it,
                            // which matches the default of 1.
                            int val = General.parseint(x["DigitPreset"].InnerText);
                            switch (val)
                            {
                                case 0:
                                case 6:
                                    val = 0;
                                    break;
                                default:
                                    val = 1;
                                    break;
                            }
                            for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                pump_cfgs.startup_configs[i].Deer_4DigitPreset = (byte)val;
                            continue;
                        }
                        catch
                        { }
                        // When the protocol does not match, a gated try does nothing and falls
                        // through to the next try. A group can therefore reach later checks that
                        // use the same child name, such as Model under Tokheim, Kraus and Bennett.
                        try
                        {
                            if (protocoltype == DispenserProtocols.GILBARCO)
                            {
                                int val = General.parseint(x["SFC"].InnerText);
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].Gilbarco_SFC = (byte)val;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.GILBARCO)
                            {
                                // Only 1 or 6 set the flag and end the element. Any other value
                                // falls through to the remaining tries.
                                int val = General.parseint(x["Digitmode"].InnerText);
                                if (val == 1 || val == 6)
                                {
                                    for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                        pump_cfgs.startup_configs[i].Gilbarco_5_6_digit = 1;
                                    continue;
                                }
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.GILBARCO)
                            {
                                int val = General.parseint(x["HoseTest"].InnerText);
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].Gilbarco_HoseTest = (byte)val;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.GILBARCO)
                            {
                                int val = General.parseint(x["NoHoseAuth"].InnerText);
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].Gilbacro_No_Hose_Auth = (byte)val;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.WAYNE)
                            {
                                int val = General.parseint(x["BCD"].InnerText);
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].Wayne_BCD = (byte)val;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.WAYNE)
                            {
                                int val = General.parseint(x["MOP"].InnerText);
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].Wayne_MOPButtons = (byte)val;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.WAYNE)
                            {
                                int val = General.parseint(x["SingleHose"].InnerText);
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].Wayne_SingleHose = (byte)val;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.TOKHEIM)
                            {
                                // An unrecognised model leaves val2 at 0. The per-pump pass below
                                // overwrites ModelType for every pump in any case.
                                string val = x["Model"].InnerText.ToUpper();
                                int val2 = 0;
                                switch (val)
                                {
                                    case "162":
                                        val2 = (int)General.PumpModelType_t.TOKHEIM_162;
                                        break;
                                    case "262":
                                        val2 = (int)General.PumpModelType_t.TOKHEIM_262;
                                        break;
                                    case "MMD":
                                        val2 = (int)General.PumpModelType_t.TOKHEIM_MMD;
                                        break;
                                    case "TCS":
                                        val2 = (int)General.PumpModelType_t.TOKHEIM_TCS;
                                        break;
                                    case "TCSBLENDER":
                                        val2 = (int)General.PumpModelType_t.TOKHEIM_TCS_BLENDER;
                                        break;
                                    case "TCSVARIABLE":
                                        val2 = (int)General.PumpModelType_t.TOKHEIM_TCS_VARIABLE_BLENDER;
                                        break;
                                }
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].ModelType = (byte)val2;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.KRAUS)
                            {
                                string val = x["Model"].InnerText.ToUpper();
                                int val2 = 0;
                                switch (val)
                                {
                                    case "KRAUS":
                                        val2 = (int)General.PumpModelType_t.KRAUS_KRAUS_HEAD;
                                        break;
                                    case "MTI":
                                        val2 = (int)General.PumpModelType_t.KRAUS_MTI_HEAD;
                                        break;
                                }
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].ModelType = (byte)val2;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.PMC)
                            {
                                int val = General.parseint(x["VolumePreset"].InnerText);
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].PMC_VolumePreset = (byte)val;
                                continue;
                            }
                        }
                        catch
                        { }
                        try
                        {
                            if (protocoltype == DispenserProtocols.BENNETT || protocoltype == DispenserProtocols.BENNETT485)
                            {
                                string val = x["Model"].InnerText.ToUpper();
                                int val2 = 0;
                                switch (val)
                                {
                                    case "1B":
                                        val2 = (int)General.PumpModelType_t.BENNETT_1_HANDLE_BLENDER;
                                        break;
                                    case "1SPD":
                                        val2 = (int)General.PumpModelType_t.BENNETT_1_HANDLE_SPD;
                                        break;
                                    case "6000":
                                        val2 = (int)General.PumpModelType_t.BENNETT_1_HANDLE_SPD_6000;
                                        break;
                                    case "2B":
                                        val2 = (int)General.PumpModelType_t.BENNETT_2_HANDLE_BLENDER;
                                        break;
                                    case "3MPD":
                                        val2 = (int)General.PumpModelType_t.BENNETT_3_HANDLE_MPD;
                                        break;
                                    case "8000":
                                        val2 = (int)General.PumpModelType_t.BENNETT_3_HANDLE_MPD_8000;
                                        break;
                                }
                                for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
                                    pump_cfgs.startup_configs[i].ModelType = (byte)val2;
                                continue;
                            }
                        }
                        catch
                        { }
                    }
                }
            }
            // Second pass, once per local pump. It picks a default model by protocol, then applies
            // every setting of each DISPENSER element whose No matches this pump. Unlike the
            // channel-wide pass, there is no continue, so every setting present is applied.
            for (int i = 0; i < LOCAL_PUMP_QUANTITY; i++)
            {
                int pumpmodel = 0;
                switch (protocoltype)
                {
                    case DispenserProtocols.GILBARCO:
                        pumpmodel = (int)General.PumpModelType_t.GILBARCO_MODULAR;
                        try
                        {
                            // The Type attribute is read from the channel node itself. A null node
                            // or a missing attribute throws, which is caught, and the pump keeps
                            // the modular model.
                            if (pumpsettings.Attributes["Type"].Value.ToString().ToUpper() == "LEGACY")
                            {
                                pumpmodel = (int)General.PumpModelType_t.GILBARCO_LEGACY;
                            }
                        }
                        catch
                        { }
                        break;
                    case DispenserProtocols.BENNETT:
                    case DispenserProtocols.BENNETT485:
                        pumpmodel = (int)General.PumpModelType_t.BENNETT_2_HANDLE_BLENDER;
                        break;
                    case DispenserProtocols.TOKHEIM:
                        pumpmodel = (int)General.PumpModelType_t.TOKHEIM_262;
                        break;
                    case DispenserProtocols.KRAUS:
                        pumpmodel = (int)General.PumpModelType_t.KRAUS_KRAUS_HEAD;
                        break;
                    default:
                        break;
                }
                try
                {
                    if (pumpsettings != null)
                        foreach (XmlNode x in pumpsettings.ChildNodes)
                        {
                            try
                            {
                                if (x.Name.ToUpper() == "DISPENSER")
                                {
                                    // No is compared as text with the local number, so "1" matches
                                    // pump 1 but "01" does not. If several elements match, the
                                    // later one wins field by field.
                                    if (x.Attributes["No"].Value == (i + 1).ToString())
                                    {
                                        // Global number of this pump; for example channel 3 with
                                        // No 4 gives 2 * 16 + 4 = 36.
                                        int dispenserId = ((channelid - 1) * LOCAL_PUMP_QUANTITY) + (i + 1);
                                        try
                                        {
                                            int val = General.parseint(x["DollarDP"].InnerText);
                                            {
                                                pump_cfgs.startup_configs[i].DollarDP = (byte)val;
                                                GDM.StoreDPFromConfig(dispenserId, GeneralDispenserManager.DPType.DOL, val);
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            int val = General.parseint(x["VolumeDP"].InnerText);
                                            {
                                                pump_cfgs.startup_configs[i].VolumeDP = (byte)val;
                                                GDM.StoreDPFromConfig(dispenserId, GeneralDispenserManager.DPType.VOL, val);
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            int val = General.parseint(x["PPUDP"].InnerText);
                                            {
                                                pump_cfgs.startup_configs[i].PPUDP = (byte)val;
                                                GDM.StoreDPFromConfig(dispenserId, GeneralDispenserManager.DPType.PPU, val);
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            // Besides the pump config, the value goes into
                                            // GDM.XMLSlowdowns under the global number, replacing
                                            // any earlier entry for that pump.
                                            int val = General.parseint(x["Slowdown"].InnerText);
                                            {
                                                pump_cfgs.startup_configs[i].Slowdown = (byte)val;
                                                if (GDM.XMLSlowdowns.ContainsKey(dispenserId))
                                                    GDM.XMLSlowdowns[dispenserId] = val;
                                                else
                                                    GDM.XMLSlowdowns.Add(dispenserId, val);
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            int val = General.parseint(x["NumOfDisplays"].InnerText);
                                            {
                                                pump_cfgs.startup_configs[i].NumOfDisplays = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            int val = General.parseint(x["IsGallons"].InnerText);
                                            {
                                                pump_cfgs.startup_configs[i].IsGallons = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            int val = General.parseint(x["B2FO"].InnerText);
                                            switch (val)
                                            {
                                                case 0:
                                                case 8:
                                                    val = 0;
                                                    break;
                                                case 1:
                                                case 7:
                                                    val = 1;
                                                    break;
                                                default:
                                                    val = 2;
                                                    break;
                                            }
                                            pump_cfgs.startup_configs[i].Bennet_B2FO = (byte)val;
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            string val = x["Hydrogen"].InnerText;
                                            int val2 = 0;
                                            switch (val.ToUpper())
                                            {
                                                case "1":
                                                case "ON":
                                                case "YES":
                                                    val2 = 1;
                                                    break;
                                                default:
                                                    val2 = 0;
                                                    break;
                                            }
                                            pump_cfgs.startup_configs[i].Bennett_Hydrogen = (byte)val2;
                                        }
                                        catch
                                        { }

                                        try
                                        {
                                            // Indexed by local pump 0 to 15, the same index
                                            // DoProcess uses when it computes state of charge.
                                            string val = x["HydrogenTankSize"].InnerText;                                            
                                            this.HydrogenTankSizes[i] = Convert.ToDecimal(val);                                            
                                        }
                                        catch
                                        { }

                                        try
                                        {
                                            string val = x["HardcodeSoC"].InnerText;
                                            this.HardCodeSoC[i] = Convert.ToDecimal(val);                                            
                                        }
                                        catch
                                        { }


                                        try
                                        {
                                            int val = General.parseint(x["DigitPreset"].InnerText);
                                            switch (val)
                                            {
                                                case 0:
                                                case 6:
                                                    val = 0;
                                                    break;
                                                default:
                                                    val = 1;
                                                    break;
                                            }
                                            pump_cfgs.startup_configs[i].Deer_4DigitPreset = (byte)val;
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.GILBARCO)
                                            {
                                                int val = General.parseint(x["SFC"].InnerText);
                                                pump_cfgs.startup_configs[i].Gilbarco_SFC = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.GILBARCO)
                                            {
                                                int val = General.parseint(x["Digitmode"].InnerText);
                                                if (val == 1 || val == 6)
                                                    pump_cfgs.startup_configs[i].Gilbarco_5_6_digit = 1;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.GILBARCO)
                                            {
                                                int val = General.parseint(x["HoseTest"].InnerText);
                                                pump_cfgs.startup_configs[i].Gilbarco_HoseTest = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.GILBARCO)
                                            {
                                                int val = General.parseint(x["NoHoseAuth"].InnerText);
                                                pump_cfgs.startup_configs[i].Gilbacro_No_Hose_Auth = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.WAYNE)
                                            {
                                                int val = General.parseint(x["BCD"].InnerText);
                                                pump_cfgs.startup_configs[i].Wayne_BCD = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.WAYNE)
                                            {
                                                int val = General.parseint(x["MOP"].InnerText);
                                                pump_cfgs.startup_configs[i].Wayne_MOPButtons = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.WAYNE)
                                            {
                                                int val = General.parseint(x["SingleHose"].InnerText);
                                                pump_cfgs.startup_configs[i].Wayne_SingleHose = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            // A per-dispenser model replaces the protocol default
                                            // held in pumpmodel. An unrecognised text leaves that
                                            // default in place.
                                            if (protocoltype == DispenserProtocols.TOKHEIM)
                                            {
                                                string val = x["Model"].InnerText.ToUpper();
                                                switch (val)
                                                {
                                                    case "162":
                                                        pumpmodel = (int)General.PumpModelType_t.TOKHEIM_162;
                                                        break;
                                                    case "262":
                                                        pumpmodel = (int)General.PumpModelType_t.TOKHEIM_262;
                                                        break;
                                                    case "MMD":
                                                        pumpmodel = (int)General.PumpModelType_t.TOKHEIM_MMD;
                                                        break;
                                                    case "TCS":
                                                        pumpmodel = (int)General.PumpModelType_t.TOKHEIM_TCS;
                                                        break;
                                                    case "TCSBLENDER":
                                                        pumpmodel = (int)General.PumpModelType_t.TOKHEIM_TCS_BLENDER;
                                                        break;
                                                    case "TCSVARIABLE":
                                                        pumpmodel = (int)General.PumpModelType_t.TOKHEIM_TCS_VARIABLE_BLENDER;
                                                        break;
                                                }
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.KRAUS)
                                            {
                                                string val = x["Model"].InnerText.ToUpper();
                                                switch (val)
                                                {
                                                    case "KRAUS":
                                                        pumpmodel = (int)General.PumpModelType_t.KRAUS_KRAUS_HEAD;
                                                        break;
                                                    case "MTI":
                                                        pumpmodel = (int)General.PumpModelType_t.KRAUS_MTI_HEAD;
                                                        break;
                                                }
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.PMC)
                                            {
                                                int val = General.parseint(x["VolumePreset"].InnerText);
                                                pump_cfgs.startup_configs[i].PMC_VolumePreset = (byte)val;
                                            }
                                        }
                                        catch
                                        { }
                                        try
                                        {
                                            if (protocoltype == DispenserProtocols.BENNETT || protocoltype == DispenserProtocols.BENNETT485)
                                            {
                                                string val = x["Model"].InnerText.ToUpper();
                                                switch (val)
                                                {
                                                    case "1B":
                                                        pumpmodel = (int)General.PumpModelType_t.BENNETT_1_HANDLE_BLENDER;
                                                        break;
                                                    case "1SPD":
                                                        pumpmodel = (int)General.PumpModelType_t.BENNETT_1_HANDLE_SPD;
                                                        break;
                                                    case "6000":
                                                        pumpmodel = (int)General.PumpModelType_t.BENNETT_1_HANDLE_SPD_6000;
                                                        break;
                                                    case "2B":
                                                        pumpmodel = (int)General.PumpModelType_t.BENNETT_2_HANDLE_BLENDER;
                                                        break;
                                                    case "3MPD":
                                                        pumpmodel = (int)General.PumpModelType_t.BENNETT_3_HANDLE_MPD;
                                                        break;
                                                    case "8000":
                                                        pumpmodel = (int)General.PumpModelType_t.BENNETT_3_HANDLE_MPD_8000;
                                                        break;
                                                }
                                            }
                                        }
                                        catch
                                        { }
                                    }
                                }
                            }
                            catch
                            { }

                        }
                }
                catch (Exception x)
                {
                    General.WriteConsole(x.Message + x.StackTrace);
                }
                // Set for every pump from pumpmodel, which replaces any ModelType written in the
                // channel-wide pass.
                pump_cfgs.startup_configs[i].ModelType = (byte)pumpmodel;
            }
            // The flags go up before the native start so that the refresh loop begins serving this
            // channel. They stay up through any restart after a failure.
            isPumpsideOpen = true;
            channelinitialized = true;
            StartDiagThread();
            try
            {
                StartPumpController(cfg, pump_cfgs);
            }
            catch (Exception x)
            {
                General.LogMsg("Pump Channel " + channelid.ToString() + " crash in pie_libs dependancy.  Error: " + x.Message + "\n Trace:" + x.StackTrace, "fdserror.txt", null);
                General.LogMsg("Restarting Pump Channel", "fdserror.txt", null);
                Thread.Sleep(30 * 1000);
                PumpControllerThread = new Thread(StartPumpChannel);   //a new thread: this one ends
                PumpControllerThread.Start();
            }
        }
        /// <summary>
        /// StopControl also reads this field: a non-null value means the native path is in use and
        /// ShutdownDLL has to be called.
        /// </summary>
        private Thread PumpControllerThread = null;
        bool isPumpsideOpen = false;
        
        /// <summary>
        /// Per local pump; zero means the dispenser's own HydrogenTankSize is left as it is.
        /// </summary>
        decimal[] HydrogenTankSizes = new decimal[LOCAL_PUMP_QUANTITY];
        decimal[] HardCodeSoC = new decimal[LOCAL_PUMP_QUANTITY];
        /// <summary>
        /// Body of the refresh thread. An exception anywhere in it is logged once to the channel's
        /// DC file and ends the thread, and nothing restarts it.
        /// </summary>
        private void DoProcess()
        {
            try
            {
                // Protocol values below 500 use the native library; all others go to the managed
                // protocol classes.
                if ((int)protocoltype < 500)
                {

                    PumpControllerThread = new Thread(StartPumpChannel);
                    PumpControllerThread.Start();
                    while (enableRefreshThread)
                    {
                        // First step of each pass: copy grade price changes into this channel's
                        // dispensers.
                        foreach (FuelGrade f in GDM.Grades)
                        {
                            // Each grade keeps one changed flag per channel, so every channel
                            // consumes the same price change independently and clears only its own
                            // flag.
                            if (f.changed[channelid] == true)
                            {
                                foreach (GeneralDispenser disp in generalDispensers)
                                {
                                    // Converts a global dispenser number to channel and local
                                    // number. For example 17 gives channel 2, local 1. 16 gives 16
                                    // % 16 = 0, which is corrected to local 16 on channel 1.
                                    int tempchannel = (disp.dispenserid / LOCAL_PUMP_QUANTITY) + 1;
                                    int tempdispenserid = disp.dispenserid % LOCAL_PUMP_QUANTITY;
                                    if (tempdispenserid == 0)
                                    {
                                        tempdispenserid = LOCAL_PUMP_QUANTITY;
                                        tempchannel--;
                                    }
                                    if (tempchannel == channelid)
                                    {
                                        // Hoses are numbered from 1, and the per-hose arrays are
                                        // indexed from 0. A hose whose assigned grade matches
                                        // takes the grade's first cash and credit price and is
                                        // flagged for a price send.
                                        for (int i = 1; i <= General.MAX_HOSES; i++)
                                        {
                                            if (disp.assignedgrades[i - 1] == f.grade)
                                            {
                                                disp.cashprices[i - 1] = f.cashprice[0];
                                                disp.creditprices[i - 1] = f.creditprice[0];
                                                disp.sendprices = true;
                                            }
                                        }
                                    }
                                }
                                f.changed[channelid] = false;
                            }
                        }
                        // Dispensers whose first hose has no price are collected during this pass.
                        List<int> lost = new List<int>();
                        foreach (GeneralDispenser g in generalDispensers)
                        {
                            int tempchannel = (g.dispenserid / LOCAL_PUMP_QUANTITY) + 1;
                            int tempdispenserid = g.dispenserid % LOCAL_PUMP_QUANTITY;
                            if (tempdispenserid == 0)
                            {
                                tempdispenserid = LOCAL_PUMP_QUANTITY;
                                tempchannel--;
                            }
                            // Until channelinitialized is set, every dispenser is skipped
                            // entirely, including its command queue, and commands stay queued.
                            if (channelinitialized && tempchannel == channelid)
                            {
                                if (g.sendprices)
                                {
                                    for (int i = 1; i <= General.MAX_HOSES; i++)
                                    {
                                        price_struct price = new price_struct();
                                        price.pumpNum = ((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid;
                                        price.hoseNum = i;
                                        // Prices become whole thousandths, truncated; 3.4599
                                        // becomes 3459. A discount replaces both prices. ppux10
                                        // then divides by ten in integer arithmetic, so 3459
                                        // becomes 345.
                                        int cashppg = (int)(g.cashprices[i - 1] * 1000);
                                        int creditppg = (int)(g.creditprices[i - 1] * 1000);
                                        if (g.isDiscountEnabled)
                                        {
                                            cashppg = (int)(g.cashdiscountprices[i - 1] * 1000);
                                            creditppg = (int)(g.creditdiscountprices[i - 1] * 1000);
                                        }
                                        if (g.ppux10 == 1)
                                        {
                                            cashppg = cashppg / 10;
                                            creditppg = creditppg / 10;
                                        }
                                        price.CashPPG = cashppg;
                                        price.CreditPPG = creditppg;
                                        price.slowdown = g.slowdown;
                                        // If only one price is zero, it takes the other price, so
                                        // the library never gets a zero price beside a real one.
                                        if (price.CashPPG > 0 || price.CreditPPG > 0)
                                        {
                                            if (price.CashPPG == 0) price.CashPPG = price.CreditPPG;
                                            else if (price.CreditPPG == 0) price.CreditPPG = price.CashPPG;
                                            SendPrices(price);
                                        }
                                        else
                                        {
                                            // Both prices zero on hose 1: the zero price is still
                                            // sent, the dispenser is marked lost and no further
                                            // hoses are priced. Both zero on a later hose: nothing
                                            // is sent for that hose.
                                            if (price.hoseNum == 1)
                                            {
                                                SendPrices(price);
                                                lost.Add(g.dispenserid);
                                                break;
                                            }
                                        }
                                    }
                                    g.sendprices = false;
                                }
                                // A lost dispenser is neither polled nor served from its command
                                // queue in this pass. It is removed from the manager after the
                                // loop.
                                if (lost.Contains(g.dispenserid)) continue;
                                pump_status_struct status = new pump_status_struct();
                                // The global number is rebuilt from this channel and the local
                                // number.
                                status.pumpNumber = ((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid;
                                GetPumpStaus(ref status);
                                g.exists = status.pump_exists;
                                g.LoggedOn = status.logged_on;
                                // All status, sale, totals and IFSF handling below runs only while
                                // the pump reports logged on. The command queue further down is
                                // drained either way.
                                if (g.LoggedOn != 0)
                                {
                                    // A new authorization resets the totals request. Because this
                                    // check comes before the sale check, a sale that completes in
                                    // the same poll still requests totals.
                                    if (g.Authorized == 0 && status.auth_sent != 0) g.ask_for_totals_flag = 0;
                                    // SaleReady still holds the previous poll here, so this fires
                                    // once on the change to sale complete and asks for totals.
                                    if (g.SaleReady == 0 && status.sale_complete != 0)
                                    {
                                        g.waitingOnTotals = true;
                                        g.ask_for_totals_flag = 1;
                                    }
                                    // Each changed flag compares the previous poll with the new
                                    // one before overwriting it. Together they decide, further
                                    // down, whether an IFSF state change is sent.
                                    bool offhookchanged = false;
                                    if (g.OffHook != status.off_hook) offhookchanged = true;
                                    g.OffHook = status.off_hook;
                                    bool armedchanged = false;
                                    if (g.Armed != status.armed) armedchanged = true;
                                    g.Armed = status.armed;
                                    bool flowingchanged = false;
                                    if (g.FuelFlowing != status.flowing) flowingchanged = true;
                                    g.FuelFlowing = status.flowing;
                                    bool authorizedchanged = false;
                                    if (g.Authorized != status.auth_sent) authorizedchanged = true;
                                    g.Authorized = status.auth_sent;
                                    bool stoppedchanged = false;
                                    if (g.Stopped != status.stopped) stoppedchanged = true;
                                    g.Stopped = status.stopped;
                                    g.DriveAway = status.drive_away;
                                    g.CustomerMadeSelection = status.customer_made_selection;

                                    // The previous sale has just cleared. A discount marked to
                                    // clear after the sale is switched off, and prices are re-sent
                                    // at full rate on the next pass.
                                    if (g.SaleReady!=0 && status.sale_complete == 0)
                                    {
                                        if (g.isDiscountEnabled && g.clearDiscountAfterSale)
                                        {
                                            g.isDiscountEnabled = false;
                                            g.sendprices = true;
                                        }
                                    }                                    

                                    pump_info_struct info = new pump_info_struct();
                                    info.pumpNumber = ((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid;
                                    GetDispenserInfo(ref info);
                                    g.dispenserInfo = new string(info.infoString);
                                    sale_struct sale = new sale_struct();
                                    sale.pumpNum = ((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid;
                                    GetSaleInfo(ref sale);
                                    // Scales the raw sale values; for example salePPU 3459 gives
                                    // 3.459, or 34.59 when ppux10 is set, and saleVolume 12500
                                    // gives 12.5.
                                    g.SaleHose = sale.hose;
                                    g.SaleMOP = sale.MOP;
                                    g.SalePPU = (decimal)sale.salePPU / 1000;
                                    if (g.ppux10 == 1) g.SalePPU *= 10;
                                    g.SaleDollar = (decimal)sale.saleDollar / 100;
                                    g.SaleVolume = (decimal)sale.saleVolume / 1000;
                                    g.SalePreset = (decimal)sale.salePreset / 100;
                                    // For BENNETT485 the library reports state of charge directly,
                                    // scaled by 1/10,000,000. Other protocols derive it below.
                                    if (protocoltype == DispenserProtocols.BENNETT485)
                                    {                                        
                                        g.stateofcharge = (decimal)sale.StateOfCharge / 10000000;
                                    }
                                    else
                                    {
                                        decimal soc;
                                        int index = tempdispenserid - 1;
                                        // A positive hard-coded value wins. Otherwise a configured
                                        // tank size, if nonzero, is copied onto the dispenser
                                        // before it is used.
                                        if (this.HardCodeSoC[index] > 0)
                                        {                                            
                                            soc = this.HardCodeSoC[index];
                                        }
                                        else
                                        {
                                            if (this.HydrogenTankSizes[index] != 0)
                                                g.HydrogenTankSize = this.HydrogenTankSizes[index];
                                            // Percentage of the tank filled by this sale; 2.5 into
                                            // a tank of 5 gives 50. Results above 100 are capped
                                            // at 100.
                                            soc = ((g.SaleVolume / g.HydrogenTankSize) *100);                                            
                                        }

                                        if (soc > 100)
                                            g.stateofcharge = 100;
                                        else 
                                            g.stateofcharge = soc;
                                    }
                                    // For sales authorized through the bridge while sound payments
                                    // are in use, SaleReady is not updated here. Instead, a newly
                                    // completed sale is queued once and the bridge flag is
                                    // cleared, so the next poll takes the normal branch and sets
                                    // SaleReady.
                                    if(Program.IsUsingSoundPayments && g.WasAuthFromBridge)
                                    {
                                        if(g.SaleReady == 0 && status.sale_complete != 0)
                                        {
                                            General.AddDispenserInfoToSPQue(g.dispenserid, g.SaleDollar, g.SaleVolume, g.SalePPU, g.SaleMOP, g.WasAuthFromBridge);
                                            g.WasAuthFromBridge = false;
                                        }
                                    }
                                    else
                                    {
                                        g.SaleReady = status.sale_complete;
                                    }

                                    // Logs only values that changed since the last logged pass, to
                                    // the channel's DC file.
                                    if (!Program.LimitCPU)
                                    {
                                        String temp = "";
                                        if (g.lastamountdecimals != g.amountdecimals)
                                        {
                                            temp += "SaleDollar decimal =" + g.amountdecimals.ToString() + " ";
                                            g.lastamountdecimals = g.amountdecimals;
                                        }
                                        if (g.lastSaleDollar != g.SaleDollar)
                                        {
                                            temp += "SaleDollar =" + g.SaleDollar.ToString() + " ";
                                            g.lastSaleDollar = g.SaleDollar;
                                        }
                                        if (g.lastDispenserInfo != g.dispenserInfo)
                                        {
                                            temp += "dispenserInfo  =" + g.dispenserInfo + " ";
                                            g.lastDispenserInfo = g.dispenserInfo;
                                        }
                                        if (temp != "")
                                        {
                                            General.LogMsg(temp, "DC" + (channelid).ToString() + ".txt", null);
                                        }
                                    }
                                    // Totals request state: 1 asks for totals, 2 means increased
                                    // totals were received, and 3 marks the single restart
                                    // described below.
                                    if (g.ask_for_totals_flag == 1)
                                    {
                                        // Counts passes over the hoses. It guards the goto retries
                                        // so that they end.
                                        int totalsreads = 0;
                                        READTOTALS:
                                        totalsreads++;
                                        for (int j = 1; j <= General.MAX_HOSES; j++)
                                        {
                                            pump_totals_struct total = new pump_totals_struct();
                                            total.pumpNumber = ((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid;
                                            total.hoseNumber = j;
                                            GetPumpTotals(ref total);
                                            decimal vol = (decimal)total.VolTotals / 1000;
                                            decimal cre = (decimal)total.CreditTotals / 100;
                                            decimal cas = (decimal)total.CashTotals / 100;
                                            decimal sVOC = (decimal)total.StateOfCharge / 10000000;
                                            decimal c_vol = g.volumetotal_received[j - 1];
                                            decimal c_cre = g.credittotal_received[j - 1];
                                            decimal c_cas = g.cashtotal_received[j - 1];
                                            // Any received total or state of charge that went up
                                            // counts as fresh totals for this hose.
                                            if (c_vol < vol || c_cre < cre || c_cas < cas || g.stateofcharge < sVOC)
                                            {
                                                if (g.ask_for_totals_flag == 1)
                                                {
                                                    // A rise on a later hose while hose 1 still shows
                                                    // nothing received, and no cash total is stored for
                                                    // hose 1, restarts the read from hose 1 once. Flag 3
                                                    // keeps this from happening again in the same
                                                    // request.
                                                    if (j != 1 && c_vol == 0 && c_cre == 0 && g.cashtotal[0] == 0)
                                                    {
                                                        g.ask_for_totals_flag = 3;
                                                        goto READTOTALS;
                                                    }
                                                }
                                                // Marks the totals as received and remembers the new
                                                // values, so the next read counts as new only if
                                                // they rise again.
                                                g.ask_for_totals_flag = 2;
                                                g.waitingOnTotals = false;
                                                g.volumetotal_received[j - 1] = vol;
                                                g.credittotal_received[j - 1] = cre;
                                                g.cashtotal_received[j - 1] = cas;
                                            }
                                            // With artificial totals, the sale still waiting on
                                            // totals is added onto the reported totals of its
                                            // hose. A method of payment of 1 adds to cash,
                                            // anything else to credit. The flag goes back from 2
                                            // to 1, so totals keep being asked for until
                                            // waitingOnTotals clears.
                                            if (Program.IsUsingArtificialTotals)
                                            {
                                                if (g.waitingOnTotals && g.SaleHose == j)
                                                {
                                                    if (g.ask_for_totals_flag == 2) g.ask_for_totals_flag = 1;
                                                    vol += g.SaleVolume;
                                                    if (g.SaleMOP == 1) cas += g.SaleDollar;
                                                    else cre += g.SaleDollar;
                                                }
                                            }
                                            // Power-loss protection compares the first nonzero
                                            // volume total read for each hose with the stored
                                            // total. Zero readings never overwrite stored totals
                                            // here.
                                            if (Program.PowerLossProtection)
                                            {
                                                if (vol > 0)
                                                {
                                                    if (g.gotNewTotals[j - 1] == false)
                                                    {
                                                        g.gotNewTotals[j - 1] = true;
                                                        decimal vol_from_last = g.volumetotal[j - 1];
                                                        decimal tolerance = 0;
                                                        if (vol > (vol_from_last + tolerance))
                                                        {
                                                            decimal new_vol = vol - g.volumetotal[j - 1];
                                                            // Volume that went through while the pump was idle,
                                                            // with no armed, authorized or ready sale, is turned
                                                            // into a forced sale for that hose.
                                                            if ((g.Armed == 0) && (g.Authorized == 0) && (g.SaleReady == 0))
                                                            {
                                                                g.SaleHose = j;
                                                                g.SaleVolume = new_vol;
                                                                decimal ppu = 0;
                                                                // The method of payment is guessed from which total
                                                                // rose: a higher cash total means cash at the cash
                                                                // price, otherwise credit. For example 12.5 units at
                                                                // 3.459 gives 43.2375.
                                                                if (cas > g.cashtotal[j - 1])
                                                                {
                                                                    g.SaleMOP = 1;
                                                                    ppu = g.cashprices[j - 1];
                                                                }
                                                                else
                                                                {
                                                                    g.SaleMOP = 0;
                                                                    ppu = g.creditprices[j - 1];
                                                                }
                                                                g.SaleDollar = new_vol * ppu;
                                                                g.SaleReady_Forced = 1;
                                                            }
                                                        }
                                                    }
                                                    // Stored for every nonzero read, so the forced sale
                                                    // comparison only uses the first read for each hose.
                                                    g.volumetotal[j - 1] = vol;
                                                }
                                                if (cre > 0)
                                                {
                                                    g.credittotal[j - 1] = cre;
                                                }
                                                if (cas > 0)
                                                {
                                                    g.cashtotal[j - 1] = cas;
                                                }
                                            }
                                            else
                                            {
                                                // Without protection the totals are stored as read,
                                                // including zeros.
                                                g.volumetotal[j - 1] = vol;
                                                g.credittotal[j - 1] = cre;
                                                g.cashtotal[j - 1] = cas;
                                            }
                                            if (protocoltype == DispenserProtocols.BENNETT485)
                                            {                                                
                                                g.stateofcharge = sVOC;
                                            }

                                            // The last hose read decides TotalsType.
                                            g.TotalsType = total.totalsType;
                                        }
                                        // A priced hose with a zero volume total triggers another
                                        // read. Counting the pass already made, the counter allows
                                        // at most three passes through this retry.
                                        for (int hose = 0; hose < General.MAX_HOSES; hose++)
                                        {
                                            if (g.creditprices[hose] > 0 && g.cashprices[hose] > 0 && g.volumetotal[hose] == 0)
                                            {
                                                totalsreads++;
                                                if (totalsreads < 5) goto READTOTALS;
                                            }
                                        }
                                    }
                                    // IFSF messages go out only when one of the tracked flags
                                    // changed in this poll.
                                    if (offhookchanged || armedchanged || flowingchanged || authorizedchanged || stoppedchanged)
                                    {
                                        // A stop or resume sends its own suspended state first,
                                        // and the general state below is sent after it.
                                        if (stoppedchanged)
                                        {
                                            if (g.Stopped != 0) g.IFSF_FPState = "FDC_SUSPENDED_FUELLING";
                                            else g.IFSF_FPState = "FDC_SUSPENDED_STARTED";
                                            GDM.IFSF_SendFPStateChange(g);
                                        }
                                        // State by priority: fuelling beats started, started beats
                                        // authorized, and everything else is ready.
                                        if (g.FuelFlowing != 0) g.IFSF_FPState = "FDC_FUELLING";
                                        else if (g.Armed != 0) g.IFSF_FPState = "FDC_STARTED";
                                        else if (g.Authorized != 0) g.IFSF_FPState = "FDC_AUTHORIZED";
                                        else g.IFSF_FPState = "FDC_READY";
                                        GDM.IFSF_SendFPStateChange(g);
                                    }
                                    // While fuel flows, the fuelling status and sale transaction
                                    // are sent once more than 5 seconds have passed on the
                                    // dispenser's stopwatch, and the stopwatch then restarts.
                                    if (g.FuelFlowing != 0)
                                        if ((ulong)g.IFSFStopwatch.ElapsedMilliseconds > 5000 /* 5 seconds */)
                                        {
                                            GDM.IFSF_SendCurrentFuellingStatus(g);
                                            GDM.IFSF_SendFuelSaleTrx(g);
                                            g.IFSFStopwatch.Restart();
                                        }
                                }
                                // Drains the whole queue in one pass and pauses 50 ms after each
                                // command. A long queue therefore delays the other dispensers of
                                // this channel.
                                while (g.commands.Count > 0)
                                {
                                    GeneralDispenserCommand command = g.commands.Dequeue();
                                    switch (command.type)
                                    {
                                        // The IFSF fields of the command are stored on the
                                        // dispenser before the native call, so that later state
                                        // messages can refer to this authorization.
                                        case GeneralDispenserCommand.commandtype.authorize:
                                            auth_struct auth = new auth_struct();
                                            g.IFSF_AuthAppSender = command.IFSF_AuthAppSender;
                                            g.IFSF_AuthTransSeqNum = command.IFSF_AuthTransSeqNum;
                                            g.IFSF_AuthWorkstationID = command.IFSF_AuthWorkstationID;
                                            g.IFSF_ReleaseToken = command.IFSF_ReleaseToken;                                            
                                            auth.pumpNum = ((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid;
                                            auth.hoseNum = command.hose;
                                            auth.IsHoseLock = 0;
                                            auth.MHLFlag = command.MHLFlag;
                                            auth.MOP = command.MOP;
                                            auth.tier = command.authorizetier;
                                            // A volume method of payment puts the amount into
                                            // VolPreset; any other puts it into DolPreset.
                                            if (auth.MOP == (int)MOP_t.MOP_VOLUME) auth.VolPreset = command.authorizeamount;
                                            else auth.DolPreset = command.authorizeamount;
                                            // Tier 2 becomes an unlimited fill-up: the dollar
                                            // preset is cleared and the tier sent is 0.
                                            if (command.authorizetier == 2)
                                            {
                                                auth.MOP = (int)MOP_t.MOP_FILLUP;
                                                auth.DolPreset = 0;
                                                auth.tier = 0;
                                            }
                                            // Any nonzero MHLFlag also sets the hose lock.
                                            if (auth.MHLFlag != 0)
                                                auth.IsHoseLock = 1;
                                            // Remembered so that the sound-payments branch above
                                            // can queue the sale when it completes.
                                            g.WasAuthFromBridge = command.IsAuthFromBridge;
                                            SendAuth(auth);
                                            break;
                                        case GeneralDispenserCommand.commandtype.payout:
                                            PayoutSale(((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid);
                                            break;
                                        case GeneralDispenserCommand.commandtype.resume:
                                            ResumePump(((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid);
                                            break;
                                        case GeneralDispenserCommand.commandtype.stop:
                                            StopPump(((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid);
                                            break;
                                        // Only raises the flag; prices are sent at the start of
                                        // this dispenser's next pass.
                                        case GeneralDispenserCommand.commandtype.ppu:
                                            g.sendprices = true;
                                            break;
                                        case GeneralDispenserCommand.commandtype.deauth:
                                            SendDeatuh(((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid);
                                            break;
                                        case GeneralDispenserCommand.commandtype.setblend:
                                            blend_ratio_struct blend = new blend_ratio_struct();
                                            blend.pumpNum = ((channelid - 1) * LOCAL_PUMP_QUANTITY) + tempdispenserid;
                                            blend.hoseNum = command.hose;
                                            blend.blendRatio = command.blendratio;
                                            SetBlendRatio(blend);
                                            break;
                                        // Accepted but does nothing on this path.
                                        case GeneralDispenserCommand.commandtype.setoperatinglevel:
                                            break;
                                        default:
                                            break;
                                    }
                                    Thread.Sleep(50);
                                }
                            }
                        }
                        // Removal waits until the foreach over generalDispensers has ended.
                        if (lost.Count > 0)
                        {
                            foreach (int i in lost)
                                GDM.RemoveDispenser(i);
                            lost.Clear();
                        }
                        // Each full pass over the channel is followed by a 200 ms pause.
                        Thread.Sleep(200);
                    }
                }
                else
                {
                    // Managed protocols run StartPumpChannel(protocolid) as a task. This thread
                    // only waits in 2-second steps until StopControl clears the flag.
                    Task.Run(() => StartPumpChannel(protocoltype));
                    while (enableRefreshThread)
                    {
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception x)
            {
                // The log names DoProcess and carries the exception. The refresh thread then ends.
                General.LogMsg("DoProcess", "DC" + (channelid).ToString() + ".txt", x);
            }
        }

    }
}
