/*
 * Starts the service. It takes the configuration path from the first argument, defaulting to
 * config.xml, and stops with a message if the file is missing or is not valid XML. It then loads
 * the global settings and builds the dispenser, reader, car wash, tank gauge and price sign
 * managers from the same XmlDocument. Finally it opens the POS channels that share those managers.
 * After that, Main only waits, checking General.cont once a second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace TelroLia
{
    public static class Program
    {
        //the 1-based index of a name is the port handle the native library gets
        public static string[] Linux_ValidComNames = Enumerable.Range(0, 32).Select(i => "ttyS" + i)
            .Concat(Enumerable.Range(0, 32).Select(i => "ttyUSB" + i)).Concat(Enumerable.Range(0, 16).Select(i => "ttyACM" + i)).ToArray();
        /// <summary>
        /// Holds COM1..COM64, where index i is "COM" followed by i + 1.
        /// </summary>
        public static string[] Win_ValidComNames = Enumerable.Range(1, 64).Select(i => "COM" + i).ToArray();
        /// <summary>
        /// These defaults apply when the configuration lacks the element; LoadSettings overwrites
        /// them.
        /// </summary>
        public static int DiagPort = 5005;
        public static bool LimitCPU = true;
        public static bool IsUsingArtificialTotals = false;
        public static bool PowerLossProtection = false;
        public static bool IsUsingSoundPayments = false;
        /// <summary>
        /// IFSF channels are kept in this list, while the other POS channels built in
        /// LoadPOSChannels are not stored by this class.
        /// </summary>
        public static List<IFSFPOSChannel> IFSFPOSChannels = new List<IFSFPOSChannel>();

        public static void Main(string[] args)
        {
            // General.CreateLogLock runs before any other General call below.
            General.CreateLogLock();
            General.xmlconfig = args.Length > 0 ? args[0] : "config.xml";
            // A missing file prints a message and ends Main before any manager is created.
            if (!File.Exists(General.xmlconfig))
            {
                Console.WriteLine(LocalizationStrings.ConfigFileNotFound + ": " + General.xmlconfig);
                return;
            }
            XmlDocument configuration = new XmlDocument();
            try
            {
                configuration.Load(General.xmlconfig);
            }
            catch (Exception)
            {
                Console.WriteLine(LocalizationStrings.InvalidConfigurationFile + ": " + General.xmlconfig);
                return;
            }
            General.WriteConsole("TelroLia " + General.Version + " " + General.xmlconfig);
            LoadSettings(configuration);

            GeneralDispenserManager GDM = new GeneralDispenserManager(configuration);
            GeneralReaderManager GRM = new GeneralReaderManager(configuration);
            GeneralCWManager GCWM = new GeneralCWManager(configuration);
            ATGManager ATGM = new ATGManager(configuration);
            GeneralPriceSignManager GPSM = new GeneralPriceSignManager(configuration);
            LoadPOSChannels(configuration, GDM, GRM, GCWM, ATGM, GPSM);

            // When General.cont becomes false, Main returns after at most about one second.
            while (General.cont)
            {
                Thread.Sleep(1000);
            }
        }

        public static bool IsLinux()
        {
            return OperatingSystem.IsLinux();
        }

        /// <summary>
        /// Matching ignores case, and the handle is the index plus one: "ttyS0" gives 1, "ttyUSB0"
        /// gives 33 and "ttyACM0" gives 65. An unknown name gives 0.
        /// </summary>
        public static int GetLinuxComPortNumber(string name)
        {
            for (int i = 0; i < Linux_ValidComNames.Length; i++)
            {
                if (string.Equals(name, Linux_ValidComNames[i], StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            }
            return 0;
        }

        private static void LoadSettings(XmlDocument configuration)
        {
            XmlNode config = configuration.DocumentElement;
            DiagPort = General.parseint(Setting(config, "DiagPort", DiagPort.ToString()));
            // LimitCPU defaults to true and the other flags to false. Each flag is true only for
            // the text "1".
            LimitCPU = Setting(config, "LimitCPU", "1") == "1";
            IsUsingArtificialTotals = Setting(config, "IsUsingArtificialTotals") == "1";
            PowerLossProtection = Setting(config, "PowerLossProtection") == "1";
            IsUsingSoundPayments = Setting(config, "IsUsingSoundPayments") == "1";
        }

        /// <summary>
        /// node[name] finds the first child element with that name, and its text is trimmed. A
        /// missing element gives the default.
        /// </summary>
        private static string Setting(XmlNode node, string name, string defaultvalue = "")
        {
            return node[name] != null ? node[name].InnerText.Trim() : defaultvalue;
        }

        public static void LoadPOSChannels(XmlDocument configuration, GeneralDispenserManager GDM, GeneralReaderManager GRM, GeneralCWManager GCWM, ATGManager ATGM, GeneralPriceSignManager GPSM)
        {
            // Only direct children of the root named POSCHANNEL, compared ignoring case, are used.
            foreach (XmlNode child in configuration.DocumentElement.ChildNodes)
            {
                if (child.Name.Trim().ToUpper() != "POSCHANNEL") continue;
                try
                {
                    // The protocol name is matched ignoring case. An unknown or empty protocol
                    // throws, and the catch logs the message and skips only this channel.
                    General.POSProtocol protocol = (General.POSProtocol)Enum.Parse(typeof(General.POSProtocol), Setting(child, "Protocol"), true);
                    string port = Setting(child, "Port");
                    if (protocol == General.POSProtocol.IFSF)
                    {
                        List<IFSFProduct> products = new List<IFSFProduct>();
                        List<IFSFMode> modes = new List<IFSFMode>();
                        foreach (XmlNode n in child.ChildNodes)
                        {
                            // Product and Mode element names are compared case-sensitively. A
                            // missing No or Name attribute throws and skips the whole channel.
                            if (n.Name == "Product") products.Add(new IFSFProduct(n.Attributes["No"].Value, n.Attributes["Name"].Value));
                            if (n.Name == "Mode") modes.Add(new IFSFMode(n.Attributes["No"].Value, n.Attributes["Name"].Value));
                        }
                        // IFSF channels get no reader manager, and their port is parsed as a
                        // number.
                        IFSFPOSChannels.Add(new IFSFPOSChannel(General.parseint(port), GDM, GCWM, ATGM, GPSM, products, modes, Setting(child, "Passphrase"),
                            Setting(child, "CountryCode"), Setting(child, "TempUnit"), Setting(child, "CurrencyCode"), Setting(child, "VolumeUnit"), Setting(child, "LevelUnit")));
                    }
                    else if (Setting(child, "CommType").ToUpper() == "SERIAL")
                    {
                        // Serial defaults are 9600 baud, parity N, 8 data bits and 1 stop bit.
                        // Parity is taken from the first character of its setting.
                        new POSChannel(port, General.parseint(Setting(child, "Baud", "9600")), Setting(child, "Parity", "N")[0],
                            General.parseint(Setting(child, "DataBits", "8")), General.parseint(Setting(child, "StopBits", "1")), protocol, GDM, GRM, GCWM, ATGM, GPSM);
                    }
                    else
                    {
                        // Any other CommType, including none, opens a network channel with Port
                        // parsed as a number.
                        new POSChannel(General.parseint(port), protocol, GDM, GRM, GCWM, ATGM, GPSM);
                    }
                    Console.WriteLine("POS: port=" + port + " Protocol=" + protocol);
                }
                catch (Exception e)
                {
                    General.WriteConsole("LoadPOSChannels: " + e.Message);
                }
            }
        }
    }
}
