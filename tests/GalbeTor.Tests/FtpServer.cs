/*
 * Starts a throwaway FTP server as a python3 child process and reports its port once it is
 * listening. The constructor writes the Python script into a fresh temporary folder and passes the
 * user, password and root folder as arguments. It then blocks on the first stdout line, which
 * carries the port, while stderr is gathered in the background for error messages. Dispose and the
 * shared Stop method kill the process and delete the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GalbeTor.Tests
{
    /// <summary>
    /// A pyftpdlib server on 127.0.0.1 (a free port) over a temporary folder, with one user who
    /// may read and write everything. Dispose stops it and removes the folder.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Binding to port 0 lets the system choose a free port, and the script prints it with a
        /// flush so the constructor's ReadLine receives it at once.
        /// </summary>
        private const string Script =
            "import sys\n" +
            "from pyftpdlib.authorizers import DummyAuthorizer\n" +
            "from pyftpdlib.handlers import FTPHandler\n" +
            "from pyftpdlib.servers import FTPServer\n" +
            "a = DummyAuthorizer()\n" +
            "a.add_user(sys.argv[1], sys.argv[2], sys.argv[3], perm='elradfmwMT')\n" +
            "FTPHandler.authorizer = a\n" +
            "s = FTPServer(('127.0.0.1', 0), FTPHandler)\n" +
            "print(s.address[1], flush=True)\n" +
            "s.serve_forever()\n";

        private readonly Process process;
        private readonly string baseFolder;
        private readonly StringBuilder log = new StringBuilder();

        public string Host { get { return "127.0.0.1"; } }
        public int Port { get; private set; }
        public string User { get { return "tester"; } }
        public string Password { get { return "secret"; } }
        /// <summary>The folder the server shows as "/".</summary>
        public string Root { get; private set; }
        /// <summary>What the server wrote to stderr so far.</summary>
        public string Log { get { lock (log) return log.ToString(); } }

        public FtpServer()
        {
            baseFolder = Path.Combine(Path.GetTempPath(), "ftpserver-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(baseFolder, "root");
            Directory.CreateDirectory(Root);
            string script = Path.Combine(baseFolder, "server.py");
            File.WriteAllText(script, Script);
            // The script and root paths are quoted because the temporary path may contain spaces.
            var info = new ProcessStartInfo("/usr/bin/python3",
                "\"" + script + "\" " + User + " " + Password + " \"" + Root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            process = Process.Start(info);
            // Output events arrive on another thread, so every access to log, including Log, takes
            // its lock.
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            string line = process.StandardOutput.ReadLine();
            int port;
            // A null line means stdout closed before any port was printed. In either failing case
            // the server is stopped and its folder removed before throwing with whatever stderr
            // held.
            if (line == null || !int.TryParse(line.Trim(), out port))
            {
                Dispose();
                throw new InvalidOperationException("The FTP server did not start: " + Log);
            }
            // The server listens before it prints its port.
            Port = port;
        }

        public void Dispose()
        {
            Stop(process, baseFolder);
        }

        /// <summary>Ends a test server's process and removes its folder.</summary>
        internal static void Stop(Process process, string folder)
        {
            // InvalidOperationException from reading or killing a process that is already gone is
            // ignored. Waiting up to 5 s lets the process release the folder before it is deleted.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
            // A folder still in use is left behind rather than failing the test.
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
