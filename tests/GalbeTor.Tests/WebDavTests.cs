using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using Files;
using Folders;
using Providers;
using Utilities;
using WebDavPlugin;
using WebDavUi;
using Xunit;

namespace GalbeTor.Tests
{
    public class WebDavTests
    {
        private static WebDavProviderBase Connect(WebDavServer server)
        {
            var provider = (WebDavProviderBase)new ProviderRegistry().GetProvider("WebDav");
            Assert.True(provider.Authenticate(server.Account()));
            Assert.True(provider.Initialize());
            return provider;
        }

        /// <summary>
        /// Runs the download and returns the number of Completed events and the last error.
        /// </summary>
        private static int Download(FileEntry file, Stream target, long offset, out Exception error, out int progress)
        {
            int completions = 0, progresses = 0;
            Exception last = null;
            var done = new ManualResetEvent(false);
            string path = "";
            var transfer = file.Resolve(ref path);
            transfer.ProgressChanged += delegate { progresses++; };
            transfer.Completed += (s, e) => { completions++; last = e.Error; done.Set(); };
            Assert.True(transfer.WriteChunk(target, offset));
            Assert.True(done.WaitOne(20000));
            Thread.Sleep(200);
            error = last;
            progress = progresses;
            return completions;
        }

        private static int Upload(FolderEntry folder, string name, byte[] data, out bool success)
        {
            int completions = 0;
            var done = new ManualResetEvent(false);
            var upload = folder.AddFile(new MemoryStream(data), name, data.Length, DateTime.Now, DateTime.Now);
            upload.Completed += delegate { completions++; done.Set(); };
            Assert.True(upload.Start());
            Assert.True(done.WaitOne(20000));
            Thread.Sleep(200);
            success = upload.Success();
            return completions;
        }

        [Fact]
        public void ListsReadsWritesMakesRenamesMovesAndDeletesOnTheServer()
        {
            using (var server = new WebDavServer())
            {
                Directory.CreateDirectory(Path.Combine(server.Root, "sub dir"));
                File.WriteAllText(Path.Combine(server.Root, "sub dir", "a#b.txt"), "hello world");
                FolderEntry root = Connect(server).GetRootFolders()[0];

                FolderEntry sub = root.FindFolder("sub dir");
                Assert.Equal("/sub%20dir/", sub.Id);
                FileEntry file = sub.FindFile("a#b.txt");
                Assert.Equal(11, file.Size);
                Assert.Equal(server.Url + "/sub%20dir/a%23b.txt", file.GetPath());

                var target = new MemoryStream();
                Exception error;
                int progress;
                Assert.Equal(1, Download(file, target, 6, out error, out progress));
                Assert.Null(error);
                Assert.True(progress > 0);
                Assert.Equal("world", Encoding.ASCII.GetString(target.ToArray(), 6, 5));

                bool success;
                Assert.Equal(1, Upload(sub, "new file.txt", Encoding.ASCII.GetBytes("abc"), out success));
                Assert.True(success);
                Assert.Equal("abc", File.ReadAllText(Path.Combine(server.Root, "sub dir", "new file.txt")));

                Assert.True(root.GetOrCreateChild("made"));
                Assert.True(Directory.Exists(Path.Combine(server.Root, "made")));
                FolderEntry made = root.FindFolder("made");

                Assert.True(file.MoveTo("c d.txt"));
                Assert.True(File.Exists(Path.Combine(server.Root, "sub dir", "c d.txt")));
                Assert.True(file.MoveInto(made));
                Assert.Equal("hello world", File.ReadAllText(Path.Combine(server.Root, "made", "c d.txt")));

                // A renamed folder's files follow it.
                Assert.True(sub.IsReady());
                Assert.True(sub.MoveTo("renamed"));
                Assert.True(sub.FindFile("new file.txt").Delete());
                Assert.False(File.Exists(Path.Combine(server.Root, "renamed", "new file.txt")));

                Assert.True(made.Delete());
                Assert.False(Directory.Exists(Path.Combine(server.Root, "made")));
                Assert.Null(root.FindFolder("made"));
            }
        }

        [Fact]
        public void TransfersOfMissingItemsCompleteOnceWithAnError()
        {
            using (var server = new WebDavServer())
            {
                Directory.CreateDirectory(Path.Combine(server.Root, "gone"));
                File.WriteAllText(Path.Combine(server.Root, "gone", "x.txt"), "x");
                FolderEntry gone = Connect(server).GetRootFolders()[0].FindFolder("gone");
                FileEntry file = gone.FindFile("x.txt");
                Directory.Delete(Path.Combine(server.Root, "gone"), true);

                Exception error;
                int progress;
                Assert.Equal(1, Download(file, new MemoryStream(), 0, out error, out progress));
                Assert.NotNull(error);

                bool success;
                Assert.Equal(1, Upload(gone, "y.txt", Encoding.ASCII.GetBytes("y"), out success));
                Assert.False(success);

                // A failed delete keeps the entry.
                Assert.False(file.Delete());
                Assert.Contains(file, gone.GetFiles());
            }
        }

