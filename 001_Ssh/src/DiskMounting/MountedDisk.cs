/*
 * Binds one cloud account to a drive mount point through Dokan, keeps that disk's settings and
 * saves them to XML, and answers file-system queries from a cached folder tree. A disk is built
 * either from a saved XML element or from an account, which gets the first free drive letter; both
 * paths apply SetDefaults first. Connect creates the per-disk cache directory objects, mounts the
 * account into DriveFileSystem, then runs MountDrive on a pool thread and waits on a MountContext
 * until the mount succeeds or fails. The path-based query and change methods resolve names against
 * the file system object that Connect builds, so they need Connect to have run first. Disconnect
 * removes the mount point through the Dokan object kept by MountDrive, and every state change goes
 * through SetState so StateChanged fires.
 */
namespace DiskMounting
{
    using EvteVanDrive;
    using GalbeTor.FileSystem;
    using Application;
    using CloudFileCache;
    using DokanNet;
    using DriveCache;
    using DriveIcons;
    using Events;
    using FileTransferApp;
    using Helpers;
    using LocalFileCaching;
    using Model;
    using Accounts;
    using ViewModels;
    using Storage.Common;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Media.Imaging;
    using System.Xml;
    using DokanBridge;
    using Logging2;

    internal partial class MountedDisk
    {
        /// <summary>
        /// Connect moves the disk to Connecting once the account mounts; only OnMounted moves it to
        /// Connected, and a failed mount, a failed unmount or a successful removal moves it back to
        /// Disconnected.
        /// </summary>
        public enum DiskState
        {
            Disconnected,
            Connecting,
            Connected
        }

        /// <summary>
        /// Recreated on every Connect and null before the first one, so the methods that
        /// dereference it throw NullReferenceException if called earlier.
        /// </summary>
        private DriveFileSystem fileSystem;
        private CloudAccount account;
        private DiskOperations operations;
        private FileCache cacheManager;
        /// <summary>
        /// Changed only through SetState, so that StateChanged is raised on each real change.
        /// </summary>
        private DiskState state;
        private string mountPoint;
        private TimeSpan folderCacheTime;
        private bool backgroundUploads;
        /// <summary>
        /// Names this disk's subfolder inside CacheFolder and is mirrored onto the account by the
        /// Id setter.
        /// </summary>
        private uint? id;
        private string cacheFolder;
        private bool autoconnect;
        private bool limitCacheSize;
        private long cacheSizeLimit;
        private int folderCacheTimeValue;
        private AppInfo.TimeUnit folderCacheTimeUnits;
        private bool readOnly;
        /// <summary>
        /// Assigned on the pool thread inside MountDrive and read by Disconnect; it is disposed
        /// when MountDrive's using block ends after the file system closes.
        /// </summary>
        private Dokan dokan;
        /// <summary>
        /// One minute, set once in the static constructor and passed to Dokan as the mount timeout.
        /// </summary>
        internal static readonly TimeSpan MountTimeout;

        public event EventHandler<DataEventArgs<MountedDisk>> StateChanged;

        static MountedDisk()
        {
            MountTimeout = new TimeSpan(0, 1, 0);
        }

        public CloudAccount Account()
        {
            return this.account;
        }

        private void SetAccount(CloudAccount value)
        {
            this.account = value;
        }

        public DiskOperations Operations()
        {
            return this.operations;
        }

        private void SetOperations(DiskOperations value)
        {
            this.operations = value;
        }

        public FileCache CacheManager()
        {
            return this.cacheManager;
        }

        private void SetCacheManager(FileCache value)
        {
            this.cacheManager = value;
        }

        public DiskState State()
        {
            return this.state;
        }

        /// <summary>
        /// Setting the current value again raises nothing. The handler is copied to a local so that
        /// a subscriber leaving between the null check and the call cannot cause a null call.
        /// MountWorker calls this on a pool thread, so subscribers may run off the thread that
        /// called Connect.
        /// </summary>
        public void SetState(DiskState value)
        {
            if (this.state != value)
            {
                this.state = value;
                EventHandler<DataEventArgs<MountedDisk>> handler = this.StateChanged;
                if (handler != null)
                {
                    handler(this, new DataEventArgs<MountedDisk>(this));
                }
            }
        }

