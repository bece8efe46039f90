using System;
using System.IO;
using Xunit;

namespace TelroLia.Tests
{
    // PAM1000 / PAM5000 and Wayne HyperPIB through POSChannel, over TCP and over a serial port (a pseudo-terminal)
    public class PosProtocolTests
    {
        /// <summary>
        /// Dispenser file for the one hose of the test's pump, with both unit prices 1.000 and
        /// grade 1; Start writes it under the pump's number.
        /// </summary>
        const string Disp = "<Dispenser><Hose><HoseID>1</HoseID><PPU1>1.000</PPU1><PPU2>1.000</PPU2><AssignedGrade>1</AssignedGrade></Hose></Dispenser>";

        // the program with one POS channel; over serial the POS reaches it through a cable of the device stand-in
        static ProgramHost Start(string protocol, bool serial, int channel, out Pos pos, out Devices devices)
        {
            int port = Pos.FreePort();
            Devices d = null;
            string pos_channel = serial
                ? "<POSCHANNEL><Protocol>" + protocol + "</Protocol><CommType>SERIAL</CommType><Port>POS1</Port></POSCHANNEL>"
                : DispenserTests.PosChannel(protocol, port);
            // The prepare callback runs before the program starts, so D<nn>.disp and the POS1 link
            // exist when it reads its config; waitPort is 0 for serial because the program opens
            // no TCP port there.
            ProgramHost host = new ProgramHost(DispenserTests.Channel(channel) + pos_channel, serial ? 0 : port, folder =>
            {
                // Channel 2 gives (2 - 1) * 16 + 1 = 17, so D17.disp; channel 7 gives 97.
                File.WriteAllText(Path.Combine(folder, "D" + ((channel - 1) * 16 + 1).ToString("00") + ".disp"), Disp);
                if (serial) d = new Devices(folder, "POS1=cable:" + port);
            });
            // d is set inside the callback, which the ProgramHost constructor has already run, so
            // it is assigned here; over TCP it stays null, and a using on a null Devices does
            // nothing.
            devices = d;
            // Pos retries its connection, which covers a cable or channel that starts listening
            // late.
            pos = new Pos(port);
            return host;
        }

        [Theory]
        [InlineData("PAM1000", false, 2)]
        [InlineData("PAM1000", true, 3)]
        [InlineData("PAM5000", true, 4)]
        public void PamSale(string protocol, bool serial, int channel)
        {
            // Pump number of the channel's first dispenser, by the same rule as Start: channel 3
            // gives "33".
            string nn = ((channel - 1) * 16 + 1).ToString("00");
            Pos pos;
            Devices devices;
            using (ProgramHost host = Start(protocol, serial, channel, out pos, out devices))
            using (devices)
            using (pos)
            {
                // Status 1 is required before any authorization; WaitStatus returns the last reply
                // it got.
                Assert.Equal(Pos.Pam("B" + nn + "1"), DispenserTests.WaitStatus(pos, nn, '1'));
                Assert.Equal("\x06", pos.Send(Pos.Pam("X0011002000")));                  // grade 1 cash 2.000
                Assert.Equal("\x06", pos.Send(Pos.Pam("P" + nn + "0100000500")));
                // After the preset the pump must reach status 3 before the sale is read.
                Assert.Equal(Pos.Pam("B" + nn + "3"), DispenserTests.WaitStatus(pos, nn, '3'));
                // At the cash price of 2.000 set above, a $5.00 preset gives 2.500 units, the
                // 00002500 beside 00005000 in the expected reply.
                Assert.Equal(Pos.Pam("A" + nn + "11" + "00002500" + "00005000" + "0" + "2000" + "0"), pos.Send(Pos.Pam("A" + nn)));
                // Pam("B" + nn) is STX, B, two digits, ETX and the LRC, six characters; keeping
                // five and adding X replaces only the LRC, so the frame must be refused with NAK.
                Assert.Equal("\x15", pos.Send(Pos.Pam("B" + nn).Substring(0, 5) + "X"));  // bad LRC
                Assert.Equal(Pos.Pam("B956"), pos.Send(Pos.Pam("B95")));                  // unknown pump
            }
        }

