/*
 * Pushes EMV application parameter sets to a terminal, each as one DownloadApplicationCommand XML
 * element passed to EMVModuleCommand along with the terminal's TerminalData. When
 * UseEMVAppDefaults is set, a fixed list of literal elements chosen by the terminal's model is
 * sent, and the method returns -1 without recording anything. Otherwise the RIDs taken from
 * LoadedPubKeys select matching entries from LoadedAppData. Entries already sent at the current
 * preset amount are skipped, and the rest are sent and then appended to the shared
 * SentApplicationData list under EMVAppDataLock. GetFinalPresetAmount runs before PresetAmount is
 * read, and that value becomes the ApprovalAmount attribute and the key of the resend check.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Xml.XPath;

using LiteDB;


namespace TelroLia
{
    public partial class ConexxusChannel
    {
        
        #region Private Functions
        /// <summary>
        /// Returns -1 when the built-in defaults are used. Otherwise it returns the number of
        /// entries sent by this call, which is 0 when there are no RIDs, no matching entries, or
        /// every match is skipped. tData is taken by ref and forwarded by ref to every
        /// EMVModuleCommand call, so each element's SequenceNumber is read from tData.sq as it
        /// stands after the previous call.
        /// </summary>
        private int DownloadApplications(ref TerminalData tData)
        {
            // Reused buffer: each element is started with a fresh assignment rather than an
            // append, so no text carries over from one command into the next.
            string xmlSendData = "";

            // Set before either path runs and not cleared anywhere in this method, so it stays
            // true even when the defaults path returns early or nothing is sent.
            HasStartedSendingAppData = true;
            // Must come before the next line: PresetAmount is read right after this call. The
            // string taken then is used for every ApprovalAmount in this call and for the resend
            // comparison further down.
            GetFinalPresetAmount();
            // Taken once, so every element built in this call carries the same ApprovalAmount text
            // and the resend check compares against that same string.
            string PresetAmountStr = PresetAmount.ToString();

            // Defaults path: literal elements are sent in a fixed order, and neither
            // SentApplicationData nor the TerminalsSendingAppData counter is touched. A model that
            // matches neither branch sends nothing but still gets -1.
            if (UseEMVAppDefaults)
            {
                // First model branch: only the final DNA-named element here carries
                // ApprovalAmount. The first, the JCB-named and the DNA-named elements send TDOL
                // and SelectionIndicator instead of the floor limit, percentage and PinBypass
                // attributes the others carry.
                if (tData.model == CNX_ModelType.BENNETT)
                {
                    //Maestro
                    xmlSendData = "<DownloadApplicationCommand Name=\"Maestro TEST\" Rid=\"B012345678\" Pix=\"1010\" Version=\"01\" TerminalActionCodeDefault=\"C80000A000\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"C800000000\" DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" ";
                    xmlSendData += "SelectionIndicator=\"00\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    // Each element is sent as soon as it is built, with no try around these calls,
                    // so an exception from EMVModuleCommand leaves this method and the remaining
                    // defaults are not sent.
                    EMVModuleCommand(ref tData, xmlSendData);

                    //Amex
                    xmlSendData = "<DownloadApplicationCommand Name=\"AMEX\" Rid=\"A000000025\" Pix=\"01\" Version=\"0001\" TerminalActionCodeDefault=\"DC50FC9800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"DE00FC9800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //CUP Quasi Credit
                    xmlSendData = "<DownloadApplicationCommand Name=\"CUP QUASI\" Rid=\"A000000333\" Pix=\"010103\" Version=\"0020\" TerminalActionCodeDefault=\"D84000A800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"D84004F800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //CUP Credit
                    xmlSendData = "<DownloadApplicationCommand Name=\"CUP CREDIT\" Rid=\"A000000333\" Pix=\"010102\" Version=\"0020\" TerminalActionCodeDefault=\"D84000A800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"D84004F800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //Visa Credit/ Debit
                    xmlSendData = "<DownloadApplicationCommand Name=\"VISA CR/ DB\" Rid=\"A000000003\" Pix=\"1010\" Version=\"0096\" TerminalActionCodeDefault=\"584000A800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"584004F800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>"; 
                    EMVModuleCommand(ref tData, xmlSendData);

                    //CUP Debit
                    xmlSendData = "<DownloadApplicationCommand Name=\"CUP DEBIT\" Rid=\"A000000333\" Pix=\"010101\" Version=\"0020\" TerminalActionCodeDefault=\"D84000A800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"D84004F800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);
                    
                    //VISA DEBIT
                    xmlSendData = "<DownloadApplicationCommand Name=\"VISA US DEBIT\" Rid=\"A000000098\" Pix=\"0840\" Version=\"008C\" TerminalActionCodeDefault=\"FFFFFFFFFF\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"FFFFFFFFFF\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);
                    //MAESTRO
                    xmlSendData = "<DownloadApplicationCommand Name=\"MAESTRO\" Rid=\"A000000004\" Pix=\"3060\" Version=\"0002\" TerminalActionCodeDefault=\"FE50BCF800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"FE50BCF800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //CUP
                    xmlSendData = "<DownloadApplicationCommand Name=\"CUP COMMON\" Rid=\"A000000333\" Pix=\"010108\" Version=\"0020\" TerminalActionCodeDefault=\"D84000A800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"D84004F800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //DISCOVER
                    xmlSendData = "<DownloadApplicationCommand Name=\"DISCOVER COMMON\" Rid=\"A000000152\" Pix=\"4010\" Version=\"0001\" TerminalActionCodeDefault=\"DC0000A000\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"F860ACF800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    // Same Rid as the previous element with a different Pix, so the terminal
                    // receives two separate application entries under one Rid.
                    xmlSendData = "<DownloadApplicationCommand Name=\"DISCOVER CR\" Rid=\"A000000152\" Pix=\"3010\" Version=\"0001\" TerminalActionCodeDefault=\"DC0000A000\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"FCE09CF800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //US Maestro
                    xmlSendData = "<DownloadApplicationCommand Name=\"US MAESTRO\" Rid=\"A000000004\" Pix=\"2203\" Version=\"0002\" TerminalActionCodeDefault=\"FE50BCA000\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"FE50BCF800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //MC CREDIT
                    xmlSendData = "<DownloadApplicationCommand Name=\"MC CREDIT\" Rid=\"A000000004\" Pix=\"1010\" Version=\"0002\" TerminalActionCodeDefault=\"FE50BCA000\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"FE50BCF800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //VISA ELECTRON
                    xmlSendData = "<DownloadApplicationCommand Name=\"VISA ELECTRON\" Rid=\"A000000003\" Pix=\"2010\" Version=\"008D\" TerminalActionCodeDefault=\"584000A800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"584004F800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    // Same Rid and attribute values as the previous element except Name and Pix,
                    // giving another distinct entry under that Rid.
                    xmlSendData = "<DownloadApplicationCommand Name=\"VISA INTERLINK\" Rid=\"A000000003\" Pix=\"3010\" Version=\"008D\" TerminalActionCodeDefault=\"584000A800\" ";
                    xmlSendData += "TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"584004F800\" DDOL=\"9F3704\" FloorLimit=\"0\" ThresholdValue=\"0\" ";
                    xmlSendData += "TargetPercentage=\"0\" MaxTargetPercentage=\"0\" PinBypass=\"true\" TerminalCapability=\"60D8C8\" SequenceNumber=\"" + tData.sq.ToString() + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //JCB
                    xmlSendData = "<DownloadApplicationCommand SequenceNumber=\"" + tData.sq.ToString() + "\" Name=\"JCB\" Rid=\"A000000065\" Pix=\"1010\" Version=\"0200\" TerminalActionCodeDefault=\"F860242800\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"F860ACF800\" DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" />";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //DNA
                    xmlSendData = "<DownloadApplicationCommand Name=\"DNA\" Rid=\"A000000620\" Pix=\"0620\" ";
                    xmlSendData += "Version=\"02\" TerminalActionCodeDefault=\"F850A8A000\" TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"F850A8F800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" ";
                    // Closed with an explicit end tag instead of the self-closing form used above;
                    // XML treats both forms the same.
                    xmlSendData += "ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);
                }
                else if (tData.model == CNX_ModelType.WAYNE)
                {                       


                    //VISA Credit
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000003\" Pix=\"1010\" Name=\"VISA CREDIT\" ";
                    // Second model branch: every element here carries ApprovalAmount from
                    // PresetAmountStr, so the amount computed at the top reaches each entry sent
                    // for this model.
                    xmlSendData += "Version=\"008C\" TerminalActionCodeDefault=\"00584000A8\" TerminalActionCodeDenial=\"9900100000\" TerminalActionCodeOnline=\"00584004F8\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //VISA Electron
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000003\" Pix=\"2010\" Name=\"VISA ELECTRON\" ";
                    xmlSendData += "Version=\"008C\" TerminalActionCodeDefault=\"00584000A8\" TerminalActionCodeDenial=\"9900100000\" TerminalActionCodeOnline=\"00584004F8\" ";
                    // This element and the next send a shorter TDOL literal than the first element
                    // in this branch; all such values are passed through unchanged.
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F0206\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //VISA INTERLINK
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000003\" Pix=\"3010\" Name=\"VISA INTERLINK\" ";
                    xmlSendData += "Version=\"008C\" TerminalActionCodeDefault=\"00584000A8\" TerminalActionCodeDenial=\"9900100000\" TerminalActionCodeOnline=\"00584004F8\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F0206\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    // IsChip5 is a local, not a field, and picks one literal from each of the
                    // three pairs below. The MASTERCARD CREDIT and MAESTRO pairs differ only in
                    // their three action-code values, and the US MAESTRO pair also differs in
                    // whether TerminalCapability is sent.
                    bool IsChip5 = false;
                    if (!IsChip5)
                    {
                        //MASTER CREDIT
                        xmlSendData = "<DownloadApplicationCommand Rid=\"A000000004\" Pix=\"1010\" Name=\"MASTERCARD CREDIT\" ";
                        xmlSendData += "Version=\"0002\" TerminalActionCodeDefault=\"F850A8A000\" TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"F850A8F800\" ";
                        xmlSendData += "DDOL=\"9F02065F2A029A039C0195059F3704\" TDOL=\"9F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                        xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    }
                    else
                    {
                        //MASTER CREDIT
                        xmlSendData = "<DownloadApplicationCommand Rid=\"A000000004\" Pix=\"1010\" Name=\"MASTERCARD CREDIT\" ";
                        xmlSendData += "Version=\"0002\" TerminalActionCodeDefault=\"0CF4508480\" TerminalActionCodeDenial=\"9900000000\" TerminalActionCodeOnline=\"00F4508480\" ";
                        xmlSendData += "DDOL=\"9F02065F2A029A039C0195059F3704\" TDOL=\"9F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                        xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    }
                    // A single send after the if/else covers whichever literal was built, so
                    // exactly one element per pair goes to the terminal.
                    EMVModuleCommand(ref tData, xmlSendData);

                    if (!IsChip5)
                    {
                        //US MAESTRO
                        xmlSendData = "<DownloadApplicationCommand Rid=\"A000000004\" Pix=\"2203\" Name=\"US MAESTRO\" ";
                        xmlSendData += "Version=\"0002\" TerminalActionCodeDefault=\"F850A8A000\" TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"F850A8F800\" ";
                        xmlSendData += "DDOL=\"9F02065F2A029A039C0195059F3704\" TDOL=\"9F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" PinBypass=\"true\" ";
                        xmlSendData += "TerminalCapability=\"60D8C8\" ";
                        xmlSendData += "ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    }
                    else
                    {
                        //US MAESTRO
                        xmlSendData = "<DownloadApplicationCommand Rid=\"A000000004\" Pix=\"2203\" Name=\"US MAESTRO\" ";
                        xmlSendData += "Version=\"0002\" TerminalActionCodeDefault=\"0CF4508480\" TerminalActionCodeDenial=\"9900000000\" TerminalActionCodeOnline=\"00F4508480\" ";
                        xmlSendData += "DDOL=\"9F02065F2A029A039C0195059F3704\" TDOL=\"9F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" PinBypass=\"true\" ";
                        xmlSendData += "ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    }
                    EMVModuleCommand(ref tData, xmlSendData);

                    if (!IsChip5)
                    {
                        //MAESTRO
                        xmlSendData = "<DownloadApplicationCommand Rid=\"A000000004\" Pix=\"3060\" Name=\"MAESTRO\" ";
                        xmlSendData += "Version=\"0002\" TerminalActionCodeDefault=\"F850A8A000\" TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"F850A8F800\" ";
                        xmlSendData += "DDOL=\"9F02065F2A029A039C0195059F3704\" TDOL=\"9F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                        xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    }
                    else
                    {
                        //MAESTRO
                        xmlSendData = "<DownloadApplicationCommand Rid=\"A000000004\" Pix=\"3060\" Name=\"MAESTRO\" ";
                        xmlSendData += "Version=\"0002\" TerminalActionCodeDefault=\"0CF4500480\" TerminalActionCodeDenial=\"9900008000\" TerminalActionCodeOnline=\"00F4500480\" ";
                        xmlSendData += "DDOL=\"9F02065F2A029A039C0195059F3704\" TDOL=\"9F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                        xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    }
                    EMVModuleCommand(ref tData, xmlSendData);

                    //VOYAGER
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000004\" Pix=\"9999C00016\" Name=\"VOYAGER\" ";
                    xmlSendData += "Version=\"0002\" TerminalActionCodeDefault=\"FE50BC8000\" TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"FE50BC9800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "TerminalCapability=\"6008C8\" PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //CITI PL
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000004\" Pix=\"9999D8\" Name=\"CITI PRIVATE LABEL\" ";
                    xmlSendData += "Version=\"0002\" TerminalActionCodeDefault=\"FC50BCA000\" TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"FC50BCF800\" ";
                    xmlSendData += "DDOL=\"9F02065F2A029A039C0195059F3704\" TDOL=\"9F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "TerminalCapability=\"6008C8\" PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //AMEX
                    xmlSendData = "<DownloadApplicationCommand SequenceNumber=\"" + tData.sq.ToString() + "\" Name=\"Amex\" Rid=\"A000000025\" Pix=\"01\" Version=\"01\" TerminalActionCodeDefault=\"C800000000\" TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"C800000000\" DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" ApprovalAmount=\"" + PresetAmountStr + "\"/>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //JCB
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000065\" Pix=\"1010\" Name=\"JCB\" ";
                    xmlSendData += "Version=\"0200\" TerminalActionCodeDefault=\"DC0000A000\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"F860ACF800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" ";
                    xmlSendData += "FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);


                    //VISA US Debit
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000098\" Pix=\"0840\" Name=\"VISA US DEBIT\" ";
                    xmlSendData += "Version=\"0096\" TerminalActionCodeDefault=\"DC4000A800\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"DC4004F800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F0206\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "TerminalCapability=\"60D8C8\" PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //Discover Credit
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000152\" Pix=\"3010\" Name=\"DISCOVER CREDIT\" ";
                    xmlSendData += "Version=\"0001\" TerminalActionCodeDefault=\"DC0000A000\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"FCE09CF800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //Discover debit 
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000152\" Pix=\"4010\" Name=\"DISCOVER DEBIT\" ";
                    xmlSendData += "Version=\"01\" TerminalActionCodeDefault=\"DC0000A000\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"F860ACF800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" ";
                    // No FloorLimit, ThresholdValue or percentage attributes are sent for this
                    // entry; PinBypass, ApprovalAmount and SequenceNumber follow the selection
                    // indicator directly.
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //Interac
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000277\" Pix=\"1010\" Name=\"INTERAC\" ";
                    xmlSendData += "Version=\"01\" TerminalActionCodeDefault=\"DC0000A000\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"0000000000\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"0\" MaxTargetPercentage=\"0\" ";
                    xmlSendData += "TerminalCapability=\"60D8C8\" PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //China Union Pay Debit
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000333\" Pix=\"010101\" Name=\"China UnionPay Debit\" ";
                    xmlSendData += "Version=\"0001\" TerminalActionCodeDefault=\"D84000A800\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"D84004F800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "TerminalCapability=\"60D8C8\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    // Same Rid as the previous element; each Pix under it is sent as its own
                    // element.
                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000333\" Pix=\"010102\" Name=\"China UnionPay\" ";
                    xmlSendData += "Version=\"0001\" TerminalActionCodeDefault=\"D84000A800\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"D84004F800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000333\" Pix=\"010103\" Name=\"China UnionPay Quasi Credit\" ";
                    xmlSendData += "Version=\"0001\" TerminalActionCodeDefault=\"D84000A800\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"D84004F800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    xmlSendData = "<DownloadApplicationCommand Rid=\"A000000333\" Pix=\"010108\" Name=\"CHINA UNIONPAY US DEBIT\" ";
                    xmlSendData += "Version=\"0001\" TerminalActionCodeDefault=\"D84000A800\" TerminalActionCodeDenial=\"0010000000\" TerminalActionCodeOnline=\"D84004F800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" FloorLimit=\"0\" ThresholdValue=\"0\" TargetPercentage=\"99\" MaxTargetPercentage=\"99\" ";
                    xmlSendData += "TerminalCapability=\"60D8C8\" ";
                    xmlSendData += "PinBypass=\"true\" ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);

                    //DNA
                    xmlSendData = "<DownloadApplicationCommand Name=\"DNA\" Rid=\"A000000620\" Pix=\"0620\" ";
                    // Same literal as the last element of the first model branch, so both models
                    // end with an identical entry apart from SequenceNumber and ApprovalAmount.
                    xmlSendData += "Version=\"02\" TerminalActionCodeDefault=\"F850A8A000\" TerminalActionCodeDenial=\"0000000000\" TerminalActionCodeOnline=\"F850A8F800\" ";
                    xmlSendData += "DDOL=\"9F3704\" TDOL=\"9F02065F2A029A039C0195059F3704\" SelectionIndicator=\"01\" ";
                    xmlSendData += "ApprovalAmount=\"" + PresetAmountStr + "\" SequenceNumber=\"" + tData.sq.ToString() + "\"></DownloadApplicationCommand>";
                    EMVModuleCommand(ref tData, xmlSendData);
                }

                // Returned after either model branch, or after neither, so callers can tell the
                // defaults path from a database-driven send, whose count is never negative.
                return -1;
            }

            // Collects the entries actually sent in this call. It supplies the return count and is
            // what gets copied into the shared SentApplicationData list afterwards.
            List<EMVApplicationData> SentAppDataList = new List<EMVApplicationData>();
            // Counts downloads in progress on the database-driven path. It is raised before the
            // try so that the decrement at the end, reached after both try blocks, pairs with it.
            TerminalsSendingAppData++;
            try
            {
                // Only Rids obtained from LoadedPubKeys drive the loop, so application data whose
                // Rid yields nothing in this list is not sent. An empty list means nothing is sent
                // and 0 is returned.
                List<string> pk_RidList = GetRidList(LoadedPubKeys);
                
                foreach (string pkRid in pk_RidList)
                {

                    // Narrows LoadedAppData to this Rid's entries before the reader-ID split
                    // below.
                    List<EMVApplicationData> tmpList = GetEMVAppDataByRID(LoadedAppData, pkRid);

                    // Entries listed under reader ID 0 take precedence: when any exist for this
                    // Rid, those are sent and the terminal-specific lookup in the else branch is
                    // not made for this Rid.
                    List<EMVApplicationData> appLoadedList = GetEMVAppDataByReaderID(tmpList, 0);


                    if (appLoadedList.Count > 0)
                    {
                        foreach (EMVApplicationData appD in appLoadedList)
                        {
                            // Skips an entry only when both conditions hold: the amount last
                            // loaded, compared as text, equals this call's preset amount, and
                            // WasAppDataSentPreviously reports the entry as sent. With
                            // SentTxnAmt_Loaded 5000 and PresetAmount 5000, a previously sent
                            // entry is skipped. With PresetAmount 7500 it is sent again, carrying
                            // ApprovalAmount="7500".
                            if (SentTxnAmt_Loaded.ToString() == PresetAmountStr && WasAppDataSentPreviously(appD))
                            {
                            }
                            else
                            {
                                // Every attribute from Rid through MaxTargetPercentage is always
                                // written. A null field value concatenates as an empty string, so
                                // it appears as an empty attribute value rather than being left
                                // out.
                                xmlSendData = "<DownloadApplicationCommand ";
                                xmlSendData = xmlSendData + "Rid=\"" + appD.Rid + "\" ";
                                xmlSendData = xmlSendData + "Pix=\"" + appD.Pix + "\" ";
                                xmlSendData = xmlSendData + "Name=\"" + appD.Name + "\" ";
                                xmlSendData = xmlSendData + "Version=\"" + appD.Version + "\" ";
                                xmlSendData = xmlSendData + "TerminalActionCodeDefault=\"" + appD.TAC_Default + "\" ";
                                xmlSendData = xmlSendData + "TerminalActionCodeDenial=\"" + appD.TAC_Denial + "\" ";
                                xmlSendData = xmlSendData + "TerminalActionCodeOnline=\"" + appD.TAC_Online + "\" ";
                                xmlSendData = xmlSendData + "DDOL=\"" + appD.DDOL + "\" ";
                                xmlSendData = xmlSendData + "TDOL=\"" + appD.TDOL + "\" ";
                                xmlSendData = xmlSendData + "SelectionIndicator=\"" + appD.SelectionIndicator + "\" ";
                                xmlSendData = xmlSendData + "FloorLimit=\"" + appD.FloorLimit + "\" ";
                                xmlSendData = xmlSendData + "ThresholdValue=\"" + appD.ThresholdValue + "\" ";
                                xmlSendData = xmlSendData + "TargetPercentage=\"" + appD.TargetPercentage + "\" ";
                                // The attribute name and the field name differ here:
                                // MaxTargetPercentage is filled from appD.MaxPercentage.
                                xmlSendData = xmlSendData + "MaxTargetPercentage=\"" + appD.MaxPercentage + "\" ";
                                // TerminalCapability is the one attribute that can be left out
                                // entirely: it is omitted when TermCap is null or empty, rather
                                // than sent with an empty value.
                                if (appD.TermCap != null && appD.TermCap != "")
                                    xmlSendData = xmlSendData + "TerminalCapability=\"" + appD.TermCap + "\" ";
                                // PinBypass is always written; any value that is not true produces
                                // "false".
                                if (appD.PinBypass == true)
                                    xmlSendData += "PinBypass=\"true\" ";
                                else
                                    xmlSendData += "PinBypass=\"false\" ";
                                // ApprovalAmount comes from this call's preset amount, not from
                                // the stored entry. This is why a changed amount makes the check
                                // above resend the entry.
                                xmlSendData = xmlSendData + "ApprovalAmount=\"" + PresetAmountStr + "\" ";
                                // The sequence number is read from tData.sq at this moment, after
                                // any change the previous EMVModuleCommand made through the ref
                                // parameter.
                                xmlSendData = xmlSendData + "SequenceNumber=\"" + tData.sq.ToString() + "\">";
                                xmlSendData += "</DownloadApplicationCommand>";
                                // The entry is recorded only after this call returns. If the call
                                // throws, the entry is not added and the whole loop ends in the
                                // catch below.
                                EMVModuleCommand(ref tData, xmlSendData);

                                // The recorded entry is stamped with this terminal's ID as
                                // ReaderID, so the record in SentApplicationData names the
                                // terminal it went to even when the entry was listed under reader
                                // ID 0.
                                EMVApplicationData tmpEMVData = appD;
                                tmpEMVData.ReaderID = tData.TerminalID;
                                SentAppDataList.Add(tmpEMVData);
                            }
                        }
                    }
                    else
                    {
                        // Fallback for Rids with no reader-ID-0 entries: only entries listed under
                        // this terminal's own ID are sent. If there are none of those either, the
                        // Rid is passed over without sending anything.
                        List<EMVApplicationData> termSpecList = GetEMVAppDataByReaderID(tmpList, tData.TerminalID);

                        if (termSpecList.Count > 0)
                        {
                            foreach (EMVApplicationData appD in termSpecList)
                            {
                                // Same resend rule as in the reader-ID-0 loop: the entry is
                                // skipped only when the preset amount matches the one last loaded
                                // and the entry was sent before.
                                if (SentTxnAmt_Loaded.ToString() == PresetAmountStr && WasAppDataSentPreviously(appD))
                                {
                                }
                                else
                                {
                                    // Builds the same element shape as the reader-ID-0 branch, so
                                    // a change to the attribute set has to be made in both places
                                    // to keep the two kinds of entry identical on the wire.
                                    xmlSendData = "<DownloadApplicationCommand ";
                                    xmlSendData = xmlSendData + "Rid=\"" + appD.Rid + "\" ";
                                    xmlSendData = xmlSendData + "Pix=\"" + appD.Pix + "\" ";
                                    xmlSendData = xmlSendData + "Name=\"" + appD.Name + "\" ";
                                    xmlSendData = xmlSendData + "Version=\"" + appD.Version + "\" ";
                                    xmlSendData = xmlSendData + "TerminalActionCodeDefault=\"" + appD.TAC_Default + "\" ";
                                    xmlSendData = xmlSendData + "TerminalActionCodeDenial=\"" + appD.TAC_Denial + "\" ";
                                    xmlSendData = xmlSendData + "TerminalActionCodeOnline=\"" + appD.TAC_Online + "\" ";
                                    xmlSendData = xmlSendData + "DDOL=\"" + appD.DDOL + "\" ";
                                    xmlSendData = xmlSendData + "TDOL=\"" + appD.TDOL + "\" ";
                                    xmlSendData = xmlSendData + "SelectionIndicator=\"" + appD.SelectionIndicator + "\" ";
                                    xmlSendData = xmlSendData + "FloorLimit=\"" + appD.FloorLimit + "\" ";
                                    xmlSendData = xmlSendData + "ThresholdValue=\"" + appD.ThresholdValue + "\" ";
                                    xmlSendData = xmlSendData + "TargetPercentage=\"" + appD.TargetPercentage + "\" ";
                                    xmlSendData = xmlSendData + "MaxTargetPercentage=\"" + appD.MaxPercentage + "\" ";
                                    if (appD.TermCap != null && appD.TermCap != "")
                                        xmlSendData = xmlSendData + "TerminalCapability=\"" + appD.TermCap + "\" ";
                                    if (appD.PinBypass == true)
                                        xmlSendData += "PinBypass=\"true\" ";
                                    else
                                        xmlSendData += "PinBypass=\"false\" ";
                                    xmlSendData = xmlSendData + "ApprovalAmount=\"" + PresetAmountStr + "\" ";
                                    xmlSendData = xmlSendData + "SequenceNumber=\"" + tData.sq.ToString() + "\">";
                                    xmlSendData += "</DownloadApplicationCommand>";
                                    EMVModuleCommand(ref tData, xmlSendData);

                                    // Stamped with this terminal's ID and collected just as in the
                                    // reader-ID-0 branch.
                                    EMVApplicationData tmpEMVData = appD;
                                    tmpEMVData.ReaderID = tData.TerminalID;
                                    SentAppDataList.Add(tmpEMVData);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends the whole loop, not just the current entry. Entries sent before
                // it stay in SentAppDataList and are still recorded and counted below. For
                // example, if the third entry's send throws after two successful sends, two
                // entries are recorded and the method returns 2.
                LogComm(tData.TerminalID, "DownloadApplications: " + ex.Message);
            }

            try
            {
                // SentApplicationData is appended only while EMVAppDataLock is held. The wait
                // happens after every send has finished, so no terminal command runs while the
                // lock is held.
                EMVAppDataLock.WaitOne();

                // Entries are appended in send order, and nothing here removes earlier records, so
                // each download adds its own entries to the list.
                foreach (EMVApplicationData appD in SentAppDataList)
                {
                    SentApplicationData.Add(appD);
                }

                EMVAppDataLock.Release();

            }
            catch (Exception ex)
            {
                // Released on the failure path as well, so an exception during the appends does
                // not leave the lock held for the next caller.
                EMVAppDataLock.Release();
            }

            // Lowered only on this path, matching the increment made before the send loop; the
            // defaults path returns before either change.
            TerminalsSendingAppData--;
            // Counts the entries sent in this call, including those sent before a logged failure.
            // It is 0 when every match was skipped or nothing matched.
            return SentAppDataList.Count;
        }

        #endregion
    }
}