        /// <summary>
        /// State and defaults come before Load because Load only overwrites the attributes that are
        /// present. Any parse failure in Load surfaces here as a plain Exception.
        /// </summary>
        public MountedDisk(XmlElement element)
        {
            this.SetState(DiskState.Disconnected);
            this.SetDefaults();
            if (!this.Load(element))
            {
                throw new Exception("Load Disk error");
            }
        }

        /// <summary>
        /// Id stays null here, so it must be set before GetDiskCachePath, Connect or ToXml are
        /// used; ToXml reads Id.Value and throws InvalidOperationException while it is null.
        /// </summary>
        public MountedDisk(CloudAccount account)
        {
            this.SetState(DiskState.Disconnected);
            this.SetAccount(account);
            this.MountPoint = ShellHelper.GetFirstAvailableDriveLetter();
            this.SetDefaults();
        }

        /// <summary>
        /// The cache manager is created before the state changes, so a failed account mount leaves
        /// it in place for ClearCache. The mounted callback is registered before the worker is
        /// queued, so OnMounted cannot fire before there is something to receive it. The drive icon
        /// is saved before mounting so the drive shows it from the start; on error it is removed
        /// again, and on success it stays until Disconnect.
        /// </summary>
        public bool Connect()
        {
            string cacheDir = this.GetDiskCachePath();
            this.fileSystem = new DriveFileSystem(cacheDir);
            this.SetCacheManager(new FileCache(cacheDir, this.CacheSizeLimit, this.LimitCacheSize));
            this.SetState(DiskState.Connecting);
            // The account is mounted into the file system tree before Dokan is involved; if this
            // fails the disk goes back to Disconnected and no worker thread is started.
            if (!this.fileSystem.Mount(this.Account(), this))
            {
                this.SetState(DiskState.Disconnected);
                AppLog.GetInstance().Write(AppLog.LogLevel.Important, "Unable to connecto to: " + this.Account().Provider);
                return false;
            }
            MountContext context = new MountContext();
            context.Disk = this;
            this.SetOperations(new DiskOperations(this));
            context.mounted = false;
            context.error = false;
            this.Operations().SetMountedCallback(new Action(context.OnMounted));
            IconCache.SaveDriveIcon(this.Account().Provider, this.MountPoint);
            // MountDrive blocks for as long as the drive stays mounted, so it runs on a pool
            // thread and reports back through the MountContext flags instead of a return value.
            ThreadPool.QueueUserWorkItem(new WaitCallback(context.MountWorker));
            // Connect blocks the caller until the mount worker either reports success through
            // OnMounted or sets error. The loop polls every 2000 ms, so a successful mount is
            // noticed up to two seconds late. If MountDrive returns without throwing and without
            // ever invoking the mounted callback, neither flag is set and this loop does not end.
            while (!context.mounted && !context.error)
            {
                Thread.Sleep(0x7d0);
            }
            // Only the error path cleans up the icon key written before the worker was queued.
            if (context.error)
            {
                IconCache.RemoveDriveKey(this.MountPoint);
            }
            return context.mounted;
        }

        /// <summary>
        /// Runs only on the pool thread started by Connect, inside MountWorker's exception
        /// handlers.
        /// </summary>
        private void MountDrive()
        {
            DokanOptions options = DokanOptions.FixedDrive;
            if (this.ReadOnly)
            {
                // ReadOnly adds Dokan's write protection to the fixed-drive option; both flags are
                // combined with a bitwise OR.
                options |= DokanOptions.WriteProtection;
            }
            // The Dokan mount gives up after MountTimeout, which is one minute. Build returns once
            // the drive is created, and the wait blocks for as long as it stays mounted. The Dokan
            // object is kept so Disconnect can remove the mount point through it.
            DokanVersion();
            using (Dokan dokan = new Dokan(this.Operations().Logger))
            {
                this.dokan = dokan;
                using (DokanInstance instance = new DokanInstanceBuilder(dokan)
                    .ConfigureLogger(() => this.Operations().Logger)
                    .ConfigureOptions(dokanOptions =>
                    {
                        dokanOptions.Options = options;
                        dokanOptions.MountPoint = this.MountPoint;
                        dokanOptions.TimeOut = MountTimeout;
                    })
                    .Build(this.Operations()))
                {
                    // uint.MaxValue is the Win32 INFINITE wait value, so this call has no time
                    // limit; the instance and the Dokan object are disposed only after the file
                    // system closes.
                    instance.WaitForFileSystemClosed(uint.MaxValue);
                }
            }
        }

