/*
 * Keeps the terminal's EMV application data and public keys in shared static lists, saves them to
 * XML files and reloads them, and builds Conexxus terminal command messages. Store and clear calls
 * change the loaded lists under EMVAppDataLock and set NewEMVDataReceivedFromPOS when anything
 * changes. SaveAppDataAndPubKeys writes EMVData.xml and clears that flag, while
 * LoadAppDataAndPubKeys rebuilds the lists from that file only while IsLoadingEMVFile is set or
 * when forced. A second pair of methods does the same for the sent lists and transaction amount in
 * EMVDataSent.xml. The file methods take EMVSaveFileLock before EMVAppDataLock, and the store
 * calls wait for a pending load to finish. The command helpers nest a command element inside a
 * TerminalCommand envelope and hand it to SendMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Threading;
using System.Management;
using Newtonsoft.Json;

namespace TelroLia
{
    public partial class ConexxusChannel
    {
        //*******************************External Data Management Methods

        //Only to be used when this terminal is updating the app data
        // an existing LoadedAppData record for all Terminals (ReaderID 0) that matches Ptr keeps Ptr from being added
        // an existing record for the same Terminal and Rid is kept if it matches, otherwise it is replaced by Ptr
        public static bool StoreEMVAppData(EMVApplicationData Ptr)
        {
            while (IsLoadingEMVFile) Thread.Sleep(10); //makes sure that any access attempts are blocked before completing the save

            // Taken only after any load has finished, so the scan below never sees a list being
            // rebuilt; each exit path below releases it exactly once.
            EMVAppDataLock.WaitOne();
            try
            {
                bool found = false;
                for (int i = 0; i < LoadedAppData.Count; i++)
                {
                    EMVApplicationData eAD = LoadedAppData[i];
                    // A record stored for reader 0 applies to every terminal, so a matching one
                    // makes Ptr redundant whatever Ptr's own ReaderID is.
                    if (eAD.ReaderID == 0 && Ptr.Matches(eAD))
                    {
                        found = true;  //since ReaderID is 0 any existing record by that name can grab us out early
                        break;
                    }

                    // Only the first record with the same ReaderID and Rid is examined, because
                    // the loop breaks in both branches. Example: an entry for reader 2 with the
                    // same Rid but different fields is removed, and Ptr is then appended at the
                    // end of the list rather than put back in the old position.
                    if (Ptr.ReaderID == eAD.ReaderID)
                        if (Ptr.Rid == eAD.Rid)
                            if (Ptr.Matches(eAD))
                            {
                                found = true;    //if the app entry is a perfect match, no need to overwrite
                                break;
                            }
                            else
                            {
                                LoadedAppData.RemoveAt(i);  //since ReaderID is not 0 we have to overwrite as needed
                                break;
                            }
                }

                // Reached both when nothing matched and after a replacement removal, so the flag
                // is raised for any new or changed record but not for an exact duplicate.
                if (!found)
                {
                    LoadedAppData.Add(Ptr);
                    NewEMVDataReceivedFromPOS = true;
                }
            }
            catch (Exception e)
            {
                // The lock is released here as well because the return skips the normal release
                // below.
                EMVAppDataLock.Release();
                return false;
            }

            EMVAppDataLock.Release();

            return true;
        }

        //Only to be used when this terminal is updating the pub keys
        public static bool StoreEMVPublicKey(EMVApplicationData Ptr)
        {
            while (IsLoadingEMVFile) Thread.Sleep(10); //makes sure that any access attempts are blocked before completing the save


            // Unlike application data, keys are never replaced. A key matching one stored for
            // reader 0 or for the same reader is dropped, and any other key is appended, so
            // several keys can share a Rid and reader.
            EMVAppDataLock.WaitOne();
            try
            {
                bool found = false;
                for (int i = 0; i < LoadedPubKeys.Count; i++)
                {
                    EMVApplicationData pK = LoadedPubKeys[i];
                    if ((pK.ReaderID == 0 || pK.ReaderID == Ptr.ReaderID) && Ptr.Matches(pK))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    LoadedPubKeys.Add(Ptr);
                    NewEMVDataReceivedFromPOS = true;
                }

            }
            catch (Exception e)
            {
                EMVAppDataLock.Release();
                return false;
            }


            EMVAppDataLock.Release();

            return true;
        }


        public static bool ClearAppDataList()
        {
            // Refused while any terminal is still sending application data, so a transfer in
            // progress is not emptied partway; the caller gets false and the list is untouched.
            if (TerminalsSendingAppData > 0) return false;

            EMVAppDataLock.WaitOne();

            // The flag is raised only when there was something to remove, so clearing an already
            // empty list does not force a later save.
            if (LoadedAppData.Count > 0) NewEMVDataReceivedFromPOS = true;
            LoadedAppData.Clear();

            EMVAppDataLock.Release();

            return true;
        }

        public static bool ClearPubKeyList()
        {
            // Same rule as ClearAppDataList, but gated on terminals that are sending public keys.
            if (TerminalsSendingPubKeys > 0) return false;
            EMVAppDataLock.WaitOne();

            if (LoadedPubKeys.Count > 0) NewEMVDataReceivedFromPOS = true;
            LoadedPubKeys.Clear();

            EMVAppDataLock.Release();

            return true;
        }

        /// <summary>
        /// Filters the passed list, which need not be one of the loaded lists, by Rid while
        /// ignoring case, all under EMVAppDataLock. Example: Rid "ab12" matches an entry holding
        /// "AB12".
        /// </summary>
        private List<EMVApplicationData> GetEMVAppDataByRID(List<EMVApplicationData> Ptr, string Rid)
        {
            EMVAppDataLock.WaitOne();

            List<EMVApplicationData> rList = new List<EMVApplicationData>();

            // If an entry or the argument has a null Rid, ToUpper throws; the scan stops there and
            // the matches collected so far are returned.
            try
            {
                foreach (EMVApplicationData eD in Ptr)
                    if (eD.Rid.ToUpper() == Rid.ToUpper()) rList.Add(eD);
            }
            catch (Exception e)
            { }

            EMVAppDataLock.Release();

            return rList;
        }

        /// <summary>
        /// Returns entries whose ReaderID equals Readerid exactly; entries stored for reader 0 are
        /// not included unless Readerid is 0.
        /// </summary>
        private List<EMVApplicationData> GetEMVAppDataByReaderID(List<EMVApplicationData> Ptr, int Readerid)
        {
            EMVAppDataLock.WaitOne();

            List<EMVApplicationData> rList = new List<EMVApplicationData>();

            try
            {
                foreach (EMVApplicationData eD in Ptr)
                    if (eD.ReaderID == Readerid) rList.Add(eD);
            }
            catch (Exception e)
            { }

            EMVAppDataLock.Release();

            return rList;
        }

        /// <summary>
        /// Builds the distinct Rid values in first-seen order with a case-sensitive comparison.
        /// Example: Rids AB, ab, AB give the list AB, ab. The inner scan makes the work quadratic
        /// in the list size.
        /// </summary>
        private List<String> GetRidList(List<EMVApplicationData> Ptr)
        {
            EMVAppDataLock.WaitOne();

            List<String> rList = new List<String>();

            try
            {
                foreach (EMVApplicationData eD in Ptr)
                {
                    bool found = false;
                    foreach (String str in rList)
                        if (eD.Rid == str)
                        {
                            found = true;
                            break;
                        }
                    if (!found) rList.Add(eD.Rid);
                }
            }
            catch (Exception e)
            { }

            EMVAppDataLock.Release();

            return rList;
        }

        public static bool SaveAppDataAndPubKeys()
        {
            // Both file methods take EMVSaveFileLock before EMVAppDataLock, the same order
            // LoadAppDataAndPubKeys uses, so a save and a load cannot each hold one lock while
            // waiting for the other.
            EMVSaveFileLock.WaitOne();
            EMVAppDataLock.WaitOne();   //the lists are not changed while they are written
            IsSavingEMVFile = true;
            XmlWriter outputFile = null;

            try
            {
                // A relative path, so the file lands in the process's current working directory;
                // LoadAppDataAndPubKeys reads the same name.
                string savePath = @"EMVData.xml";

                XmlWriterSettings xmlSettings = new XmlWriterSettings();

                xmlSettings.Indent = true;
                // With the declaration omitted, WriteStartDocument emits no XML declaration and
                // the file starts directly at the EMV element.
                xmlSettings.OmitXmlDeclaration = true;
                xmlSettings.NewLineOnAttributes = false; 

                outputFile = XmlWriter.Create(savePath, xmlSettings);

                //create the root elements
                outputFile.WriteStartDocument();
                outputFile.WriteStartElement("EMV");


                // Application entries are written before public keys, but the loader dispatches on
                // element name, so the order of the two groups does not matter when reading back.
                foreach (EMVApplicationData eAD in LoadedAppData)
                {
                    outputFile.WriteStartElement("APPLICATION_DATA");

                    outputFile.WriteElementString("ReaderID", eAD.ReaderID.ToString());
                    outputFile.WriteElementString("Rid", eAD.Rid);
                    outputFile.WriteElementString("Name", eAD.Name);
                    outputFile.WriteElementString("Pix", eAD.Pix);
                    outputFile.WriteElementString("Version", eAD.Version);
                    outputFile.WriteElementString("TACDefault", eAD.TAC_Default);
                    outputFile.WriteElementString("TACDenial", eAD.TAC_Denial);
                    outputFile.WriteElementString("TACOnline", eAD.TAC_Online);
                    outputFile.WriteElementString("DDOL", eAD.DDOL);
                    outputFile.WriteElementString("TDOL", eAD.TDOL);
                    outputFile.WriteElementString("SelectionIndicator", eAD.SelectionIndicator);
                    outputFile.WriteElementString("FloorLimit", eAD.FloorLimit);
                    outputFile.WriteElementString("ThresholdValue", eAD.ThresholdValue);
                    outputFile.WriteElementString("TargetPercentage", eAD.TargetPercentage);
                    outputFile.WriteElementString("MaxPercentage", eAD.MaxPercentage);
                    outputFile.WriteElementString("TermCap", eAD.TermCap);
                    // Written as Y or N; GetApplicationDataFromNode treats only Y, in any case, as
                    // true.
                    if (eAD.PinBypass) outputFile.WriteElementString("PinBypass", "Y");
                    else outputFile.WriteElementString("PinBypass", "N");


                    outputFile.WriteEndElement(); //</APPLICATION_DATA> Element
                }

                foreach (EMVApplicationData eAD in LoadedPubKeys)
                {
                    outputFile.WriteStartElement("PUBLIC_KEYS");

                    outputFile.WriteElementString("ReaderID", eAD.ReaderID.ToString());
                    outputFile.WriteElementString("Rid", eAD.Rid);
                    outputFile.WriteElementString("SignAlgorithm", eAD.SignAlgorithm);
                    outputFile.WriteElementString("Exponent", eAD.Exponent);
                    outputFile.WriteElementString("Number", eAD.Number);
                    outputFile.WriteElementString("HashAlgorithm", eAD.HashAlgorithm);
                    outputFile.WriteElementString("HashValue", eAD.HashValue);
                    outputFile.WriteElementString("Modulus", eAD.Modulus);

                    outputFile.WriteEndElement(); //</PUBLIC_KEYS> Element
                }

                outputFile.WriteEndElement();   //</EMV>
                outputFile.WriteEndDocument();
                // Close flushes the buffered writer; until it runs, the file on disk may be
                // incomplete.
                outputFile.Close();             //Used to save the file
            }
            catch (Exception e)
            {
                // Close is attempted so the file handle is not held, and a failure there is
                // ignored so the locks are still released. A failed save leaves
                // NewEMVDataReceivedFromPOS set, so the data still counts as unsaved.
                try { if (outputFile != null) outputFile.Close(); } catch (Exception) { }
                IsSavingEMVFile = false;
                EMVAppDataLock.Release();
                EMVSaveFileLock.Release();
                return false;
            }

            // Cleared only after a complete write, marking the in-memory lists as matching the
            // file.
            NewEMVDataReceivedFromPOS = false;
            IsSavingEMVFile = false;
            EMVAppDataLock.Release();
            EMVSaveFileLock.Release();
            return true;
        }

        void LoadAppDataAndPubKeys(bool forcedReload = false)
        {
            EMVSaveFileLock.WaitOne();
            EMVAppDataLock.WaitOne();
            // Does nothing unless a load is pending or forcedReload is true; both locks are
            // released before returning so other callers are not blocked.
            if (!IsLoadingEMVFile && !forcedReload)
            {
                EMVSaveFileLock.Release();
                EMVAppDataLock.Release();
                return;
            }

            // The lists are emptied before the file is read, so a missing or unreadable file
            // leaves them empty rather than keeping earlier entries.
            LoadedAppData.Clear();
            LoadedPubKeys.Clear();

            try
            {
                string loadPath = @"EMVData.xml";
                // Returns null when the file does not exist or has no EMV root; a parse error is
                // thrown to the outer catch.
                XmlNode baseNode = GetBaseNodeFromFile(loadPath);
                if (baseNode != null)
                {
                    //Load Everything!
                    foreach (XmlNode eNode in baseNode)
                    {
                        // Element names are compared upper-cased, so the mixed-case names written
                        // by SaveAppDataAndPubKeys match.
                        if (eNode.Name.ToUpper() == "APPLICATION_DATA")
                        {
                            // A node that fails to parse, such as one with a non-numeric ReaderID,
                            // is skipped without stopping the rest of the file.
                            try
                            {
                                EMVApplicationData eAD = GetApplicationDataFromNode(eNode);
                                bool found = false;
                                for (int i = 0; i < LoadedAppData.Count; i++)
                                {
                                    EMVApplicationData eAD1 = LoadedAppData[i];
                                    // Entries are compared only when Rid and Pix both agree.
                                    // Example: two entries with the same Rid, Pix and ReaderID 2
                                    // leave only the later one, appended at the end, while a new
                                    // entry that exactly matches a reader-0 entry is not added.
                                    if (eAD1.Rid == eAD.Rid && eAD1.Pix == eAD.Pix)
                                    {
                                        if (eAD1.ReaderID == 0)
                                        {
                                            if (eAD1.Matches(eAD)) { found = true; break; } //if the app entry is a perfect match, no need to overwrite
                                        }
                                        else if(eAD1.ReaderID == eAD.ReaderID) //if ReaderID is not 0 we have to overwrite as needed
                                        {                                            
                                            LoadedAppData.RemoveAt(i);
                                            break;
                                        }
                                    }
                                }
                                
                                if (!found) LoadedAppData.Add(eAD);
                            }
                            catch (Exception e)
                            { }
                        }
                        
                        if (eNode.Name.ToUpper() == "PUBLIC_KEYS")
                        {
                            try
                            {
                                // Each key that parses is appended to LoadedPubKeys in file order.
                                EMVApplicationData ePK = GetPublicKeysFromNode(eNode);
                                for (int i = 0; i < LoadedPubKeys.Count; i++)
                                {
                                    EMVApplicationData ePK1 = LoadedPubKeys[i];
                                    if ((ePK1.ReaderID == 0 || ePK1.ReaderID == ePK.ReaderID) && ePK1.Matches(ePK)) break;
                                }

                                LoadedPubKeys.Add(ePK);

                            }
                            catch (Exception e) { }
                        }
                    }
                }
                else
                {
                    // No file means no stored data, so UseEMVAppDefaults is set; nothing here
                    // resets it.
                    UseEMVAppDefaults = true;
                }
            }
            catch (Exception e)
            { 
                // Any failure outside the per-node handlers, such as malformed XML that fails to
                // load, also selects the defaults, with the lists left empty.
                UseEMVAppDefaults = true; 
            }

            // Cleared on every path that gets past the early return, which lets any
            // StoreEMVAppData or StoreEMVPublicKey call spinning on it proceed.
            IsLoadingEMVFile = false;
            EMVAppDataLock.Release();
            EMVSaveFileLock.Release();
        }

        /// <summary>
        /// Reads each child element of a PUBLIC_KEYS node into a new record by its upper-cased
        /// name. Unknown elements are ignored, and absent ones leave the values the new instance
        /// holds. Convert.ToInt32 on a non-numeric ReaderID throws to the caller.
        /// </summary>
        EMVApplicationData GetPublicKeysFromNode(XmlNode eNode)
        {
            //Create the public key data
            EMVApplicationData PubKey = new EMVApplicationData();

            foreach (XmlNode ePK in eNode)
            {
                string attr = ePK.InnerText;
                switch (ePK.Name.ToUpper())
                {
                    case "READERID": PubKey.ReaderID = Convert.ToInt32(attr); break;
                    case "RID": PubKey.Rid = attr; break;
                    case "SIGNALGORITHM": PubKey.SignAlgorithm = attr; break;
                    case "EXPONENT": PubKey.Exponent = attr; break;
                    case "NUMBER": PubKey.Number = attr; break;
                    case "HASHALGORITHM": PubKey.HashAlgorithm = attr; break;
                    case "HASHVALUE": PubKey.HashValue = attr; break;
                    case "MODULUS": PubKey.Modulus = attr; break;
                    default: break;
                }
            }

            return PubKey;
        }

        /// <summary>
        /// Same pattern as GetPublicKeysFromNode, but for the application fields; the names match
        /// those written by the save methods, compared without case.
        /// </summary>
        EMVApplicationData GetApplicationDataFromNode(XmlNode eNode)
        {
            //Create the app data
            EMVApplicationData AppData = new EMVApplicationData();

            foreach (XmlNode eAD in eNode)
            {
                string attr = eAD.InnerText;
                switch (eAD.Name.ToUpper())
                {
                    case "READERID": AppData.ReaderID = Convert.ToInt32(attr); break;
                    case "RID": AppData.Rid = attr; break;
                    case "NAME": AppData.Name = attr; break;
                    case "PIX": AppData.Pix = attr; break;
                    case "VERSION": AppData.Version = attr; break;
                    case "TACDEFAULT": AppData.TAC_Default = attr; break;
                    case "TACDENIAL": AppData.TAC_Denial = attr; break;
                    case "TACONLINE": AppData.TAC_Online = attr; break;
                    case "DDOL": AppData.DDOL = attr; break;
                    case "TDOL": AppData.TDOL = attr; break;
                    case "SELECTIONINDICATOR": AppData.SelectionIndicator = attr; break;
                    case "FLOORLIMIT": AppData.FloorLimit = attr; break;
                    case "THRESHOLDVALUE": AppData.ThresholdValue = attr; break;
                    case "TARGETPERCENTAGE": AppData.TargetPercentage = attr; break;
                    case "MAXPERCENTAGE": AppData.MaxPercentage = attr; break;
                    case "TERMCAP": AppData.TermCap = attr; break;
                    case "PINBYPASS":
                        if (attr.ToUpper() == "Y") AppData.PinBypass = true;
                        else AppData.PinBypass = false;
                        break;
                    default: break;
                }
            }

            return AppData;
        }

        /// <summary>
        /// Fills SentApplicationData, SentPublicKeys and SentTxnAmt_Loaded from EMVDataSent.xml
        /// once; later calls return early unless isForced is true.
        /// </summary>
        void LoadSentAppDataAndPubKeys(bool isForced = false)
        {
            EMVSaveFileLock.WaitOne();
            EMVAppDataLock.WaitOne();
            if (HasLoadedSentEMVFile && !isForced)
            {
                EMVSaveFileLock.Release();
                EMVAppDataLock.Release();
                return;
            }

            // Cleared before reading, so a failed read leaves both sent lists empty.
            SentApplicationData.Clear();
            SentPublicKeys.Clear();

            try
            {
                string loadPath = @"EMVDataSent.xml";
                XmlNode baseNode = GetBaseNodeFromFile(loadPath);
                if (baseNode != null)
                {
                    //Load Everything!
                    foreach (XmlNode eNode in baseNode)
                    {
                        // Every application entry that parses is appended in file order.
                        if (eNode.Name.ToUpper() == "APPLICATION_DATA")
                        {
                            try
                            {
                                EMVApplicationData eAD = GetApplicationDataFromNode(eNode);
                                for (int i = 0; i < SentApplicationData.Count; i++)
                                {
                                    EMVApplicationData eAD1 = SentApplicationData[i];
                                    if (eAD1.Rid == eAD.Rid && eAD1.Pix == eAD.Pix && eAD1.ReaderID == eAD.ReaderID) break;
                                }

                                SentApplicationData.Add(eAD);
                            }
                            catch (Exception e)
                            { }
                        }

                        if (eNode.Name.ToUpper() == "PUBLIC_KEYS")
                        {
                            try
                            {
                                EMVApplicationData ePK = GetPublicKeysFromNode(eNode);
                                for (int i = 0; i < SentPublicKeys.Count; i++)
                                {
                                    EMVApplicationData ePK1 = SentPublicKeys[i];
                                    if (ePK1.ReaderID == ePK.ReaderID && ePK1.Matches(ePK)) break;
                                }

                                SentPublicKeys.Add(ePK);

                            }
                            catch (Exception e) { }
                        }

                        // The amount is read into SentTxnAmt_Loaded, while
                        // SaveSentAppDataAndPubKeys writes SentTxnAmt_ToSave, so the two values
                        // are held in separate fields.
                        if (eNode.Name.ToUpper() == "TXNAMT")
                        {
                            SentTxnAmt_Loaded = General.parseint(eNode.InnerText);
                        }
                    }
                }
            }
            catch (Exception e)
            { }

            // Set even when the file was missing or unreadable, so a failed load is not retried
            // without isForced. Unlike LoadAppDataAndPubKeys, no defaults flag is set here.
            HasLoadedSentEMVFile = true;
            EMVAppDataLock.Release();
            EMVSaveFileLock.Release();
        }

        static public bool SaveSentAppDataAndPubKeys()
        {
            EMVSaveFileLock.WaitOne();
            EMVAppDataLock.WaitOne();   //the lists are not changed while they are written
            IsSavingSentEMVFile = true;
            XmlWriter outputFile = null;

            try
            {
                string savePath = @"EMVDataSent.xml";

                XmlWriterSettings xmlSettings = new XmlWriterSettings();

                xmlSettings.Indent = true;
                xmlSettings.OmitXmlDeclaration = true;
                xmlSettings.NewLineOnAttributes = false;

                outputFile = XmlWriter.Create(savePath, xmlSettings);

                //create the root elements
                outputFile.WriteStartDocument();
                outputFile.WriteStartElement("EMV");

                // TXNAMT is written first inside EMV, but the loader finds it by name, so its
                // position is not significant.
                outputFile.WriteElementString("TXNAMT", SentTxnAmt_ToSave.ToString());

                foreach (EMVApplicationData eAD in SentApplicationData)
                {
                    outputFile.WriteStartElement("APPLICATION_DATA");

                    outputFile.WriteElementString("ReaderID", eAD.ReaderID.ToString());
                    outputFile.WriteElementString("Rid", eAD.Rid);
                    outputFile.WriteElementString("Name", eAD.Name);
                    outputFile.WriteElementString("Pix", eAD.Pix);
                    outputFile.WriteElementString("Version", eAD.Version);
                    outputFile.WriteElementString("TACDefault", eAD.TAC_Default);
                    outputFile.WriteElementString("TACDenial", eAD.TAC_Denial);
                    outputFile.WriteElementString("TACOnline", eAD.TAC_Online);
                    outputFile.WriteElementString("DDOL", eAD.DDOL);
                    outputFile.WriteElementString("TDOL", eAD.TDOL);
                    outputFile.WriteElementString("SelectionIndicator", eAD.SelectionIndicator);
                    outputFile.WriteElementString("FloorLimit", eAD.FloorLimit);
                    outputFile.WriteElementString("ThresholdValue", eAD.ThresholdValue);
                    outputFile.WriteElementString("TargetPercentage", eAD.TargetPercentage);
                    outputFile.WriteElementString("MaxPercentage", eAD.MaxPercentage);
                    outputFile.WriteElementString("TermCap", eAD.TermCap);
                    if (eAD.PinBypass) outputFile.WriteElementString("PinBypass", "Y");
                    else outputFile.WriteElementString("PinBypass", "N");


                    outputFile.WriteEndElement(); //</APPLICATION_DATA> Element
                }

                foreach (EMVApplicationData eAD in SentPublicKeys)
                {
                    outputFile.WriteStartElement("PUBLIC_KEYS");

                    outputFile.WriteElementString("ReaderID", eAD.ReaderID.ToString());
                    outputFile.WriteElementString("Rid", eAD.Rid);
                    outputFile.WriteElementString("SignAlgorithm", eAD.SignAlgorithm);
                    outputFile.WriteElementString("Exponent", eAD.Exponent);
                    outputFile.WriteElementString("Number", eAD.Number);
                    outputFile.WriteElementString("HashAlgorithm", eAD.HashAlgorithm);
                    outputFile.WriteElementString("HashValue", eAD.HashValue);
                    outputFile.WriteElementString("Modulus", eAD.Modulus);

                    outputFile.WriteEndElement(); //</PUBLIC_KEYS> Element
                }

                outputFile.WriteEndElement();   //</EMV>
                outputFile.WriteEndDocument();
                outputFile.Close();             //Used to save the file
            }
            catch (Exception e)
            {
                try { if (outputFile != null) outputFile.Close(); } catch (Exception) { }
                IsSavingSentEMVFile = false;
                EMVAppDataLock.Release();
                EMVSaveFileLock.Release();
                return false;
            }

            // Unlike SaveAppDataAndPubKeys, no change flag is cleared after a successful write.
            IsSavingSentEMVFile = false;
            EMVAppDataLock.Release();
            EMVSaveFileLock.Release();
            return true;
        }

        /// <summary>
        /// Returns the top-level EMV element, matched without case, or null when the file is absent
        /// or its root has another name.
        /// </summary>
        XmlNode GetBaseNodeFromFile(string filename)
        {
            XmlNode baseNode = null;
            XmlDataDocument dataFromXML = new XmlDataDocument();
            if (!File.Exists(filename)) return null;

            FileStream inpF = new FileStream(filename, FileMode.Open, FileAccess.Read);

            dataFromXML.Load(inpF);

            // Only direct children of the document are scanned, so an EMV element nested deeper is
            // not found.
            foreach (XmlNode bN in dataFromXML)
            {
                if (bN.Name.ToUpper() == "EMV")
                {
                    baseNode = bN;
                    break;
                }
            }

            inpF.Close();

            return baseNode;
        }
        //*******************************Conexxus Specific Methods
        private void SendHeartBeat(ref TerminalData tData)
        {
            // Sent as a complete TerminalMessage with a TerminalEvent body, so it bypasses
            // TerminalCommand and carries no namespaces or TerminalId.
            string cmd = "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage><TerminalEvent><Heartbeat/></TerminalEvent></TerminalMessage>";
            SendMessage(cmd, ref tData, false, false, HEARTBEAT_TIMEOUT_MS); //This send should not require an acknowledge packet after this message
        }

        //This command allows EMV processes to occur/Enables insert, swipe, etc.
        private void EnableChipCardReader(ref TerminalData tData)
        {
            // SequenceNumber comes from tData.sq at build time and the fallback attribute from
            // GetMagstripeFallbackString; the command goes to tData.TerminalID.
            string cmd = "<ChipCardReaderCommand><OpenChipCardReaderCommand "
                + "SequenceNumber=\"" + tData.sq.ToString() + "\" "
                + "AllowMagStripeFallback=\"" + GetMagstripeFallbackString(ref tData) + "\"" +
                "/></ChipCardReaderCommand>";
            TerminalCommand(cmd, ref tData, tData.TerminalID);

            System.Console.WriteLine("Opening Chip Card - 2");

            // Set right after the send whatever the reply, since TerminalCommand returns nothing
            // to check.
            tData.EMVOpenedAtStartup = true;
        }

        //This command prevents EMV processes from occuring/Disables insert, swipe, etc.
        private void DisableChipCardReader(ref TerminalData tData)
        {
            // Closes the reader on the same terminal using the current sequence number.
            string cmd = "<ChipCardReaderCommand><CloseChipCardReaderCommand SequenceNumber=\"" + tData.sq.ToString() + "\"/></ChipCardReaderCommand>";
            TerminalCommand(cmd, ref tData, tData.TerminalID);
        }

        //Handle PIN Requests
        private void SendSecurePrompt(ref TerminalData tData, int tID, int spID, Boolean echo, int min, int max, Boolean encrypted, string PAN = "000000000000")
        {

            string securityLvl = "Unencrypted";   //"Unencrypted" | "Encrypted";  
            if (encrypted) securityLvl = "Encrypted";

            // Example: spID 5, min 4, max 12 and echo false give PromptId="5", MinLength="4",
            // MaxLength="12" and Hidden="true".
            string cmd = "<DisplaySecurePromptCommand SequenceNumber=\"" + tData.sq.ToString() + "\" PromptId=\"";
            cmd += spID.ToString();
            cmd += "\" Language=\"en\" SecurityLevel=\"" + securityLvl + "\" " +
                "EntryType=\"Numeric\" MinLength=\"" + min.ToString() + "\" MaxLength=\"" + max.ToString() +
                "\" AutoTerminate=\"false\" Hidden =\"";

            // Hidden is the inverse of echo, so echoed input is not hidden.
            if (echo) cmd += "false"; else cmd += "true";

            cmd += "\" PINSupportData=\"" + PAN + "\" />";

            // No terminal ID is passed, so TerminalCommand sends this without a TerminalId
            // attribute.
            TerminalCommand(cmd, ref tData);
        }        

        
        //All assume an open channel and LockIO/UnlockIO.
        private void TerminalCommand(string cmd, ref TerminalData tData, int terminalID = 0, bool waitForSeqNum = false, int waitMS = 0)
        {
            // Wraps cmd in a TerminalMessage with schema namespaces. Example: terminalID 3 gives a
            // TerminalCommand element with TerminalId="3", while terminalID 0 leaves the attribute
            // out. cmd is inserted as given, so it must already be well-formed XML.
            string msg = string.Empty;
            string xsi = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
            string xsd = "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"";
            string xmlns = "xmlns=\"http://tempuri.org/TerminalCommands.xsd\"";
            if (terminalID == 0)
                msg = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage {0} {1} {2}><TerminalCommand>{3}</TerminalCommand></TerminalMessage>",
                    xsi, xsd, xmlns, cmd);                    
            else
                msg = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage {0} {1} {2}><TerminalCommand TerminalId=\"{3}\">{4}</TerminalCommand></TerminalMessage>",
                    xsi, xsd, xmlns, terminalID, cmd);


            // The third argument is always false here; waitForSeqNum and waitMS are passed through
            // unchanged.
            SendMessage(msg, ref tData, false, waitForSeqNum, waitMS);
        }

        private void DisplayCommand(string cmd, ref TerminalData tData, int terminalID, bool waitForSeqNum = false)
        {
            // The display, chip card, keypad and printer helpers each add one wrapper element
            // around cmd and pass it on; callers still supply the inner element with its
            // SequenceNumber.
            var msg = string.Format("<DisplayCommand>{0}</DisplayCommand>", cmd);
            TerminalCommand(msg, ref tData, terminalID, waitForSeqNum);
        }

        private void ChipCardCommand(string cmd, ref TerminalData tData, int terminalID)
        {
            var msg = string.Format("<ChipCardReaderCommand>{0}</ChipCardReaderCommand>", cmd);
            TerminalCommand(msg, ref tData, terminalID);
        }

        private void KeypadCommand(string cmd, ref TerminalData tData, int terminalID)
        {
            var msg = string.Format("<KeypadCommand>{0}</KeypadCommand>", cmd);
            TerminalCommand(msg, ref tData, terminalID);
        }

        private void SendBeep(int beepCnt, ref TerminalData tData, int terminalID)
        {
            string cmd = "<BeeperCommand><BeepCommand SequenceNumber=\"" + tData.sq.ToString() + "\" OnTime=\"100\" OffTime=\"100\" NumBeeps=\"3\"/></BeeperCommand>";
            // cmd is built once, so every repeat carries the same SequenceNumber. Each send asks
            // for three beeps of 100 ms on and 100 ms off, so beepCnt 2 gives six beeps with a 250
            // ms pause after each send. A beepCnt of 0 or less sends nothing.
            for (int ii = 0; ii < beepCnt; ii++) { TerminalCommand(cmd, ref tData, terminalID); Thread.Sleep(250); }
        }

        private void PrinterCommand(string cmd, ref TerminalData tData, int terminalID, bool waitForSeqNum = false)
        {
            var msg = string.Format("<PrinterCommand>{0}</PrinterCommand>", cmd);
            TerminalCommand(msg, ref tData, terminalID, waitForSeqNum);
        }

        //Create the receipt and tell the printer to print it
        private void PerformPrint(ref TerminalData tData, int terminalID, string header, string footer, string body)
        {
            string cmd = "";
            string plm = "";

            // An empty header, footer or body cancels printing without showing any message.
            if (header == "" || footer == "" || body == "") return;

            //Get the printer status then perform the proper intended action
            cmd = "<GetStatusCommand SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
            // Sent with waitForSeqNum set, ahead of reading tData.PrinterStatus below. It goes to
            // the terminal the transaction came in on, which may differ from terminalID.
            PrinterCommand(cmd, ref tData, tData.TerminalID, true);  //Use the TerminalID that the transaction came in on

            // Only a status of FAILED, in any case, skips printing; any other value goes ahead.
            if (tData.PrinterStatus.ToUpper() == "FAILED")
            {
                // Message P 4 is shown only when GetPLMByTypeAndNumber returns non-empty text.
                plm = GetPLMByTypeAndNumber('P', 4);
                if (plm != null && plm.Length > 0) DisplayMessage(ref tData, plm, true);
            }
            else
            {
                plm = GetPLMByTypeAndNumber('P', 1);
                if (plm != null && plm.Length > 0) DisplayMessage(ref tData, plm, true);

                cmd = "<PrintCommand SequenceNumber=\"" + tData.sq.ToString() + "\">";
                // Header, body and footer are joined with no separator into one left-justified
                // text block, so any line breaks must already be in the strings.
                cmd += string.Format("<PrintText Justification=\"Left\" LineFeed=\"true\"><Text>{0}{1}{2}</Text></PrintText>", header, body, footer);
                cmd += "<CutPaper FullCut=\"true\" Eject=\"false\"/>";
                cmd += "</PrintCommand>";
                PrinterCommand(cmd, ref tData, terminalID, true);

                // The take-receipt prompts run on their own thread, so this call returns without
                // waiting through their 3.5 s of sleeps.
                Thread t = new Thread(() => ShowTakeReceiptMsg(terminalID));
                t.Start();
            }
        }

        private void ShowTakeReceiptMsg(int tID)
        {
            // Uses a fresh TerminalData for tID, filled by GetReaderData, since a lambda cannot
            // capture the caller's ref TerminalData.
            TerminalData td = new TerminalData(0);
            td.TerminalID = tID;
            GetReaderData(ref td);

            Thread.Sleep(2000);

            string plm = GetPLMByTypeAndNumber('P', 2);
            if (plm != null && plm.Length > 0)
            {
                // Each message takes and releases the terminal's I/O lock separately, so other
                // work on the terminal can run during the sleeps; a failed display is ignored so
                // the unlock is always reached.
                LockIOByTerminalID(tID);
                try
                {
                    DisplayMessage(ref td, plm, true);
                }
                catch (Exception e) { }
                UnlockIOByTerminalID(tID);
            }

            // P 3 comes about 3.5 s after the thread starts, whether or not P 2 was shown.
            Thread.Sleep(1500);

            plm = GetPLMByTypeAndNumber('P', 3);
            if (plm != null && plm.Length > 0)
            {
                LockIOByTerminalID(tID);
                try
                {
                    DisplayMessage(ref td, plm, true);
                }
                catch (Exception e) { }
                UnlockIOByTerminalID(tID);
            }
        }
        /*************************************\
         * END CONEXXUS SPECIFIC FUNCTIONS/METHODS
         * *************************************/
    }
}
