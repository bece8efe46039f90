/*
 * Drives Gilbarco serial dispenser channels through a PAM1000 POS over TCP. Each test starts its
 * own ProgramHost on a free port, with config built from Channel and PosChannel, which other test
 * classes also use. LogOn and WaitStatus are shared helpers: one logs a pump on and prices it, the
 * other polls a pump's B status until a wanted value appears or time runs out. Tests cover a money
 * preset sale read back, paid and totalled, a fill-up, a stop and resume, pumps restored from
 * .disp files, a start without the pump library, and a scheduled price change read from LiteDB.
 */
using System;
using System.IO;
using System.Threading;
using LiteDB;
using Xunit;

namespace TelroLia.Tests
{
    // pumps on a native-library channel (the pielibs stand-in), driven by a PAM1000 POS over TCP
    public class DispenserTests
    {
        /// <summary>
        /// The port name follows the channel id, e.g. Channel(3) uses ttyS3.
        /// </summary>
        public static string Channel(int id) { return "<DISPENSERCHANNEL><ChannelID>" + id + "</ChannelID><CommType>SERIAL</CommType><Protocol>GILBARCO</Protocol><Port>ttyS" + id + "</Port></DISPENSERCHANNEL>"; }
        public static string PosChannel(string protocol, int port) { return "<POSCHANNEL><Protocol>" + protocol + "</Protocol><CommType>ETHERNET</CommType><Port>" + port + "</Port></POSCHANNEL>"; }

        // a pump logged on must be priced before the next poll drops it: try again when the poll came between
        public static void LogOn(Pos pos, string nn, string price = "1999")
        {
            // Up to 10 attempts, each waiting 500 ms before checking that the pump reports status
            // 1.
            for (int i = 0; i < 10; i++)
            {
                pos.Send(Pos.Pam("L" + nn));
                // The price is four digits following a fixed prefix; the default 1999 matches the
                // 1.999 used elsewhere in these tests.
                pos.Send(Pos.Pam("X00010" + "0" + price));
                Thread.Sleep(500);
                if (pos.Send(Pos.Pam("B" + nn)) == Pos.Pam("B" + nn + "1")) return;
            }
            throw new Exception("pump " + nn + " did not log on");
        }

        /// <summary>
        /// The loop makes seconds * 5 polls at 200 ms, so the default 20 seconds gives 100 polls.
        /// On timeout the last reply is returned, so the caller's Assert.Equal shows the status
        /// actually seen.
        /// </summary>
        public static string WaitStatus(Pos pos, string nn, char status, int seconds = 20)
        {
            string reply = "";
            for (int i = 0; i < seconds * 5; i++)
            {
                reply = pos.Send(Pos.Pam("B" + nn));
                if (reply == Pos.Pam("B" + nn + status)) return reply;
                Thread.Sleep(200);
            }
            return reply;
        }

        [Fact]
        public void MoneyPresetSaleIsReadBackAndPaidOut()
        {
            int port = Pos.FreePort();
            using (ProgramHost host = new ProgramHost(Channel(1) + PosChannel("PAM1000", port), port))
            using (Pos pos = new Pos(port))
            {
                LogOn(pos, "01");
                Assert.Equal("\x06", pos.Send(Pos.Pam("X0111")));            // hose 1 carries grade 1
                Assert.Equal("\x06", pos.Send(Pos.Pam("X0011001999")));      // grade 1 cash 1.999
                Assert.Equal("\x06", pos.Send(Pos.Pam("P010100000500")));    // $5.00, cash
                // $5.00 at 1.999 is 5 / 1.999 = 2.50125 units, which the A01 reply carries as
                // 00002501 in thousandths.
                Assert.Equal(Pos.Pam("B013"), WaitStatus(pos, "01", '3'));
                // product, MOP (1 cash), volume x1000, amount x1000, price x1000
                Assert.Equal(Pos.Pam("A01" + "11" + "00002501" + "00005000" + "0" + "1999" + "0"), pos.Send(Pos.Pam("A01")));
                // Paying out with R01 returns the pump to status 1.
                Assert.Equal("\x06", pos.Send(Pos.Pam("R01")));
                // The grade totals that follow carry the same sale in hundredths: 2.501 units
                // gives 250, and $5.00 gives 500.
                Assert.Equal(Pos.Pam("B011"), WaitStatus(pos, "01", '1'));
                // totals of grade 1 (hose 1): volume x100, amount x100, price x1000
                Assert.Equal(Pos.Pam("C0111" + "0000000250" + "0000000500" + "0" + "1999"), pos.Send(Pos.Pam("C0111")));
                // a preset with its maximum, $3
                Assert.Equal("\x06", pos.Send(Pos.Pam("M011" + "0" + "1999" + "00003")));
                Assert.Equal(Pos.Pam("B013"), WaitStatus(pos, "01", '3'));
                // The eight characters at offset 14 are the field that held 00005000 in the first
                // sale; 00003000 shows that the $3 maximum was kept.
                Assert.Equal("00003000", pos.Send(Pos.Pam("A01")).Substring(14, 8));
            }
        }

