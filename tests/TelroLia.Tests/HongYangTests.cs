/*
 * Runs a HongYang serial pump with both a PAM1000 POS and a PCC POS. The hose price is set over
 * PCC DH, then a $5.00 preset sale is read back and paid over PAM, and a $90.00 sale is stopped
 * and resumed. Devices.WaitFor confirms that each step reached the pump by the command text it
 * expects: a price of 1999, then cmd 10 after the stop and cmd 11 after the resume.
 */
using System;
using Xunit;

namespace TelroLia.Tests
{
    public class HongYangTests
    {
        [Fact]
        public void PricedPumpRunsAPresetSaleAndIsStoppedAndResumed()
        {
            int pam = Pos.FreePort(), pcc = Pos.FreePort();
            Devices devices = null;
            string config = "<DISPENSERCHANNEL><ChannelID>1</ChannelID><CommType>SERIAL</CommType><Protocol>HONGYANG</Protocol><Port>HY1</Port></DISPENSERCHANNEL>"
                + DispenserTests.PosChannel("PAM1000", pam) + DispenserTests.PosChannel("PCC", pcc);
            using (ProgramHost host = new ProgramHost(config, pam, folder => devices = new Devices(folder, "HY1=hongyang")))
            using (devices)
            using (Pos pos = new Pos(pam))
            using (Pos pccPos = new Pos(pcc))
            {
                // a pump that DH creates is read back from the pump at its first poll: a price that this overwrites is sent again
                bool priced = false;
                // Up to three DH sends; the loop ends as soon as the pump is seen receiving price
                // 1999.
                for (int i = 0; i < 3 && !priced; i++)
                {
                    Assert.Equal("\x06", pccPos.Send(Pos.Pcc("DH011001999001999")));   // hose 1 at 1.999
                    priced = devices.WaitFor("cmd 80 data 1999");                      // the price reached the pump
                }
                Assert.True(priced);
                Assert.Equal("\x06", pos.Send(Pos.Pam("P010100000500")));          // $5.00
                // The wait is 40 seconds rather than the default 20.
                Assert.Equal(Pos.Pam("B013"), DispenserTests.WaitStatus(pos, "01", '3', 40));
                // 5 / 1.999 = 2.50125 units, carried as 00002501 thousandths next to the $5.000
                // amount and the 1999 price.
                Assert.Equal(Pos.Pam("A01/0" + "00002501" + "00005000" + "0" + "1999" + "0"), pos.Send(Pos.Pam("A01")));
                Assert.Equal("\x06", pos.Send(Pos.Pam("R01")));

                // A $90.00 preset keeps the pump in status 2 long enough for it to be stopped.
                Assert.Equal("\x06", pos.Send(Pos.Pam("P010100009000")));          // $90.00
                Assert.Equal(Pos.Pam("B012"), DispenserTests.WaitStatus(pos, "01", '2', 40));
                Assert.Equal("\x06", pos.Send(Pos.Pam("E01")));
                Assert.True(devices.WaitFor("cmd 10"));
                Assert.Equal(Pos.Pam("B018"), DispenserTests.WaitStatus(pos, "01", '8', 20));
                // G01 must be acknowledged, and the pump must then receive cmd 11.
                Assert.Equal("\x06", pos.Send(Pos.Pam("G01")));
                Assert.True(devices.WaitFor("cmd 11"));
            }
        }
    }
}