        /// <summary>
        /// Answers the next login dialog from its own message loop.
        /// </summary>
        private static System.Windows.Forms.Timer Answer(Action<ServerSettingsDialog> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form form in System.Windows.Forms.Application.OpenForms)
                {
                    if (form is ServerSettingsDialog dialog && dialog.Visible)
                    {
                        timer.Stop();
                        answer(dialog);
                        return;
                    }
                }
            };
            timer.Start();
            return timer;
        }

        private static void Type(Form dialog, string box, string text)
        {
            dialog.Controls[box].Text = text;
        }

        [Fact]
        public void LoginDialogShowsTheGivenValuesAndReturnsWhatWasTyped()
        {
            using (var dialog = new ServerSettingsDialog("srv", "usr", "pwd", true, "WebDav"))
            using (Answer(d =>
            {
                Assert.Equal("srv", d.Controls["textBoxServer"].Text);
                Assert.False(d.Controls["textBoxServer"].Enabled);
                Assert.Equal("usr", d.Controls["textBoxUser"].Text);
                Assert.Equal("pwd", d.Controls["textBoxPassword"].Text);
                Type(d, "textBoxUser", "me");
                Type(d, "textBoxPassword", "secret");
                ((Button)d.Controls["buttonOK"]).PerformClick();
            }))
            {
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.Equal("me", dialog.UserName);
                Assert.Equal("secret", dialog.Password);
                Assert.Equal("srv", dialog.Server);
            }
        }

        [Fact]
        public void NewAccountTakesTheServerAndCredentialsTypedIntoTheDialog()
        {
            using (var server = new WebDavServer())
            using (Answer(d =>
            {
                Type(d, "textBoxServer", server.Url + "/");
                Type(d, "textBoxUser", WebDavServer.User);
                Type(d, "textBoxPassword", WebDavServer.Password);
                ((Button)d.Controls["buttonOK"]).PerformClick();
            }))
            {
                CloudAccount account = new ProviderRegistry().GetProvider("WebDav").CreateAccount();
                Assert.Equal("WebDav", account.Provider);
                Assert.Equal("u (127.0.0.1)", account.Name);
                Assert.Equal(server.Url, CryptoAndJsonHelper.Decrypt(account.GetSetting("WebDav.Server", "")));
                Assert.Equal("p", CryptoAndJsonHelper.Decrypt(account.GetSetting("WebDav.Password", "")));
            }
        }

        /// <summary>
        /// Logins to the presets' hosts go to a proxy that refuses them, so they fail here.
        /// </summary>
        private static bool FailedLogin(CloudStorage.CloudStorage2 provider, CloudAccount account, Action<ServerSettingsDialog> answer)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                using (Answer(answer))
                    return provider.Authenticate(account);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void FixedPresetServerIsShownAndKept()
        {
            var provider = (WebDavProviderBase)new ProviderRegistry().GetProvider("Adrive");
            var account = new CloudAccount { Provider = "Adrive" };
            string shown = null;
            Assert.False(FailedLogin(provider, account, d =>
            {
                shown = d.Controls["textBoxServer"].Text;
                Assert.False(d.Controls["textBoxServer"].Enabled);
                ((Button)d.Controls["buttonCancel"]).PerformClick();
            }));
            Assert.Equal("https://www.adrive.com/webDAV.php", shown);
            Assert.Equal("https://www.adrive.com/webDAV.php", provider.Server);
        }

        [Fact]
        public void StoredStackServerGetsItsDomainOnlyOnce()
        {
            const string stored = "https://abc.stackstorage.com/remote.php/webdav";
            var account = new CloudAccount { Provider = "Stack" };
            account.SetSetting("Stack.Login", CryptoAndJsonHelper.Encrypt("u"), false);
            account.SetSetting("Stack.Password", CryptoAndJsonHelper.Encrypt("p"), false);
            account.SetSetting("Stack.Server", CryptoAndJsonHelper.Encrypt(stored), false);
            var provider = (WebDavProviderBase)new ProviderRegistry().GetProvider("Stack");
            Assert.False(FailedLogin(provider, account, d => ((Button)d.Controls["buttonOK"]).PerformClick()));
            Assert.Equal(stored, provider.Server);
        }
    }
}
