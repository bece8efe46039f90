/*
 * Builds a list of car wash channels from an XML configuration and routes status, start and data
 * requests to the channel with a matching ID. The constructor scans CONFIG elements for CW
 * children and maps each Protocol, plus the Model for UNITEC, to a protocol enum value. It creates
 * one channel per accepted entry. Entries lacking a required element or naming an unknown protocol
 * or model are skipped. Each request method walks CWChannels in order and passes a command code to
 * the matching channel's CarWashInterfaceSection.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace TelroLia
{
   public class GeneralCWManager
   {
       /// <summary>
       /// Filled only by the constructor. Lookups match on channelid, and duplicate IDs are not
       /// rejected.
       /// </summary>
       public List<CarWashChannel> CWChannels = new List<CarWashChannel>();
       public XmlDocument configuration;

       public GeneralCWManager(XmlDocument configuration)
       {
           this.configuration = configuration;
           // Loading runs here, so channels exist as soon as the manager is built.
           LoadDefinedChannels();
       }
       private void LoadDefinedChannels()
       {
           try
           {
               // Enumerating the XmlDocument visits only its top-level nodes, so CONFIG must sit
               // at that level. Names are trimmed and uppercased first, so "config" also matches.
               foreach (XmlNode node in configuration)
               {
                   if (node.Name.Trim().ToUpper() == "CONFIG")
                   {
                       foreach (XmlNode child in node.ChildNodes)
                       {
                           if (child.Name.Trim().ToUpper() == "CW")
                           {
                               int channelid =  0;
                               string port = "";
                               string protocol = "";
                               string model = "";

                               // ChannelID, Port and Protocol are required, and Model is optional.
                               // A missing required element makes the indexer return null, and the
                               // resulting exception skips only this CW entry.
                               try
                               {
                                   channelid = General.parseint(child["ChannelID"].InnerText.Trim());
                                   port = child["Port"].InnerText;
                                   protocol = child["Protocol"].InnerText.Trim().ToUpper();
                                   if (child["Model"] != null)
                                       model = child["Model"].InnerText.Trim().ToUpper();
                               }
                               catch (Exception)
                               {
                                   continue;
                               }

                               General.CarWashProtocols cartype = General.CarWashProtocols.RYKO;
                               // For example, Protocol "Unitec" with Model "ce3000" yields
                               // UNITECE3000, the same as Protocol "UNITECE3000" alone. With the
                               // combined form, model keeps whatever the optional element held.
                               switch (protocol)
                               {
                                   case "RYKO":
                                       cartype = General.CarWashProtocols.RYKO;
                                       break;
                                   case "UNITEC":
                                       switch(model)
                                       {
                                           case "POS4000":
                                               cartype = General.CarWashProtocols.UNITECPOS4000;
                                               break;
                                           case "CE3000":
                                               cartype = General.CarWashProtocols.UNITECE3000;
                                               break;
                                           case "CE4000":
                                               cartype = General.CarWashProtocols.UNITECE4000;
                                               break;
                                           case "ENTERLINK":
                                               cartype = General.CarWashProtocols.UNITECENTERLINK;
                                               break;
                                           default:
                                               // This continue applies to the enclosing foreach, so
                                               // a UNITEC entry with an unrecognized or absent
                                               // model is dropped, not created as RYKO.
                                               continue;
                                       }
                                       break;
                                   case "UNITECPOS4000":
                                       cartype = General.CarWashProtocols.UNITECPOS4000;
                                       break;
                                   case "UNITECE3000":
                                       cartype = General.CarWashProtocols.UNITECE3000;
                                       break;
                                   case "UNITECE4000":
                                       cartype = General.CarWashProtocols.UNITECE4000;
                                       break;
                                   case "UNITECENTERLINK":
                                       cartype = General.CarWashProtocols.UNITECENTERLINK;
                                       break;
                                   default:
                                       continue;
                               }

                               CarWashChannel wash = new CarWashChannel(channelid, port, cartype, model);
                               CWChannels.Add(wash);
                               Console.WriteLine("CarWash (Serial): port=" + port + " Protocol=" + protocol);
                               // Appends one line per loaded channel to FDS.txt in the current
                               // working directory.
                               System.IO.File.AppendAllText("FDS.txt", "CarWash (Serial): port=" + port + " Protocol=" + protocol + " " + DateTime.Now.ToString() + Environment.NewLine);
                           }
                       }
                   }
               }
           }
           catch (Exception e)
           {
               // Any failure outside the per-entry try ends loading here, and channels already
               // added are kept.
               General.WriteConsole("Carwash LoadDefinedChannels: " + e.Message + e.StackTrace);
           }
       }

       public GeneralCarwashCommand.CarWashDataStruct GetCWStatus(int channelid)
       {
           // If no channel matches, this freshly built value is returned unchanged.
           GeneralCarwashCommand.CarWashDataStruct ptr = new GeneralCarwashCommand.CarWashDataStruct(0);

           foreach (CarWashChannel wash in CWChannels)
           {
               // There is no break, so every channel sharing the ID is queried in turn and ptr
               // ends up holding what the last one wrote.
               if (wash.channelid == channelid)
               {
                   wash.CarWashInterfaceSection(GeneralCarwashCommand.CW_GET_STATUS, ref ptr);
               }
           }
           return ptr;
       }

       public int GetOperatorStatus(int channelid)
       {
           GeneralCarwashCommand.CarWashDataStruct ptr = new GeneralCarwashCommand.CarWashDataStruct(0);

           foreach (CarWashChannel wash in CWChannels)
           {
               if (wash.channelid == channelid)
               {
                   // Only the first matching channel is asked, and its interface return value is
                   // passed straight back.
                   return (wash.CarWashInterfaceSection(GeneralCarwashCommand.CW_GET_IO_STATUS, ref ptr));
               }
           }
           // An unknown channel ID reports as idle instead of failing.
           return GeneralCarwashCommand.CW_IO_IDLE;
       }

       public bool RequestData(int channelid, GeneralCarwashCommand.CarWashDataStruct ptr)
       {
           foreach (CarWashChannel wash in CWChannels)
           {
               if (wash.channelid == channelid)
               {
                   wash.CarWashInterfaceSection(GeneralCarwashCommand.CW_START_COMMAND, ref ptr);
                   // True means only that a matching channel was sent the start command, whatever
                   // the interface returned.
                   return true;
               }
           }
           return false;
       }

       public int GetReturnData(int channelid, ref GeneralCarwashCommand.CarWashDataStruct ptr)
       {
           foreach (CarWashChannel wash in CWChannels)
           {
               if (wash.channelid == channelid)
               {
                   wash.CarWashInterfaceSection(GeneralCarwashCommand.CW_RETURN_DATA, ref ptr);
                   // The count is the length of ReportData up to the first zero. For example, {5,
                   // 7, 0, 9} gives 2, and an array with no zero gives its full length.
                   for (int i = 0; i < ptr.ReportData.Length; i++)
                   {
                       if (ptr.ReportData[i] == 0)
                           return i;
                   }
                   return ptr.ReportData.Length;
               }
           }
           // Zero is also the result when no channel has this ID, and in that case ptr is left
           // untouched.
           return 0;
       }

   }
}
