/*
 * Sends and receives length-prefixed messages with a reader terminal, and tracks which EMV keys
 * and application data sets have already been sent. SendMessage frames a string through
 * buildMessage and writes it to either an SslStream or a NetworkStream, chosen by
 * USING_SSL_STREAM. It can then keep calling ReceiveMessage until the reply's sequence number
 * catches up. ReceiveMessage reads one frame, splits it through EnqueueReceivedData into
 * tData.messagequeue and passes each message to ProcessMessage, sending any reply back through
 * SendMessage, so the two methods can call each other. TerminalData is passed by ref so that
 * sequence numbers, flags and queues change in the caller's value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace TelroLia
{
    public partial class ConexxusChannel
    {
        #region EMV Data checking

        /// <summary>
        /// Searches Sent Public keys for a matching key profiles
        /// </summary>
        private bool WasPublicKeySentPreviously(EMVApplicationData a)
        {
            // Starts false, so an exception during the scan reports the key as not sent.
            bool rv = false;
            try
            {
                // The lock is released both after the loop and in the catch, so an exception
                // thrown inside the scan, for example by Matches, still frees it.
                EMVAppDataLock.WaitOne();
                foreach (EMVApplicationData ead in SentPublicKeys)
                {
                    // Equality is whatever Matches decides, and the first match ends the scan.
                    if (a.Matches(ead))
                    {
                        rv = true;
                        break;
                    }
                }
                EMVAppDataLock.Release();

            }
            catch (Exception)
            {
                EMVAppDataLock.Release();
            }

            return rv;

        }
        /// <summary>
        /// Searches the Sent entries list for a duplicate EMV config info set.
        /// </summary>
        private bool WasAppDataSentPreviously(EMVApplicationData a)
        {
            // Same locking and scan as WasPublicKeySentPreviously, but over SentApplicationData;
            // any exception gives false.
            bool rv = false;
            try
            {
                EMVAppDataLock.WaitOne();
                foreach (EMVApplicationData ead in SentApplicationData)
                {
                    if (a.Matches(ead))
                    {
                        rv = true;
                        break;
                    }
                }
                EMVAppDataLock.Release();

            }
            catch (Exception)
            {
                EMVAppDataLock.Release();
            }

            return rv;

        }

        #endregion


        /// <summary>
        /// The result only shows whether ReaderData[0] can be read: false if that access throws,
        /// true otherwise.
        /// </summary>
        public bool PacketOut(string xmlStr)
        {
            try
            {
                TerminalData tref = ReaderData[0];

            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        #region Send/Receive Functions

#pragma warning disable 618


        /// <summary>
        /// Sends the preset amount to the reader when all transaction
        /// types are enabled, or when forced.
        /// </summary>
        /// <param name="tData">tData.sq is current sequence number</param>
        /// <param name="isForced"></param>
        private void TrySetAmountsCommand(ref TerminalData tData, bool isForced = false)
        {
            // 0x7 covers the low three bits of TransactionFlowBits, and all three must be set
            // unless isForced is true.
            int allTransactionTypeBits = 0x7;
            if (isForced || ((tData.TransactionFlowBits &
                allTransactionTypeBits) == allTransactionTypeBits))
            {
                // Pads to the 12 digits that the 6-byte EMV tag 9F02 holds, e.g. PresetAmount 500
                // gives "000000000500". PadLeft never shortens, so a value over 12 digits would be
                // sent at its full length.
                string amt = PresetAmount.ToString().PadLeft(12, '0');
                string messageout =
                    "<SetAmountsCommand SequenceNumber=\"" +
                    tData.sq.ToString() + "\">" +
                    "<EmvDataElement>9F0206" + amt + "</EmvDataElement>" +
                    "</SetAmountsCommand>";

                EMVModuleCommand(ref tData, messageout, 5000);
            }
        }

        private string GetMagstripeFallbackString(ref TerminalData tData)
        {
            if (tData.MagStripeFallbackAllowed)
                return "true";
            return "false";
        }

        private void ApplyPrinterStatus(ref TerminalData tData)
        {
            // Branches are tried in order and the first substring found wins, so "LOW PAPER ERROR"
            // becomes PAPER_LOW. Only the OK branch clears the other statuses. The others add a
            // status without removing any, and text that matches none changes nothing.
            if (tData.PaperStatus.ToUpper().Contains("OK"))
            {
                GRM.RemovePrinterPaperStatus(tData.TerminalID, GeneralReaderManager.PrinterPaperStatus.ERROR);
                GRM.RemovePrinterPaperStatus(tData.TerminalID, GeneralReaderManager.PrinterPaperStatus.PAPER_LOW);
                GRM.RemovePrinterPaperStatus(tData.TerminalID, GeneralReaderManager.PrinterPaperStatus.PAPER_OUT);
                GRM.SetPrinterPaperStatus(tData.TerminalID, GeneralReaderManager.PrinterPaperStatus.IDLE);
            }
            else if (tData.PaperStatus.ToUpper().Contains("LOW"))
                GRM.SetPrinterPaperStatus(tData.TerminalID, GeneralReaderManager.PrinterPaperStatus.PAPER_LOW);
            else if (tData.PaperStatus.ToUpper().Contains("OUT"))
                GRM.SetPrinterPaperStatus(tData.TerminalID, GeneralReaderManager.PrinterPaperStatus.PAPER_OUT);
            else if (tData.PaperStatus.ToUpper().Contains("JAM") || tData.PaperStatus.ToUpper().Contains("ERROR"))
                GRM.SetPrinterPaperStatus(tData.TerminalID, GeneralReaderManager.PrinterPaperStatus.ERROR);
        }

        /// <summary>
        /// Updates the sequence number portion of tData.
        /// </summary>
        private void UpdateSequenceNumber(ref TerminalData tData)
        {
            // Wraps to 1 rather than 0, so after MAX_SEQUENCE_NUMBER the next value is 1.
            if (tData.sq < MAX_SEQUENCE_NUMBER)
                tData.sq += 1;
            else
                tData.sq = 1;
        }

        private void SendMessage(
            string message, ref TerminalData tData,
            bool isHeartbeat = false,
            bool waitForSeqNum = false, long waitMS = HEARTBEAT_TIMEOUT_MS)
        {
            try
            {
                // Cleared first so that a timeout from an earlier call is not reported for this
                // one.
                tData.rxTimedOut = false;
                // Keeps the number the message was built with, then advances tData.sq for the next
                // message. Heartbeats leave the sequence unchanged.
                int theSeqSent = tData.sq;
                if (!isHeartbeat)
                {
                    UpdateSequenceNumber(ref tData);
                }

                this.LogComm(tData.TerminalID, "T -> " + message);

                byte[] buffer = this.buildMessage(message);

                if (USING_SSL_STREAM)
                    ((SslStream)tData.stream).Write(buffer);
                else
                    ((NetworkStream)tData.stream).Write(buffer, 0, buffer.Length);

                if (waitForSeqNum)
                {
                    long waitStart = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
                    long waitUntil = waitStart + waitMS;
                    while (true)
                    {
                        // With waitMS of zero or less there is no deadline, and the loop ends only
                        // once a reply with a high enough sequence number arrives.
                        if (waitMS > 0)
                        {
                            long nowMillis = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
                            if (nowMillis >= waitUntil)
                            {
                                tData.rxTimedOut = true;
                                break;
                            }
                        }
                        // Reads block, so the deadline is only checked between reads, and the wait
                        // can run past waitMS.
                        ReceiveMessage(ref tData);
                        // rxsq is expected to be updated while received messages are processed. A
                        // reply numbered at or above the sent number ends the wait.
                        if (tData.rxsq >= theSeqSent)
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // All errors, including write failures, are swallowed, and the caller gets no
                // signal other than rxTimedOut.
                ;
            }
        }

        private void ReceiveMessage(ref TerminalData tData)
        {
            try
            {
                int bytesrecv = 0;
                int totalrecv = 0;
                byte[] buffer = new byte[RECV_LEN];
                byte[] rxmessage = null;

                if (USING_SSL_STREAM)
                    bytesrecv = ((SslStream)tData.stream).Read(buffer, 0, RECV_LEN);
                else
                    bytesrecv = ((NetworkStream)tData.stream).Read(buffer, 0, RECV_LEN);

                // Reads of five bytes or fewer are dropped. A usable frame needs the 4-byte length
                // header plus at least one byte.
                if (bytesrecv > 5)
                {
                    totalrecv += bytesrecv;
                    rxmessage = new byte[bytesrecv];
                    Array.Copy(buffer, rxmessage, bytesrecv);

                    // The first 8 hex digits are the 4 header bytes read as a big-endian length,
                    // e.g. 00 00 00 2A gives 42 bytes expected after the header.
                    int rxmsglen = Convert.ToInt32(General.ByteArrayToHexString(rxmessage).Substring(0, 8), 16);
                    // Keeps reading while the bytes after the 4-byte header are fewer than the
                    // declared length.
                    while (rxmsglen > totalrecv - 4)
                    {
                        byte[] prevrxmessage = rxmessage;
                        if (USING_SSL_STREAM)
                            bytesrecv = ((SslStream)tData.stream).Read(buffer, 0, RECV_LEN);
                        else
                            bytesrecv = ((NetworkStream)tData.stream).Read(buffer, 0, RECV_LEN);

                        if (bytesrecv <= 0)
                            throw new IOException("Connection closed while receiving message");

                        totalrecv += bytesrecv;
                        // Grows the buffer by copying the earlier bytes and appending only the
                        // bytes returned by this read.
                        rxmessage = new byte[totalrecv];
                        Array.Copy(prevrxmessage, rxmessage, prevrxmessage.Length);
                        int j = 0;
                        for (int i = prevrxmessage.Length; i < totalrecv; i++)
                            rxmessage[i] = buffer[j++];
                    }

                    tData.lastnetworkactivity = DateTime.Now;
                    // One frame can produce several queued messages.
                    Queue<string> rxqueue = EnqueueReceivedData(rxmessage);
                    while (rxqueue.Count > 0)
                    {
                        tData.messagequeue.Enqueue(rxqueue.Dequeue());
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                // Read errors are dropped, and the code still goes on to drain the message queue
                // below.
                string wt = ex.Message;
            }
            catch (Exception ex)
            {
                string wt = ex.Message;
            }


            // This runs even when the read failed, so messages queued on earlier calls are still
            // handled.
            while (tData.messagequeue.Count > 0)
            {
                string rxmessage = tData.messagequeue.Dequeue();
                // Drops the first three characters, the same width as the mark that buildMessage
                // prepends.
                string messageOut = ProcessMessage(rxmessage.Substring(3), ref tData);
                // An "IGNORE" or empty result means no reply is sent.
                if (messageOut != null && messageOut.Length > 0 && messageOut != "IGNORE")
                {
                    // Replies are sent without waiting and, as non-heartbeats, advance the
                    // sequence number.
                    SendMessage(messageOut, ref tData, waitForSeqNum: false, waitMS: HEARTBEAT_TIMEOUT_MS);
                }
            }
        }

        /// <summary>
        /// Build a transmittable byte stream including the byte-order-mark,
        /// the 8-digit hex length, and the conversion of the character stream to hex string,
        /// with the hex equivalents of ASCII chars.
        /// </summary>
        private byte[] buildMessage(string message)
        {
            byte[] rv;
            try
            {
                string prebytes = string.Empty;

                // Prepend the byte-order-mark "EFBBBF"
                string BOM = String.Format("{0}{1}{2}",
                    (Char)0xEF, (Char)0xBB, (Char)0xBF);
                // The length counts characters of mark plus message, as 8 uppercase hex digits. A
                // 10-character message gives 13, written as "0000000D".
                prebytes = BOM + message;
                string byteswide = prebytes.Length.ToString("X8");
                string charwide = General.CharStringToHexString(prebytes);
                // The length digits go ahead of the payload hex, so after conversion they form the
                // 4-byte header that ReceiveMessage parses.
                charwide = byteswide + charwide;

                rv = General.ConvertHexStringToByteArray(charwide);
            }
            catch (Exception)
            {
                // On failure an empty array is returned, so SendMessage writes nothing.
                rv = new byte[0];
            }
            return rv;
        }
        #endregion
    }
}
