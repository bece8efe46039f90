/*
 * Builds price sign channels from an XML configuration and routes per-channel price and display
 * requests to them by channel ID. The constructor keeps the document and immediately scans it, so
 * PSChannels is filled before any lookup method runs. ReturnPriceData, StorePrices and
 * SetDisplayControl each walk PSChannels in order and act on the first channel whose ID matches.
 * When two channels share an ID, only the earlier one is ever reached.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace TelroLia
{
    public class GeneralPriceSignManager
    {
        /// <summary>
        /// Fixes the length of the Price array in every PriceSignDataStruct built with its
        /// constructor.
        /// </summary>
        public const int MAX_PS_PRICES = 10;
        public System.Xml.XmlDocument configuration;
        public List<PriceSignChannel> PSChannels = new List<PriceSignChannel>(); //The price sign channels defined in the configuration.
        /// <summary>
        /// Loading runs here, so a channel added to the document later is not picked up without a
        /// new manager.
        /// </summary>
        public GeneralPriceSignManager(System.Xml.XmlDocument configuration)
        {
            this.configuration = configuration;
            LoadDefinedChannels();
        }


        /// <summary>
        /// Only PRICESIGN elements directly under a top-level CONFIG element are read. Element
        /// names are trimmed and compared in upper case, so "PriceSign" and "pricesign" both match.
        /// An exception outside the inner handlers ends the scan but keeps channels already added.
        /// </summary>
        private void LoadDefinedChannels()
        {
            try
            {
                foreach (XmlNode node in configuration)
                {
                    if (node.Name.Trim().ToUpper() == "CONFIG")
                    {
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            if (child.Name.Trim().ToUpper() == "PRICESIGN")
                            {
                                int channelID = 0;
                                String port = "";
                                String protocol = "";

                                // If ChannelID, Port or Protocol is absent, the indexer returns
                                // null and InnerText throws, so that node is skipped without a
                                // channel.
                                try
                                {
                                    channelID = General.parseint(child["ChannelID"].InnerText.Trim());
                                    port = child["Port"].InnerText; // this part reads the xml for port information 
                                    protocol = child["Protocol"].InnerText.Trim().ToUpper(); // this part reads the xml for the sign protocol

                                }
                                catch (Exception)
                                {
                                    continue;
                                }

                                // The protocol text is already upper case, so "Skyline" in the XML
                                // matches "SKYLINE".
                                General.SignProtocols pscProtocol = General.SignProtocols.DAKTRONICS;
                                switch (protocol)
                                {
                                    case "DAKTRONICS":
                                        pscProtocol = General.SignProtocols.DAKTRONICS;
                                        break;

                                    case "EVERBRITE":
                                        pscProtocol = General.SignProtocols.EVERBRITE;
                                        break;

                                    case "SKYLINE":
                                        pscProtocol = General.SignProtocols.SKYLINE;
                                        break;

                                    case "BEVER":
                                        pscProtocol = General.SignProtocols.BEVER;
                                        break;

                                    case "NUMERITEX":
                                        pscProtocol = General.SignProtocols.NUMERITEX;
                                        break;
                                    // Inside the foreach, continue skips to the next node, so an
                                    // unrecognised protocol adds no channel and writes no log
                                    // line.
                                    default:
                                        continue;

                                }

                                PriceSignChannel newSerialChannel = new PriceSignChannel(channelID, port, pscProtocol);

                                PSChannels.Add(newSerialChannel); // adds the serial channel to the list with the port number we listed for it. 

                                Console.WriteLine("PriceSign (Serial): port=" + port + " Protocol=" + protocol); //displays on the console the port and the protocol connected
                                // Failures writing the log file are ignored so they cannot stop
                                // channel loading.
                                try { File.AppendAllText("FDS.txt", "PriceSign (Serial): port=" + port + " Protocol=" + protocol + " " + DateTime.Now.ToString() + Environment.NewLine); } catch (Exception) { }
                            }
                        }
                    }
                }
            }




            catch (Exception e)
            {
                General.WriteConsole("Carwash LoadDefinedChannels: " + e.Message + e.StackTrace);
            }
        }
        /// <summary>
        /// Holds a channel's status and prices as plain ints rather than the enums below.
        /// </summary>
        public struct PriceSignDataStruct
        {
            public int COMStatus;

            public int PriceStatus;

            public int DimMode;

            public int Intensity;

            public int SetIntensity;

            public int SetMode;

            public int[] Price;

            /// <summary>
            /// The defaults line up with the enums: COMStatus 2 is PS_COMM_DOWN, DimMode 1 is
            /// PS_MANUAL and PriceStatus 0 is PS_PRICE_NOT_SENT. The parameter j is not read.
            /// </summary>
            public PriceSignDataStruct(int j)
            {
                this.COMStatus = 2;

                this.PriceStatus = 0;

                this.DimMode = 1;

                this.Intensity = 0;

                this.SetIntensity = 0;

                this.SetMode = 0;

                this.Price = new int[MAX_PS_PRICES];

                for (int x = 0; x < MAX_PS_PRICES; x++)
                    this.Price[x] = 0;
            }
        }

        public enum PriceSignCommStatus
        {
            PS_COMM_OK = 1,
            PS_COMM_DOWN
        }

        public enum PriceSignDimMode
        {
            PS_MANUAL = 1,
            PS_AUTOMATIC,
            PS_NOT_APPLICABLE
        }

        public enum PriceSignPriceStatus
        {
            PS_PRICE_NOT_SENT = 0,
            PS_PRICE_CURRENT,
            PS_PRICE_CHANGE_IN_PROGRESS,
            PS_PRICE_CHANGE_FAILURE
        }

        /// <summary>
        /// The result is a copy of the struct, but Price is an array, so it refers to the same
        /// array as the original.
        /// </summary>
        public GeneralPriceSignManager.PriceSignDataStruct ReturnPriceData(int channelID) // function to return price data for the given channel ID 
        {
            foreach( PriceSignChannel psc in PSChannels)
            {
                if (psc.channelid == channelID)
                    return psc.ReturnPriceData();

            }
            // With no match, every int field is 0 and Price is null, unlike the constructor's
            // defaults, so callers must check Price before indexing it.
            return default(GeneralPriceSignManager.PriceSignDataStruct);
             
             
        }

        /// <summary>
        /// An unknown channel ID is ignored silently, with no return value to report it.
        /// </summary>
        public void StorePrices(int channelID, int[] prices)
        {
            foreach(PriceSignChannel psc in PSChannels)
            {
                if (psc.channelid == channelID)
                {
                    psc.StorePrices(prices);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns 0 once the first matching channel has been given the settings, or -1 if no
        /// channel has that ID.
        /// </summary>
        public int SetDisplayControl(int channelID, int intensity, int mode)
        {
            foreach(PriceSignChannel psc in PSChannels)
            {
                if( psc.channelid == channelID)
                {
                    psc.SetDisplayControl(intensity, mode);
                    return 0;
                }
            }

            return -1;
        }
    }
}
