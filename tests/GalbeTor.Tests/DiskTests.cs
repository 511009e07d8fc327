/*
 * Each disk test builds a Drive: a local FTP server plus a disk registered for it, cached in its
 * own temporary folder. The test connects the disk and then calls DiskOperations in the order
 * Dokan would. Results are checked straight in the server's folder on disk. The helpers wrap an
 * operation in CreateFile before it and Cleanup and CloseFile after it. Registry is the app-wide
 * registry, whose list is saved to Disks.xml, so every test keeps and restores that file. The last
 * tests use MountedDisk and FileCache directly, with no server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Application;
using DiskManager;
using DiskMounting;
using DokanNet;
using EvteVanDrive;
using GalbeTor.FileSystem;
using LocalFileCaching;
using ViewModels;
using Xunit;
using DokanFileAccess = DokanNet.FileAccess;

namespace GalbeTor.Tests
{
    /// <summary>
    /// Disks of the FTP provider against a local FTP server, mounted through the Dokan stand-in
    /// and used through DiskOperations as the driver would call it (paths with '/' under Mono).
    /// Disks.xml is put back as it was after each test.
    /// </summary>
    public class DiskTests
    {
        private static DiskRegistry Registry
        {
            // Every read returns the registry held by the app's services, so disks created in one
            // test stay in that shared list until they are removed.
            get { return AppServices.Instance().GetDiskRegistry(); }
        }

        /// <summary>Keeps Disks.xml (and its backup copy) and writes them back on Dispose.</summary>
        private class KeptDiskList : IDisposable
        {
            /// <summary>
            /// The folder under the user's application data named after the product, where the
            /// tests expect Disks.xml to be.
            /// </summary>
            private static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.ProductName());
            private readonly Dictionary<string, byte[]> kept = new Dictionary<string, byte[]>();

            public KeptDiskList()
            {
                foreach (string name in new[] { "Disks.xml", "Disks.xml.backup" })
                {
                    string path = Path.Combine(ConfigDir, name);
                    // null marks a file that didn't exist, so Dispose deletes a file the test
                    // created instead of leaving it behind.
                    kept[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                }
            }

            public string DiskList
            {
                get { return Path.Combine(ConfigDir, "Disks.xml"); }
            }

            /// <summary>
            /// Virtual so that Drive can remove its disk before these files are written back.
            /// </summary>
            public virtual void Dispose()
            {
                foreach (var file in kept)
                {
                    if (file.Value != null)
                        File.WriteAllBytes(file.Key, file.Value);
                    else
                        File.Delete(file.Key);
                }
            }
        }

        /// <summary>
        /// An FTP server and a disk for it in the app's disk list, cached in a temporary folder.
        /// </summary>
        private sealed class Drive : KeptDiskList
        {
            public readonly FtpServer Server = new FtpServer();
            public readonly string Cache = Path.Combine(Path.GetTempPath(), "DiskTests-" + Guid.NewGuid().ToString("N"));
            public readonly MountedDisk Disk;

            public Drive()
            {
                // The disk is saved with its cache folder so that a fresh DiskRegistry reading the
                // file sees both.
                Disk = Registry.Create(FtpTests.Account(Server));
                Disk.CacheFolder = Cache;
                Registry.Save();
            }

            public DiskOperations Connect()
            {
                // Asserts both the result and the state here, so a failed connect stops the test
                // at this point rather than at a later file operation.
                Assert.True(Disk.Connect());
                Assert.Equal(MountedDisk.DiskState.Connected, Disk.State());
                return Disk.Operations();
            }

            public string OnServer(string name)
            {
                return Path.Combine(Server.Root, name);
            }

            public override void Dispose()
            {
                // The disk is removed first, and the kept files are written back after that, so
                // the restored Disks.xml is what remains. The server stops next, and the cache
                // folder goes last, and only if the test created it.
                Registry.Remove(Disk);
                base.Dispose();
                Server.Dispose();
                if (Directory.Exists(Cache))
                    Directory.Delete(Cache, true);
            }
        }

        internal static NtStatus Open(DiskOperations ops, string path, DokanFileAccess access, FileMode mode, IDokanFileInfo info)
        {
            // Every helper open asks for full sharing, no options and normal attributes; only the
            // access and the mode vary between callers.
            return ops.CreateFile(path, access, FileShare.ReadWrite | FileShare.Delete, mode, FileOptions.None, FileAttributes.Normal, info);
        }

        internal static void Close(DiskOperations ops, string path, IDokanFileInfo info)
        {
            // Cleanup runs before CloseFile, the order Dokan uses when a handle is closed; the
            // Write helper relies on the upload having ended by then.
            ops.Cleanup(path, info);
            ops.CloseFile(path, info);
        }

        internal static string Read(DiskOperations ops, string path, long offset = 0)
        {
            var info = new MockDokanFileInfo();
            Assert.Equal(NtStatus.Success, Open(ops, path, DokanFileAccess.GenericRead, FileMode.Open, info));
            // A single read into 4096 bytes, so only files shorter than that come back whole.
            var buffer = new byte[4096];
            int read;
            Assert.Equal(NtStatus.Success, ops.ReadFile(path, buffer, out read, offset, info));
            Close(ops, path, info);
            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        /// <summary>Writes the text from offset 0; the upload ends before the close returns.</summary>
        internal static void Write(DiskOperations ops, string path, FileMode mode, string text)
        {
            var info = new MockDokanFileInfo();
            Assert.Equal(NtStatus.Success, Open(ops, path, DokanFileAccess.GenericWrite, mode, info));
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            int written;
            Assert.Equal(NtStatus.Success, ops.WriteFile(path, bytes, out written, 0, info));
            Assert.Equal(bytes.Length, written);
            Close(ops, path, info);
        }

        internal static void Delete(DiskOperations ops, string path, bool folder)
        {
            var info = new MockDokanFileInfo { IsDirectory = folder };
            Assert.Equal(NtStatus.Success, Open(ops, path, DokanFileAccess.Delete, FileMode.Open, info));
            Assert.Equal(NtStatus.Success, folder ? ops.DeleteDirectory(path, info) : ops.DeleteFile(path, info));
            // DeletePending is set only after DeleteFile or DeleteDirectory has succeeded, and
            // before the close, as Dokan does for a handle marked for deletion.
            info.DeletePending = true;
            Close(ops, path, info);
        }

        [Fact]
        public void FtpDiskIsSavedConnectsServesItsFilesAndDisconnects()
        {
            using (var drive = new Drive())
            {
                File.WriteAllText(drive.OnServer("hello.txt"), "hello ftp");
                // A new DiskRegistry reads the list from the file, so these asserts prove that
                // Save wrote the cache folder and the provider.
                MountedDisk saved = new DiskRegistry().List.Single(d => d.Id == drive.Disk.Id);
                Assert.Equal(drive.Cache, saved.CacheFolder);
                Assert.Equal("FTP", saved.Account().Provider);

                DiskOperations ops = drive.Connect();
                IList<FileInformation> files;
                Assert.Equal(NtStatus.Success, ops.FindFiles("/", out files, new MockDokanFileInfo()));
                Assert.Equal(new[] { "hello.txt" }, files.Select(f => f.FileName));
                Assert.Equal("hello ftp", Read(ops, "/hello.txt"));

                Write(ops, "/new.txt", FileMode.CreateNew, "new content");
                Assert.Equal("new content", File.ReadAllText(drive.OnServer("new.txt")));

                var folder = new MockDokanFileInfo { IsDirectory = true };
                // A folder is made through CreateFile with IsDirectory set, the Directory
                // attribute and CreateNew, as Dokan would do it.
                Assert.Equal(NtStatus.Success, ops.CreateFile("/sub", DokanFileAccess.GenericRead, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, folder));
                Assert.True(Directory.Exists(drive.OnServer("sub")));

                Assert.Equal(NtStatus.Success, ops.MoveFile("/new.txt", "/renamed.txt", false, new MockDokanFileInfo()));
                Assert.Equal("new content", File.ReadAllText(drive.OnServer("renamed.txt")));
                Assert.False(File.Exists(drive.OnServer("new.txt")));

                Delete(ops, "/renamed.txt", false);
                Delete(ops, "/sub", true);
                // After both deletes, only the file put there at the start is left on the server.
                Assert.Equal(new[] { "hello.txt" }, Directory.GetFileSystemEntries(drive.Server.Root).Select(Path.GetFileName));

                long free, total, totalFree;
                Assert.Equal(NtStatus.Success, ops.GetDiskFreeSpace(out free, out total, out totalFree, new MockDokanFileInfo()));
                // The test expects the same fixed figure for free, total and total free space on
                // this disk.
                Assert.Equal(new[] { 107374182400L, 107374182400L, 107374182400L }, new[] { free, total, totalFree });

                Assert.True(drive.Disk.Disconnect());
                Assert.Equal(MountedDisk.DiskState.Disconnected, drive.Disk.State());
                // A second Disconnect of a disk that is already disconnected returns false.
                Assert.False(drive.Disk.Disconnect());

                // The read left hello.txt in the cache; clearing the cache removes it.
                string diskCache = Path.Combine(drive.Cache, drive.Disk.Id.ToString());
                // Each disk caches under a subfolder named by its Id, with files at their paths on
                // the server.
                Assert.True(File.Exists(Path.Combine(diskCache, "hello.txt")));
                drive.Disk.ClearCache();
                Assert.Empty(Directory.GetFiles(diskCache, "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void CachedFileOpenedForTruncateUploadsOnlyTheNewContent()
        {
            using (var drive = new Drive())
            {
                File.WriteAllText(drive.OnServer("hello.txt"), "hello ftp");
                DiskOperations ops = drive.Connect();
                Assert.Equal("hello ftp", Read(ops, "/hello.txt"));

                // Had the cached "hello ftp" not been truncated, writing "bye" at offset 0 would
                // have uploaded "byelo ftp".
                Write(ops, "/hello.txt", FileMode.Truncate, "bye");
                Assert.Equal("bye", File.ReadAllText(drive.OnServer("hello.txt")));
            }
        }

        [Fact]
        public void MoveToAnotherFolderTakesTheNewName()
        {
            using (var drive = new Drive())
            {
                File.WriteAllText(drive.OnServer("a.txt"), "a");
                Directory.CreateDirectory(drive.OnServer("made"));
                DiskOperations ops = drive.Connect();

                // One call both changes folder and renames the file.
                Assert.Equal(NtStatus.Success, ops.MoveFile("/a.txt", "/made/a-moved.txt", false, new MockDokanFileInfo()));
                // Paths are cut to what follows the root and its separator; the expected
                // "made/a-moved.txt" uses '/' as Path does under Mono.
                Assert.Equal(new[] { "made/a-moved.txt" }, Directory.GetFiles(drive.Server.Root, "*", SearchOption.AllDirectories).Select(f => f.Substring(drive.Server.Root.Length + 1)));
                IList<FileInformation> listed;
                Assert.Equal(NtStatus.Success, ops.FindFiles("/made", out listed, new MockDokanFileInfo()));
                Assert.Equal(new[] { "a-moved.txt" }, listed.Select(f => f.FileName));
                Assert.Equal(NtStatus.Success, ops.FindFiles("/", out listed, new MockDokanFileInfo()));
                // Both listings must reflect the move: the file is in /made and no longer in the
                // root.
                Assert.Equal(new[] { "made" }, listed.Select(f => f.FileName));
            }
        }

        [Fact]
        public void FoldersShowTheirOwnCreatedAndModifiedTimes()
        {
            using (var drive = new Drive())
            {
                Directory.CreateDirectory(drive.OnServer("sub"));
                // The folder's write time is set far from its creation time, so the NotEqual check
                // below is meaningful.
                Directory.SetLastWriteTime(drive.OnServer("sub"), new DateTime(2021, 5, 6, 7, 8, 9));
                DiskOperations ops = drive.Connect();

                FileInformation single;
                Assert.Equal(NtStatus.Success, ops.GetFileInformation("/sub", out single, new MockDokanFileInfo()));
                IList<FileInformation> listed;
                ops.FindFiles("/", out listed, new MockDokanFileInfo());
                CacheFolder folder;
                bool isFolder;
                // The cached folder's own source times are the reference; both GetFileInformation
                // and the FindFiles entry must report exactly those.
                Assert.True(drive.Disk.TryGetItemFolder("/sub", out isFolder, out folder));
                DateTime created = folder.GetSource().DateCreated(), modified = folder.GetSource().DateModified();
                Assert.NotEqual(created, modified);
                foreach (FileInformation info in new[] { single, listed.Single() })
                {
                    Assert.Equal(created, info.CreationTime);
                    Assert.Equal(modified, info.LastWriteTime);
                }
            }
        }

        [Fact]
        public void MissingNamesAreNotOpenedAndOnlyEmptyListedFoldersBelowTheRootAreRemoved()
        {
            using (var drive = new Drive())
            {
                Directory.CreateDirectory(drive.OnServer("sub"));
                File.WriteAllText(drive.OnServer("sub/a.txt"), "a");
                DiskOperations ops = drive.Connect();

                // A missing file gives ObjectNameNotFound. Creating a file inside a missing folder
                // gives ObjectPathNotFound instead, and nothing is created.
                Assert.Equal(NtStatus.ObjectNameNotFound, Open(ops, "/missing.txt", DokanFileAccess.GenericRead, FileMode.Open, new MockDokanFileInfo()));
                Assert.Equal(NtStatus.ObjectPathNotFound, Open(ops, "/nowhere/new.txt", DokanFileAccess.GenericWrite, FileMode.CreateNew, new MockDokanFileInfo()));
                IList<FileInformation> listed;
                // /sub is listed first, so its content is known when DeleteDirectory checks
                // whether it is empty.
                Assert.Equal(NtStatus.Success, ops.FindFiles("/sub", out listed, new MockDokanFileInfo()));
                Assert.Equal(NtStatus.DirectoryNotEmpty, ops.DeleteDirectory("/sub", new MockDokanFileInfo { IsDirectory = true }));
                // The root can never be deleted, and DeleteFile on a folder path is refused; the
                // file inside stays on the server.
                Assert.Equal(NtStatus.AccessDenied, ops.DeleteDirectory("/", new MockDokanFileInfo { IsDirectory = true }));
                Assert.Equal(NtStatus.AccessDenied, ops.DeleteFile("/sub", new MockDokanFileInfo()));
                Assert.True(File.Exists(drive.OnServer("sub/a.txt")));
            }
        }

        [Fact]
        public void DiskListDropsAnUnreadableDiskAndLoadsTheRest()
        {
            using (var kept = new KeptDiskList())
            {
                MountedDisk disk = Registry.Create(new Accounts.CloudAccount { Provider = "FTP", Name = "kept" });
                try
                {
                    var doc = new XmlDocument();
                    // The list is loaded right after Create, so the test expects Create to have
                    // written Disks.xml with the new disk in it.
                    doc.Load(kept.DiskList);
                    XmlElement bad = doc.CreateElement("disk");
                    // An Id that is not a number makes this entry unreadable. It is put first, so
                    // loading must skip it and still read the disks after it.
                    bad.SetAttribute("Id", "not a number");
                    bad.SetAttribute("MountPoint", "Q");
                    doc.DocumentElement["disks"].PrependChild(bad);
                    doc.Save(kept.DiskList);

                    List<MountedDisk> loaded = new DiskRegistry().List.ToList();
                    Assert.Contains(loaded, d => d.Id == disk.Id && d.Account().Name == "kept");
                    Assert.DoesNotContain(loaded, d => d.MountPoint == "Q");

                    // A list that cannot be read at all is taken from its backup copy.
                    File.WriteAllText(kept.DiskList, "<CloudDisks");
                    Assert.Contains(new DiskRegistry().List, d => d.Id == disk.Id);
                }
                finally
                {
                    Registry.Remove(disk);
                }
            }
        }

        [Fact]
        public void ChangingTheCacheFolderOfANewDiskKeepsTheOtherDisksCaches()
        {
            // This disk is never registered. A file under subfolder "7" of its default cache
            // folder stands for another disk's cache, which changing the folder must leave in
            // place.
            var disk = new MountedDisk(new Accounts.CloudAccount { Provider = "FTP" });
            string other = Path.Combine(disk.CacheFolder, "7", "kept.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(other));
            File.WriteAllText(other, "kept");
            try
            {
                disk.CacheFolder = Path.Combine(Path.GetTempPath(), "DiskTests-" + Guid.NewGuid().ToString("N"));
                Assert.True(File.Exists(other));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(other), true);
            }
        }

        /// <summary>Cancels the search at its first find and notes when it has ended.</summary>
        private sealed class CancelAtFirstFind : CloudStorage.SearchRequest
        {
            public bool Ended;

            public override string SearchTerm()
            {
                // "1" matches both a1 and b1, so there is more than one folder to search.
                return "1";
            }

            public override void RemoteFileFound(List<Model.FsItem> items, bool finished)
            {
                Cancelled = true;
                // Each call overwrites Ended, so it holds the finished flag of the last call; the
                // test needs the search to report its end even after being cancelled.
                Ended = finished;
            }
        }

        [Fact]
        public void ASearchCancelledWithLoadedFoldersStillToSearchEnds()
        {
            using (var drive = new Drive())
            {
                Directory.CreateDirectory(drive.OnServer("a1"));
                Directory.CreateDirectory(drive.OnServer("b1"));
                DiskOperations ops = drive.Connect();
                IList<FileInformation> listed;
                // Both folders are listed first, so the search has loaded folders still waiting
                // when the cancel comes.
                Assert.Equal(NtStatus.Success, ops.FindFiles("/a1", out listed, new MockDokanFileInfo()));
                Assert.Equal(NtStatus.Success, ops.FindFiles("/b1", out listed, new MockDokanFileInfo()));
                CacheFolder root;
                bool isFolder;
                Assert.True(drive.Disk.TryGetItemFolder("/", out isFolder, out root));

                var search = new CancelAtFirstFind();
                // A background thread won't keep the test process alive if the search hangs, and
                // Join gives up after 10 seconds.
                var thread = new System.Threading.Thread(() => root.GetSource().Search(search)) { IsBackground = true };
                thread.Start();
                Assert.True(thread.Join(10000));
                Assert.True(search.Ended);
            }
        }

        [Fact]
        public void CacheLimitRemovesTheLeastRecentlyUsedUnprotectedFilesFirst()
        {
            string root = Path.Combine(Path.GetTempPath(), "DiskTests-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "a"));
                string[] files = { Path.Combine(root, "a", "old.bin"), Path.Combine(root, "mid.bin"), Path.Combine(root, "new.bin") };
                for (int i = 0; i < files.Length; i++)
                {
                    File.WriteAllBytes(files[i], new byte[40000]);
                    // Access times are 10, 9 and 8 hours ago for i = 0, 1 and 2, so old.bin is the
                    // oldest; the three files hold 120000 bytes.
                    File.SetLastAccessTime(files[i], DateTime.Now.AddHours(i - 10));
                }
                var cache = new FileCache(root, 100000, true);

                // The open file is the oldest, but it is protected; the 60000 bytes over the limit
                // take the two oldest of the rest, and the folder left empty goes too.
                string open = Path.Combine(root, "open.bin");
                File.WriteAllBytes(open, new byte[40000]);
                File.SetLastAccessTime(open, DateTime.Now.AddHours(-20));
                cache.AddOrUpdateFile(open, true);
                // With open.bin the cache holds 160000 bytes. Dropping old.bin leaves 120000,
                // still over the limit of 100000, so mid.bin goes too, leaving 80000.
                Assert.Equal(new[] { false, false, true }, files.Select(File.Exists));
                Assert.False(Directory.Exists(Path.Combine(root, "a")));

                // Every file that is not protected goes, including new.bin; only the protected
                // open.bin is left.
                cache.RemoveUnprotectedFiles();
                Assert.Equal(new[] { "open.bin" }, Directory.GetFiles(root).Select(Path.GetFileName));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