        [Fact]
        public void FillUpRunsToTheFullTank()
        {
            int port = Pos.FreePort();
            using (ProgramHost host = new ProgramHost(Channel(2) + PosChannel("PAM1000", port), port))
            using (Pos pos = new Pos(port))
            {
                // A price of 1.000 makes the A reply's volume and amount digits identical for the
                // fill-up.
                LogOn(pos, "17", "1000");
                Assert.Equal("\x06", pos.Send(Pos.Pam("S170")));
                Assert.Equal(Pos.Pam("B173"), WaitStatus(pos, "17", '3'));
                string sale = pos.Send(Pos.Pam("A17"));
                Assert.Equal("00020000" + "00020000", sale.Substring(6, 16));   // 20 units at 1.000, credit
            }
        }

        [Fact]
        public void StoppedPumpHoldsUntilResumed()
        {
            int port = Pos.FreePort();
            using (ProgramHost host = new ProgramHost(Channel(3) + PosChannel("PAM1000", port), port))
            using (Pos pos = new Pos(port))
            {
                LogOn(pos, "33");
                // A $99.99 preset keeps the pump fuelling long enough to be caught in status 2.
                Assert.Equal("\x06", pos.Send(Pos.Pam("P330100009999")));
                Assert.Equal(Pos.Pam("B332"), WaitStatus(pos, "33", '2'));
                Assert.Equal("\x06", pos.Send(Pos.Pam("E33")));
                Assert.Equal(Pos.Pam("B338"), WaitStatus(pos, "33", '8'));
                // Two reads a second apart must be identical, so no fuel is counted while the pump
                // holds in status 8.
                string held = pos.Send(Pos.Pam("A33"));
                Thread.Sleep(1000);
                Assert.Equal(held, pos.Send(Pos.Pam("A33")));
                // G33 resumes the pump, and it must go back to status 2.
                Assert.Equal("\x06", pos.Send(Pos.Pam("G33")));
                Assert.Equal(Pos.Pam("B332"), WaitStatus(pos, "33", '2'));
            }
        }

