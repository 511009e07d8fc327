using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Accounts;
using Utilities;

namespace GalbeTor.Tests
{
    /// <summary>
    /// A WebDAV server (rclone serve webdav) over a temporary folder on 127.0.0.1 and a free port,
    /// with user "u" and password "p". Killed and its folder removed on Dispose.
    /// </summary>
    public sealed class WebDavServer : IDisposable
    {
        public const string User = "u";
        public const string Password = "p";

        private readonly Process process;

        public string Root { get; private set; }

        public string Url { get; private set; }

        public WebDavServer()
        {
            Root = Path.Combine(Path.GetTempPath(), "webdav-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // No directory cache, so files the tests put into Root show at once.
            var info = new ProcessStartInfo("rclone",
                "serve webdav \"" + Root + "\" --addr 127.0.0.1:" + port + " --user " + User + " --pass " + Password +
                " --dir-cache-time 0s --poll-interval 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["RCLONE_CONFIG"] = "/dev/null";
            process = Process.Start(info);
            process.OutputDataReceived += delegate { };
            process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException)
                {
                    if (i > 100 || process.HasExited)
                    {
                        Dispose();
                        throw new InvalidOperationException("rclone serve webdav did not start");
                    }
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// An account of the given provider holding this server's address and credentials as
        /// WebDavProviderBase stores them.
        /// </summary>
        public CloudAccount Account(string provider = "WebDav")
        {
            var account = new CloudAccount { Provider = provider, Name = User };
            account.SetSetting(provider + ".Login", CryptoAndJsonHelper.Encrypt(User), false);
            account.SetSetting(provider + ".Password", CryptoAndJsonHelper.Encrypt(Password), false);
            account.SetSetting(provider + ".Server", CryptoAndJsonHelper.Encrypt(Url), false);
            return account;
        }

        public void Dispose()
        {
            FtpServer.Stop(process, Root);
        }
    }
}
