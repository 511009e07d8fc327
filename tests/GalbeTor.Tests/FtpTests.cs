/*
 * Exercises the FTP provider against a live FtpServer. An account is filled with the server's
 * details, the provider authenticates and initializes, and the tests then list, download, upload,
 * rename, move and delete through folder and file entries. Each result is checked directly in the
 * server's root folder on disk. Other tests cover active data connections and the credentials
 * dialog's round trip of shown and typed values.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using App.FtpPlugin;
using CloudStorage;
using FluentFTP;
using Folders;
using FtpLoginDialogs;
using Providers;
using Utilities;
using Xunit;

namespace GalbeTor.Tests
{
    public class FtpTests
    {
        /// <summary>
        /// An account holding the server's details as FtpProvider stores them after a login.
        /// </summary>
        internal static CloudAccount Account(FtpServer server, bool passive = true)
        {
            // Login, password and host are stored encrypted, while port and flags are plain
            // strings; passive becomes "True" or "False" through bool.ToString.
            var account = new CloudAccount { Provider = "FTP" };
            account.SetSetting("FTP.Login", CryptoAndJsonHelper.Encrypt(server.User), false);
            account.SetSetting("FTP.Password", CryptoAndJsonHelper.Encrypt(server.Password), false);
            account.SetSetting("FTP.Server", CryptoAndJsonHelper.Encrypt(server.Host), false);
            account.SetSetting("FTP.Port", server.Port.ToString(), false);
            account.SetSetting("FTP.SSL", "False", false);
            account.SetSetting("FTP.Passive", passive.ToString(), false);
            account.SetSetting("FTP.Encoding", "0", false);
            return account;
        }

        private static CloudProvider Connect(FtpServer server, bool passive = true)
        {
            // Authenticate with the account comes before Initialize, and each is asserted so a
            // failed setup stops the test here.
            CloudProvider ftp = new ProviderRegistry().GetProvider("FTP");
            Assert.True(ftp.Authenticate(Account(server, passive)));
            Assert.True(ftp.Initialize());
            return ftp;
        }

        private static string[] Names(string folder)
        {
            // Returns the names of files and folders together, sorted, so comparisons do not
            // depend on listing order.
            return Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ListsDownloadsUploadsRenamesAndDeletesOnTheServer()
        {
            using (var server = new FtpServer())
            {
                File.WriteAllText(Path.Combine(server.Root, "hello.txt"), "hello ftp");
                Directory.CreateDirectory(Path.Combine(server.Root, "sub"));
                FolderEntry root = Connect(server).GetRootFolders()[0];

                var file = root.FindFile("hello.txt");
                // 9 is the byte length of "hello ftp".
                Assert.Equal(9, file.Size);
                string error = null;
                var download = file.CreateDownload(ref error);
                var target = new MemoryStream();
                var done = new ManualResetEvent(false);
                AsyncCompletedEventArgs result = null;
                // Completed may fire on another thread. The event lets the test wait up to 30 s,
                // and the captured arguments carry any download error.
                download.Completed += (s, e) => { result = e; done.Set(); };
                Assert.True(download.Start(target, 0));
                Assert.True(done.WaitOne(30000));
                Assert.Null(result.Error);
                Assert.Equal("hello ftp", Encoding.ASCII.GetString(target.ToArray()));

                // The modification time goes to the server in UTC (MFMT), here from a local time
                // that is not UTC.
                string zone = Environment.GetEnvironmentVariable("TZ");
                // TZ selects the local zone, and ClearCachedData makes TimeZoneInfo.Local pick it
                // up. The finally block restores the old value so later tests see the usual zone.
                Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
                TimeZoneInfo.ClearCachedData();
                // Tokyo is UTC+9, so 03:04:05 local becomes 18:04:05 UTC on the previous day, and
                // the uploaded file's write time must show that.
                var modified = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local);
                try
                {
                    var upload = root.AddFile(new MemoryStream(Encoding.ASCII.GetBytes("new content")), "new.txt", 11, modified, modified);
                    // The same event is reused for the upload, so it is reset first; 11 above is
                    // the byte length of "new content".
                    done.Reset();
                    upload.Completed += (s, e) => done.Set();
                    Assert.True(upload.Start());
                    Assert.True(done.WaitOne(30000));
                    Assert.True(upload.Success());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("TZ", zone);
                    TimeZoneInfo.ClearCachedData();
                }
                string uploaded = Path.Combine(server.Root, "new.txt");
                Assert.Equal("new content", File.ReadAllText(uploaded));
                Assert.Equal(new DateTime(2020, 1, 1, 18, 4, 5), File.GetLastWriteTimeUtc(uploaded));

                var sub = root.FindFolder("sub");
                // Renaming twice checks that the first rename updated the entry's own path; a
                // stale path would make the second rename fail.
                Assert.True(sub.Rename("first"));
                Assert.True(sub.Rename("second"));
                Assert.True(file.Delete());
                // hello.txt is gone, sub now exists only as second, and the upload remains.
                Assert.Equal(new[] { "new.txt", "second" }, Names(server.Root));
            }
        }

        [Fact]
        public void FolderRenamedAndMovedBelowTheTopLevelKeepsItsFilesPaths()
        {
            using (var server = new FtpServer())
            {
                Directory.CreateDirectory(Path.Combine(server.Root, "a", "b"));
                Directory.CreateDirectory(Path.Combine(server.Root, "m"));
                File.WriteAllText(Path.Combine(server.Root, "a", "b", "x.txt"), "x");
                File.WriteAllText(Path.Combine(server.Root, "m", "y.txt"), "y");
                FolderEntry root = Connect(server).GetRootFolders()[0];
                var b = root.FindFolder("a").FindFolder("b");
                var x = b.FindFile("x.txt");
                var m = root.FindFolder("m");
                var y = m.FindFile("y.txt");

                // The renamed folder's Id must change to the new path at once, so moving m into it
                // gives /a/c/m.
                Assert.True(b.Rename("c"));
                Assert.Equal("/a/c", b.Id);
                Assert.True(m.MoveInto(b));
                Assert.Equal("/a/c/m", m.Id);
                // Deleting x and y checks that files fetched before the rename and the move now
                // resolve to /a/c/x.txt and /a/c/m/y.txt on the server.
                Assert.True(x.Delete());
                Assert.True(y.Delete());
                // Only m remains in c and m is empty, so both deletes reached the right files.
                Assert.Equal(new[] { "m" }, Names(Path.Combine(server.Root, "a", "c")));
                Assert.Empty(Names(Path.Combine(server.Root, "a", "c", "m")));
            }
        }

        [Fact]
        public void PassiveModeOffListsInActiveMode()
        {
            using (var server = new FtpServer())
            {
                File.WriteAllText(Path.Combine(server.Root, "f.txt"), "f");
                var ftp = (FtpProvider)Connect(server, false);
                // Turning passive off makes the client use AutoActive data connections, and
                // listing must still work in that mode.
                Assert.Equal(FtpDataConnectionType.AutoActive, ftp.GetClient().DataConnectionType);
                Assert.NotNull(ftp.GetRootFolders()[0].FindFile("f.txt"));
            }
        }

        [Fact]
        public void CredentialsFormShowsTheGivenValuesAndReturnsWhatWasTyped()
        {
            using (var form = new FtpCredentialsForm("old.example", "olduser", "oldpw", 2121, false, true, FtpProvider.FtpEncodingMode.LOCALCHARSET))
            {
                string shown = null;
                Exception failure = null;
                form.Shown += (s, e) =>
                {
                    try
                    {
                        // Find searches nested controls, and Single throws unless exactly one
                        // control has the name; that exception is caught below and fails the test.
                        Func<string, Control> c = name => form.Controls.Find(name, true).Single();
                        // The shown values are joined in the order server, user, password, port,
                        // passive, SSL, local-charset radio button.
                        shown = string.Join("|", c("textBoxServer").Text, c("textBoxUser").Text, c("textBoxPassword").Text,
                            ((NumericUpDown)c("numericUpDownPort")).Value, ((CheckBox)c("checkBoxPassive")).Checked,
                            ((CheckBox)c("checkBoxSsl")).Checked, ((RadioButton)c("radioButtonLocalCharset")).Checked);
                        c("textBoxServer").Text = "ftp.example";
                        c("textBoxUser").Text = "user";
                        c("textBoxPassword").Text = "pw";
                        ((NumericUpDown)c("numericUpDownPort")).Value = 21;
                        ((CheckBox)c("checkBoxPassive")).Checked = true;
                        ((CheckBox)c("checkBoxSsl")).Checked = false;
                        ((RadioButton)c("radioButtonForceUtf8")).Checked = true;
                        ((Button)c("buttonOK")).PerformClick();
                    }
                    catch (Exception ex)
                    {
                        // An exception inside the handler is kept for the assertion, and the
                        // dialog closes with Abort so ShowDialog returns instead of waiting.
                        failure = ex;
                        form.DialogResult = DialogResult.Abort;
                    }
                };
                var answer = form.ShowDialog();
                Assert.Null(failure);
                Assert.Equal(DialogResult.OK, answer);
                // The constructor's false and true land in passive and SSL, and LOCALCHARSET
                // checks the local-charset button.
                Assert.Equal("old.example|olduser|oldpw|2121|False|True|True", shown);
                // Port must come back as an int to equal the boxed 21.
                Assert.Equal(new object[] { "ftp.example", "user", "pw", 21, true, false, FtpProvider.FtpEncodingMode.FORCEUTF8 },
                    new object[] { form.Server, form.userName, form.password, form.Port, form.usePassiveMode, form.useSslTls, form.charsetMode });
            }
        }
    }
}
