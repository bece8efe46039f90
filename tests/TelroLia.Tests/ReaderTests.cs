using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TelroLia.Tests
{
    // Conexxus terminals connecting to GeneralReaderManager's channel; the POS side through PCC over TCP
    public class ReaderTests
    {
        /// <summary>
        /// ssl sets SSL to 1 or 0; server.pfx and pw are the file and password the TLS test writes;
        /// readerSettings goes inside the Reader element.
        /// </summary>
        static string Config(int reader, int pcc, bool ssl, string readerSettings = "")
        {
            return "<READERCHANNEL><ChannelID>1</ChannelID><Protocol>CONEXXUS</Protocol><Port>" + reader + "</Port><SSL>" + (ssl ? "1" : "0")
                + "</SSL><Certificate>server.pfx</Certificate><CertificatePassword>pw</CertificatePassword><Reader No=\"1\"><Model>WAYNE</Model>" + readerSettings + "</Reader></READERCHANNEL>"
                + DispenserTests.PosChannel("PCC", pcc);
        }

        // reader status: exists, logged on, selection, key type, echo, printer idle, error, paper low, paper out
        static string WaitReaderStatus(Pos pos, string status)
        {
            string reply = "";
            // Polls RS01 up to 100 times, 200 ms apart, about 20 seconds, and returns the last
            // reply for the caller to compare.
            for (int i = 0; i < 100 && reply != Pos.Pcc("RS01" + status); i++) { Thread.Sleep(200); reply = pos.Send(Pos.Pcc("RS01")); }
            return reply;
        }

        // the oldest result of a reader queue, once the terminal's event has reached it
        static string WaitResult(Pos pos, string request)
        {
            string reply = "";
            // An empty reply or NAK means the queue has nothing yet; any other reply ends the
            // poll.
            for (int i = 0; i < 100 && (reply == "" || reply == "\x15"); i++) { Thread.Sleep(200); reply = pos.Send(Pos.Pcc(request)); }
            return reply;
        }

        [Fact]
        public void TerminalLogsOnAndItsCardKeysAndPaperReachThePosWhichDisplaysOnIt()
        {
            int reader = Pos.FreePort(), pcc = Pos.FreePort();
            using (ProgramHost host = new ProgramHost(Config(reader, pcc, false), pcc))
            using (Terminal terminal = new Terminal(reader, false))
            using (Pos pos = new Pos(pcc))
            {
                // 110001000 has exists, logged on and printer idle set and every other flag 0.
                Assert.Equal(Pos.Pcc("RS01" + "110001000"), WaitReaderStatus(pos, "110001000"));
                // Before any card the card queue is empty, so RQ01C is refused.
                Assert.Equal("\x15", pos.Send(Pos.Pcc("RQ01C")));
                terminal.Request("card ;4111111111111111=2512?");
                terminal.Request("keys 1234");
                terminal.Request("paper Low");
                // Only the eighth flag, paper low, changes: 110001000 becomes 110001010.
                Assert.Equal(Pos.Pcc("RS01" + "110001010"), WaitReaderStatus(pos, "110001010"));
                Assert.Equal(Pos.Pcc("RQ01C" + "|;4111111111111111=2512?|"), pos.Send(Pos.Pcc("RQ01C")));
                Assert.Equal(Pos.Pcc("RQ01K1234E"), pos.Send(Pos.Pcc("RQ01K")));
                Assert.Equal("\x06", pos.Send(Pos.Pcc("RD01PUMP 3 READY")));
                Assert.True(terminal.WaitFor("PromptText=\"PUMP 3 READY\""));
            }
        }

        [Fact]
        public void ChipCardOnAQuickChipReaderGoesThroughEmvWithThePos()
        {
            int reader = Pos.FreePort(), pcc = Pos.FreePort();
            string atr = "3B6800000073C84013009000";
            using (ProgramHost host = new ProgramHost(Config(reader, pcc, false, "<QuickChip>1</QuickChip>"), pcc))
            using (Terminal terminal = new Terminal(reader, false))
            using (Pos pos = new Pos(pcc))
            {
                Assert.Equal(Pos.Pcc("RS01" + "110001000"), WaitReaderStatus(pos, "110001000"));
                terminal.Request("chip " + atr);
                // InitiateTransaction carries the amount; the selected application comes back with it
                Assert.Equal(Pos.Pcc("RQ01SApproved|Unknown|0|" + atr + "|4F07A0000000031010" + "9F0206000000000000"), WaitResult(pos, "RQ01S"));
                // After RT01 is acknowledged, the next result is awaited on the RQ01O queue.
                Assert.Equal("\x06", pos.Send(Pos.Pcc("RT01")));
                Assert.StartsWith(Pos.STX + "RQ01OApproved|Unknown|0|" + atr + "|9F0206000000000000" + "9F270180", WaitResult(pos, "RQ01O"));
                // After RX01 is acknowledged, the last result is awaited on the RQ01T queue.
                Assert.Equal("\x06", pos.Send(Pos.Pcc("RX018A023030910A0261C526F9D71B270010")));
                // a QuickChip reader completes with 8A025A33, which the terminal denies, and its result is passed on as approved
                Assert.StartsWith(Pos.STX + "RQ01TApproved|Unknown|0|" + atr + "|8A025A33" + "9F0206000000000000" + "9F270100", WaitResult(pos, "RQ01T"));
            }
        }

        [Fact]
        public void EmvDataFromThePosIsSentToTheTerminalOnceForEachApplication()
        {
            int reader = Pos.FreePort(), pcc = Pos.FreePort();
            // an EMV data file to start from; the file of what was sent can't be written
            using (ProgramHost host = new ProgramHost(Config(reader, pcc, false), pcc, folder =>
            {
                // The program starts from an empty EMV element.
                File.WriteAllText(Path.Combine(folder, "EMVData.xml"), "<EMV></EMV>");
                // A folder named EMVDataSent.xml makes writing a file of that name fail.
                Directory.CreateDirectory(Path.Combine(folder, "EMVDataSent.xml"));
            }))
            using (Terminal terminal = new Terminal(reader, false))
            using (Pos pos = new Pos(pcc))
            {
                Assert.Equal(Pos.Pcc("RS01" + "110001000"), WaitReaderStatus(pos, "110001000"));
                // keys and applications of two RIDs, for this reader alone
                foreach (string rid in new[] { "A000000003", "A000000004" })
                {
                    // RZ01 and RY01 must both be acknowledged for each RID; the reader number 01
                    // follows the command letters.
                    Assert.Equal("\x06", pos.Send(Pos.Pcc("RZ01" + rid + "|||||||||||||||01|03|09|01|HASH|MODULUS|N")));
                    Assert.Equal("\x06", pos.Send(Pos.Pcc("RY01" + rid + "|APP|1010|0002|DC4000A800|0010000000|DC4004F800|9F3704|9F0206|01|0|0|0|0|60D8C8|||||||Y")));
                }
                // sent twice: the failed save of the sent data holds nothing up
                Assert.Equal("\x06", pos.Send(Pos.Pcc("RW01")));
                Assert.Equal("\x06", pos.Send(Pos.Pcc("RW01")));
                Assert.Equal("\x06", pos.Send(Pos.Pcc("RD01SENT")));
                // The count is taken only after the terminal has shown SENT.
                Assert.True(terminal.WaitFor("PromptText=\"SENT\""));
                lock (terminal.Output)
                    Assert.Equal(4, Regex.Matches(terminal.Output.ToString(), "<DownloadApplicationCommand ").Count);
            }
        }

        [Fact]
        public void TerminalLogsOnOverTls()
        {
            int reader = Pos.FreePort(), pcc = Pos.FreePort();
            using (ProgramHost host = new ProgramHost(Config(reader, pcc, true), pcc, folder =>
            {
                // A 2048-bit RSA key signs a CN=localhost certificate valid from one day ago to 30
                // days ahead.
                using (RSA key = RSA.Create(2048))
                {
                    CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // Exported with password pw as server.pfx, matching Certificate and
                    // CertificatePassword in Config.
                    using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30)))
                        File.WriteAllBytes(Path.Combine(folder, "server.pfx"), cert.Export(X509ContentType.Pfx, "pw"));
                }
            }))
            using (Terminal terminal = new Terminal(reader, true))
            using (Pos pos = new Pos(pcc))
            {
                // Reaching logged on is the whole check, with the terminal connected using --tls.
                Assert.Equal(Pos.Pcc("RS01" + "110001000"), WaitReaderStatus(pos, "110001000"));
            }
        }
    }
}
