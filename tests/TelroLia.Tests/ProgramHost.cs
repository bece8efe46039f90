using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelroLia.Tests
{
    // the program as the README starts it: its own process, in a folder of its own, on a config of the test's
    public sealed class ProgramHost : IDisposable
    {
        /// <summary>
        /// A new GUID per host keeps tests from sharing a folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "telrolia-" + Guid.NewGuid().ToString("N"));
        public readonly StringBuilder Output = new StringBuilder();
        private readonly Process process;

        // program: the program's folder inside the test's, when the test prepared one
        public ProgramHost(string configBody, int waitPort = 0, Action<string> prepare = null, string program = null)
        {
            Directory.CreateDirectory(Folder);
            // prepare runs before config.xml is written, so a config.xml it writes is overwritten
            // unless configBody is null.
            if (prepare != null) prepare(Folder);
            if (configBody != null) File.WriteAllText(Path.Combine(Folder, "config.xml"), "<CONFIG>" + configBody + "</CONFIG>");
            // Starts "dotnet <dir>/TelroLia.dll config.xml", with dir the test's output folder or
            // the program subfolder of Folder; config.xml is found relative to the working
            // directory.
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(program == null ? AppContext.BaseDirectory : Path.Combine(Folder, program), "TelroLia.dll") + "\" config.xml")
            {
                WorkingDirectory = Folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.Environment["PIELIBS_FLOW"] = "5";
            process = Process.Start(psi);
            // Handlers run on reader threads while the test may read Output, hence the lock; the
            // end of each stream arrives as a null line, which adds an empty line.
            process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            // Lines are read only once these calls start, so attaching the handlers after
            // Process.Start loses nothing.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // With waitPort set, the constructor returns only once something accepts a connection
            // there, or throws TimeoutException after about 30 seconds.
            if (waitPort > 0) Pos.WaitForPort(waitPort);
        }

        public int Threads()
        {
            // Reads the Threads: line of the Linux /proc status file, skipping its eight
            // characters with Substring(8); 0 if no such line is found.
            foreach (string line in File.ReadLines("/proc/" + process.Id + "/status"))
                if (line.StartsWith("Threads:")) return int.Parse(line.Substring(8).Trim());
            return 0;
        }

        /// <summary>
        /// Once a timed wait sees the exit, the call without a timeout also waits for the
        /// redirected output to be read, so Output is complete when true is returned.
        /// </summary>
        public bool WaitForExit(int ms) { bool exited = process.WaitForExit(ms); if (exited) process.WaitForExit(); return exited; }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; errors are swallowed, as the process may
            // already have exited.
            try { if (!process.HasExited) process.Kill(true); process.WaitForExit(5000); } catch { }
            // A failed delete, for example of files still open, is ignored.
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    // a POS: frames a request, sends it and reads the reply
    public sealed class Pos : IDisposable
    {
        public const char STX = (char)2, ETX = (char)3, ACK = (char)6, NAK = (char)0x15;
        private readonly TcpClient client;
        private readonly NetworkStream stream;

        public Pos(int port)
        {
            // the program opens its channels one after another: a port may listen a little after the one waited for
            for (int i = 0; client == null; i++)
            {
                // The exception filter lets the 301st failure (i == 300) escape, so the wait ends
                // after about 30 seconds.
                try { client = new TcpClient("127.0.0.1", port); }
                catch (SocketException) when (i < 300) { Thread.Sleep(100); }
            }
            stream = client.GetStream();
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port; the listener stops at once so the
            // program can bind it.
            TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            // 300 tries, 100 ms apart; the connection is closed at once and only shows that
            // something listens.
            for (int i = 0; i < 300; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("nothing listens on " + port);
        }

        public static string Pam(string body)
        {
            byte lrc = 0;
            // The LRC XORs the body and the ETX but not the STX: for body "A", 0x41 ^ 0x03 = 0x42,
            // so the frame ends in "B".
            foreach (char c in body + ETX) lrc ^= (byte)c;
            return STX + body + ETX + (char)lrc;
        }

        /// <summary>
        /// PCC frames carry no LRC.
        /// </summary>
        public static string Pcc(string body) { return STX + body + ETX; }

        public byte[] SendBytes(byte[] data, int wait = 5000)
        {
            stream.Write(data, 0, data.Length);
            return Read(wait);
        }

        public string Send(string framed, int wait = 5000)
        {
            // Latin1 maps each character 0 to 255 to one byte and back, so control bytes and the
            // LRC pass unchanged.
            return Encoding.Latin1.GetString(SendBytes(Encoding.Latin1.GetBytes(framed), wait));
        }

        public byte[] Read(int wait)
        {
            MemoryStream ms = new MemoryStream();
            // The read lasts until data has come and paused, or until wait milliseconds pass; with
            // no data it returns an empty array.
            DateTime until = DateTime.Now.AddMilliseconds(wait);
            while (DateTime.Now < until)
            {
                if (stream.DataAvailable)
                {
                    byte[] b = new byte[65536];
                    // After a chunk, 30 ms of quiet ends the reply; more data in that time keeps
                    // the loop reading until the deadline.
                    ms.Write(b, 0, stream.Read(b, 0, b.Length));
                    Thread.Sleep(30);
                    if (!stream.DataAvailable) break;
                }
                else Thread.Sleep(10);
            }
            return ms.ToArray();
        }

        public void Dispose() { client.Dispose(); }
    }
}

namespace TelroLia.Tests
{
    // a stand-in program of stubs/: its output kept, requests written to its standard input
    public class StandIn : IDisposable
    {
        public readonly StringBuilder Output = new StringBuilder();
        private readonly Process process;

        public static string Stubs()
        {
            // Walks up from the test's output folder until one holds a stubs folder; TrimEnd('/')
            // makes GetDirectoryName drop the last folder, not just the slash.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }

        protected StandIn(string script, string arguments, string folder)
        {
            // -u keeps Python's output unbuffered, so lines reach Output as soon as they are
            // written.
            ProcessStartInfo psi = new ProcessStartInfo("python3", "-u \"" + Path.Combine(Stubs(), script) + "\" " + arguments)
            {
                // Without a folder the script runs in the temporary directory.
                WorkingDirectory = folder ?? Path.GetTempPath(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public bool WaitFor(string text, int seconds = 20)
        {
            // seconds * 10 checks, 100 ms apart, 200 for the default 20 seconds; the whole output
            // so far is searched, so text seen earlier matches again.
            for (int i = 0; i < seconds * 10; i++)
            {
                lock (Output) if (Output.ToString().Contains(text)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Request(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

        public void Dispose()
        {
            try { process.Kill(true); process.WaitForExit(5000); } catch { }
        }
    }

    // the serial device stand-ins (stubs/devices.py) on pseudo-terminals linked into a folder
    public sealed class Devices : StandIn
    {
        /// <summary>
        /// Each link is NAME=kind; the constructor waits up to 5 seconds (100 times 50 ms) per link
        /// for a file named NAME in the folder, and goes on without error if none appears.
        /// </summary>
        public Devices(string folder, params string[] links) : base("devices.py", string.Join(" ", links), folder)
        {
            foreach (string link in links)
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(folder, link.Split('=')[0])); i++) Thread.Sleep(50);
        }
    }

    // the payment terminal stand-in (stubs/terminal.py), its events asked for on its standard input
    public sealed class Terminal : StandIn
    {
        /// <summary>
        /// Connects to the program's reader port on loopback, with --tls for a TLS connection.
        /// </summary>
        public Terminal(int port, bool tls) : base("terminal.py", "127.0.0.1:" + port + (tls ? " --tls" : ""), null)
        {
        }
    }
}