        /// <summary>
        /// Dokan's finalizer calls into dokan2.dll and ends the process when the library is
        /// missing, so the library is looked up here, before a Dokan object exists; a missing one
        /// reaches MountWorker as DllNotFoundException.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dokan2.dll")]
        private static extern uint DokanVersion();

        /// <summary>
        /// Returns false without doing anything when the disk is already Disconnected; a Connecting
        /// or Connected disk is attempted. With no stored Dokan object, removed stays false and the
        /// state is left unchanged. On either caught exception the state becomes Disconnected but
        /// operations and cache are kept and false is returned. The icon key is removed on every
        /// path past the first check.
        /// </summary>
        public bool Disconnect()
        {
            if (this.State() == DiskState.Disconnected)
            {
                return false;
            }
            bool removed = false;
            try
            {
                removed = (this.dokan != null) && this.dokan.RemoveMountPoint(this.MountPoint);
            }
            catch (DokanException exception)
            {
                AppLog.GetInstance().Write(AppLog.LogLevel.Important, "Error unmounting the drive " + this.Account().Provider + " to " + this.MountPoint + " error:" + exception.Message);
                this.SetState(DiskState.Disconnected);
            }
            catch (DllNotFoundException)
            {
                ShellHelper.ShowMessage("Dokan library not found, please reinstall " + AppInfo.ProductName(), AppInfo.ProductName(), false, true);
                this.SetState(DiskState.Disconnected);
            }
            if (removed)
            {
                this.SetOperations(null);
                this.SetState(DiskState.Disconnected);
                this.fileSystem?.InvalidateCache();
            }
            IconCache.RemoveDriveKey(this.MountPoint);
            return removed;
        }

        /// <summary>
        /// Returns an empty list with fileSystemError set when the folder cannot be resolved or an
        /// expired folder fails to reload. Otherwise folders are listed before files, each filtered
        /// by Dokan's wildcard matcher with case ignored. For example, with expression "*.txt", a
        /// subfolder "a.txt" is listed with the Directory attribute and a file "b.doc" is skipped.
        /// </summary>
        public IList<FileInformation> FindFiles(string name, string expression, out bool fileSystemError)
        {
            List<CacheFolder> folders;
            List<CachedFile> files;
            CacheFolder folder = this.fileSystem.GetFolder(name);
            if (folder == null)
            {
                fileSystemError = true;
                return new List<FileInformation>();
            }
            // The expiry check and reload run under a lock on the folder, so concurrent listings
            // of the same folder do their check and reload one at a time.
            lock (folder)
            {
                if (folder.IsExpired(this.GetFolderCacheTime()))
                {
                    AppLog.GetInstance().Write(AppLog.LogLevel.Normal, "Refreshing folder: " + folder.GetSourcePath());
                    if (!folder.TryReload())
                    {
                        fileSystemError = true;
                        return new List<FileInformation>();
                    }
                }
            }
            List<FileInformation> result = new List<FileInformation>();
            // Each child collection is locked by its own object only long enough to copy it; the
            // matching and building of results work on the copy, outside the lock.
            object subFoldersLock = folder.GetSubFolders();
            lock (subFoldersLock)
            {
                folders = new List<CacheFolder>(folder.GetSubFolders());
            }
            foreach (CacheFolder current in folders)
            {
                if (!DokanHelper.DokanIsNameInExpression(expression, current.Name, true))
                {
                    continue;
                }
                FileInformation folderInfo = new FileInformation();
                // Creation time comes from the item's creation time and the access and write times
                // come from its modified time. The same mapping is used in GetFileInformation, so
                // listing entries and single-item queries agree.
                folderInfo.CreationTime = new DateTime?(current.GetCreationTime());
                folderInfo.LastAccessTime = new DateTime?(current.GetModifiedTime());
                folderInfo.LastWriteTime = new DateTime?(current.GetModifiedTime());
                folderInfo.Length = current.Size;
                folderInfo.Attributes = FileAttributes.Directory;
                folderInfo.FileName = current.Name;
                result.Add(folderInfo);
            }
            object filesLock = folder.GetFiles();
            lock (filesLock)
            {
                files = new List<CachedFile>(folder.GetFiles());
            }
            foreach (CachedFile file in files)
            {
                if (!DokanHelper.DokanIsNameInExpression(expression, file.Name, true))
                {
                    continue;
                }
                FileInformation fileInfo = new FileInformation();
                fileInfo.CreationTime = new DateTime?(file.GetCreationTime());
                fileInfo.LastAccessTime = new DateTime?(file.GetModifiedTime());
                fileInfo.LastWriteTime = new DateTime?(file.GetModifiedTime());
                fileInfo.Length = file.Size;
                // Files carry only NotContentIndexed, which is also what GetFileInformation
                // reports for files.
                fileInfo.Attributes = FileAttributes.NotContentIndexed;
                fileInfo.FileName = file.Name;
                result.Add(fileInfo);
            }
            fileSystemError = false;
            return result;
        }

