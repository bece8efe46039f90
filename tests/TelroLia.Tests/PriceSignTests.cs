using System;
using System.Threading;
using Xunit;

namespace TelroLia.Tests
{
    // EverBrite, Skyline and Daktronics signs on the serial stand-in, through GeneralPriceSignManager (PCC over TCP)
    public class PriceSignTests
    {
        /// <summary>
        /// Ten four-digit prices; the fourth is 2599, the fifth 2699 and the sixth 2799, which is
        /// where the expected sign lines come from.
        /// </summary>
        const string Prices = "3459" + "3559" + "3659" + "2599" + "2699" + "2799" + "0000" + "0000" + "0000" + "0000";

        [Theory]
        [InlineData("EVERBRITE", "everbrite", "line 4 shows 2599", "1")]
        [InlineData("SKYLINE", "skyline", "commodity 6 shows 279", "3")]
        [InlineData("DAKTRONICS", "daktronics", "line 5 shows 2699", "2")]
        public void StoredPricesReachTheSignAndAreReportedCurrent(string protocol, string kind, string shown, string dimMode)
        {
            int pcc = Pos.FreePort();
            Devices devices = null;
            using (ProgramHost host = new ProgramHost("<PRICESIGN><ChannelID>1</ChannelID><Port>SIGN1</Port><Protocol>" + protocol + "</Protocol></PRICESIGN>"
                + DispenserTests.PosChannel("PCC", pcc), pcc, folder => devices = new Devices(folder, "SIGN1=" + kind)))
            using (devices)
            using (Pos pos = new Pos(pcc))
            {
                Assert.Equal("\x06", pos.Send(Pos.Pcc("SP1" + Prices)));
                // Skyline shows three digits, so commodity 6 shows 279 for the price 2799.
                Assert.True(devices.WaitFor(shown));
                // The expected SS reply is SS1, two 1 flags, the case's dim mode, 50 for
                // Daktronics and 05 for the others, then the same ten prices back.
                string expected = Pos.Pcc("SS1" + "1" + "1" + dimMode + (protocol == "DAKTRONICS" ? "50" : "05") + Prices);
                string data = "";
                // The status may lag the sign, so SS1 is polled up to 50 times, 200 ms apart.
                for (int i = 0; i < 50 && data != expected; i++) { Thread.Sleep(200); data = pos.Send(Pos.Pcc("SS1")); }
                Assert.Equal(expected, data);                 // comm ok, prices current
            }
        }

        [Fact]
        public void SkylineLineStoredWithoutAPriceKeepsWhatItShows()
        {
            int pcc = Pos.FreePort();
            Devices devices = null;
            using (ProgramHost host = new ProgramHost("<PRICESIGN><ChannelID>1</ChannelID><Port>SIGN1</Port><Protocol>SKYLINE</Protocol></PRICESIGN>"
                + DispenserTests.PosChannel("PCC", pcc), pcc, folder => devices = new Devices(folder, "SIGN1=skyline")))
            using (devices)
            using (Pos pos = new Pos(pcc))
            {
                Assert.Equal("\x06", pos.Send(Pos.Pcc("SP1" + Prices)));
                Assert.True(devices.WaitFor("commodity 6 shows 279"));
                // line 2 without a price: the sign keeps showing its old one, and the new prices are taken once
                Assert.Equal("\x06", pos.Send(Pos.Pcc("SP1" + "3469" + "0000" + Prices.Substring(8))));
                // The new first price 3469 shows as 346, unlike the 345 of the first SP1, so this
                // wait can't match the old line.
                Assert.True(devices.WaitFor("commodity 1 shows 346"));
                // The pause gives the sign time to show commodity 1 again if the prices were taken
                // twice; Assert.Single then fails on any second match.
                Thread.Sleep(4000);
                lock (devices.Output) Assert.Single(System.Text.RegularExpressions.Regex.Matches(devices.Output.ToString(), "commodity 1 shows 346"));
            }
        }

        [Fact]
        public void DaktronicsIsDimmed()
        {
            int pcc = Pos.FreePort();
            Devices devices = null;
            using (ProgramHost host = new ProgramHost("<PRICESIGN><ChannelID>1</ChannelID><Port>SIGN1</Port><Protocol>DAKTRONICS</Protocol></PRICESIGN>"
                + DispenserTests.PosChannel("PCC", pcc), pcc, folder => devices = new Devices(folder, "SIGN1=daktronics")))
            using (devices)
            using (Pos pos = new Pos(pcc))
            {
                Assert.Equal("\x06", pos.Send(Pos.Pcc("SD1201")));             // intensity 20, manual
                Assert.True(devices.WaitFor("mode 1 intensity 20"));
                string data = "";
                // The prefix is SS1, the two 1 flags, mode 1 and intensity 20, in the reply layout
                // of the first test.
                for (int i = 0; i < 50 && !data.StartsWith(Pos.STX + "SS111120"); i++) { Thread.Sleep(200); data = pos.Send(Pos.Pcc("SS1")); }
                Assert.StartsWith(Pos.STX + "SS111120", data);
            }
        }
    }
}
