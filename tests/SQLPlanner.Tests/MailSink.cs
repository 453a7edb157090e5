/*
 * Runs aiosmtpd as a child process on a free loopback port and reads what it delivers with
 * MimeKit. The constructor returns only once the port accepts TCP connections. To re-reads the
 * maildir on every call, and Dispose stops the process and removes the directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MimeKit;

namespace SQLPlanner.Tests
{
    /// <summary>
    /// The mail sink of this machine (Debian's python3-aiosmtpd) on a free port, storing what it
    /// receives in a maildir.
    /// </summary>
    public sealed class MailSink : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// A per-instance directory under the temp path, so parallel sinks never share mail.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mailsink-" + Guid.NewGuid().ToString("N"));

        public int Port { get; }

        public MailSink()
        {
            // Binding port 0 makes the OS pick a free port; the listener is stopped so aiosmtpd
            // can bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The Mailbox handler writes each message into the maildir at _dir. Standard error is
            // redirected so it can be reported if startup fails.
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {_dir}")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
            // Polls up to 100 times, 100 ms apart (about ten seconds), until a TCP connect
            // succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using var c = new TcpClient("127.0.0.1", Port); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("The mail sink did not start: " + _process.StandardError.ReadToEnd());
        }

        /// <summary>Messages received so far sent to the address.</summary>
        public List<MimeMessage> To(string address) =>
            Directory.Exists(Path.Combine(_dir, "new"))
                ? Directory.GetFiles(Path.Combine(_dir, "new")).Select(f => MimeMessage.Load(f))
                    .Where(m => m.To.Mailboxes.Any(x => x.Address.Equals(address, StringComparison.OrdinalIgnoreCase))).ToList()
                : new List<MimeMessage>();

        public void Dispose()
        {
            // Kill throws InvalidOperationException once the process has exited, and that is
            // ignored, as is an IOException while deleting the folder.
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
