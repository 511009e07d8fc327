/*
 * Exercises the licence manager, activation, the error report text and the start-up version check
 * without their views. Each test moves license.xml aside under a GUID-suffixed name. It also
 * points the process-wide default web proxy at a loopback listener that records the first line of
 * every connection and answers 502, so every outgoing request fails locally. Dispose puts both
 * back. Tests write a licence whose machine feature is this machine's id and whose signature does
 * not verify, then check the manager's state, its out values and the request lines the proxy
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AboutViewModels;
using Application;
using CommonServiceLocator;
using ErrorReporting;
using FileTransferApp;
using Licensing2;
using NyPf9UC7yJPPBWUP6IK;
using ViewModels;
using Xunit;

namespace GalbeTor.Tests
{
    /// <summary>
    /// Licence state, activation, the version check and the error report, below their views.
    /// Web requests go through a local proxy that refuses them; license.xml is put back as it was.
    /// </summary>
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// The licence file lives in the settings file's save directory; the constructor creates
        /// that directory so WriteLicense can write here even on a profile that never saved
        /// settings.
        /// </summary>
        private readonly string licensePath = Path.Combine(AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml");
        /// <summary>
        /// Stays null when no licence existed before the test, and Dispose then only deletes
        /// whatever the test wrote.
        /// </summary>
        private readonly string backup;
        /// <summary>
        /// Captured at construction so Dispose can restore the default proxy; otherwise later tests
        /// in the process would keep sending requests to a stopped listener.
        /// </summary>
        private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
        private readonly RefusingProxy refusing = new RefusingProxy();

        public LicenceTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(licensePath));
            if (File.Exists(licensePath))
            {
                // The GUID suffix keeps this backup from colliding with any other file already in
                // the folder.
                backup = licensePath + "." + Guid.NewGuid().ToString("N");
                File.Move(licensePath, backup);
            }
            // Every WebRequest that uses the default proxy now goes through RefusingProxy. An
            // HTTPS request arrives as a CONNECT line naming host and port, which is what the
            // tests assert on.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + refusing.Port);
        }

        public void Dispose()
        {
            // Restores the proxy before stopping the listener, so nothing new is routed to a
            // closed port.
            WebRequest.DefaultWebProxy = proxy;
            refusing.Dispose();
            // File.Delete does nothing for a missing file, so tests that wrote no licence pass
            // through unharmed. Deleting first is needed because File.Move throws when the target
            // already exists.
            File.Delete(licensePath);
            if (backup != null)
                File.Move(backup, licensePath);
        }

        private void WriteLicense(string expiration)
        {
            // The uhid feature carries this machine's id, so the document differs from a valid one
            // in its signature. The uacid feature holds CODE, the same code the activation test
            // passes in.
            File.WriteAllText(licensePath, "<License>\n  <Expiration>" + expiration + "</Expiration>\n"
                + "  <Customer><Name>Ann</Name><Email>ann%40example.org</Email></Customer>\n"
                + "  <ProductFeatures><Feature name=\"uhid\">" + xiUCL6CewRXIoiVcLSJ.MachineId.Value() + "</Feature><Feature name=\"uacid\">CODE</Feature></ProductFeatures>\n"
                + "  <Signature>MAYCAQECAQE=</Signature>\n</License>");
        }

        [Fact]
        public void NoLicenceFileCountsAsActivated()
        {
            // With no license.xml at all, the state counts as activated and CheckLicense passes
            // with expires false.
            LicenseManager.UpdateState();
            Assert.True(LicenseManager.IsActivated());
            Assert.True(LicenseManager.CheckLicense(out bool expires, out DateTime expiration));
            Assert.False(expires);
        }

        [Fact]
        public void LicenceWhoseSignatureDoesNotVerifyIsRefused()
        {
            WriteLicense("2099-01-01T00:00:00");
            // A future expiration with a signature that fails is refused, and expires stays false
            // because the date has not passed.
            Assert.False(LicenseManager.CheckLicense(out bool expires, out DateTime expiration));
            Assert.False(expires);
            LicenseManager.UpdateState();
            Assert.False(LicenseManager.IsActivated());
            // Rejecting the signature needs no network call; the proxy recorded no request.
            Assert.Empty(refusing.Requests);
        }

        [Fact]
        public void ExpiredLicenceIsRefusedWithItsExpirationDate()
        {
            WriteLicense("2001-02-03T00:00:00");
            // A licence whose date has passed is refused with expires set to true, and the date
            // written into the file comes back through the out parameter.
            Assert.False(LicenseManager.CheckLicense(out bool expires, out DateTime expiration));
            Assert.True(expires);
            Assert.Equal(new DateTime(2001, 2, 3), expiration);
        }

        [Fact]
        public void ActivationEndsInItsErrorTextAndLeavesTheStateAsItWas()
        {
            WriteLicense("2099-01-01T00:00:00");
            // The file text is kept so the test can show that the failed activation leaves
            // license.xml unchanged.
            string before = File.ReadAllText(licensePath);
            LicenseManager.UpdateState();
            string result = LicenseManager.ActivateLicense("CODE");
            // The proxy's 502 makes the activation request fail, and the returned string begins
            // with the support message built from AppInfo.SupportEmail.
            Assert.StartsWith("There was an error activating the license contact " + AppInfo.SupportEmail(), result);
            // The first recorded line shows the activation went out as a tunnel to the activation
            // URL's host on port 443.
            Assert.Contains("CONNECT " + new Uri(AppInfo.ActivationUrl()).Host + ":443", refusing.Requests[0]);
            Assert.False(LicenseManager.IsActivated());
            Assert.Equal(before, File.ReadAllText(licensePath));
        }

        [Fact]
        public void ErrorReportDropsTheStackFramePrefixes()
        {
            // Message is built from CapturedException.
            var vm = new ErrorReportViewModel();
            // The inner exception's text is included after the outer one's.
            vm.CapturedException = new FramedException("outer", new FramedException("inner", null));
            // Expected shape of each exception's text once the report drops the three-space indent
            // and the at/en/em/à word before each frame. For example, "X: outer\n   at 1()"
            // becomes "X: outer\n1()". The two exceptions are separated by a blank line.
            string frames = "X: {0}\n1()\n2()\n3()\n4()";
            Assert.StartsWith(string.Format(frames, "outer") + Environment.NewLine + Environment.NewLine + string.Format(frames, "inner"), vm.Message);
            // The report ends with a line giving the running OS version.
            Assert.EndsWith("OS version: " + Environment.OSVersion, vm.Message);
        }

        [Fact]
        public void ServicesStartSendTheVersionCheckWhichFailsQuietly()
        {
            // Constructing the locator is what makes ServiceLocator.Current able to resolve
            // AboutViewModel on the next line; the instance itself is not kept.
            new Bootstrap.ViewModelLocator();
            AboutViewModel about = ServiceLocator.Current.GetInstance<AboutViewModel>();
            var checkedVersion = new ManualResetEventSlim();
            var checkedLicence = new ManualResetEventSlim();
            // A NotUpToDate change on the about view model is the sign that the version check has
            // ended.
            System.ComponentModel.PropertyChangedEventHandler onRefresh = (s, e) => { if (e.PropertyName == "NotUpToDate") checkedVersion.Set(); };
            LicenseActivatedHandler onActivated = () => checkedLicence.Set();
            about.PropertyChanged += onRefresh;
            LicenseManager.Activated += onActivated;
            try
            {
                // Initialize starts both the version check and the licence check, which finish on
                // other threads, so each event is awaited for up to 30 s.
                AppServices.Instance().Initialize();
                Assert.True(checkedVersion.Wait(30000));
                Assert.True(checkedLicence.Wait(30000));
            }
            finally
            {
                // Handlers are detached in finally so a timed-out wait does not leave them on the
                // shared view model and the static event.
                about.PropertyChanged -= onRefresh;
                LicenseManager.Activated -= onActivated;
            }
            // The version check is the first request the proxy saw, sent as a tunnel to the
            // version-check host on port 443.
            Assert.Contains("CONNECT " + new Uri(AppInfo.VersionCheckUrl()).Host + ":443", refusing.Requests[0]);
            // Because the request failed, the update checker reports no update.
            Assert.False(AppServices.Instance().GetUpdateChecker().HasUpdate());
        }

        /// <summary>
        /// An exception whose text has a frame in each language the report strips.
        /// </summary>
        private class FramedException : Exception
        {
            public FramedException(string message, Exception inner) : base(message, inner)
            {
            }

            public override string ToString()
            {
                // Each frame line is a three-space indent, a word and a frame, and the report must
                // strip all four words.
                return "X: " + Message + "\n   at 1()\n   en 2()\n   em 3()\n   à 4()";
            }
        }

        /// <summary>
        /// An HTTP proxy on 127.0.0.1 that records each request line and answers 502.
        /// </summary>
        private class RefusingProxy : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS pick a free loopback port; Port reads the chosen one from
            /// LocalEndpoint after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Written by the Serve thread under a lock on the list itself and read by the tests.
            /// </summary>
            public readonly List<string> Requests = new List<string>();

            public RefusingProxy()
            {
                listener.Start();
                // A background thread, so a blocked AcceptTcpClient never keeps the test process
                // alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port
            {
                get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            }

            private void Serve()
            {
                // The loop has no exit of its own and ends only when an exception leaves it, as
                // AcceptTcpClient throws once Dispose stops the listener.
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream);
                            // Only the request line is kept, for example a CONNECT line with host
                            // and port 443.
                            string line = reader.ReadLine();
                            lock (Requests)
                                Requests.Add(line);
                            // Reads and discards header lines up to the blank line that ends them,
                            // or to end of stream, where ReadLine returns null.
                            while (!string.IsNullOrEmpty(reader.ReadLine()))
                            {
                            }
                            // An empty 502 with Connection: close ends the exchange, and the using
                            // blocks then close the socket.
                            byte[] reply = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // the listener was stopped
                }
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }
    }
}
