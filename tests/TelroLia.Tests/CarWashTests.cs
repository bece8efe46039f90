/*
 * Exercises car wash channels end to end: the program is started with a CW channel and a PCC POS
 * channel, and PCC commands are sent to it over TCP. Start builds the config, creates the Devices
 * helper for the wash port inside the host's folder callback, and waits until the wash answers its
 * status poll. Run sends one command, polls its WO status while it stays at 00001, and fetches the
 * WR text only when the status reaches 00002. Tests cover wash codes and reads for both protocols,
 * Unitec price setting, a Unitec silent at start, and a silent wash.
 */
using System;
using System.Threading;
using Xunit;

namespace TelroLia.Tests
{
    // Ryko and Unitec washes on the serial stand-in, through GeneralCWManager as Program creates it (PCC over TCP)
    public class CarWashTests
    {
        // runs one wash command and hands back its text, or the IO status it ended with
        static string Run(Pos pos, string command)
        {
            // Every command must first be acknowledged with ACK before its status is polled.
            Assert.Equal("\x06", pos.Send(Pos.Pcc(command)));
            string status = "";
            // At most 150 polls 200 ms apart, about 30 seconds, before the last status is used as
            // it stands.
            for (int i = 0; i < 150; i++)
            {
                Thread.Sleep(200);
                // command[2] is the third character, the '1' of WC1020, so the status poll here is
                // WO1.
                status = pos.Send(Pos.Pcc("WO" + command[2]));
                if (status != Pos.Pcc("WO" + command[2] + "00001")) break;
            }
            // Any ending other than 00002 is returned as the status itself; a command that
            // finishes without text therefore yields e.g. WO100000 rather than a WR reply.
            if (status != Pos.Pcc("WO" + command[2] + "00002")) return status;
            return pos.Send(Pos.Pcc("WR" + command[2]));
        }

        static ProgramHost Start(string cw, out Pos pos, out Devices devices)
        {
            int pcc = Pos.FreePort();
            Devices d = null;
            // The Devices helper is told CW1=ryko when the CW fragment names RYKO, and unitec
            // otherwise.
            ProgramHost host = new ProgramHost("<CW><ChannelID>1</ChannelID><Port>CW1</Port>" + cw + "</CW>" + DispenserTests.PosChannel("PCC", pcc), pcc,
                folder => d = new Devices(folder, "CW1=" + (cw.Contains("RYKO") ? "ryko" : "unitec")));
            // A lambda cannot capture an out parameter, so the callback sets the local d, which is
            // copied out once the host is constructed.
            devices = d;
            pos = new Pos(pcc);
            string status = "";
            // Polls WS1 up to 100 times at 200 ms, about 20 seconds, until the idle status string
            // comes back.
            for (int i = 0; i < 100 && status != Pos.Pcc("WS1000000000"); i++) { Thread.Sleep(200); status = pos.Send(Pos.Pcc("WS1")); }
            Assert.Equal(Pos.Pcc("WS1000000000"), status);                          // the wash answers its status poll
            return host;
        }

        [Theory]
        [InlineData("<Protocol>RYKO</Protocol>", "RYKO", "Full Price = 800", "InValid")]
        [InlineData("<Protocol>UNITEC</Protocol><Model>POS4000</Model>", "UniTec POS 4000", "Full Price = 00800", "Previously Canceled")]
        public void CodeIsIssuedCheckedAndCancelledAndPricesAndAuditAreRead(string cw, string type, string price, string cancelled)
        {
            Pos pos;
            Devices devices;
            using (ProgramHost host = Start(cw, out pos, out devices))
            using (devices)
            using (pos)
            {
                string issued = Run(pos, "WC1020");                           // program 2, price level 0
                // The issued code ends in 20001, which is the code the following check and void
                // commands name as WK120001 and WV120001.
                Assert.Equal(Pos.Pcc("WR1" + type + "\nCarWashCode=0000020001\nCodeValue=00800\n"), issued);
                Assert.Contains("Wash Code Status=Valid", Run(pos, "WK120001"));
                // Voiding returns no text, so Run hands back the final status, which must be
                // WO100000.
                Assert.Equal(Pos.Pcc("WO100000"), Run(pos, "WV120001"));
                // After the void, each protocol reports the code in its own words: InValid for
                // Ryko and Previously Canceled for Unitec.
                Assert.Contains("Wash Code Status=" + cancelled, Run(pos, "WK120001"));
                // Both protocols report the same 8.00 price, but with different zero padding: 800
                // for Ryko and 00800 for Unitec.
                Assert.Contains(price, Run(pos, "WP1"));
                Assert.Contains("Program # 2", Run(pos, "WA1"));
            }
        }

        [Fact]
        public void UnitecPricesAreSet()
        {
            Pos pos;
            Devices devices;
            using (ProgramHost host = Start("<Protocol>UNITEC</Protocol><Model>CE4000</Model>", out pos, out devices))
            using (devices)
            using (pos)
            {
                // A price update finishes without text, so success shows as the bare WO100000
                // status.
                Assert.Equal(Pos.Pcc("WO100000"), Run(pos, "WU10006000090001300"));
                // The price listing read back must contain 00600 and 01300, both of which appear
                // among the WU command's digits.
                string prices = Run(pos, "WP1");
                Assert.Contains("Full Price = 00600", prices);
                Assert.Contains("Full Price = 01300", prices);
                // Once the port is muted, the same update must end on some other status.
                devices.Request("mute CW1");
                Assert.NotEqual(Pos.Pcc("WO100000"), Run(pos, "WU10006000090001300"));   // a price update the wash did not take
            }
        }

        [Fact]
        public void UnitecThatDoesNotAnswerAtStartIsReadWhenItDoes()
        {
            int pcc = Pos.FreePort();
            Devices devices = null;
            // The wash is muted from the folder callback, before the test body runs, so the first
            // polls go unanswered.
            using (ProgramHost host = new ProgramHost("<CW><ChannelID>1</ChannelID><Port>CW1</Port><Protocol>UNITEC</Protocol><Model>POS4000</Model></CW>"
                + DispenserTests.PosChannel("PCC", pcc), pcc, folder => { devices = new Devices(folder, "CW1=unitec"); devices.Request("mute CW1"); }))
            using (devices)
            using (Pos pos = new Pos(pcc))
            {
                devices.Request("unmute CW1");
                string status = "";
                // The loop's result is not asserted; only the price read that follows shows that
                // the wash was picked up once it answered.
                for (int i = 0; i < 150 && status != Pos.Pcc("WS1000000000"); i++) { Thread.Sleep(200); status = pos.Send(Pos.Pcc("WS1")); }
                Assert.Contains("Full Price = 00800", Run(pos, "WP1"));
            }
        }

        [Fact]
        public void WashThatDoesNotAnswerLeavesAnErrorStatus()
        {
            Pos pos;
            Devices devices;
            using (ProgramHost host = Start("<Protocol>RYKO</Protocol>", out pos, out devices))
            using (devices)
            using (pos)
            {
                devices.Request("mute CW1");
                // With the wash muted, the status that Run ends with must be neither 00001 nor
                // 00002.
                string status = Run(pos, "WC1010");
                Assert.NotEqual(Pos.Pcc("WO100002"), status);
                Assert.NotEqual(Pos.Pcc("WO100001"), status);
            }
        }
    }
}