        /// <summary>
        /// True only for a folder whose source has no parent folder; files and unresolved paths
        /// give false.
        /// </summary>
        public bool IsRootFolder(string name)
        {
            FileSystemItem item = this.fileSystem.ResolveNode(name);
            return ((item != null) && (item is CacheFolder)) && ((item as CacheFolder).GetSource().GetParentFolder() == null);
        }

        public bool TryGetItem(string name, out bool isDirectory)
        {
            CacheFolder folder;
            return this.TryGetItemFolder(name, out isDirectory, out folder);
        }

        /// <summary>
        /// The return value says whether the path exists; isDirectory and folder are filled only
        /// for a folder, and folder is null for a file or a missing path.
        /// </summary>
        public bool TryGetItemFolder(string name, out bool isDirectory, out CacheFolder folder)
        {
            FileSystemItem item = this.fileSystem.ResolveNode(name);
            isDirectory = (item != null) && (item is CacheFolder);
            if (isDirectory)
            {
                folder = item as CacheFolder;
            }
            else
            {
                folder = null;
            }
            return (item != null);
        }

        /// <summary>
        /// Returns null when the path is not a cached file; otherwise each call makes a new handle
        /// from that file.
        /// </summary>
        public OpenFileHandle GetFileHandle(string path)
        {
            CachedFile file = this.fileSystem.GetFile(path);
            if (file == null)
            {
                return null;
            }
            return file.CreateHandle();
        }

        /// <summary>
        /// The path is split with Path.GetDirectoryName and Path.GetFileName; for "\a\b" the parent
        /// "\a" is resolved and "b" is created in it. A missing parent gives false.
        /// </summary>
        public bool CreateFolder(string path)
        {
            CacheFolder folder = this.fileSystem.GetFolder(Path.GetDirectoryName(path));
            string fileName = Path.GetFileName(path);
            // A true result here means the parent folder has a child folder of that name, made by
            // CreateSubFolder when missing.
            return ((folder != null) && folder.CreateSubFolder(fileName));
        }

        public string GetDisplayName()
        {
            return (this.Account().Provider + " " + this.Account().DisplayName);
        }

        /// <summary>
        /// DriveFileSystem.GetSpace takes total, used, free in that order, so the last two out
        /// arguments are passed swapped to land in the right names here.
        /// </summary>
        public bool GetDiskSpace(out long totalSpace, out long freeSpace, out long usedSpace)
        {
            return this.fileSystem.GetSpace(out totalSpace, out usedSpace, out freeSpace);
        }

        /// <summary>
        /// An open handle takes priority over the tree: size and times come from the handle and the
        /// item is always reported as a file. Without a handle the tree node is used, with the
        /// Directory attribute for folders. An unknown path sets fileNotFound and returns an empty
        /// FileInformation.
        /// </summary>
        public FileInformation GetFileInformation(string path, OpenFileHandle handle, out bool fileNotFound)
        {
            FileSystemItem item;
            fileNotFound = false;
            if (handle != null)
            {
                FileInformation information = new FileInformation();
                information.FileName = path;
                information.Length = handle.GetSize();
                information.Attributes = FileAttributes.NotContentIndexed;
                information.CreationTime = new DateTime?(handle.GetCreationTime());
                information.LastWriteTime = new DateTime?(handle.GetLastWriteTime());
                information.LastAccessTime = new DateTime?(handle.GetLastWriteTime());
                return information;
            }
            if ((item = this.fileSystem.ResolveNode(path)) != null)
            {
                FileInformation information = new FileInformation();
                information.FileName = path;
                information.Length = item.Size;
                information.Attributes = (item is CacheFolder) ? FileAttributes.Directory : FileAttributes.NotContentIndexed;
                information.CreationTime = new DateTime?(item.GetCreationTime());
                information.LastWriteTime = new DateTime?(item.GetModifiedTime());
                information.LastAccessTime = new DateTime?(item.GetModifiedTime());
                return information;
            }
            fileNotFound = true;
            return new FileInformation();
        }