        [Theory]
        [InlineData(false, 5)]
        [InlineData(true, 6)]
        public void HyperPibSaleGradeMapAndTotals(bool serial, int channel)
        {
            // Same pump number rule as PamSale: channel 5 gives "65", channel 6 gives "81".
            string nn = ((channel - 1) * 16 + 1).ToString("00");
            Pos pos;
            Devices devices;
            using (ProgramHost host = Start("WayneHyperPIB", serial, channel, out pos, out devices))
            using (devices)
            using (pos)
            {
                string status = "";
                // HyperPIB replies are compared with no STX, ETX or LRC; the loop polls up to 50
                // times, 200 ms apart, about 10 seconds, and keeps the last reply.
                for (int i = 0; i < 50 && status != "B" + nn + "1"; i++) { System.Threading.Thread.Sleep(200); status = pos.Send(Pos.Pam("B" + nn)); }
                Assert.Equal("B" + nn + "1", status);
                Assert.Equal("a1", pos.Send(Pos.Pam("a1012000")));                       // grade 1, cash, 2.000
                Assert.Equal("g1", pos.Send(Pos.Pam("g" + nn + "1234567")));              // hoses 1-7
                // Reading the map back with "g" + nn + "g" must return the hoses just stored.
                Assert.Equal("g" + nn + "1234567", pos.Send(Pos.Pam("g" + nn + "g")));
                Assert.Equal("\x06", pos.Send(Pos.Pam("P" + nn + "0100000500")));       // $5.00, cash
                // status still holds the idle reply, so this loop polls again until 3, for up to
                // about 20 seconds.
                for (int i = 0; i < 100 && status != "B" + nn + "3"; i++) { System.Threading.Thread.Sleep(200); status = pos.Send(Pos.Pam("B" + nn)); }
                Assert.Equal("B" + nn + "3", status);
                // The $5.00 sale at 2.000 is expected as 2.500 units (00002500) and 00005000 in
                // money; the request names hose 1.
                Assert.Equal("A" + nn + "11" + "00002500" + "00005000" + "02000" + "0", pos.Send(Pos.Pam("A" + nn + "1")));
                string totals = "";
                // Totals may lag the sale, so the loop polls until the 2.500 units appear.
                for (int i = 0; i < 50 && !totals.Contains("00002500"); i++) { System.Threading.Thread.Sleep(200); totals = pos.Send(Pos.Pam("C" + nn + "11")); }
                Assert.Equal("C" + nn + "11" + "0" + "00002500" + "0" + "0000000500" + "00000", totals);
                Assert.Equal("l0", pos.Send(Pos.Pam("ll")));                               // a two-letter read
                // a fleet sale with a $3.00 limit stops there
                Assert.Equal("\x06", pos.Send(Pos.Pam("R" + nn)));
                // status still holds the busy reply of the first sale; after R is acknowledged the
                // pump must report 1 again before the limited sale.
                for (int i = 0; i < 50 && status != "B" + nn + "1"; i++) { System.Threading.Thread.Sleep(200); status = pos.Send(Pos.Pam("B" + nn)); }
                Assert.Equal("\x06", pos.Send(Pos.Pam("L" + nn + "02" + "00000300" + "0")));
                for (int i = 0; i < 100 && status != "B" + nn + "3"; i++) { System.Threading.Thread.Sleep(200); status = pos.Send(Pos.Pam("B" + nn)); }
                // The $3.00 limit at 2.000 stops at 1.500 units, the 00001500 beside 00003000.
                Assert.Equal("A" + nn + "11" + "00001500" + "00003000" + "02000" + "0", pos.Send(Pos.Pam("A" + nn + "1")));
            }
        }

        [Fact]
        public void ClientsThatCloseEndTheirThreadsAndABusyPortStopsNoOtherChannel()
        {
            // A listener of the test holds this port, so both channels configured on it can't open
            // it.
            System.Net.Sockets.TcpListener busy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
            busy.Start();
            int taken = ((System.Net.IPEndPoint)busy.LocalEndpoint).Port, port = Pos.FreePort();
            // The two channels on the taken port come first, so the PAM1000 channel on the free
            // port answers only if their failure stops nothing else.
            string config = DispenserTests.PosChannel("PAM1000", taken) + "<POSCHANNEL><Protocol>IFSF</Protocol><Port>" + taken + "</Port></POSCHANNEL>"
                + DispenserTests.PosChannel("PAM1000", port);
            using (ProgramHost host = new ProgramHost(config, port))
            {
                // Baseline thread count once the free port answers; Threads reads /proc, so this
                // test needs Linux.
                int threads = host.Threads();
                // Each of 20 clients connects, gets the unknown-pump reply and closes, which must
                // end the thread that served it.
                for (int i = 0; i < 20; i++)
                    using (Pos pos = new Pos(port)) Assert.Equal(Pos.Pam("B956"), pos.Send(Pos.Pam("B95")));
                System.Threading.Thread.Sleep(1000);
                // After a one-second pause at most 10 threads may exceed the baseline, fewer than
                // the 20 clients that came and went.
                Assert.InRange(host.Threads(), 0, threads + 10);
                // WaitForExit(0) returning false means the process is still running.
                Assert.False(host.WaitForExit(0));
            }
            // busy stays open until the host is disposed, so the port is taken for the program's
            // whole run.
            busy.Stop();
        }

        [Fact]
        public void PccSerialFrameKeepsItsEscapedEndByteAndAnOverlongFrameIsDropped()
        {
            Pos pos;
            Devices devices;
            using (ProgramHost host = Start("PCC", true, 7, out pos, out devices))
            using (devices)
            using (pos)
            {
                // PCC replies are framed with STX and ETX and carry no LRC.
                string rs = Pos.STX + "RS01000000000" + Pos.ETX;
                string reply = "";
                // The first RS01 replies may not match while the channel starts; the loop gives it
                // about 10 seconds.
                for (int i = 0; i < 50 && reply != rs; i++) { System.Threading.Thread.Sleep(200); reply = pos.Send(Pos.Pam("RS01")); }
                Assert.Equal(rs, reply);
                // PW data escapes its bytes with DLE: the escaped ETX and what follows stay in the frame
                Assert.Equal("\x15", pos.Send(Pos.Pam("PW\x10\x03" + "0" + Pos.STX + "RS01")));
                // An STX followed by 5000 bytes and no ETX must get no reply within 1000 ms.
                Assert.Equal("", pos.Send(Pos.STX + new string('A', 5000), 1000));
                reply = "";   // the serial reader takes the dropped bytes one at a time: on a busy machine the reply may come after a wait
                // Each try waits up to the default 5000 ms, so the channel has up to about 50
                // seconds to answer again.
                for (int i = 0; i < 10 && reply != rs; i++) reply = pos.Send(Pos.Pam("RS01"));
                Assert.Equal(rs, reply);
            }
        }
    }
}
