/*
 * Keeps an in-memory model of fuel dispensers built from an XML configuration and from
 * per-dispenser state files, and lets callers control them through one object. The constructor
 * first reads the dispenser channels from the configuration. It then reloads each saved D##.disp
 * file into a GeneralDispenser, sets default decimal-place modifiers and starts two loops. One
 * loop rewrites every dispenser's file every ten seconds. The other moves queued scheduled price
 * changes into a LiteDB database and applies any that are due through SetPrice. Public methods
 * find a dispenser by id with a linear scan, then change its fields or queue a
 * GeneralDispenserCommand on its commands queue for other code to carry out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Threading;
using System.IO;

namespace TelroLia
{
    /// <summary>
    /// Most public methods catch every exception and turn it into false, 0, '/' or a config
    /// default. For an unknown dispenser id, the lookup leaves the local at null, and the following
    /// member access throws into that catch.
    /// </summary>
    public class GeneralDispenserManager
    {
        /// <summary>
        /// Read once by LoadDefinedChannels, and again by every AddDispenser call to find the
        /// channel and per-dispenser decimal settings.
        /// </summary>
        public XmlDocument configuration;
        /// <summary>
        /// Holds at most one entry per dispenserid because AddDispenser refuses duplicates. Every
        /// lookup in this class walks the list in order and stops at the first match.
        /// </summary>
        public List<GeneralDispenser> GeneralDispensers = new List<GeneralDispenser>();
        /// <summary>
        /// Filled in configuration order by LoadDefinedChannels. InitDPMods derives the dispenser
        /// number ranges from each entry's channelid.
        /// </summary>
        public List<DispenserChannel> DispenserChannels = new List<DispenserChannel>();
        /// <summary>
        /// One FuelGrade per grade character, created or updated by SetPrice. SetGradeMap flags
        /// every entry's changed array.
        /// </summary>
        public List<FuelGrade> Grades = new List<FuelGrade>();
        /// <summary>
        /// Producers enqueue here, and the scheduled-price loop drains the queue into the database
        /// every three seconds. Items wait in the database, not here, until their effective time
        /// has passed.
        /// </summary>
        public Queue<ScheduledPriceChange> scheduledPriceChanges = new Queue<ScheduledPriceChange>();
        private Thread refreshThread;
        private Thread scheduledPriceChangeThread;
        /// <summary>
        /// Loop condition for DoProcess. StopControl clears it, and the loop then ends after its
        /// current sleep.
        /// </summary>
        private bool enableRefreshThread = false;
        /// <summary>
        /// Loop condition for ScheduledPriceChangesProcess, set just before that thread starts.
        /// </summary>
        private bool enablescheduledPriceChange = false;
        /// <summary>
        /// Nine slots, reset to zero by InitTanks during construction.
        /// </summary>
        public int[] tankconfiguration = new int[9];
        /// <summary>
        /// Nine slots, reset to zero by InitGradeMap during construction.
        /// </summary>
        public int[] grademap = new int[9];
        public decimal precutoffvolume = 0;
        public int gradepositionoption = 0;
        /// <summary>
        /// Decimal-place modifiers keyed by dispenser number. InitDPMods fills each channel's 16
        /// numbers with (2,3,3). UpdateDPMod replaces single entries, and GetDPMod reads them with
        /// fallbacks.
        /// </summary>
        public Dictionary<int, DPModifierStruct> DPMods = new Dictionary<int, DPModifierStruct>();
        /// <summary>
        /// Decimal places read from each channel's VolumeDP, PPUDP and DollarDP elements, keyed by
        /// dispenser number. The Get*Decimals methods use them when a dispenser is not in
        /// GeneralDispensers.
        /// </summary>
        public Dictionary<int, DPModifierStruct> ConfigDPs = new Dictionary<int, DPModifierStruct>();
        /// <summary>
        /// Slowdown values per dispenser id. GetDefaultSlowdown returns 15 for any id without an
        /// entry.
        /// </summary>
        public Dictionary<int, int> XMLSlowdowns = new Dictionary<int, int>();
        /// <summary>
        /// Starts reading the configuration and files right away and leaves two threads running.
        /// The steps depend on each other: the configuration field must be set before both loaders
        /// run, and channels must exist before InitDPMods walks them.
        /// </summary>
        public GeneralDispenserManager(XmlDocument configuration)
        {
            this.configuration = configuration;
            // Fills DispenserChannels and ConfigDPs, so it runs before anything that reads channel
            // ranges or configured decimals.
            LoadDefinedChannels();
            // Each file loaded here goes through AddDispenser, which looks up this.configuration,
            // so the field assignment above must come first.
            LoadGeneralDispensersFromFiles();
            // Gives every dispenser number in each loaded channel the (2,3,3) modifier. Entries
            // that UpdateDPMod stored earlier for those numbers are replaced.
            InitDPMods();
            InitTanks();
            InitGradeMap();
            // The threads start last so the first file write in DoProcess sees the dispensers that
            // were just loaded.
            startRefreshThread();
            startScheduledPriceChangeThread();
        }

        /// <summary>
        /// Reads only element children of top-level CONFIG nodes, comparing names trimmed and
        /// upper-cased. A DISPENSERCHANNEL without CommType, Protocol or ChannelID throws into the
        /// outer catch, which logs the error, and no later channels are loaded.
        /// </summary>
        private void LoadDefinedChannels()
        {
            try
            {
                // Enumerating the XmlDocument yields its top-level nodes, such as an XML
                // declaration and the root element. Only one named CONFIG is searched.
                foreach (XmlNode node in configuration)
                {
                    if (node.Name.Trim().ToUpper() == "CONFIG")
                    {
                        foreach (XmlNode node2 in node.ChildNodes)
                        {
                            if (node2.Name.Trim().ToUpper() == "DISPENSERCHANNEL")
                            {
                                // Both values are upper-cased here, so the switch below and the
                                // later SERIAL test are case-insensitive.
                                string commtype = node2["CommType"].InnerText.Trim().ToUpper();
                                string protocol = node2["Protocol"].InnerText.Trim().ToUpper();
                                int loggingActive = 0;
                                string logFilename = "";
                                // Declared without initial values because each is assigned and
                                // used only inside its own try block below.
                                int VOLDPFromConfig;
                                int AMTDPFromConfig;
                                int PRTDPFromConfig;
                                // Stays null unless the chosen protocol case finds a PumpSettings
                                // child with a matching Brand. The channel is still created with a
                                // null value.
                                XmlNode pumpsettings = null;

                                int channelID = General.parseint(node2["ChannelID"].InnerText.Trim());
                                // Each decimal setting has its own try block, so a missing or
                                // unparsable element leaves only that field out of ConfigDPs. The
                                // other two are still stored.
                                try
                                {
                                    VOLDPFromConfig = General.parseint(node2["VolumeDP"].InnerText);
                                    // Channel N covers dispenser numbers (N-1)*16+1 through
                                    // (N-1)*16+16. For example, ChannelID 3 gives dispStart 33,
                                    // and the loop stores numbers 33 to 48.
                                    int dispStart = ((channelID - 1) * 16) + 1;
                                    for (int i = dispStart; i < (dispStart + 16); i++)
                                    {
                                        StoreDPFromConfig(i, DPType.VOL, VOLDPFromConfig);
                                    }
                                }
                                catch { }
                                try
                                {
                                    // Stored with DPType.PPU for the same 16 dispenser numbers.
                                    // StoreDPFromConfig keeps the volume value already stored for
                                    // each number.
                                    PRTDPFromConfig = General.parseint(node2["PPUDP"].InnerText);
                                    int dispStart = ((channelID - 1) * 16) + 1;
                                    for (int i = dispStart; i < (dispStart + 16); i++)
                                    {
                                        StoreDPFromConfig(i, DPType.PPU, PRTDPFromConfig);
                                    }
                                }
                                catch { }
                                try
                                {
                                    // Stored with DPType.DOL, the third field filled for each
                                    // dispenser number in the channel.
                                    AMTDPFromConfig = General.parseint(node2["DollarDP"].InnerText);
                                    int dispStart = ((channelID - 1) * 16) + 1;
                                    for (int i = dispStart; i < (dispStart + 16); i++)
                                    {
                                        StoreDPFromConfig(i, DPType.DOL, AMTDPFromConfig);
                                    }
                                }
                                catch { }
                                try
                                {
                                    // Optional element. loggingActive keeps its 0 default when the
                                    // element is absent.
                                    if (node2["LoggingActive"] != null)
                                    {
                                        if (node2["LoggingActive"].InnerText != null)
                                        {
                                            loggingActive = General.parseint(node2["LoggingActive"].InnerText.Trim());
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    // Optional element. logFilename stays an empty string when it
                                    // is missing.
                                    if (node2["LogFilename"] != null)
                                    {
                                        if (node2["LogFilename"].InnerText != null)
                                        {
                                            logFilename = node2["LogFilename"].InnerText;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                // Stays GENERIC when the Protocol text matches no case below. No
                                // PumpSettings search is done in that case, so pumpsettings stays
                                // null.
                                General.DispenserProtocols protocoltype = General.DispenserProtocols.GENERIC;
                                // Nothing below sets this false, so every created channel advances
                                // General.currentdllindex.
                                bool increasedllindex = true;
                                switch (protocol)
                                {
                                    case "GENERIC":
                                        protocoltype = General.DispenserProtocols.GENERIC;
                                        // Searches only direct children. Names are upper-cased but
                                        // not trimmed. When several PumpSettings nodes carry a
                                        // matching Brand, the last one wins.
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    // A PumpSettings node without a Brand attribute
                                                    // throws a NullReferenceException here. The empty
                                                    // catch skips that node and the search continues.
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "GENERIC")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "GILBARCO":
                                        protocoltype = General.DispenserProtocols.GILBARCO;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "GILBARCO")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "WAYNE":
                                        protocoltype = General.DispenserProtocols.WAYNE;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "WAYNE")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "TOKHEIM":
                                        protocoltype = General.DispenserProtocols.TOKHEIM;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "TOKHEIM")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "BENNETT":
                                        protocoltype = General.DispenserProtocols.BENNETT;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "BENNETT")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    // This case accepts a PumpSettings whose Brand is either the
                                    // shorter base protocol name or this protocol's own name.
                                    case "BENNETT485":
                                        protocoltype = General.DispenserProtocols.BENNETT485;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "BENNETT" || node3.Attributes["Brand"].Value.ToString().ToUpper() == "BENNETT485")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "KRAUS":
                                        protocoltype = General.DispenserProtocols.KRAUS;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "KRAUS")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "TATSUNO":
                                        protocoltype = General.DispenserProtocols.TATSUNO;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "TATSUNO")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "DEER":
                                        protocoltype = General.DispenserProtocols.DEER;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "DEER")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "DONGHWA":
                                        protocoltype = General.DispenserProtocols.DONGHWA;

                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "DONGHWA")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "PMC":
                                        protocoltype = General.DispenserProtocols.PMC;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "PMC")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "MECHANICAL":
                                        protocoltype = General.DispenserProtocols.MECHANICAL;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "MECHANICAL")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    // This case and the EMR3, CALCOPAK, GASBOY and NUOVOPIGNONE
                                    // cases only set the protocol type. They never search for
                                    // PumpSettings, so those channels get a null value.
                                    case "MECHANICALRELAY":
                                        protocoltype = General.DispenserProtocols.MECHANICALRELAY;
                                        break;
                                    case "HONGYANG":
                                        protocoltype = General.DispenserProtocols.HONGYANG;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "HONGYANG")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                    case "EMR3":
                                        protocoltype = General.DispenserProtocols.EMR3;
                                        break;
                                    case "CALCOPAK":
                                        protocoltype = General.DispenserProtocols.CALCOPAK;
                                        break;
                                    case "GASBOY":
                                        protocoltype = General.DispenserProtocols.GASBOY;
                                        break;
                                    case "NUOVOPIGNONE":
                                        protocoltype = General.DispenserProtocols.NUOVOPIGNONE;
                                        break;
                                    case "DART":
                                        protocoltype = General.DispenserProtocols.DW_DART;
                                        foreach (XmlNode node3 in node2.ChildNodes)
                                        {
                                            if (node3.Name.ToUpper() == "PUMPSETTINGS")
                                            {
                                                try
                                                {
                                                    if (node3.Attributes["Brand"].Value.ToString().ToUpper() == "DART")
                                                    {
                                                        pumpsettings = node3;
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        break;
                                }
                                // A ChannelID of zero or less creates no channel. Its decimal
                                // settings have still been stored in ConfigDPs by the blocks
                                // above.
                                if (channelID > 0)
                                {
                                    string portnoip = "";
                                    // Only the value SERIAL uses the Port element. Every other
                                    // comm type reads IPAddress, which is trimmed and upper-cased
                                    // before use.
                                    if (commtype.ToUpper() == "SERIAL")
                                    {
                                        string portstr = node2["Port"].InnerText.Trim();
                                        portnoip = portstr;
                                    }
                                    else
                                    {
                                        string channelip = node2["IPAddress"].InnerText.Trim().ToUpper();
                                        portnoip = channelip;
                                    }
                                    // The manager passes itself and the current global index.
                                    // Indices are therefore handed out in configuration order, one
                                    // per created channel.
                                    DispenserChannel dispc = new DispenserChannel(channelID, portnoip, protocoltype, commtype, this, General.currentdllindex, pumpsettings, loggingActive, logFilename);
                                    General.WriteConsole("Dispenser Channel Init " + channelID.ToString() + " - " + portnoip);
                                    if (increasedllindex)
                                        General.currentdllindex++;
                                    DispenserChannels.Add(dispc);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception eX)
            {
                General.WriteConsole("LoadDefinedChannels: " + eX.Message + eX.StackTrace);
            }
        }
        /// <summary>
        /// Directory.GetFiles(".") returns names prefixed with the two-character current-directory
        /// path, which Substring(2) strips. A file whose main copy cannot be parsed is retried from
        /// its .prev copy, and skipped if that also fails.
        /// </summary>
        private void LoadGeneralDispensersFromFiles()
        {
            try
            {
                string[] files = Directory.GetFiles(".");
                foreach (string file in files)
                {
                    string filename = file.Substring(2);
                    // Accepts names that start with D or d, contain .disp and do not contain
                    // .prev, so backup copies are never loaded as dispensers.
                    if (filename.Contains(".disp") && filename.Substring(0, 1).ToUpper() == "D" && !filename.Contains(".prev"))
                    {
                        // Takes the text between the leading letter and .disp. For example,
                        // "D07.disp" yields "07" and id 7.
                        int dispenserid = General.parseint(filename.Substring(1, filename.IndexOf(".disp") - 1));
                        if (dispenserid > 0)
                        {
                            // The file is reopened under its two-digit canonical name. "D7.disp"
                            // gives id 7 but is only loaded if "D07.disp" exists, and ids of 100
                            // or more keep all their digits.
                            if (File.Exists("D" + dispenserid.ToString("00") + ".disp"))
                            {
                                XmlDocument xdoc = new XmlDocument();
                                // This read is outside the inner try, so an I/O error here reaches
                                // the outer catch and ends the scan of the remaining files.
                                string xmlstring = File.ReadAllText("D" + dispenserid.ToString("00") + ".disp");
                                try
                                {
                                    xdoc.LoadXml(xmlstring);
                                }
                                catch
                                {
                                    try
                                    {
                                        // StoreDispenserFiles keeps the previous write in the
                                        // .prev file, so a file truncated mid-save can still be
                                        // restored from the older copy.
                                        xmlstring = File.ReadAllText("D" + dispenserid.ToString("00") + ".disp.prev");
                                        xdoc.LoadXml(xmlstring);
                                    }
                                    catch
                                    {
                                        // Skips this dispenser entirely when neither copy parses.
                                        // It is not created until something like SetHosePrice
                                        // calls AddDispenser.
                                        continue;
                                    }
                                }
                                // A false result, from a duplicate id or a parsing failure, is
                                // ignored, and scanning continues.
                                AddDispenser(dispenserid, xdoc);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                General.WriteConsole("LoadGeneralDispensersFromFiles: " + e.Message + " " + DateTime.Now.ToString("o"));
            }
        }
        /// <summary>
        /// Gives each channel's 16 dispenser numbers the default modifier: 2 dollar, 3 volume and 3
        /// price decimals, in the constructor's (d, v, p) order. Since DPModifierStruct is a
        /// struct, each dictionary entry holds its own copy.
        /// </summary>
        public void InitDPMods()
        {
            foreach (DispenserChannel dchan in DispenserChannels)
            {
                int chanid = dchan.channelid;
                int start = ((chanid - 1) * 16) + 1;
                int end = start + 16;
                DPModifierStruct dpstruct = new DPModifierStruct(2, 3, 3);
                for (int i = start; i < end; i++)
                {
                    // Removing before Add avoids the duplicate-key exception that Add would throw
                    // if the number was already present.
                    if (DPMods.ContainsKey(i))
                        DPMods.Remove(i);
                    DPMods.Add(i, dpstruct);
                }
            }
        }
        /// <summary>
        /// Parameters map to the struct in dollar, volume, price order. An existing entry for pNum
        /// is replaced, and a new one is added otherwise.
        /// </summary>
        public void UpdateDPMod(int pNum, int dDP, int vDP, int pDP)
        {
            DPModifierStruct dpstruct = new DPModifierStruct(dDP, vDP, pDP);
            if (DPMods.ContainsKey(pNum))
                DPMods.Remove(pNum);
            DPMods.Add(pNum, dpstruct);
        }
        /// <summary>
        /// Looks up the exact dispenser number first, then a key-0 entry used as a catch-all, then
        /// a fresh (2,3,3). For example, with only key 0 set to (1,2,2), GetDPMod(40) returns
        /// (1,2,2).
        /// </summary>
        public DPModifierStruct GetDPMod(int pNum)
        {
            if (DPMods.ContainsKey(pNum))
                return DPMods[pNum];
            else if (DPMods.ContainsKey(0))
                return DPMods[0];
            else
                return new DPModifierStruct(2, 3, 3);
        }

        /// <summary>
        /// Resets all nine tank slots to zero. The constructor calls it after the dispensers and
        /// modifiers are set up.
        /// </summary>
        public void InitTanks()
        {
            for (int i = 0; i < 9; i++)
            {
                tankconfiguration[i] = 0;
            }
        }

        /// <summary>
        /// Resets all nine grade-map slots to zero in the same way.
        /// </summary>
        public void InitGradeMap()
        {
            for (int i = 0; i < 9; i++)
            {
                grademap[i] = 0;
            }
        }

        /// <summary>
        /// Passes an empty XmlDocument, so no saved hose state is applied. The new dispenser gets
        /// only configuration decimals and GeneralDispenser's own initial values.
        /// </summary>
        public bool AddDispenser(int dispenserid)
        {
            XmlDocument xmlfile = new XmlDocument();
            return AddDispenser(dispenserid, xmlfile);
        }

        /// <summary>
        /// Returns false for an id already in the list, or when parsing the saved state throws. In
        /// both cases nothing is added. The configuration scan has its own catch, so errors there
        /// still leave a dispenser built with the values read so far.
        /// </summary>
        public bool AddDispenser(int dispenserid, XmlDocument xmlfile)
        {
            try
            {
                foreach (GeneralDispenser dis in GeneralDispensers)
                {
                    if (dis.dispenserid == dispenserid)
                    {
                        return false;
                    }
                }
                GeneralDispenser d = new GeneralDispenser(dispenserid);
                try
                {

                    // Unlike LoadDefinedChannels, this scan checks the children of every top-level
                    // node, not only CONFIG.
                    foreach (XmlNode node in configuration)
                    {
                        foreach (XmlNode node2 in node.ChildNodes)
                        {
                            // Picks the channel that owns this dispenser with ((id-1)/16)+1. For
                            // example, dispenser 17 gives 16/16+1 = 2, and dispenser 16 gives
                            // 15/16+1 = 1.
                            if (node2.Name.Trim().ToUpper() == "DISPENSERCHANNEL" && General.parseint(node2["ChannelID"].InnerText) == ((dispenserid - 1) / 16) + 1)
                            {
                                try
                                {
                                    // Channel-level values are applied first. A matching
                                    // per-dispenser entry below overwrites them field by field.
                                    d.volumedecimals = General.parseint(node2["VolumeDP"].InnerText);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    d.pricedecimals = General.parseint(node2["PPUDP"].InnerText);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    d.amountdecimals = General.parseint(node2["DollarDP"].InnerText);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    d.TotalVolDP = General.parseint(node2["TotalVolumeDP"].InnerText);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    d.TotalCashDP = General.parseint(node2["TotalCashDP"].InnerText);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    d.TotalCreditDP = General.parseint(node2["TotalCreditDP"].InnerText);
                                }
                                catch
                                {
                                }
                                // The path is relative to the parent node, so it covers Dispenser
                                // entries under every channel's PumpSettings, not only the matched
                                // channel. XPath matching is case-sensitive, unlike the
                                // upper-cased name comparisons elsewhere.
                                XmlNodeList nodes = node.SelectNodes("DISPENSERCHANNEL/PumpSettings/Dispenser");
                                foreach (XmlNode xnode in nodes)
                                {
                                    // A Dispenser element with no No attribute throws a
                                    // NullReferenceException here, which ends the configuration
                                    // scan through the catch below the loop.
                                    string xID = xnode.Attributes["No"].Value;
                                    if (xID != null)
                                    {
                                        // The comparison is between strings, so No="7" matches
                                        // dispenser 7 but No="07" does not.
                                        if (xID == d.dispenserid.ToString())
                                        {
                                            try
                                            {
                                                // PPUx10 is only read from a per-dispenser entry;
                                                // the channel-level block above never sets it.
                                                d.ppux10 = General.parseint(xnode["PPUx10"].InnerText);
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                d.volumedecimals = General.parseint(xnode["VolumeDP"].InnerText);
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                d.pricedecimals = General.parseint(xnode["PPUDP"].InnerText);
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                d.amountdecimals = General.parseint(xnode["DollarDP"].InnerText);
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                d.TotalVolDP = General.parseint(xnode["TotalVolumeDP"].InnerText);
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                d.TotalCashDP = General.parseint(xnode["TotalCashDP"].InnerText);
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                d.TotalCreditDP = General.parseint(xnode["TotalCreditDP"].InnerText);
                                            }
                                            catch
                                            {
                                            }
                                            // Stops at the first Dispenser entry whose No matches.
                                            break;
                                        }
                                    }
                                }
                                // Only the first channel with a matching ChannelID is used.
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Only a top-level DISPENSER element is read. For the one-argument overload the
                // document is empty and this loop does nothing.
                foreach (XmlNode node in xmlfile)
                {
                    if (node.Name.Trim().ToUpper() == "DISPENSER")
                    {
                        foreach (XmlNode nodechild in node.ChildNodes)
                        {
                            // Slowdown comes from XMLSlowdowns or defaults to 15. The SlowDown
                            // element that StoreDispenserFiles writes is not read back, and
                            // neither are the three decimal elements, so those always come from
                            // the configuration.
                            d.slowdown = GetDefaultSlowdown(dispenserid);
                            if (nodechild.Name.Trim().ToUpper() == "CURRENTHOSE")
                            {
                                d.SaleHose = General.parseint(nodechild.InnerText);
                            }
                            else if (nodechild.Name.Trim().ToUpper() == "STATUS")
                            {
                                // Needs at least four characters, or Substring throws and
                                // AddDispenser returns false. Characters 15 down to 8 of the
                                // binary string become OffHook, LoggedOn, Armed, Authorized,
                                // SaleReady, FuelFlowing, DriveAway and Stopped.
                                // StoreDispenserFiles always writes "0000", so the reloaded flags
                                // come from that fixed value.
                                string sstr = nodechild.InnerText.Substring(0, 4);
                                string sbinstr = General.HexStringToBinaryString(sstr);
                                d.OffHook = General.parseint(sbinstr.Substring(15, 1));
                                d.LoggedOn = General.parseint(sbinstr.Substring(14, 1));
                                d.Armed = General.parseint(sbinstr.Substring(13, 1));
                                d.Authorized = General.parseint(sbinstr.Substring(12, 1));
                                d.SaleReady = General.parseint(sbinstr.Substring(11, 1));
                                d.FuelFlowing = General.parseint(sbinstr.Substring(10, 1));
                                d.DriveAway = General.parseint(sbinstr.Substring(9, 1));
                                d.Stopped = General.parseint(sbinstr.Substring(8, 1));
                            }
                            else if (nodechild.Name.Trim().ToUpper() == "HOSE")
                            {
                                string hosestr = string.Empty;
                                string ppu1str = string.Empty;
                                string ppu2str = string.Empty;
                                string blendstr = string.Empty;
                                string totalvolstr = string.Empty;
                                string amt1str = string.Empty;
                                string amt2str = string.Empty;
                                // Defaults to '0', the value GetDispensedProduct treats as an
                                // unassigned hose.
                                char mapstr = '0';
                                foreach (XmlNode hosenode in nodechild.ChildNodes)
                                {
                                    switch (hosenode.Name.ToUpper())
                                    {
                                        case "HOSEID":
                                            hosestr = hosenode.InnerText;
                                            break;
                                        case "PPU1":
                                            ppu1str = hosenode.InnerText;
                                            break;
                                        case "PPU2":
                                            ppu2str = hosenode.InnerText;
                                            break;
                                        case "BLEND":
                                            blendstr = hosenode.InnerText;
                                            break;
                                        case "TOTALVOLUME":
                                            totalvolstr = hosenode.InnerText;
                                            break;
                                        case "TIER1DOLLAR":
                                            amt1str = hosenode.InnerText;
                                            break;
                                        case "TIER2DOLLAR":
                                            amt2str = hosenode.InnerText;
                                            break;
                                        case "ASSIGNEDGRADE":
                                            // Only the first character is kept, and empty text
                                            // throws here.
                                            mapstr = hosenode.InnerText[0];
                                            break;
                                    }
                                }
                                // HoseID is 1-based and becomes index x-1. An id outside the
                                // arrays throws, so the whole dispenser is rejected.
                                int x = General.parseint(hosestr);
                                d.volumetotal[x - 1] = General.parsedecimal(totalvolstr);
                                // The file pairs Tier2Dollar and PPU2 with the cash arrays, and
                                // Tier1Dollar and PPU1 with the credit arrays. StoreDispenserFiles
                                // writes with the same pairing, so values come back in the arrays
                                // they were saved from.
                                d.cashtotal[x - 1] = General.parsedecimal(amt2str);
                                d.credittotal[x - 1] = General.parsedecimal(amt1str);
                                d.cashprices[x - 1] = General.parsedecimal(ppu2str);
                                d.creditprices[x - 1] = General.parsedecimal(ppu1str);
                                d.blend[x - 1] = General.parseint(blendstr);
                                d.assignedgrades[x - 1] = mapstr;
                            }
                        }
                    }
                }
                // The dispenser only becomes visible to other methods after all parsing has
                // succeeded.
                GeneralDispensers.Add(d);
                return true;
            }
            catch (Exception eX)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes both the main and .prev files as well as the list entry, so the dispenser is not
        /// reloaded on the next start. Returns false for an unknown id or when a file deletion
        /// throws.
        /// </summary>
        public bool RemoveDispenser(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g != null)
                {
                    GeneralDispensers.Remove(g);
                    string fn = "D" + dispenserid.ToString("00") + ".disp";
                    if (File.Exists(fn))
                    {
                        File.Delete(fn);
                    }
                    fn += ".prev";
                    if (File.Exists(fn))
                    {
                        File.Delete(fn);
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception eX)
            {
                return false;
            }
        }

        /// <summary>
        /// Queues an authorize command rather than acting directly, so true means only that it was
        /// queued. Refuses a dispenser whose Authorized flag is already nonzero.
        /// </summary>
        public bool Authorize(int dispenserid, int tier = 1, int amount = 0, decimal price = 0, int grade = 0, int MOP = 0, int MHLFlag = 0, bool isFromBridge = false, string releaseToken = "", string authAppSender = "",string authwrkID = "",string authtrxSeqNum = "")
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g != null)
                {
                    if (g.Authorized != 0)
                        return false;
                    int ctier = 0;
                    // Tier values other than 1 or 2 are sent as 0. For example, tier 3 is queued
                    // as ctier 0.
                    if (tier == 1 || tier == 2)
                    {
                        ctier = tier;
                    }
                    // The constructor takes the command type, amount, tier, grade and price in
                    // that order. The grade value is also copied into hose below.
                    GeneralDispenserCommand gc = new GeneralDispenserCommand(GeneralDispenserCommand.commandtype.authorize, amount, ctier, grade, price, 0);
                    gc.MOP = MOP;
                    gc.MHLFlag = MHLFlag;
                    gc.hose = grade;
                    gc.IsAuthFromBridge = isFromBridge;
                    gc.IFSF_ReleaseToken = releaseToken;
                    gc.IFSF_AuthWorkstationID = authwrkID;
                    gc.IFSF_AuthTransSeqNum = authtrxSeqNum;
                    gc.IFSF_AuthAppSender = authAppSender;
                    g.commands.Enqueue(gc);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only for a dispenser that is logged on and not authorized, armed, flowing
        /// or stopped. The dispenser itself is not changed.
        /// </summary>
        public bool SetOperatingTier(int dispenserid, int tier)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return false;
                }
                if (g.Authorized == 0 && g.Armed == 0 && g.FuelFlowing == 0 && g.Stopped == 0 & g.LoggedOn == 1)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// DPModifierStruct is a value type, so the copy taken from the dictionary has to be stored
        /// back, or the change would be lost. A new entry starts at (2,3,3) with one field
        /// replaced. For example, VOL 2 gives (2,2,3).
        /// </summary>
        public void StoreDPFromConfig(int dispenserid, DPType dptype, int DPVal)
        {
            if (ConfigDPs.ContainsKey(dispenserid))
            {
                DPModifierStruct d = ConfigDPs[dispenserid];
                switch (dptype)
                {
                    case DPType.DOL:
                        d.DOLDP = DPVal;
                        break;
                    case DPType.VOL:
                        d.VOLDP = DPVal;
                        break;
                    case DPType.PPU:
                        d.PPUDP = DPVal;
                        break;
                    default:
                        break;
                }
                ConfigDPs[dispenserid] = d;
            }
            else
            {
                DPModifierStruct d = new DPModifierStruct(2, 3, 3);
                switch (dptype)
                {
                    case DPType.DOL:
                        d.DOLDP = DPVal;
                        break;
                    case DPType.VOL:
                        d.VOLDP = DPVal;
                        break;
                    case DPType.PPU:
                        d.PPUDP = DPVal;
                        break;
                    default:
                        break;
                }
                ConfigDPs.Add(dispenserid, d);
            }

        }
        /// <summary>
        /// An unknown dispenser leaves g null, and the exception moves control to the catch. There
        /// the configured DollarDP is used when present, then 2.
        /// </summary>
        public int GetAmountDecimals(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                return g.amountdecimals;
            }
            catch (Exception)
            {
                if (ConfigDPs.ContainsKey(dispenserid))
                    return ConfigDPs[dispenserid].DOLDP;

                return 2;
            }
        }
        /// <summary>
        /// Same lookup and fallback, using the configured VolumeDP and then 3.
        /// </summary>
        public int GetVolumeDecimals(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                return g.volumedecimals;
            }
            catch (Exception)
            {
                if (ConfigDPs.ContainsKey(dispenserid))
                    return ConfigDPs[dispenserid].VOLDP;

                return 3;
            }
        }
        /// <summary>
        /// Same lookup and fallback, using the configured PPUDP and then 3.
        /// </summary>
        public int GetPriceDecimals(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                return g.pricedecimals;
            }
            catch (Exception)
            {
                if (ConfigDPs.ContainsKey(dispenserid))
                    return ConfigDPs[dispenserid].PPUDP;
                return 3;
            }
        }

        /// <summary>
        /// Stores the grade character for a 1-based hose, so hose 1 writes index 0. A hose outside
        /// the array throws and returns false.
        /// </summary>
        public bool SetGradeMap(int dispenserid, char systemgrade, int hose)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return false;
                }
                g.assignedgrades[hose - 1] = systemgrade;
                if (Grades.Count == 0)
                {
                    foreach (FuelGrade f in Grades)
                    {
                        Console.Write(f.grade.ToString() + " " + f.cashprice?.ToString() + " " + f.creditprice?.ToString());
                    }
                    g.sendprices = true;
                }
                // Marks all 100 changed entries of every grade, whichever dispenser was remapped.
                foreach (FuelGrade f in Grades)
                {
                    for (int j = 0; j < 100; j++)
                    {
                        f.changed[j] = true;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Prices arrive as integer strings in thousandths, whatever priceDecimal says. For
        /// example, "1599" becomes 1.599. The three decimal settings are written to the dispenser
        /// before the prices, and an unknown id is created through AddDispenser without saved
        /// state.
        /// </summary>
        public bool SetHosePrice(int dispenserid, int hoseid, string creditprice, string cashprice, int volumenDecimals = 3, int amountDecimal = 2, int priceDecimal=3, int slowdown= 15)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        d.amountdecimals = amountDecimal;
                        d.volumedecimals = volumenDecimals;
                        d.pricedecimals = priceDecimal;
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    if(AddDispenser(dispenserid))
                    {
                        foreach (GeneralDispenser d in GeneralDispensers)
                        {
                            if (d.dispenserid == dispenserid)
                            {
                                d.amountdecimals = amountDecimal;
                                d.volumedecimals = volumenDecimals;
                                d.pricedecimals = priceDecimal;
                                g = d;
                                break;
                            }
                        }
                    }
                }
                if (g != null)
                {
                    // The divisor is always 1000. SetHosePrice_int scales by the dispenser's
                    // pricedecimals instead.
                    decimal cashpr = (decimal)General.parseint(cashprice) / 1000;
                    decimal creditpr = (decimal)General.parseint(creditprice) / 1000;
                    g.cashprices[hoseid - 1] = cashpr;
                    g.creditprices[hoseid - 1] = creditpr;
                    // Every call overwrites slowdown, with 15 when the caller leaves it out.
                    g.slowdown = slowdown;
                    // Sets sendprices so the new hose prices are flagged for sending.
                    g.sendprices = true;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Scales integer prices by the dispenser's own price decimals. For example, 1599 becomes
        /// 1.599 with 3 decimals, or 15.99 with 2. An unknown id is created first and then found
        /// with List.Find.
        /// </summary>
        public bool SetHosePrice_int(int dispenserid, int hoseid, int creditprice, int cashprice)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    AddDispenser(dispenserid);
                    g = GeneralDispensers.Find(d => d.dispenserid == dispenserid);
                }
                if (g != null)
                {
                    // Math.Pow returns a double, which is cast to decimal before the division.
                    decimal cashpr = (cashprice / (decimal)Math.Pow(10, g.pricedecimals));
                    decimal creditpr = (creditprice / (decimal)Math.Pow(10, g.pricedecimals));
                    g.cashprices[hoseid - 1] = cashpr;
                    g.creditprices[hoseid - 1] = creditpr;
                    g.sendprices = true;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Tier 1 writes the cash price and any other tier writes the credit price, at index
        /// tierlevel. An out-of-range tierlevel throws and returns false. Every change sets all 100
        /// changed entries of that grade.
        /// </summary>
        public bool SetPrice(char systemgrade, decimal unitprice, int tier, int tierlevel = 0)
        {
            try
            {
                FuelGrade g = null;
                // The loop has no break, so the last matching grade is used. Since new grades are
                // added only when none matches, there is normally one.
                foreach (FuelGrade a in Grades)
                {
                    if (a.grade == systemgrade)
                    {
                        g = a;
                    }
                }
                if (g == null)
                {
                    FuelGrade n = new FuelGrade();
                    n.grade = systemgrade;
                    if (tier == 1)
                    {
                        n.cashprice[tierlevel] = unitprice;
                    }
                    else
                    {
                        n.creditprice[tierlevel] = unitprice;
                    }
                    for (int i = 0; i < 100; i++)
                    {
                        n.changed[i] = true;
                    }
                    Grades.Add(n);
                }
                else
                {
                    if (tier == 1)
                    {
                        g.cashprice[tierlevel] = unitprice;
                    }
                    else
                    {
                        g.creditprice[tierlevel] = unitprice;
                    }
                    for (int i = 0; i < 100; i++)
                    {
                        g.changed[i] = true;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the hose arrays, gradeid is used directly as an index without subtracting one.
        /// Tier 1 selects the cash discount table and any other value the credit table.
        /// </summary>
        public bool SetDiscountPrice(int dispenserid, int gradeid, decimal unitprice, decimal tier)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return false;
                }
                if (tier == 1)
                {
                    g.cashdiscountprices[gradeid] = unitprice;
                }
                else
                {
                    g.creditdiscountprices[gradeid] = unitprice;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only sets flags. sendprices is raised so the new discount state is flagged for sending,
        /// and clearDiscountAfterSale defaults to true, meaning a single sale.
        /// </summary>
        public bool EnableDiscountPrices(int dispenserid, bool isEnabled, bool isOnlyForOneSale = true)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return false;
                }
                g.isDiscountEnabled = isEnabled;
                g.sendprices = true;
                g.clearDiscountAfterSale = isOnlyForOneSale;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the reservation only for the port that holds it. Any other port gets false and
        /// the reservation stays.
        /// </summary>
        public bool Release(int dispenserid, string port)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return false;
                }
                if (g.reservedport == port)
                {
                    g.reservedport = string.Empty;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Succeeds only when no port holds the dispenser, so a second Reserve fails even from the
        /// same port. A null reservedport throws here and returns false.
        /// </summary>
        public bool Reserve(int dispenserid, string port)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return false;
                }
                if (g.reservedport.Length == 0)
                {
                    g.reservedport = port;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Queues a deauthorize command only when the Authorized flag is nonzero. An idle dispenser
        /// gets false.
        /// </summary>
        public bool Deauth(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return false;
                }
                if (g.Authorized == 0)
                    return false;
                GeneralDispenserCommand gc = new GeneralDispenserCommand(GeneralDispenserCommand.commandtype.deauth, 0, 0, 0, 0, 0);
                g.commands.Enqueue(gc);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Dispenser id 0 sends the stop command to every dispenser, each getting its own command
        /// object. A nonzero id that matches nothing throws at the Enqueue, and the method returns
        /// false.
        /// </summary>
        public bool Stop(int dispenserid)
        {
            try
            {
                if (dispenserid == 0)
                {
                    foreach (GeneralDispenser d in GeneralDispensers)
                    {
                        GeneralDispenserCommand gc = new GeneralDispenserCommand(GeneralDispenserCommand.commandtype.stop, 0, 0, 0, 0, 0);
                        d.commands.Enqueue(gc);
                    }
                }
                else
                {
                    GeneralDispenser g = null;
                    foreach (GeneralDispenser d in GeneralDispensers)
                    {
                        if (d.dispenserid == dispenserid)
                        {
                            g = d;
                            break;
                        }
                    }
                    GeneralDispenserCommand gc = new GeneralDispenserCommand(GeneralDispenserCommand.commandtype.stop, 0, 0, 0, 0, 0);
                    g.commands.Enqueue(gc);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same dispatch as Stop, with 0 for all dispensers and false for an unknown id, using the
        /// resume command.
        /// </summary>
        public bool Resume(int dispenserid)
        {
            try
            {
                if (dispenserid == 0)
                {
                    foreach (GeneralDispenser d in GeneralDispensers)
                    {
                        GeneralDispenserCommand gc = new GeneralDispenserCommand(GeneralDispenserCommand.commandtype.resume, 0, 0, 0, 0, 0);
                        d.commands.Enqueue(gc);
                    }
                }
                else
                {
                    GeneralDispenser g = null;
                    foreach (GeneralDispenser d in GeneralDispensers)
                    {
                        if (d.dispenserid == dispenserid)
                        {
                            g = d;
                            break;
                        }
                    }
                    GeneralDispenserCommand gc = new GeneralDispenserCommand(GeneralDispenserCommand.commandtype.resume, 0, 0, 0, 0, 0);
                    g.commands.Enqueue(gc);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetBlendPercent(int dispenserid, char grade, int percent)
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
        /// <summary>
        /// Clears SaleReady_Forced before queuing the payout command. An unknown id throws and
        /// returns false.
        /// </summary>
        public bool Payout(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                g.SaleReady_Forced = 0;
                GeneralDispenserCommand gc = new GeneralDispenserCommand(GeneralDispenserCommand.commandtype.payout, 0, 0, 0, 0, 0);
                g.commands.Enqueue(gc);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns 0 both for an unknown dispenser and on any exception.
        /// </summary>
        public int GetDispenserMop(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return 0;
                }
                return g.SaleMOP;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Returns '/' for an unknown dispenser, for a sale hose mapped to '0', or when SaleHose is
        /// outside the array. For example, SaleHose 0 gives index -1, which throws.
        /// </summary>
        public char GetDispensedProduct(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                if (g == null)
                {
                    return '/';
                }
                if (g.assignedgrades[g.SaleHose - 1] == '0')
                {
                    return '/';
                }
                return g.assignedgrades[g.SaleHose - 1];
            }
            catch
            {
                return '/';
            }
        }
        /// <summary>
        /// Reads the dispenser's current sale fields. An unknown id throws on the null and returns
        /// 0.
        /// </summary>
        public decimal GetSaleAmount(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                decimal x = g.SaleDollar;
                return x;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Same pattern, returning SalePPU, or 0 for an unknown dispenser.
        /// </summary>
        public decimal GetSalePrice(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                decimal x = g.SalePPU;
                return x;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Same pattern, returning SaleHose, or 0 for an unknown dispenser.
        /// </summary>
        public int GetSaleHose(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                int x = g.SaleHose;
                return x;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Same pattern, returning SaleVolume, or 0 for an unknown dispenser.
        /// </summary>
        public decimal GetSaleVolume(int dispenserid)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                decimal x = g.SaleVolume;
                return x;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Stores the flag directly on the dispenser. An unknown id is ignored without any signal
        /// to the caller.
        /// </summary>
        public void SetMultiHoseLock(int dispenserid, byte MHLFlag)
        {
            try
            {
                GeneralDispenser g = null;
                foreach (GeneralDispenser d in GeneralDispensers)
                {
                    if (d.dispenserid == dispenserid)
                    {
                        g = d;
                        break;
                    }
                }
                g.MHLFlag = MHLFlag;
            }
            catch (Exception)
            {
            }
        }
        public void SendDiscountPrices(int dispenserid, int hose)
        {


        }
        /// <summary>
        /// Used by AddDispenser whenever a dispenser is built from a saved file.
        /// </summary>
        public int GetDefaultSlowdown(int dispID)
        {
            if (XMLSlowdowns.ContainsKey(dispID))
                return XMLSlowdowns[dispID];
            return 15;
        }

        /// <summary>
        /// Holds dollar, volume and price decimal counts. It is a struct, so values read from a
        /// dictionary are copies.
        /// </summary>
        public struct DPModifierStruct
        {
            public int DOLDP;
            public int VOLDP;
            public int PPUDP;
            public DPModifierStruct(int d, int v, int p)
            {
                DOLDP = d;
                VOLDP = v;
                PPUDP = p;
            }
        }
        /// <summary>
        /// Tells StoreDPFromConfig which of the three struct fields to write.
        /// </summary>
        public enum DPType { DOL, VOL, PPU };
        /// <summary>
        /// Only the refresh loop stops, and only after its current ten-second sleep ends.
        /// </summary>
        public void StopControl()
        {
            enableRefreshThread = false;
        }

        private void startRefreshThread()
        {
            // The flag is set before Start, because DoProcess checks it first and would exit at
            // once if it were still false.
            refreshThread = new Thread(DoProcess);
            enableRefreshThread = true;
            refreshThread.Start();
        }

        private void startScheduledPriceChangeThread()
        {
            // Same order as the refresh thread: the loop flag is raised before the thread starts.
            scheduledPriceChangeThread = new Thread(ScheduledPriceChangesProcess);
            enablescheduledPriceChange = true;
            scheduledPriceChangeThread.Start();
        }

         /// <summary>
         /// Every three seconds, opens PriceChanges.db, moves all queued items into the
         /// pricechanges collection, then loads those with effectivetime at or before now. Due
         /// changes are applied in time order, so later changes to the same grade overwrite earlier
         /// ones. A row is deleted only when SetPrice returns true, and rows that fail stay in the
         /// database.
         /// </summary>
         private void ScheduledPriceChangesProcess()
        {
            while (enablescheduledPriceChange)
            {
                try
                {
                    using (var db = new LiteDB.LiteDatabase("PriceChanges.db"))
                    {
                        var pcCol = db.GetCollection<ScheduledPriceChange>("pricechanges");
                        while (scheduledPriceChanges.Count > 0)
                        {
                            ScheduledPriceChange pc = scheduledPriceChanges.Dequeue();
                            pcCol.Insert(pc);
                        }
                        List<ScheduledPriceChange> schedpcs = pcCol.Query().OrderBy(x => x.effectivetime).Where(x => x.effectivetime <= DateTime.Now).ToList();
                        foreach(ScheduledPriceChange spc in schedpcs)
                        {
                            // Uses the first character of productno as the grade and fuelmode as
                            // the tier, so "1" sets the cash price. Tier level 0 is always used.
                            if(SetPrice(spc.productno[0], spc.price, General.parseint(spc.fuelmode),0))
                            {
                                bool deleted = pcCol.Delete(spc.ID);
                            }
                        }
                    }
                }
                catch (Exception eX)
                {
                    General.WriteConsole(eX.Message + eX.StackTrace);
                }
                // The sleep is outside the try, so the loop keeps its three-second pace after an
                // error.
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Writes first and then sleeps, so files are saved right after startup and then every ten
        /// seconds until StopControl clears the flag.
        /// </summary>
        private void DoProcess()
        {
            while (enableRefreshThread)
            {
                StoreDispenserFiles();
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Builds a fresh XML document for each dispenser and saves it as D##.disp, after copying
        /// the old file to .prev. Any exception ends the pass for the remaining dispensers and is
        /// logged. The next pass starts over.
        /// </summary>
        private void StoreDispenserFiles()
        {
            try
            {
                foreach (GeneralDispenser gd in GeneralDispensers)
                {
                    XmlDocument newDisp = new XmlDocument();
                    XmlNode node = newDisp.CreateElement("Dispenser");
                    XmlNode mainNode = newDisp.CreateElement("DollarDecimals");
                    mainNode.InnerText = gd.amountdecimals.ToString();
                    node.AppendChild(mainNode);
                    mainNode = newDisp.CreateElement("VolumeDecimals");
                    mainNode.InnerText = gd.volumedecimals.ToString();
                    node.AppendChild(mainNode);
                    mainNode = newDisp.CreateElement("PriceDecimals");
                    mainNode.InnerText = gd.pricedecimals.ToString();
                    node.AppendChild(mainNode);
                    mainNode = newDisp.CreateElement("SlowDown");
                    mainNode.InnerText = gd.slowdown.ToString();
                    node.AppendChild(mainNode);
                    mainNode = newDisp.CreateElement("LastUpdate");
                    mainNode.InnerText = DateTime.Now.ToString("o");
                    node.AppendChild(mainNode);
                    mainNode = newDisp.CreateElement("CurrentHose");
                    // CurrentHose and Status are always written as fixed zero values, not the
                    // dispenser's live state, so those fields reload as zero.
                    mainNode.InnerText = "0";
                    node.AppendChild(mainNode);
                    mainNode = newDisp.CreateElement("Status");
                    mainNode.InnerText = "0000";
                    node.AppendChild(mainNode);
                    // Writes General.MAX_HOSES hose entries with 1-based HoseID values, which
                    // AddDispenser turns back into array indices.
                    for (int i = 0; i < General.MAX_HOSES; i++)
                    {
                        XmlElement newHose = newDisp.CreateElement("Hose");
                        mainNode = newDisp.CreateElement("HoseID");
                        mainNode.InnerText = (i + 1).ToString();
                        newHose.AppendChild(mainNode);
                        mainNode = newDisp.CreateElement("PPU1");
                        mainNode.InnerText = gd.creditprices[i].ToString();
                        newHose.AppendChild(mainNode);
                        mainNode = newDisp.CreateElement("PPU2");
                        mainNode.InnerText = gd.cashprices[i].ToString();
                        newHose.AppendChild(mainNode);
                        mainNode = newDisp.CreateElement("Blend");
                        mainNode.InnerText = gd.blend[i].ToString();
                        newHose.AppendChild(mainNode);
                        mainNode = newDisp.CreateElement("TotalVolume");
                        mainNode.InnerText = gd.volumetotal[i].ToString();
                        newHose.AppendChild(mainNode);
                        mainNode = newDisp.CreateElement("Tier1Dollar");
                        mainNode.InnerText = gd.credittotal[i].ToString();
                        newHose.AppendChild(mainNode);
                        mainNode = newDisp.CreateElement("Tier2Dollar");
                        mainNode.InnerText = gd.cashtotal[i].ToString();
                        newHose.AppendChild(mainNode);
                        mainNode = newDisp.CreateElement("AssignedGrade");
                        mainNode.InnerText = gd.assignedgrades[i].ToString();
                        newHose.AppendChild(mainNode);
                        node.AppendChild(newHose);
                    }
                    newDisp.AppendChild(node);
                    try
                    {
                        // File.Copy without overwrite throws when the target exists, so the old
                        // .prev is deleted first. On the first write there is no .disp yet, so the
                        // Copy throws, the empty catch swallows it and the save still happens.
                        if (File.Exists("D" + gd.dispenserid.ToString("00") + ".disp.prev"))
                        {
                            File.Delete("D" + gd.dispenserid.ToString("00") + ".disp.prev");
                        }
                        File.Copy("D" + gd.dispenserid.ToString("00") + ".disp", "D" + gd.dispenserid.ToString("00") + ".disp.prev");
                    }
                    catch { }
                    // The save runs after the backup, so .prev always holds the previous write,
                    // which the loader uses when the new file cannot be parsed.
                    newDisp.Save("D" + gd.dispenserid.ToString("00") + ".disp");
                }
            }
            catch (Exception eX)
            {
                General.WriteConsole(eX.Message + eX.StackTrace);
            }
        }

        /// <summary>
        /// Passes the dispenser to every channel in Program.IFSFPOSChannels in list order. An
        /// exception from one channel stops the calls to the rest.
        /// </summary>
        public void IFSF_SendFPStateChange(GeneralDispenser d)
        {
            foreach (IFSFPOSChannel posChannel in Program.IFSFPOSChannels)
            {
                posChannel.SendFPStateChange(d);
            }
        }
        /// <summary>
        /// Same broadcast pattern, sending the current fuelling status to each POS channel.
        /// </summary>
        public void IFSF_SendCurrentFuellingStatus(GeneralDispenser d)
        {
            foreach (IFSFPOSChannel posChannel in Program.IFSFPOSChannels)
            {
                posChannel.SendCurrentFuellingStatus(d);
            }
        }
        /// <summary>
        /// Same broadcast pattern, sending the fuel sale transaction to each POS channel.
        /// </summary>
        public void IFSF_SendFuelSaleTrx(GeneralDispenser d)
        {
            foreach (IFSFPOSChannel posChannel in Program.IFSFPOSChannels)
            {
                posChannel.SendFuelSaleTrx(d);
            }
        }
    }
}