        /// <summary>
        /// Returns true when there is neither a pending delete nor a handle in the Dokan context.
        /// </summary>
        public bool CleanupFile(string name, IDokanFileInfo info)
        {
            bool success = true;
            OpenFileHandle handle = info.Context as OpenFileHandle;
            // Delete-on-close takes the place of the handle's own cleanup. The handle's
            // ReleaseOnCleanup is not called for that file.
            if (info.DeletePending)
            {
                if (success = this.fileSystem.ResolveNode(name).Delete())
                {
                    AppLog.GetInstance().Write(AppLog.LogLevel.Normal, "Deleted file: " + name + " Success: " + success.ToString());
                }
                else
                {
                    AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Delete file error: " + name);
                }
            }
            else if (handle != null)
            {
                success = handle.ReleaseOnCleanup(info);
            }
            return success;
        }

        public int GetCapabilities()
        {
            return this.fileSystem.GetCapabilities();
        }

        /// <summary>
        /// Returns ObjectNameNotFound when the source is missing, ObjectPathNotFound when the
        /// destination folder is missing, ObjectNameCollision when the target exists and replace is
        /// false, and AccessDenied when the replace, rename or move fails. For example, moving
        /// "\a\x.txt" to "\b\y.txt" resolves different folders, so the item is moved to "\b" and,
        /// since "x.txt" differs from "y.txt", then renamed.
        /// </summary>
        internal NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
        {
            FileSystemItem item = this.fileSystem.ResolveNode(oldName);
            if (item == null)
            {
                return NtStatus.ObjectNameNotFound;
            }
            CacheFolder destinationFolder = this.fileSystem.GetFolder(Path.GetDirectoryName(newName));
            if (destinationFolder == null)
            {
                return NtStatus.ObjectPathNotFound;
            }
            // With replace allowed, an existing target file is removed first, so the rename or
            // move below does not clash with it; a folder is not replaced, as on NTFS.
            FileSystemItem target = this.fileSystem.ResolveNode(newName);
            if (!replace && (target != null))
            {
                return NtStatus.ObjectNameCollision;
            }
            // When the target resolves to the item itself it is not deleted. A folder target, or a
            // file target whose Delete fails, stops the move with AccessDenied.
            if ((target != null) && (target != item) && (!(target is CachedFile) || !target.Delete()))
            {
                return NtStatus.AccessDenied;
            }
            bool success = false;
            CacheFolder originFolder = this.fileSystem.GetFolder(Path.GetDirectoryName(oldName));
            // This compares references, so a rename happens only when both paths resolve to the
            // very same cached folder object. A move that also renames gets MoveTo, then Rename.
            string newFileName = Path.GetFileName(newName);
            if (originFolder == destinationFolder)
            {
                success = item.Rename(newFileName);
            }
            else
            {
                // The rename after a move is skipped when the name already matches, and it is not
                // attempted if MoveTo fails.
                success = item.MoveTo(destinationFolder) && ((item.Name == newFileName) || item.Rename(newFileName));
            }
            AppLog.GetInstance().Write(AppLog.LogLevel.Normal, "Moved file: " + oldName + "=> " + newName + " Success:: " + success.ToString());
            if (success)
            {
                return NtStatus.Success;
            }
            return NtStatus.AccessDenied;
        }

        /// <summary>
        /// A connected disk keeps its protected files and removes only the unprotected ones. A disk
        /// that has never been connected has no cache manager, so its whole cache directory is
        /// deleted, and any error from that is ignored.
        /// </summary>
        public void ClearCache()
        {
            if (this.CacheManager() != null)
            {
                this.CacheManager().RemoveUnprotectedFiles();
            }
            else
            {
                try
                {
                    Directory.Delete(this.GetDiskCachePath(), true);
                }
                catch
                {
                }
            }
        }

        public string MountPoint
        {
            get
            {
                return this.mountPoint;
            }
            set
            {
                this.mountPoint = value;
            }
        }

        public TimeSpan GetFolderCacheTime()
        {
            return this.folderCacheTime;
        }

        private void SetFolderCacheTime(TimeSpan value)
        {
            this.folderCacheTime = value;
        }

