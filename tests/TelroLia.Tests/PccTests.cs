/*
 * Starts the program with PCC and FuelDirectSocket POS channels and checks three paths. The first
 * is a TLS350 tank report requested over PCC, polled on both sockets and read back. The second is
 * a pump reserved on one PCC port and refused on another until it is released. The third is the
 * NAK replies to unknown commands and badly formed input. Each test takes free ports from
 * Pos.FreePort, and the PAM1000 channel is used only to read the reserved pump's status.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace TelroLia.Tests
{
    // PCC and FuelDirect socket: the POS path to tank gauges, car washes, signs, readers and pump reservation
    public class PccTests
    {
        [Fact]
        public void TankReportIsStartedPolledAndReadBackOverPccAndFds()
        {
            int pcc = Pos.FreePort(), fds = Pos.FreePort();
            string config = "<ATG><CommType>SERIAL</CommType><Protocol>TLS350</Protocol><Port>ttyS1</Port></ATG>"
                + DispenserTests.PosChannel("PCC", pcc) + DispenserTests.PosChannel("FuelDirectSocket", fds);
            using (ProgramHost host = new ProgramHost(config, fds))
            using (Pos pos = new Pos(pcc))
            using (Pos fdsPos = new Pos(fds))
            {
                string status = "";
                // The report request is retried every 100 ms, up to 50 times, until it is accepted
                // with TR1.
                for (int i = 0; i < 50 && status != Pos.Pcc("TR1"); i++) { Thread.Sleep(100); status = pos.Send(Pos.Pcc("TR020000000042")); }
                Assert.Equal(Pos.Pcc("TR1"), status);
                Assert.Equal(Pos.Pcc("TS1"), pos.Send(Pos.Pcc("TS0000000042")));      // busy
                // The same status poll is sent as raw bytes on the FuelDirect socket until it
                // reports TS2.
                for (int i = 0; i < 50 && status != Pos.Pcc("TS2"); i++) { Thread.Sleep(100); status = Encoding.Latin1.GetString(fdsPos.SendBytes(Encoding.Latin1.GetBytes(Pos.Pcc("TS0000000042")))); }
                Assert.Equal(Pos.Pcc("TS2"), status);                                    // ready, the reply sized to itself
                // Once the report is ready, TG with the same id reads it back over PCC.
                string report = pos.Send(Pos.Pcc("TG0000000042"));
                Assert.StartsWith(Pos.STX + "TG022|TLS-350 PORT 2 TANK 2 INVENTORY", report);
                Assert.Contains("TANK 2 DELIVERIES", report);
                Assert.Equal(Pos.Pcc("TS0"), pos.Send(Pos.Pcc("TS0000000043")));      // no such report
            }
        }

        [Fact]
        public void PumpReservedByOnePortIsRefusedToAnother()
        {
            int a = Pos.FreePort(), b = Pos.FreePort(), pam = Pos.FreePort();
            string config = DispenserTests.Channel(1) + DispenserTests.PosChannel("PCC", a) + DispenserTests.PosChannel("PCC", b) + DispenserTests.PosChannel("PAM1000", pam);
            using (ProgramHost host = new ProgramHost(config, pam, folder => File.WriteAllText(Path.Combine(folder, "D01.disp"),
                "<Dispenser><Hose><HoseID>1</HoseID><PPU1>1.000</PPU1><PPU2>1.000</PPU2><AssignedGrade>1</AssignedGrade></Hose></Dispenser>")))
            using (Pos posA = new Pos(a))
            using (Pos posB = new Pos(b))
            using (Pos pamPos = new Pos(pam))
            {
                Assert.Equal(Pos.Pam("B011"), DispenserTests.WaitStatus(pamPos, "01", '1'));
                // Port A's reservation is acknowledged, so port B is refused both a reservation
                // and a release with NAK.
                Assert.Equal("\x06", posA.Send(Pos.Pcc("DR01")));
                Assert.Equal("\x15", posB.Send(Pos.Pcc("DR01")));
                Assert.Equal("\x15", posB.Send(Pos.Pcc("DL01")));
                Assert.Equal(Pos.Pam("B010"), pamPos.Send(Pos.Pam("B01")));              // reserved for another port
                // After port A releases the pump, port B can reserve it.
                Assert.Equal("\x06", posA.Send(Pos.Pcc("DL01")));
                Assert.Equal("\x06", posB.Send(Pos.Pcc("DR01")));
            }
        }

        [Fact]
        public void UnknownCommandAndMalformedFrameGetNak()
        {
            int pcc = Pos.FreePort();
            using (ProgramHost host = new ProgramHost(DispenserTests.PosChannel("PCC", pcc), pcc))
            using (Pos pos = new Pos(pcc))
            {
                // An unknown two-letter command gets NAK.
                Assert.Equal("\x15", pos.Send(Pos.Pcc("QQ01")));
                // TG without its id gets NAK.
                Assert.Equal("\x15", pos.Send(Pos.Pcc("TG")));
                // Text sent without PCC framing gets NAK.
                Assert.Equal("\x15", pos.Send("TS0000000042"));
            }
        }
    }
}
