/*
 * Tests IFSF POS-FDC framing and requests over TCP against a running program, with a PAM1000 POS
 * on the same pump as a second view. Frame builds one signed frame, Messages splits a reply buffer
 * back into XML texts, and Request with Send wraps a request body and collects every message in
 * the reply. The single test walks through signature and LogOn checks, a split frame,
 * configuration, an authorised sale with its unsolicited messages, clearing, and a price change
 * seen in the PAM totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace TelroLia.Tests
{
    // IFSF POS-FDC over TCP: IFSFPOSChannel as Program starts it, with the pielibs stand-in fuelling
    public class IfsfTests
    {
        /// <summary>
        /// Frame layout: 4-byte length, bytes 0 and 1, a 16-byte MD5 of the XML followed by the
        /// passphrase, then the Latin-1 body. This is a 22-byte header, so a 100-byte body makes a
        /// 122-byte frame.
        /// </summary>
        static byte[] Frame(string xml, string passphrase = "secret")
        {
            byte[] body = Encoding.Latin1.GetBytes(xml);
            // BitConverter gives the machine's byte order; reversing makes the length big-endian
            // on a little-endian machine, as Messages reads it back.
            byte[] len = BitConverter.GetBytes(body.Length).Reverse().ToArray();
            return len.Concat(new byte[] { 0, 1 }).Concat(MD5.HashData(Encoding.UTF8.GetBytes(xml + passphrase))).Concat(body).ToArray();
        }

        static List<string> Messages(byte[] data)
        {
            List<string> xml = new List<string>();
            // Stops once fewer than 22 bytes remain, so a trailing piece shorter than a header is
            // ignored.
            for (int pos = 0; pos + 22 <= data.Length;)
            {
                // Big-endian length, e.g. bytes 00 00 01 2C give 300, so the body is read from pos
                // + 22 and the next frame starts at pos + 322.
                int n = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                xml.Add(Encoding.Latin1.GetString(data, pos + 22, n));
                pos += 22 + n;
            }
            return xml;
        }

        static string Request(string type, string posdata)
        {
            // Every request uses the same sender POS1, workstation 1 and RequestID 7, which the
            // replies asserted below echo back.
            return "<ServiceRequest RequestType=\"" + type + "\" ApplicationSender=\"POS1\" WorkstationID=\"1\" RequestID=\"7\"><POSdata><POSTimeStamp>"
                + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</POSTimeStamp>" + posdata + "</POSdata></ServiceRequest>";
        }

        static string Send(Pos pos, string type, string posdata)
        {
            // Joins all messages in the reply, solicited and unsolicited, so assertions can search
            // them together.
            return string.Join("\n", Messages(pos.SendBytes(Frame(Request(type, posdata)))));
        }

        [Fact]
        public void LogOnConfigurationAuthoriseSaleMessagesClearAndPriceChange()
        {
            int ifsf = Pos.FreePort(), pam = Pos.FreePort();
            string config = DispenserTests.Channel(1) + DispenserTests.PosChannel("PAM1000", pam)
                + "<POSCHANNEL><Protocol>IFSF</Protocol><Port>" + ifsf + "</Port><Passphrase>secret</Passphrase><Product No=\"1\" Name=\"Unleaded\"/><Product No=\"2\" Name=\"Diesel\"/><Mode No=\"1\" Name=\"Cash\"/></POSCHANNEL>";
            using (ProgramHost host = new ProgramHost(config, ifsf, folder => File.WriteAllText(Path.Combine(folder, "D01.disp"),
                "<Dispenser><Hose><HoseID>1</HoseID><PPU1>1.000</PPU1><PPU2>1.000</PPU2><AssignedGrade>1</AssignedGrade></Hose></Dispenser>")))
            using (Pos pos = new Pos(ifsf))
            using (Pos pamPos = new Pos(pam))
            {
                // Waits until the pump restored from D01.disp reports status 1 on the PAM side.
                Assert.Equal(Pos.Pam("B011"), DispenserTests.WaitStatus(pamPos, "01", '1'));
                string logOn = Request("LogOn", "<InterfaceVersion>1.21</InterfaceVersion>");
                // a frame signed with another passphrase is dropped, and nothing but LogOn is taken before LogOn
                Assert.Empty(pos.SendBytes(Frame(logOn, "other"), 1500));
                // Before LogOn, any other request is answered with OverallResult NoLogon.
                Assert.Contains("OverallResult=\"NoLogon\"", Send(pos, "ClearFuelSaleTrx", "<DeviceClass Type=\"FP\" DeviceID=\"1\" TransactionSeqNo=\"1\"/>"));
                // a frame that comes in two reads is taken whole
                byte[] frame = Frame(logOn);
                // The first read stops 8 bytes into the body, past the 22-byte header; only the
                // second part completes the frame and draws the LogOn reply.
                pos.SendBytes(frame.Take(30).ToArray(), 1500);
                Assert.Contains("RequestType=\"LogOn\"", string.Join("\n", Messages(pos.SendBytes(frame.Skip(30).ToArray()))));
                string dsp = Send(pos, "GetDSPConfiguration", "");
                Assert.Contains("<type>FP</type><deviceid>1</deviceid>", dsp);
                Assert.Contains("<modeno>2</modeno>", dsp);
                // An unknown request type is answered with FormatError.
                Assert.Contains("FormatError", Send(pos, "GetNothing", ""));

                // $30.00 at 1.000: 30 units, more than 5 s of fuelling, so fuelling messages are sent
                string auth = Send(pos, "AuthoriseFuelPoint", "<DeviceClass Type=\"FP\" DeviceID=\"1\"><MaxTrxAmount>30.00</MaxTrxAmount><FuelMode ModeNo=\"1\"/><ReleaseToken>9</ReleaseToken><POSTransactionData>T</POSTransactionData></DeviceClass>");
                Assert.Contains("OverallResult=\"Success\"", auth);
                StringBuilder unsolicited = new StringBuilder();
                // Reads unsolicited messages in 500 ms slices, up to 60 times, until one reports
                // FDC_READY.
                for (int i = 0; i < 60 && !unsolicited.ToString().Contains("FDC_READY"); i++)
                    unsolicited.Append(string.Join("\n", Messages(pos.Read(500))));
                Assert.Contains("<DeviceState>FDC_FUELLING</DeviceState>", unsolicited.ToString());
                Assert.Contains("MessageType=\"FuelSaleTrx\"", unsolicited.ToString());
                // The ReleaseToken is the 9 sent with AuthoriseFuelPoint, carried back in the sale
                // message.
                Assert.Contains("<ReleaseToken>9</ReleaseToken>", unsolicited.ToString());
                Assert.Equal(Pos.Pam("B013"), DispenserTests.WaitStatus(pamPos, "01", '3'));
                Assert.Contains("<SaleDollar>30", Send(pos, "GetCurrentFuellingStatus", "<DeviceClass Type=\"FP\" DeviceID=\"1\"/>"));
                // Contains matches exact text, so the reply's root attributes must appear in this
                // order with the xsi namespace first.
                Assert.Contains("<ServiceResponse xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" RequestType=\"GetFuelSalesTrxDetails\" ApplicationSender=\"POS1\" WorkstationID=\"1\" RequestID=\"7\" OverallResult=\"Success\"",
                    Send(pos, "GetFuelSalesTrxDetails", "<DeviceClass Type=\"FP\" DeviceID=\"1\" TransactionSeqNo=\"1\"/>"));

                Send(pos, "ClearFuelSaleTrx", "<DeviceClass Type=\"FP\" DeviceID=\"1\" TransactionSeqNo=\"1\"/>");
                // Clearing transaction 1 returns the pump to status 1 on the PAM side.
                Assert.Equal(Pos.Pam("B011"), DispenserTests.WaitStatus(pamPos, "01", '1'));

                Assert.Contains("RequestType=\"ChangeFuelPrice\" ApplicationSender=\"POS1\" WorkstationID=\"1\" RequestID=\"7\" OverallResult=\"Success\"",
                    Send(pos, "ChangeFuelPrice", "<Product ProductNo=\"1\"><FuelMode ModeNo=\"1\"><PriceNew>2.500</PriceNew></FuelMode></Product>"));
                string totals = "";
                // Accepts a reply ending in 2500, then ETX, then any one final character, retrying
                // for up to 10 seconds.
                for (int i = 0; i < 50 && !totals.EndsWith("2500" + Pos.ETX + totals.LastOrDefault()); i++) { Thread.Sleep(200); totals = pamPos.Send(Pos.Pam("C0111")); }
                // The totals hold the earlier sale, 30.00 units and $30.00 in hundredths as 3000
                // each, next to the new price 2500.
                Assert.Equal(Pos.Pam("C0111" + "0000003000" + "0000003000" + "0" + "2500"), totals);
            }
        }
    }
}
