/*
 * Drives the page view models, the disk settings dialog, the options and the add-account form
 * without their views, against the app's shared disk registry and settings. Before each test the
 * constructor copies Disks.xml, its backup and the settings file into a fresh temp folder. Dispose
 * removes the disks the test created, copies those files back or deletes ones that were absent,
 * and removes the settings folder if the test created it. Connected-disk tests run against a local
 * FtpServer with the disk's cache in the temp folder, and share the app's upload queue, whose
 * pause and limit every test restores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AccountForms;
using Accounts;
using Application;
using CloudDriveViewModels;
using CloudUploads;
using DiskManager;
using DiskMounting;
using DokanNet;
using EvteVanDrive;
using GalbeTor.FileSystem;
using FileTransferApp;
using Settings;
using UploadManagement;
using Uploads;
using ViewModels;
using Xunit;

namespace GalbeTor.Tests
{
    /// <summary>
    /// The view models of the pages and of the disk settings dialog, driven below their views.
    /// Disks.xml and the settings file are put back as they were after each test (the settings
    /// folder is removed when it was not there before).
    /// </summary>
    public class PagesTests : IDisposable
    {
        /// <summary>
        /// The per-user settings folder, named by the product name, under roaming application data.
        /// </summary>
        private static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.ProductName());
        /// <summary>
        /// Only these files are saved and restored; anything else the app writes to the folder
        /// stays as the test left it.
        /// </summary>
        private static readonly string[] KeptFiles = { "Disks.xml", "Disks.xml.backup", "galbetor.xml" };
        /// <summary>
        /// xUnit builds a new instance per test, so each test has its own backup and cache folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "PagesTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Disks made by this test, removed again in Dispose if they are still listed.
        /// </summary>
        private readonly List<MountedDisk> created = new List<MountedDisk>();
        /// <summary>
        /// A field initializer runs before the constructor body, so this records the folder's state
        /// before the test creates anything in it.
        /// </summary>
        private readonly bool configExisted = Directory.Exists(ConfigDir);

        private static DiskRegistry Registry
        {
            // Every access goes through AppServices, so all tests work on the registry the app
            // itself uses.
            get { return AppServices.Instance().GetDiskRegistry(); }
        }

        static PagesTests()
        {
            // The upload queue's timer stops when the test domain unloads, so that no timer is
            // due while the runtime stops its timer thread.
            AppDomain.CurrentDomain.DomainUnload += delegate { AppServices.Instance().GetUploadQueue().StopPolling(); };
        }

        public PagesTests()
        {
            Directory.CreateDirectory(dir);
            // Only files that exist are copied, and Dispose reads a missing copy as a file that
            // did not exist.
            foreach (string name in KeptFiles)
            {
                if (File.Exists(Path.Combine(ConfigDir, name)))
                    File.Copy(Path.Combine(ConfigDir, name), Path.Combine(dir, name));
            }
        }

        public void Dispose()
        {
            foreach (MountedDisk disk in created)
            {
                // The Contains check covers tests that already removed their disk, such as
                // ClearCompletedRemovesOnlyCompletedUploads.
                if (Registry.List.Contains(disk))
                    Registry.Remove(disk);
            }
            foreach (string name in KeptFiles)
            {
                // Overwrites with the saved copy. A name with no copy did not exist before the
                // test, so whatever the test wrote is deleted.
                if (File.Exists(Path.Combine(dir, name)))
                    File.Copy(Path.Combine(dir, name), Path.Combine(ConfigDir, name), true);
                else
                    File.Delete(Path.Combine(ConfigDir, name));
            }
            // The folder is deleted only when this test's run created it.
            if (!configExisted && Directory.Exists(ConfigDir))
                Directory.Delete(ConfigDir, true);
            Directory.Delete(dir, true);
        }

        private MountedDisk AddDisk(string name)
        {
            // An FTP account that is never connected, which is enough for the ordering, settings
            // and cache tests.
            MountedDisk disk = Registry.Create(new CloudAccount { Provider = "FTP", Name = name, DisplayName = name });
            created.Add(disk);
            return disk;
        }

        private static List<uint?> OrderAfterReload(params MountedDisk[] disks)
        {
            var ids = disks.Select(d => d.Id).ToList();
            // Reads the order from a newly constructed DiskRegistry instead of the shared one,
            // keeping only the given disks. For example, saved order a, c, b gives [a.Id, c.Id,
            // b.Id] whatever other disks surround them.
            return new DiskRegistry().List.Select(d => d.Id).Where(ids.Contains).ToList();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times 100 ms, about 30 s, then asserts once more so a timeout fails
            // the test.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void ConnectCommandConnectsTheDiskToTheFtpServer()
        {
            using (var server = new FtpServer())
            {
                var options = new SettingsViewModel();
                // Turned off so connecting opens no explorer window; the setting is persisted,
                // hence the restore in finally.
                bool openExplorer = options.OpenExplorer;
                options.OpenExplorer = false;
                try
                {
                    CloudAccount account = FtpTests.Account(server);
                    account.Name = account.DisplayName = "ftp";
                    MountedDisk disk = Registry.Create(account);
                    created.Add(disk);
                    // Keeps the disk's cache inside the test folder, which Dispose deletes.
                    disk.CacheFolder = dir;
                    Assert.True(Registry.List.Count <= 3, "The free edition connects only while there are three disks or fewer.");
                    var page = new CloudDriveViewModel(disk);
                    var changed = new List<string>();
                    page.PropertyChanged += (s, e) => { lock (changed) changed.Add(e.PropertyName); };

                    // The command connects off the calling thread, so the test waits for the disk
                    // state to become Connected.
                    page.ConnectCommand.Execute(null);
                    WaitFor(() => disk.State() == MountedDisk.DiskState.Connected);
                    // While connected the page allows browsing and locks the mount point.
                    Assert.Equal(new[] { true, false }, new[] { page.CanBrowse, page.CanChangeMountPoint });
                    // PropertyChanged arrives from another thread, hence the lock on the list.
                    lock (changed) Assert.Contains("ConnectButtonText", changed);

                    // Disconnecting through the command first asks in a WPF message box, so the
                    // page is checked following the disk's own disconnect.
                    Assert.True(disk.Disconnect());
                    // The page's flags flip back after a disconnect it did not start, so they
                    // follow the disk rather than the command.
                    Assert.Equal(new[] { false, true }, new[] { page.CanBrowse, page.CanChangeMountPoint });
                }
                finally
                {
                    options.OpenExplorer = openExplorer;
                }
            }
        }

        private static void Write(DiskOperations ops, string path)
        {
            var info = new MockDokanFileInfo();
            // CreateNew fails on an existing name, so each test writes names of its own.
            Assert.Equal(NtStatus.Success, ops.CreateFile(path, DokanNet.FileAccess.GenericWrite, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info));
            int written;
            // Three bytes at offset 0, so the file has content to upload.
            Assert.Equal(NtStatus.Success, ops.WriteFile(path, new byte[] { 1, 2, 3 }, out written, 0, info));
            // Cleanup then CloseFile, in the order Dokan uses when a handle closes; the upload of
            // the written file begins from this close.
            ops.Cleanup(path, info);
            ops.CloseFile(path, info);
        }

        /// <summary>A disk for the server in the app's disk list, cached in this test's folder, connected.</summary>
        private MountedDisk ConnectedDisk(FtpServer server)
        {
            MountedDisk disk = Registry.Create(FtpTests.Account(server));
            created.Add(disk);
            disk.CacheFolder = dir;
            // Connect here returns only once connected and must succeed.
            Assert.True(disk.Connect());
            return disk;
        }

        [Fact]
        public void ClearCompletedRemovesOnlyCompletedUploads()
        {
            // The app-wide queue, so pause and limits changed here must be undone for the tests
            // that follow.
            UploadQueueManager queue = AppServices.Instance().GetUploadQueue();
            using (var server = new FtpServer())
            {
                MountedDisk disk = ConnectedDisk(server);
                var page = new UploadsViewModel();
                // Looks the task up in a snapshot of the page's list and returns null once it has
                // been cleared.
                Func<string, UploadTask> upload = name => page.UploadsList.ToList().FirstOrDefault(u => u.FileName == name);
                try
                {
                    // In the foreground the close returns once the upload has ended.
                    Write(disk.Operations(), "/done.txt");
                    // A foreground disk's close waits for the upload, so the first task is already
                    // Completed.
                    Assert.Equal(UploadTask.UploadState.Completed, upload("done.txt").GetState());
                    queue.Pause();
                    // With the queue paused and background uploads on, the next close only queues
                    // its upload.
                    disk.BackgroundUploads = true;
                    Write(disk.Operations(), "/waiting.txt");
                    Assert.Equal(UploadTask.UploadState.Queued, upload("waiting.txt").GetState());
                    // Cancelling a folder's uploads keeps the user's pause.
                    disk.TryGetItemFolder("/", out bool isFolder, out CacheFolder root);
                    queue.CancelForFolder(root);
                    // A queue pass after the cancel must not restart anything while paused.
                    queue.ProcessQueue();
                    Assert.Equal(UploadTask.UploadState.Queued, upload("waiting.txt").GetState());

                    // The page's action command clears the completed entries and keeps the queued
                    // one.
                    page.GetActionCommand.Execute(null);
                    Assert.Null(upload("done.txt"));
                    Assert.NotNull(upload("waiting.txt"));
                }
                finally
                {
                    // Resumed in finally so a failed assertion never leaves the shared queue
                    // paused.
                    queue.Resume();
                }
                // After resuming, the queued upload runs to completion, and a second clear then
                // removes it too.
                WaitFor(() => upload("waiting.txt").GetState() == UploadTask.UploadState.Completed);
                page.GetActionCommand.Execute(null);
                Assert.Null(upload("waiting.txt"));
                // Removed while the server is still running; Dispose then finds it gone and skips
                // it.
                Registry.Remove(disk);
            }
        }

        [Fact]
        public void EachQueuedUploadOfAFileSendsItsOwnCopy()
        {
            UploadQueueManager queue = AppServices.Instance().GetUploadQueue();
            using (var server = new FtpServer())
            {
                MountedDisk disk = ConnectedDisk(server);
                CacheFolder root;
                bool isFolder;
                Assert.True(disk.TryGetItemFolder("/", out isFolder, out root));
                var page = new UploadsViewModel();
                string source = Path.Combine(dir, "twice.txt");
                // One upload at a time: the second starts once the first has completed.
                queue.SetMaxConcurrentUploads(1);
                try
                {
                    // A file saved twice before its upload runs is queued twice, as a cached file does.
                    queue.Pause();
                    File.WriteAllText(source, "first");
                    // Queues the file at its current content; the null argument leaves the task
                    // without a completion callback.
                    queue.AddUpload(source, root, DateTime.UtcNow, DateTime.UtcNow, false, null);
                    File.WriteAllText(source, "second");
                    queue.AddUpload(source, root, DateTime.UtcNow, DateTime.UtcNow, false, null);
                    queue.Resume();
                    // Both tasks for the same file name must reach Completed, not merge into one.
                    WaitFor(() => page.UploadsList.Count(u => u.FileName == "twice.txt" && u.GetState() == UploadTask.UploadState.Completed) == 2);
                }
                finally
                {
                    queue.Resume();
                    // Puts the limit of 10 back for later tests.
                    queue.SetMaxConcurrentUploads(10);
                }
                // With one upload at a time the second task ends last, so the server holds the
                // text written before the second AddUpload.
                Assert.Equal("second", File.ReadAllText(Path.Combine(server.Root, "twice.txt")));
            }
        }

        [Fact]
        public void AnUploadThatCannotStartEndsWithItsError()
        {
            using (var server = new FtpServer())
            {
                // The folder exists when the disk lists it, so TryGetItemFolder finds it; it is
                // then deleted on the server, leaving the upload a target that is gone.
                Directory.CreateDirectory(Path.Combine(server.Root, "gone"));
                MountedDisk disk = ConnectedDisk(server);
                CacheFolder gone;
                bool isFolder;
                Assert.True(disk.TryGetItemFolder("/gone", out isFolder, out gone));
                Directory.Delete(Path.Combine(server.Root, "gone"));
                string source = Path.Combine(dir, "late.txt");
                File.WriteAllText(source, "late");

                var ended = new ManualResetEvent(false);
                Exception error = null;
                // The callback stores the error before setting the event, so error is assigned by
                // the time WaitOne returns.
                UploadTask task = AppServices.Instance().GetUploadQueue().AddUpload(source, gone, DateTime.UtcNow, DateTime.UtcNow, false, (s, e) => { error = e.Error; ended.Set(); });
                Assert.True(ended.WaitOne(10000));
                Assert.NotNull(error);
                // The task itself ends in Error, not just the callback.
                Assert.Equal(UploadTask.UploadState.Error, task.GetState());
            }
        }

        [Fact]
        public void MovingDisksUpAndDownKeepsTheOrderAfterReload()
        {
            MountedDisk a = AddDisk("a"), b = AddDisk("b"), c = AddDisk("c");
            var lastOne = new CloudDriveViewModel(c);
            // The last disk in the list cannot move down, and its down button is hidden.
            Assert.False(lastOne.MoveDownCommand.CanExecute(null));
            Assert.False(lastOne.DownButtonVisible);

            // Moving c up swaps it with b, giving a, c, b.
            lastOne.MoveUpCommand.Execute(null);
            Assert.Equal(new List<uint?> { a.Id, c.Id, b.Id }, OrderAfterReload(a, b, c));
            // After the move c is no longer last, so the same page now shows its down button.
            Assert.True(lastOne.DownButtonVisible);

            // Moving a down swaps it with c: a, c, b becomes c, a, b.
            new CloudDriveViewModel(a).MoveDownCommand.Execute(null);
            Assert.Equal(new List<uint?> { c.Id, a.Id, b.Id }, OrderAfterReload(a, b, c));
        }

        [Fact]
        public void DiskSettingsDialogValuesReachTheDiskAndSurviveAReload()
        {
            MountedDisk disk = AddDisk("settings");
            // Each setter on the dialog writes straight to the disk, as the check below made
            // before any save shows.
            var dialog = new CacheViewModel(disk);
            dialog.CloudAccountAlias = "Renamed";
            dialog.CacheFolder = dir;
            dialog.LimitCacheSize = false;
            dialog.CacheSizeLimit = 1234567;
            dialog.FolderCacheTimeUnits = AppInfo.TimeUnit.Hours;
            dialog.FolderCacheTimeValue = 2;
            dialog.BackgroundUploads = true;
            dialog.Autoconnect = true;
            dialog.ReadOnly = true;
            // Value 2 in Hours unit gives a folder cache time of two hours.
            Assert.Equal(TimeSpan.FromHours(2), disk.GetFolderCacheTime());
            // What the rename command does once the dialog has closed.
            Registry.Save();

            // A new registry gives a disk built from what was saved, so every value below shows it
            // survived.
            MountedDisk reloaded = new DiskRegistry().List.Single(d => d.Id == disk.Id);
            Assert.Equal("Renamed", reloaded.Account().DisplayName);
            Assert.Equal(dir, reloaded.CacheFolder);
            Assert.False(reloaded.LimitCacheSize);
            Assert.Equal(1234567L, reloaded.CacheSizeLimit);
            Assert.Equal(TimeSpan.FromHours(2), reloaded.GetFolderCacheTime());
            Assert.True(reloaded.BackgroundUploads);
            Assert.True(reloaded.Autoconnect);
            Assert.True(reloaded.ReadOnly);
        }

        [Fact]
        public void ClearCacheOfADiskNeverConnectedDeletesItsCacheFolder()
        {
            MountedDisk disk = AddDisk("cache");
            var dialog = new CacheViewModel(disk);
            dialog.CacheFolder = dir;
            // A disk's cache is the subfolder named after its Id inside the cache folder.
            string diskCache = Path.Combine(dir, disk.Id.ToString());
            Directory.CreateDirectory(diskCache);
            File.WriteAllText(Path.Combine(diskCache, "cached.bin"), "x");

            // Clears this disk's subfolder even though the disk never connected, leaving the
            // shared cache folder itself in place.
            dialog.ClearCacheCommand.Execute(null);

            Assert.False(Directory.Exists(diskCache));
            Assert.True(Directory.Exists(dir));
        }

        [Fact]
        public void OptionsAreWrittenToTheSettingsFileAndReadBack()
        {
            // Each setter writes the settings file at once, which the file opened below shows.
            var options = new SettingsViewModel();
            bool minimize = options.MinimizeToTray;
            string password = options.StartupPassword;
            try
            {
                options.MinimizeToTray = !minimize;
                options.StartupPassword = "s3cret";
                // Opened anew so the values come from the file and not from the view model.
                var file = new SettingsFile("", AppInfo.ProductName().ToLower() + ".xml");
                Assert.Equal(!minimize, file.GetBool("MinimizeToTray"));
                // The password is kept encrypted and comes back decrypted.
                Assert.NotEqual("s3cret", file.GetString("StartupPassword", ""));
                Assert.Equal("s3cret", options.StartupPassword);

                // An empty password is stored as an empty value, not removed, so the "unset"
                // default does not come back.
                options.StartupPassword = "";
                Assert.Equal("", new SettingsFile("", AppInfo.ProductName().ToLower() + ".xml").GetString("StartupPassword", "unset"));
            }
            finally
            {
                // Restores both settings, since they are written to the real settings file.
                options.MinimizeToTray = minimize;
                options.StartupPassword = password;
            }
        }

        [Fact]
        public void AddAccountFormListsTheProvidersAndReturnsTheChosenOne()
        {
            List<string> providers = AppServices.Instance().GetProviders().GetProviderNames();
            using (var form = new AddAccountForm())
            {
                // The form holds exactly one ListBox, listing the registry's provider names in
                // order.
                ListBox list = form.Controls.OfType<ListBox>().Single();
                Assert.Equal(providers, list.Items.Cast<string>().ToList());
                // Shown fires inside ShowDialog's message loop, so the handler picks a provider
                // and clicks accept and ShowDialog returns without a user.
                form.Shown += (s, e) =>
                {
                    list.SelectedItem = "WebDav";
                    form.AcceptButton.PerformClick();
                };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                Assert.Equal("WebDav", form.GetSelectedProvider());
            }
            using (var form = new AddAccountForm())
            {
                form.Shown += (s, e) => form.CancelButton.PerformClick();
                Assert.Equal(DialogResult.Cancel, form.ShowDialog());
                // Cancelling leaves the selected provider as an empty string.
                Assert.Equal("", form.GetSelectedProvider());
            }
        }
    }
}
