/*
 * Runs the WebDav provider and disks mounted on it against a local WebDavServer, and checks quota
 * through an HttpListener that answers every request with one fixed response. Disk tests go
 * through OnConnectedDisk, which creates a disk in the shared registry, connects it, hands the job
 * its Dokan operations and removes the disk and its temp cache afterwards. Transfer tests use the
 * provider directly through Connect and count Completed events to show each transfer ends exactly
 * once. Login-dialog tests answer ServerSettingsDialog from a timer, and preset logins go through
 * an unreachable proxy so authentication fails without leaving the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using DiskManager;
using DiskMounting;
using DokanNet;
using Files;
using Folders;
using Providers;
using GalbeTor.FileSystem;
using Utilities;
using ViewModels;
using WebDavPlugin;
using WebDavUi;
using Xunit;
using DokanFileAccess = DokanNet.FileAccess;

namespace GalbeTor.Tests
{
    public class WebDavTests
    {
        private static WebDavProviderBase Connect(WebDavServer server)
        {
            // A new provider from a new registry, so no state carries over between tests.
            var provider = (WebDavProviderBase)new ProviderRegistry().GetProvider("WebDav");
            Assert.True(provider.Authenticate(server.Account()));
            // Authenticate and then Initialize must both succeed before the root folders can be
            // listed.
            Assert.True(provider.Initialize());
            return provider;
        }

        /// <summary>
        /// Runs the download and returns the number of Completed events and the last error.
        /// </summary>
        private static int Download(FileEntry file, Stream target, long offset, out Exception error, out int progress)
        {
            // Changed from the event handlers.
            int completions = 0, progresses = 0;
            Exception last = null;
            var done = new ManualResetEvent(false);
            string path = "";
            var transfer = file.CreateDownload(ref path);
            transfer.ProgressChanged += delegate { progresses++; };
            transfer.Completed += (s, e) => { completions++; last = e.Error; done.Set(); };
            // Start takes the target stream and the offset to begin at.
            Assert.True(transfer.Start(target, offset));
            Assert.True(done.WaitOne(20000));
            // The pause gives a second Completed event time to arrive, so the returned count shows
            // whether the transfer completed more than once.
            Thread.Sleep(200);
            error = last;
            progress = progresses;
            return completions;
        }

        private static int Upload(FolderEntry folder, string name, byte[] data, out bool success)
        {
            int completions = 0;
            var done = new ManualResetEvent(false);
            // Data comes from an in-memory stream of the given bytes, with the current time as
            // both timestamps.
            var upload = folder.AddFile(new MemoryStream(data), name, data.Length, DateTime.Now, DateTime.Now);
            upload.Completed += delegate { completions++; done.Set(); };
            Assert.True(upload.Start());
            Assert.True(done.WaitOne(20000));
            // Same pause as Download, so a duplicate Completed would be counted.
            Thread.Sleep(200);
            success = upload.Success();
            return completions;
        }

        [Fact]
        public void WebDavDiskListsReadsWritesMakesRenamesMovesAndDeletes()
        {
            using (var server = new WebDavServer())
            {
                // A space and a '#' in the names, characters that must be escaped in a URL.
                Directory.CreateDirectory(Path.Combine(server.Root, "sub dir"));
                File.WriteAllText(Path.Combine(server.Root, "sub dir", "a#b.txt"), "hello world");
                OnConnectedDisk(server.Account(), (disk, ops) =>
                {
                    IList<FileInformation> files;
                    Assert.Equal(NtStatus.Success, ops.FindFiles("/sub dir", out files, new MockDokanFileInfo()));
                    Assert.Equal(new[] { "a#b.txt" }, files.Select(f => f.FileName));
                    // Reading from offset 6 of "hello world" gives "world".
                    Assert.Equal("world", DiskTests.Read(ops, "/sub dir/a#b.txt", 6));
                    // The drive path maps to the server URL with each segment escaped: space
                    // becomes %20 and '#' becomes %23.
                    Assert.Equal(server.Url + "/sub%20dir/a%23b.txt", disk.GetFileUrl("X:/sub dir/a#b.txt"));

                    DiskTests.Write(ops, "/new #1 file.txt", FileMode.CreateNew, "abc");
                    Assert.Equal("abc", File.ReadAllText(Path.Combine(server.Root, "new #1 file.txt")));

                    // IsDirectory with the Directory attribute makes CreateFile create a folder on
                    // the server.
                    var folder = new MockDokanFileInfo { IsDirectory = true };
                    Assert.Equal(NtStatus.Success, ops.CreateFile("/made", DokanFileAccess.GenericRead, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, folder));
                    Assert.True(Directory.Exists(Path.Combine(server.Root, "made")));

                    // Renaming within a folder, then moving into another folder, both without
                    // replace.
                    Assert.Equal(NtStatus.Success, ops.MoveFile("/new #1 file.txt", "/re named.txt", false, new MockDokanFileInfo()));
                    Assert.Equal(NtStatus.Success, ops.MoveFile("/re named.txt", "/made/re named.txt", false, new MockDokanFileInfo()));
                    Assert.Equal("abc", File.ReadAllText(Path.Combine(server.Root, "made", "re named.txt")));

                    // A renamed folder's files follow it.
                    Assert.Equal(NtStatus.Success, ops.MoveFile("/sub dir", "/moved", false, new MockDokanFileInfo { IsDirectory = true }));
                    DiskTests.Delete(ops, "/moved/a#b.txt", false);
                    DiskTests.Delete(ops, "/made/re named.txt", false);
                    DiskTests.Delete(ops, "/made", true);
                    // Only "moved" is left at the root, and it is empty once its file was deleted
                    // through its new path.
                    Assert.Equal(new[] { "moved" }, Directory.GetFileSystemEntries(server.Root).Select(Path.GetFileName));
                    Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(server.Root, "moved")));
                });
            }
        }

        [Fact]
        public void RenameOverAnExistingFileReplacesItOnlyWhenAllowed()
        {
            using (var server = new WebDavServer())
            {
                OnConnectedDisk(server.Account(), (disk, ops) =>
                {
                    DiskTests.Write(ops, "/doc.txt", FileMode.CreateNew, "version 1");
                    DiskTests.Write(ops, "/doc.tmp", FileMode.CreateNew, "version 2");
                    // Without replace, moving onto an existing name fails with
                    // ObjectNameCollision.
                    Assert.Equal(NtStatus.ObjectNameCollision, ops.MoveFile("/doc.tmp", "/doc.txt", false, new MockDokanFileInfo()));
                    Assert.Equal(NtStatus.Success, ops.MoveFile("/doc.tmp", "/doc.txt", true, new MockDokanFileInfo()));
                    // After the replace only doc.txt is left on the server, holding the moved
                    // content.
                    Assert.Equal(new[] { "doc.txt" }, Directory.GetFileSystemEntries(server.Root).Select(Path.GetFileName));
                    Assert.Equal("version 2", File.ReadAllText(Path.Combine(server.Root, "doc.txt")));
                    // Reads and listing through the disk show the new content and a single entry,
                    // not the old file or doc.tmp.
                    Assert.Equal("version 2", DiskTests.Read(ops, "/doc.txt"));
                    IList<FileInformation> files;
                    Assert.Equal(NtStatus.Success, ops.FindFiles("/", out files, new MockDokanFileInfo()));
                    Assert.Equal(new[] { "doc.txt" }, files.Select(f => f.FileName));
                });
            }
        }

        /// <summary>
        /// Runs the job on a disk for the account, connected through the Dokan stand-in; the disk
        /// is disconnected and taken off the disk list afterwards.
        /// </summary>
        private static void OnConnectedDisk(CloudAccount account, Action<MountedDisk, DiskOperations> job)
        {
            DiskRegistry registry = AppServices.Instance().GetDiskRegistry();
            MountedDisk disk = registry.Create(account);
            // A cache folder unique to this call, deleted in finally.
            disk.CacheFolder = Path.Combine(Path.GetTempPath(), "WebDavTests-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.True(disk.Connect());
                job(disk, disk.Operations());
                // Disconnecting is asserted inside the try; the finally still removes the disk
                // from the registry when the job throws.
                Assert.True(disk.Disconnect());
            }
            finally
            {
                registry.Remove(disk);
                if (Directory.Exists(disk.CacheFolder))
                    Directory.Delete(disk.CacheFolder, true);
            }
        }

        [Fact]
        public void QuotaGivesTotalAndUsedSpaceAndTheDriveFreeSpace()
        {
            // A free port from WebDavServer, so the listener does not collide with another server.
            string url = "http://127.0.0.1:" + WebDavServer.FreePort();
            // Answers every request with an empty root holding 700 bytes free and 300 used.
            var http = new HttpListener();
            http.Prefixes.Add(url + "/");
            http.Start();
            byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><D:multistatus xmlns:D=\"DAV:\"><D:response><D:href>/</D:href><D:propstat><D:prop>" +
                "<D:resourcetype><D:collection/></D:resourcetype><D:quota-available-bytes>700</D:quota-available-bytes><D:quota-used-bytes>300</D:quota-used-bytes>" +
                "</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response></D:multistatus>");
            // Answers every request with 207 Multi-Status and the fixed body; the loop ends when
            // http.Close makes GetContext throw.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = http.GetContext();
                        context.Response.StatusCode = 207;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            try
            {
                var account = new CloudAccount { Provider = "WebDav", Name = "quota" };
                // Login, password and server are stored encrypted, as the provider reads them.
                account.SetSetting("WebDav.Login", CryptoAndJsonHelper.Encrypt("user"), false);
                account.SetSetting("WebDav.Password", CryptoAndJsonHelper.Encrypt("secret"), false);
                account.SetSetting("WebDav.Server", CryptoAndJsonHelper.Encrypt(url), false);
                var provider = (WebDavProviderBase)new ProviderRegistry().GetProvider("WebDav");
                Assert.True(provider.Authenticate(account));
                // Total space is available plus used: 700 + 300 = 1000.
                Assert.Equal(new[] { 1000L, 300L }, new[] { provider.GetTotalSpace(), provider.GetUsedSpace() });
                OnConnectedDisk(account, (disk, ops) =>
                {
                    long free, total, totalFree;
                    Assert.Equal(NtStatus.Success, ops.GetDiskFreeSpace(out free, out total, out totalFree, new MockDokanFileInfo()));
                    // The disk reports 700 free to the caller and in total out of 1000.
                    Assert.Equal(new[] { 700L, 1000L, 700L }, new[] { free, total, totalFree });
                });
            }
            finally
            {
                http.Close();
            }
        }

        [Fact]
        public void DownloadFromAnOffsetWritesFromThereWithProgressAndCompletesOnce()
        {
            using (var server = new WebDavServer())
            {
                File.WriteAllText(Path.Combine(server.Root, "a.txt"), "hello world");
                FileEntry file = Connect(server).GetRootFolders()[0].FindFile("a.txt");
                var target = new MemoryStream();
                Exception error;
                int progress;
                // Starting at offset 6 writes at position 6 of the empty MemoryStream, so the six
                // bytes before it stay zero.
                Assert.Equal(1, Download(file, target, 6, out error, out progress));
                Assert.Null(error);
                // At least one ProgressChanged event was raised during the download.
                Assert.True(progress > 0);
                // Only the range from the offset was fetched and written.
                Assert.Equal("\0\0\0\0\0\0world", Encoding.ASCII.GetString(target.ToArray()));
            }
        }

        [Fact]
        public void TransfersOfMissingItemsCompleteOnceWithAnError()
        {
            using (var server = new WebDavServer())
            {
                Directory.CreateDirectory(Path.Combine(server.Root, "gone"));
                File.WriteAllText(Path.Combine(server.Root, "gone", "x.txt"), "x");
                // Folder and file are listed while they exist, then deleted on the server so both
                // transfers target missing items.
                FolderEntry gone = Connect(server).GetRootFolders()[0].FindFolder("gone");
                FileEntry file = gone.FindFile("x.txt");
                Directory.Delete(Path.Combine(server.Root, "gone"), true);

                Exception error;
                int progress;
                // The download of the missing file completes exactly once, with an error.
                Assert.Equal(1, Download(file, new MemoryStream(), 0, out error, out progress));
                Assert.NotNull(error);

                bool success;
                // The upload into the missing folder also completes exactly once and reports no
                // success.
                Assert.Equal(1, Upload(gone, "y.txt", Encoding.ASCII.GetBytes("y"), out success));
                Assert.False(success);

                // A failed delete keeps the entry.
                Assert.False(file.Delete());
                Assert.Contains(file, gone.GetFiles());
            }
        }

        /// <summary>
        /// Answers the next login dialog from its own message loop: notes what it shows, types the
        /// given values (null keeps a box) and clicks OK, or Cancel.
        /// </summary>
        private sealed class Answer : IDisposable
        {
            /// <summary>
            /// Its Tick runs on the UI thread inside the dialog's modal loop, which is how it can
            /// reach the open form.
            /// </summary>
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

            /// <summary>
            /// The three boxes' texts joined with '|', followed by " (fixed)" when the server box
            /// is disabled.
            /// </summary>
            public string Shown;

            public Answer(string server, string user, string password, bool ok = true)
            {
                timer.Tick += delegate
                {
                    foreach (Form form in System.Windows.Forms.Application.OpenForms)
                    {
                        // Only a visible ServerSettingsDialog is answered; other open forms are
                        // skipped.
                        if (!(form is ServerSettingsDialog) || !form.Visible)
                            continue;
                        // Stopped first, so a single dialog is answered even if the tick runs
                        // again.
                        timer.Stop();
                        Control[] boxes = { form.Controls["textBoxServer"], form.Controls["textBoxUser"], form.Controls["textBoxPassword"] };
                        Shown = string.Join("|", boxes.Select(b => b.Text)) + (boxes[0].Enabled ? "" : " (fixed)");
                        string[] typed = { server, user, password };
                        for (int i = 0; i < 3; i++)
                            boxes[i].Text = typed[i] ?? boxes[i].Text;
                        ((Button)form.Controls[ok ? "buttonOK" : "buttonCancel"]).PerformClick();
                        return;
                    }
                };
                timer.Start();
            }

            public void Dispose()
            {
                timer.Dispose();
            }
        }

        [Fact]
        public void LoginDialogShowsTheGivenValuesAndReturnsWhatWasTyped()
        {
            using (var dialog = new ServerSettingsDialog("srv", "usr", "pwd", true, "WebDav"))
            using (var answer = new Answer(null, "me", "secret"))
            {
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                // The values passed to the constructor are shown; the true argument left the
                // server box disabled.
                Assert.Equal("srv|usr|pwd (fixed)", answer.Shown);
                // The null server kept "srv", while user and password took the typed values.
                Assert.Equal(new[] { "srv", "me", "secret" }, new[] { dialog.Server, dialog.UserName, dialog.Password });
            }
        }

        [Fact]
        public void NewAccountTakesTheServerAndCredentialsTypedIntoTheDialog()
        {
            using (var server = new WebDavServer())
            using (new Answer(server.Url + "/", WebDavServer.User, WebDavServer.Password))
            {
                CloudAccount account = new ProviderRegistry().GetProvider("WebDav").CreateAccount();
                Assert.Equal("WebDav", account.Provider);
                // The account name is the user name followed by the server's host in parentheses.
                Assert.Equal("u (127.0.0.1)", account.Name);
                // The server was typed with a trailing slash and is stored without it, encrypted.
                Assert.Equal(server.Url, CryptoAndJsonHelper.Decrypt(account.GetSetting("WebDav.Server", "")));
                Assert.Equal("p", CryptoAndJsonHelper.Decrypt(account.GetSetting("WebDav.Password", "")));
            }
        }

        /// <summary>
        /// Logins to the presets' hosts go to a proxy that refuses them, so they fail here.
        /// </summary>
        private static bool FailedLogin(WebDavProviderBase provider, CloudAccount account, Answer answer)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Nothing is expected on this loopback port, so every request through the proxy fails.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                // The answer is disposed once Authenticate returns, stopping its timer.
                using (answer)
                    return provider.Authenticate(account);
            }
            finally
            {
                // Restored in finally so later tests get the default proxy back.
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void FixedPresetServerIsShownAndKept()
        {
            var provider = (WebDavProviderBase)new ProviderRegistry().GetProvider("Adrive");
            // This answer clicks Cancel and types nothing.
            var answer = new Answer(null, null, null, false);
            Assert.False(FailedLogin(provider, new CloudAccount { Provider = "Adrive" }, answer));
            // The preset's server is shown in a disabled box with empty user and password.
            Assert.Equal("https://www.adrive.com/webDAV.php|| (fixed)", answer.Shown);
            // The provider keeps the preset's server after the cancelled login.
            Assert.Equal("https://www.adrive.com/webDAV.php", provider.Server);
        }

        [Fact]
        public void StoredStackServerGetsItsDomainOnlyOnce()
        {
            // A stored server that already contains the preset's domain.
            const string stored = "https://abc.stackstorage.com/remote.php/webdav";
            var account = new CloudAccount { Provider = "Stack" };
            account.SetSetting("Stack.Login", CryptoAndJsonHelper.Encrypt("u"), false);
            account.SetSetting("Stack.Password", CryptoAndJsonHelper.Encrypt("p"), false);
            account.SetSetting("Stack.Server", CryptoAndJsonHelper.Encrypt(stored), false);
            var provider = (WebDavProviderBase)new ProviderRegistry().GetProvider("Stack");
            var answer = new Answer(null, null, null);
            Assert.False(FailedLogin(provider, account, answer));
            // The dialog shows the stored server and credentials unchanged.
            Assert.Equal(stored + "|u|p", answer.Shown);
            // The provider's server is the stored one, with the domain not added a second time.
            Assert.Equal(stored, provider.Server);
        }
    }
}
