/*
 * Reads ATG channel definitions from an XML configuration and forwards tank report requests to the
 * channels it built. The constructor stores the document and parses it at once, so channels exist
 * before any report call. Parsed channels go into a static list shared by every instance, so
 * constructing a second manager appends to the same list. The three report methods each consult
 * only the first channel in that list. They pass the caller's id token through, so a report
 * started with one token can be polled and then fetched with it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Xml;

namespace TelroLia
{
    //*****************************************************************************
    //*****************************************************************************

    public class ATGManager
    {
        //*********************************************************************
        //*********************************************************************

        XmlDocument configuration = null;

        //*****************************************************************************
        //*****************************************************************************

        static List<ATGChannel> ATGChannels = new List<ATGChannel>();

        //*****************************************************************************
        //*****************************************************************************

        public ATGManager(XmlDocument configuration)
        {
            // Must be assigned before LoadDefinedChannels runs, since parsing reads this field.
            this.configuration = configuration;

            LoadDefinedChannels();
        }

        //*****************************************************************************
        //*****************************************************************************

        void LoadDefinedChannels()
        {
            // Exceptions not handled by the inner serial handler land in the empty catch below,
            // which stops every remaining entry from loading. For example, an ATG node lacking
            // CommType or Protocol makes the indexer return null, and the InnerText access throws.
            try
            {
                // Loop thru the config xml and build the channels that have been added...

                foreach (XmlNode node1 in configuration)
                {
                    // Names are trimmed and upper-cased, so "config" or "Config" also match; only
                    // the document's top-level nodes are examined.
                    if (node1.Name.Trim().ToUpper() == "CONFIG")
                    {
                        foreach (XmlNode node2 in node1.ChildNodes)
                        {
                            if (node2.Name.Trim().ToUpper() == "ATG")
                            {
                                string commtype = node2["CommType"].InnerText.Trim().ToUpper();

                                string protocol = node2["Protocol"].InnerText.Trim().ToUpper();
                                //"VR350" is the default 
                                General.ATGProtocols prot = General.ATGProtocols.VR350;
                                // Matching uses the upper-cased text; any unlisted value,
                                // including an empty one, keeps the VR350 default set above.
                                switch (protocol)
                                {
                                    case "VR350":
                                    case "TLS350":
                                    case "350":
                                        prot = General.ATGProtocols.VR350;
                                        break;
                                    case "VR250":
                                    case "TLS250":
                                    case "250":
                                        prot = General.ATGProtocols.VR250;
                                        break;
                                    case "INCON":               // We dont support Incon at this time...
                                        prot = General.ATGProtocols.INCON;
                                        break;
                                }
                                
                                // Serial or Ethernet format...

                                if (commtype == "SERIAL")
                                {
                                    // These defaults apply when an element is absent: 1200 baud,
                                    // even parity, 7 data bits, 1 stop bit.
                                    string port;
                                    int baud = 1200;
                                    char parity = 'E';
                                    int databits = 7;
                                    int stopbits = 1;

                                    // Port is required. A missing Port, an empty Parity text or an
                                    // exception from parsing throws here, and the continue skips
                                    // only this ATG entry.
                                    try
                                    {
                                        port = node2["Port"].InnerText;

                                        if (node2["Baud"] != null)
                                            baud = General.parseint(node2["Baud"].InnerText.Trim());
                                        // Only the first character is kept, so "Even" becomes 'E'.
                                        if (node2["Parity"] != null)
                                            parity = node2["Parity"].InnerText.Trim()[0];
                                        if (node2["DataBits"] != null)
                                            databits = General.parseint(node2["DataBits"].InnerText.Trim());
                                        if (node2["StopBits"] != null)
                                            stopbits = General.parseint(node2["StopBits"].InnerText.Trim());
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }

                                    ATGChannel channel = new ATGChannel(port, baud, parity, databits, stopbits, prot);

                                    ATGChannels.Add(channel);
                                    Console.WriteLine("ATG (Serial): port=" + port + " Protocol=" + protocol);
                                    // Each loaded channel is also appended, with a timestamp, to
                                    // FDS.txt in the current working directory.
                                    System.IO.File.AppendAllText("FDS.txt", "ATG (Serial): port=" + port + " Protocol=" + protocol + " " + DateTime.Now.ToString() + Environment.NewLine);
                                }
                                else if (commtype == "ETHERNET")
                                {
                                    // The address is upper-cased like the other values; a CommType
                                    // other than SERIAL or ETHERNET creates no channel.
                                    string ipaddress = node2["IPAddress"].InnerText.Trim().ToUpper();

                                    ATGChannel channel = new ATGChannel(ipaddress, prot);

                                    ATGChannels.Add(channel);
                                    Console.WriteLine("ATG (Ethernet): IP=" + ipaddress + " Protocol=" + protocol);
                                    System.IO.File.AppendAllText("FDS.txt", "ATG (Ethernet): IP=" + ipaddress + " Protocol=" + protocol + " " + DateTime.Now.ToString() + Environment.NewLine);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        //*****************************************************************************
        //*****************************************************************************

        public int StartReport(int TankNum, uint id_token)
        {
            // Returns the first channel's result immediately, so later channels are never asked;
            // with an empty list the result is 0.
            foreach (ATGChannel channel in ATGChannels)
            {
                return channel.ATGStartReport(TankNum, id_token);
            }

            return 0;
        }

        //*****************************************************************************
        //*****************************************************************************

        public int GetReportStatus(uint id_token)
        {
            // Follows the same first-channel rule as StartReport; 0 comes back when no channel is
            // loaded.
            foreach (ATGChannel channel in ATGChannels)
            {
                return channel.ATGReportStatus(id_token);
            }

            return 0;
        }

        //*****************************************************************************
        //*****************************************************************************

        public ATGChannel.ATG_report_struct GetReport(uint id_token)
        {
            // Starts as a default structure, which the caller receives unchanged when no channel
            // exists.
            ATGChannel.ATG_report_struct report = new ATGChannel.ATG_report_struct();

            foreach (ATGChannel channel in ATGChannels)
            {
                // The channel fills the structure through the ref parameter; break limits this to
                // the first channel.
                channel.ATGGetReport(ref report, id_token);
                break;
            }

            return report;
        }

        //*****************************************************************************
        //*****************************************************************************
    }
}