        public bool BackgroundUploads
        {
            get
            {
                return this.backgroundUploads;
            }
            set
            {
                this.backgroundUploads = value;
            }
        }

        public uint? Id
        {
            get
            {
                return this.id;
            }
            set
            {
                if (this.Account() != null)
                {
                    this.Account().Id = value;
                }
                this.id = value;
            }
        }

        /// <summary>
        /// Combines the cache folder with the Id; for example, a cache folder "C:\cache" and Id 3
        /// give "C:\cache\3".
        /// </summary>
        private string GetDiskCachePath()
        {
            return Path.Combine(this.CacheFolder, this.Id.ToString());
        }

        public string CacheFolder
        {
            get
            {
                return this.cacheFolder;
            }
            set
            {
                // The old per-disk directory is deleted only when the folder really changes, an
                // earlier folder was set and Id is known, so the first assignment in SetDefaults
                // deletes nothing. Deletion errors are swallowed.
                if ((this.cacheFolder != value) && !string.IsNullOrEmpty(this.cacheFolder) && this.Id.HasValue)
                {
                    try
                    {
                        Directory.Delete(this.GetDiskCachePath(), true);
                    }
                    catch
                    {
                    }
                }
                this.cacheFolder = value;
            }
        }

        public bool Autoconnect
        {
            get
            {
                return this.autoconnect;
            }
            set
            {
                this.autoconnect = value;
            }
        }

        public bool LimitCacheSize
        {
            get
            {
                return this.limitCacheSize;
            }
            set
            {
                // Before Connect the value is only stored and later passed to the FileCache
                // constructor; after Connect it is also pushed to the live cache.
                this.limitCacheSize = value;
                if (this.CacheManager() != null)
                {
                    this.CacheManager().SetLimitEnabled(value);
                }
            }
        }

        public long CacheSizeLimit
        {
            get
            {
                return this.cacheSizeLimit;
            }
            set
            {
                // Stored before Connect and then handed to the FileCache constructor; after
                // Connect it also updates the live cache's limit.
                this.cacheSizeLimit = value;
                if (this.CacheManager() != null)
                {
                    this.CacheManager().SetSizeLimit(value);
                }
            }
        }

        public int FolderCacheTimeValue
        {
            get
            {
                return this.folderCacheTimeValue;
            }
            set
            {
                this.folderCacheTimeValue = value;
                // Both the value and the units setters rebuild folderCacheTime from the pair
                // through AppInfo.ToTimeSpan, so the two can be assigned in either order.
                this.SetFolderCacheTime(AppInfo.ToTimeSpan(this.folderCacheTimeUnits, this.folderCacheTimeValue));
            }
        }

        public AppInfo.TimeUnit FolderCacheTimeUnits
        {
            get
            {
                return this.folderCacheTimeUnits;
            }
            set
            {
                this.folderCacheTimeUnits = value;
                this.SetFolderCacheTime(AppInfo.ToTimeSpan(this.folderCacheTimeUnits, this.folderCacheTimeValue));
            }
        }

        public bool ReadOnly
        {
            get
            {
                return this.readOnly;
            }
            set
            {
                this.readOnly = value;
            }
        }

        /// <summary>
        /// The folder listing cache expires after 4 Minutes units, and the cache size limit is
        /// switched on at 0xc0000000, which is 3,221,225,472 (3 × 2^30). The default cache folder
        /// is "DisksCache" plus the product name, under the settings save directory.
        /// </summary>
        private void SetDefaults()
        {
            this.FolderCacheTimeUnits = AppInfo.TimeUnit.Minutes;
            this.FolderCacheTimeValue = 4;
            this.BackgroundUploads = false;
            this.Autoconnect = false;
            this.ReadOnly = false;
            this.CacheFolder = Path.Combine(AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "DisksCache", AppInfo.ProductName());
            this.LimitCacheSize = true;
            this.CacheSizeLimit = 0xc0000000L;
        }

