/*
 * Runs a helper script from the stubs folder as a child process and exposes the port it listens
 * on. The port is picked before the start, passed in through the {0} placeholder in args, and
 * polled by connecting until the script answers. Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SydeRel.Tests
{
    // Starts a stand-in from stubs/ on a free loopback port and waits until it listens.
    sealed class Stub : IDisposable
    {
        public readonly int Port = FreePort();
        private readonly Process _process;

        public Stub(string script, string args)
        {
            // Goes four levels up from the test output folder to reach stubs.
            string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs", script));
            _process = Process.Start(new ProcessStartInfo(script.EndsWith(".py") ? "python3" : "bash",
                "\"" + path + "\" " + string.Format(args, Port)) { UseShellExecute = false, RedirectStandardError = true });
            // Stderr is redirected and drained by an empty handler, so a script that writes a lot
            // cannot block on a full pipe.
            _process.ErrorDataReceived += delegate { };
            _process.BeginErrorReadLine();
            // Up to 100 attempts 100 ms apart, about ten seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException(script + " lauscht nicht");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back and released again.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored.
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