        [Fact]
        public void PumpsAreRestoredFromTheirDispFilesAndStoredAgain()
        {
            string disp = "<Dispenser><Hose><HoseID>1</HoseID><PPU1>1.999</PPU1><PPU2>1.999</PPU2><AssignedGrade>1</AssignedGrade></Hose></Dispenser>";
            int port = Pos.FreePort();
            // channel 7 counts volumes in hundredths, its pump 100 alone
            using (ProgramHost host = new ProgramHost(Channel(4) + Channel(7).Replace("</Port>", "</Port><VolumeDP>2</VolumeDP>") + PosChannel("PAM1000", port), port, folder =>
            {
                // Both files hold the same one-hose dispenser priced 1.999 on grade 1.
                File.WriteAllText(Path.Combine(folder, "D49.disp"), disp);
                File.WriteAllText(Path.Combine(folder, "D100.disp"), disp);
            }))
            using (Pos pos = new Pos(port))
            {
                // Pump 49 reaches status 1 without any LogOn, so its state came from D49.disp.
                Assert.Equal(Pos.Pam("B491"), WaitStatus(pos, "49", '1'));
                foreach (string file in new[] { "D49.disp", "D100.disp" })
                {
                    // Each file gets up to 60 checks at 250 ms, 15 seconds, to be rewritten with a
                    // LastUpdate entry.
                    for (int i = 0; i < 60 && !File.ReadAllText(Path.Combine(host.Folder, file)).Contains("LastUpdate"); i++) Thread.Sleep(250);
                    Assert.Contains("LastUpdate", File.ReadAllText(Path.Combine(host.Folder, file)));
                }
                // Pump 49 is stored with 3 volume decimals, while pump 100, on channel 7 with
                // VolumeDP 2, is stored with 2.
                Assert.Contains("<VolumeDecimals>3</VolumeDecimals>", File.ReadAllText(Path.Combine(host.Folder, "D49.disp")));
                Assert.Contains("<VolumeDecimals>2</VolumeDecimals>", File.ReadAllText(Path.Combine(host.Folder, "D100.disp")));
            }
        }

        [Fact]
        public void AMissingPumpLibraryStopsNoOtherPart()
        {
            int port = Pos.FreePort();
            // the program in a folder of its own, without the pump library
            using (ProgramHost host = new ProgramHost(Channel(8) + PosChannel("PAM1000", port), port, folder =>
            {
                // Copies the test's whole output tree into folder/bin, with libpielibs.so alone
                // left out, and the host runs from that bin folder.
                foreach (string dir in Directory.GetDirectories(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(Path.Combine(folder, "bin", Path.GetRelativePath(AppContext.BaseDirectory, dir)));
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
                    if (Path.GetFileName(file) != "libpielibs.so") File.Copy(file, Path.Combine(folder, "bin", Path.GetRelativePath(AppContext.BaseDirectory, file)));
            }, "bin"))
            using (Pos pos = new Pos(port))
            {
                Thread.Sleep(3000);
                // After 3 seconds the program must still be running, and the PAM POS must still
                // answer, reporting status 6 for pump 95.
                Assert.False(host.WaitForExit(0));
                Assert.Equal(Pos.Pam("B956"), pos.Send(Pos.Pam("B95")));
            }
        }

        /// <summary>
        /// Record shape inserted into the pricechanges collection; its property names are the field
        /// names the record is stored under.
        /// </summary>
        public class PriceChangeRecord
        {
            public int ID { get; set; }
            public DateTime effectivetime { get; set; }
            public string productno { get; set; }
            public decimal price { get; set; }
            public string fuelmode { get; set; }
        }

        [Fact]
        public void ScheduledPriceChangeIsAppliedWhenDue()
        {
            int port = Pos.FreePort();
            using (ProgramHost host = new ProgramHost(Channel(5) + PosChannel("PAM1000", port), port, folder =>
            {
                using (LiteDatabase db = new LiteDatabase(Path.Combine(folder, "PriceChanges.db")))
                    db.GetCollection<PriceChangeRecord>("pricechanges").Insert(new PriceChangeRecord { effectivetime = DateTime.Now.AddSeconds(6), productno = "0", price = 2.345m, fuelmode = "1" });
            }))
            using (Pos pos = new Pos(port))
            {
                LogOn(pos, "65");
                // Before the change is due, the totals reply still shows the logged-on price 1999.
                Assert.Equal(Pos.Pam("C6501" + "0000000000" + "0000000000" + "0" + "1999"), pos.Send(Pos.Pam("C6501")));
                string reply = "";
                // Polls up to 50 times at 200 ms, 10 seconds, for the new price 2345 to appear.
                for (int i = 0; i < 50 && !reply.Contains("2345"); i++)
                {
                    Thread.Sleep(200);
                    reply = pos.Send(Pos.Pam("C6501"));
                }
                Assert.Equal(Pos.Pam("C6501" + "0000000000" + "0000000000" + "0" + "2345"), reply);
            }
        }
    }
}