        /// <summary>
        /// Id and MountPoint are always read, and an absent or non-numeric Id makes uint.Parse
        /// throw. Every other attribute is optional and keeps its default when absent. Any
        /// exception, including one from the account's Load, turns into a false result.
        /// </summary>
        private bool Load(XmlElement element)
        {
            try
            {
                this.Id = new uint?(uint.Parse(element.GetAttribute("Id")));
                this.MountPoint = element.GetAttribute("MountPoint");
                if (element.HasAttribute("BackgroundUploads"))
                {
                    this.BackgroundUploads = bool.Parse(element.GetAttribute("BackgroundUploads"));
                }
                if (element.HasAttribute("Autoconnect"))
                {
                    this.Autoconnect = bool.Parse(element.GetAttribute("Autoconnect"));
                }
                if (element.HasAttribute("ReadOnly"))
                {
                    this.ReadOnly = bool.Parse(element.GetAttribute("ReadOnly"));
                }
                if (element.HasAttribute("FolderCacheTimeUnits"))
                {
                    // The units are stored as their integer value, written with ToString("D") in
                    // ToXml, so they are parsed as an int and cast back.
                    this.FolderCacheTimeUnits = (AppInfo.TimeUnit) int.Parse(element.GetAttribute("FolderCacheTimeUnits"));
                }
                if (element.HasAttribute("FolderCacheTimeValue"))
                {
                    this.FolderCacheTimeValue = int.Parse(element.GetAttribute("FolderCacheTimeValue"));
                }
                // At this point the default cache folder and the Id are already set, so a saved
                // CacheFolder that differs from the default makes the setter delete the default
                // location's directory for this Id.
                if (element.HasAttribute("CacheFolder"))
                {
                    this.CacheFolder = element.GetAttribute("CacheFolder");
                }
                if (element.HasAttribute("CacheSizeLimit"))
                {
                    this.CacheSizeLimit = long.Parse(element.GetAttribute("CacheSizeLimit"));
                }
                if (element.HasAttribute("LimitCacheSize"))
                {
                    this.LimitCacheSize = bool.Parse(element.GetAttribute("LimitCacheSize"));
                }
                // ToXml writes an "accounts" element as the disk element's only child, with the
                // account element inside it, so the first child of the first child is the saved
                // account.
                XmlElement accountElement = (XmlElement) element.FirstChild.FirstChild;
                this.SetAccount(new CloudAccount());
                this.Account().Load(accountElement);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The disk element is created in the parent's document but not appended to the parent; the
        /// caller does that. Booleans are written with bool.ToString, which bool.Parse in Load
        /// reads back.
        /// </summary>
        internal XmlElement ToXml(XmlElement parent)
        {
            XmlElement diskElement = parent.OwnerDocument.CreateElement("disk");
            XmlAttribute idAttribute = parent.OwnerDocument.CreateAttribute("Id");
            idAttribute.Value = this.Id.Value.ToString();
            diskElement.Attributes.Append(idAttribute);
            XmlAttribute mountPointAttribute = parent.OwnerDocument.CreateAttribute("MountPoint");
            mountPointAttribute.Value = this.MountPoint;
            diskElement.Attributes.Append(mountPointAttribute);
            XmlAttribute backgroundUploadsAttribute = parent.OwnerDocument.CreateAttribute("BackgroundUploads");
            backgroundUploadsAttribute.Value = this.BackgroundUploads.ToString();
            diskElement.Attributes.Append(backgroundUploadsAttribute);
            XmlAttribute autoconnectAttribute = parent.OwnerDocument.CreateAttribute("Autoconnect");
            autoconnectAttribute.Value = this.Autoconnect.ToString();
            diskElement.Attributes.Append(autoconnectAttribute);
            XmlAttribute readOnlyAttribute = parent.OwnerDocument.CreateAttribute("ReadOnly");
            readOnlyAttribute.Value = this.ReadOnly.ToString();
            diskElement.Attributes.Append(readOnlyAttribute);
            XmlAttribute folderCacheTimeUnitsAttribute = parent.OwnerDocument.CreateAttribute("FolderCacheTimeUnits");
            folderCacheTimeUnitsAttribute.Value = this.FolderCacheTimeUnits.ToString("D");
            diskElement.Attributes.Append(folderCacheTimeUnitsAttribute);
            XmlAttribute folderCacheTimeValueAttribute = parent.OwnerDocument.CreateAttribute("FolderCacheTimeValue");
            folderCacheTimeValueAttribute.Value = this.FolderCacheTimeValue.ToString();
            diskElement.Attributes.Append(folderCacheTimeValueAttribute);
            XmlAttribute cacheFolderAttribute = parent.OwnerDocument.CreateAttribute("CacheFolder");
            cacheFolderAttribute.Value = this.CacheFolder;
            diskElement.Attributes.Append(cacheFolderAttribute);
            XmlAttribute cacheSizeLimitAttribute = parent.OwnerDocument.CreateAttribute("CacheSizeLimit");
            cacheSizeLimitAttribute.Value = this.CacheSizeLimit.ToString();
            diskElement.Attributes.Append(cacheSizeLimitAttribute);
            XmlAttribute limitCacheSizeAttribute = parent.OwnerDocument.CreateAttribute("LimitCacheSize");
            limitCacheSizeAttribute.Value = this.LimitCacheSize.ToString();
            diskElement.Attributes.Append(limitCacheSizeAttribute);
            XmlElement accountsElement = parent.OwnerDocument.CreateElement("accounts");
            // The account writes itself within the accounts element; a null result leaves the
            // accounts element empty.
            XmlElement accountElement = this.Account().ToXml(accountsElement);
            if (accountElement != null)
            {
                accountsElement.AppendChild(accountElement);
            }
            diskElement.AppendChild(accountsElement);
            return diskElement;
        }

        /// <summary>
        /// The provider is looked up by the account's provider name; an unknown provider gives a
        /// null icon through the null-conditional call.
        /// </summary>
        internal BitmapImage GetProviderIcon()
        {
            return ShellHelper.ToBitmapImage((Bitmap) AppServices.Instance().GetProviders().GetProvider(this.Account().Provider)?.GetIcon());
        }

        internal BitmapImage GetProviderBadge()
        {
            return ShellHelper.ToBitmapImage((Bitmap) AppServices.Instance().GetProviders().GetProvider(this.Account().Provider)?.GetThumbnail());
        }

        internal string GetFileUrl(string path)
        {
            return this.fileSystem.GetFileUrl(path);
        }

        internal FsItem GetFileMetadata(string path)
        {
            return this.fileSystem.GetItem(path);
        }

        /// <summary>
        /// Drops the first two characters of the path, so "X:\a\b" resolves as "\a\b"; the path is
        /// expected to begin with a drive letter and a colon.
        /// </summary>
        internal FileSystemItem GetNodeByPath(string path)
        {
            return this.fileSystem.ResolveNode(path.Substring(2));
        }

        /// <summary>
        /// Shared between the thread blocked in Connect and the pool thread running MountWorker:
        /// mounted is set only by OnMounted and error only by MountWorker's catch blocks.
        /// </summary>
        private sealed class MountContext
        {
            public bool mounted;
            public bool error;
            public MountedDisk Disk;

            /// <summary>
            /// Passed to the operations object as the mounted callback by Connect. The flag is set
            /// before the state change, and the change to Connected raises StateChanged.
            /// </summary>
            internal void OnMounted()
            {
                this.mounted = true;
                AppLog.GetInstance().Write(AppLog.LogLevel.Important, this.Disk.Account().Provider + " mounted in " + this.Disk.MountPoint);
                this.Disk.SetState(DiskState.Connected);
            }

            /// <summary>
            /// Only DokanException and DllNotFoundException set error here; any other exception
            /// type is not caught by this method.
            /// </summary>
            internal void MountWorker(object state)
            {
                try
                {
                    this.Disk.MountDrive();
                }
                catch (DokanException exception)
                {
                    this.error = true;
                    AppLog.GetInstance().Write(AppLog.LogLevel.Important, string.Concat(new string[] { "Error mounting the drive ", this.Disk.Account().Provider, " to ", this.Disk.MountPoint, " error:", exception.Message }));
                    this.Disk.SetState(DiskState.Disconnected);
                }
                catch (DllNotFoundException exception)
                {
                    this.error = true;
                    AppLog.GetInstance().Write(AppLog.LogLevel.Important, string.Concat(new string[] { "Error mounting the drive ", this.Disk.Account().Provider, " to ", this.Disk.MountPoint, " error:", exception.Message }));
                    ShellHelper.ShowMessage("Dokan library not found, please reinstall " + AppInfo.ProductName(), AppInfo.ProductName(), false, true);
                    // After the notice, a second prompt offers the Dokan download; when it returns
                    // true the download link is opened with Process.Start, and any failure to
                    // start it is ignored.
                    if (ShellHelper.ShowMessage("Do you want to download and install the Dokan library now?", AppInfo.ProductName(), true, true))
                    {
                        try
                        {
                            Process.Start(AppInfo.DokanUrl());
                        }
                        catch
                        {
                        }
                    }
                    this.Disk.SetState(DiskState.Disconnected);
                }
            }
        }
    }
}
