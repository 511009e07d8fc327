/*
 * Mirrors a remote folder tree as an in-memory tree of CacheFolder nodes backed by a local cache
 * directory. Each node wraps a FolderEntry source. Reload first syncs the child folders, then the
 * files, against the source's current listings, then deletes any local files and directories that
 * no longer match. Rename and MoveTo change the local directory first and then the remote one, and
 * undo the local step if the remote call fails. These moves are reported to the app's move tracker
 * inside a begin/end batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Storage.Common;
using CloudFileCache;
using Folders;
using Files;
using DiskMounting;
using FolderKinds;
using ViewModels;

namespace EvteVanDrive
{
#pragma warning disable 1591

    class CacheFolder : FileSystemItem
    {
        private List<CachedFile> cachedFiles;
        private List<CacheFolder> subFolders;
        private CacheFolder parent;
        private string path;
        private FolderEntry source;
        private MountedDisk disk;

        public FolderEntry GetSource()
        {
            return source;
        }

        private void SetSource(FolderEntry value)
        {
            source = value;
        }

        /// <summary>
        /// The name always comes from the source entry, so the protected setter deliberately
        /// ignores its value.
        /// </summary>
        public override string Name
        {
            get
            {
                return GetSource().Name;
            }
            protected set
            {
            }
        }

        public string GetSourcePath()
        {
            if (GetSource() == null)
            {
                return "\\";
            }
            return GetSource().FullPath;
        }

        /// <summary>
        /// Builds the path by recursing up the parent chain: the root uses the cache manager's root
        /// path, and each child appends its Name. For example, root "C:\cache" with child "docs"
        /// and grandchild "a" gives "C:\cache\docs\a".
        /// </summary>
        public string GetLocalPath()
        {
            if (parent == null)
            {
                return path;
            }
            return System.IO.Path.Combine(parent.GetLocalPath(), Name);
        }

        public override DateTime GetCreationTime()
        {
            return GetSource().DateCreated();
        }

        public override DateTime GetModifiedTime()
        {
            return GetSource().DateModified();
        }

        public override long Size
        {
            get
            {
                return GetSource().Size;
            }
        }

        public List<CacheFolder> GetSubFolders()
        {
            return subFolders;
        }

        public List<CachedFile> GetFiles()
        {
            return cachedFiles;
        }

        public MountedDisk GetDisk()
        {
            return disk;
        }

        private void SetDisk(MountedDisk value)
        {
            disk = value;
        }

        /// <summary>
        /// Root constructor. The disk must be set before the path, because the root path is read
        /// through the disk's cache manager. Reload runs at construction, so the children are built
        /// straight away.
        /// </summary>
        public CacheFolder(FolderEntry source, MountedDisk disk)
        {
            SetDisk(disk);

            path = GetDisk().CacheManager().GetRootPath();
            SetSource(source);

            cachedFiles = new List<CachedFile>();
            subFolders = new List<CacheFolder>();
            parent = null;

            Reload();
        }

        /// <summary>
        /// Child constructor. It inherits the parent's disk and leaves path unset, because
        /// GetLocalPath derives a child's path from its parent. Reload here means each new child
        /// syncs its own subtree in turn.
        /// </summary>
        public CacheFolder(FolderEntry source, CacheFolder parentFolder)
        {
            SetDisk(parentFolder.GetDisk());

            SetSource(source);

            cachedFiles = new List<CachedFile>();
            subFolders = new List<CacheFolder>();
            parent = parentFolder;

            Reload();
        }

        public void UpdateSource(FolderEntry source)
        {
            SetSource(source);
        }

        /// <summary>
        /// Refuses to create a file in a read-only source and returns null. Otherwise it adds a
        /// CachedFile that exists only in memory until the remote listing has it.
        /// </summary>
        public CachedFile CreateFile(string name)
        {
            if (GetSource() != null && GetSource() is ReadOnlyFolderKind)
            {
                return null;
            }

            CachedFile file = new CachedFile(name, this);

            lock (cachedFiles)
            {
                cachedFiles.Add(file);
            }

            return file;
        }

        /// <summary>
        /// Reconciles cachedFiles with the source's file listing by matching names. Example: cached
        /// [a, b, c] and remote [a, d], where b is local-only and not deleted. Then a is attached
        /// to its remote entry, b is kept, c is dropped and d is added as a new CachedFile.
        /// </summary>
        private void SyncFiles()
        {
            if (GetSource().GetFiles() == null)
            {
                return;
            }

            List<CachedFile> fileToDeletes = new List<CachedFile>();

            List<FileEntry> itemsCopy;
            var files = GetSource().GetFiles();
            // Snapshots the source list under its lock, so the comparison below never enumerates a
            // list that another thread is changing.
            lock (files)
            {
                itemsCopy = new List<FileEntry>(GetSource().GetFiles());
            }

            lock (cachedFiles)
            {
                foreach (CachedFile file in cachedFiles)
                {
                    FileEntry remote = itemsCopy.Find(f1 => f1?.Name == file?.Name);

                    if (remote == null)
                    {
                        if (!file.IsLocalOnly() || file.IsDeleted())
                        {
                            fileToDeletes.Add(file);
                        }
                    }
                    else
                    {
                        file.AttachRemoteFile(remote);
                    }
                    // Removing each match from the snapshot leaves only the remote entries that
                    // have no cached counterpart, and those are added below.
                    itemsCopy.Remove(remote);
                }

                // Removals are collected first and applied after the loop, because a list cannot
                // change while it is being enumerated.
                foreach (CachedFile remove in fileToDeletes)
                {
                    cachedFiles.Remove(remove);
                }

                foreach (FileEntry file in itemsCopy)
                {
                    cachedFiles.Add(new CachedFile(file, this));
                }
            }
        }

        /// <summary>
        /// Same name-matching reconciliation as SyncFiles, but for subfolders. A missing remote
        /// folder is always dropped, and a matched one has its source refreshed. A new folder
        /// becomes a CacheFolder whose constructor loads its own subtree recursively.
        /// </summary>
        private void SyncFolders()
        {
            if (GetSource().GetChildren() == null)
            {
                return;
            }
            List<CacheFolder> folderToDeletes = new List<CacheFolder>();
            List<FolderEntry> dirsCopy;
            var directories = GetSource().GetChildren();
            lock (directories)
            {
                dirsCopy = new List<FolderEntry>(GetSource().GetChildren());
            }
            lock (subFolders)
            {
                foreach (var folder in subFolders)
                {
                    FolderEntry remote = dirsCopy.Find(f1 => f1.Name == folder.Name);
                    if (remote == null)
                    {
                        folderToDeletes.Add(folder);
                    }
                    else
                    {
                        folder.UpdateSource(remote);
                    }
                    dirsCopy.Remove(remote);
                }

                foreach (var remove in folderToDeletes)
                {
                    subFolders.Remove(remove);
                }

                foreach (var dir in dirsCopy)
                {
                    subFolders.Add(new CacheFolder(dir, this));
                }
            }
        }

        /// <summary>
        /// Deletes anything on disk under this folder's local path that has no entry with the same
        /// name in the in-memory lists. It does nothing when the source is unloaded or the
        /// directory is missing, and failures on single items are ignored.
        /// </summary>
        private void CleanupDisk()
        {
            if (GetSource() != null && GetSource().IsUnloaded())
            {
                return;
            }

            try
            {
                if (!Directory.Exists(GetLocalPath()))
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            lock (cachedFiles)
            {
                foreach (FileInfo file in new DirectoryInfo(GetLocalPath()).EnumerateFiles())
                {
                    if (!cachedFiles.Any(c => c.Name == file.Name))
                    {
                        try
                        {
                            File.Delete(file.FullName);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            lock (subFolders)
            {
                try
                {
                    foreach (DirectoryInfo dir in new DirectoryInfo(GetLocalPath()).EnumerateDirectories())
                    {
                        if (!subFolders.Any(c => c.Name == dir.Name))
                        {
                            Directory.Delete(dir.FullName, true);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The order matters: both lists are synced before CleanupDisk compares the disk against
        /// them.
        /// </summary>
        public void Reload()
        {
            SyncFolders();
            SyncFiles();
            CleanupDisk();
        }

        /// <summary>
        /// The lock on this serialises reloads of one folder. If the source listing cannot be
        /// loaded, the method returns false and the cached state stays as it is.
        /// </summary>
        public bool TryReload()
        {
            lock (this)
            {
                if (!GetSource().LoadListing())
                {
                    return false;
                }
                Reload();
            }

            return true;
        }

        public bool EnsureLoaded()
        {
            // Reloads only when the source reports itself unloaded; otherwise it returns true at
            // once.
            return !GetSource().IsUnloaded() || TryReload();
        }

        public CacheFolder FindSubFolder(string name)
        {
            lock (subFolders)
            {
                return subFolders.FirstOrDefault(subfolder => subfolder.Name == name);
            }
        }

        public CachedFile FindFile(string name)
        {
            lock (cachedFiles)
            {
                return cachedFiles.FirstOrDefault(file => file.Name == name);
            }
        }

        /// <summary>
        /// Example: with maxAge set to 5 minutes and a last modification at 10:00, the folder
        /// counts as expired from just after 10:05. An unloaded source is always expired.
        /// </summary>
        public bool IsExpired(TimeSpan maxAge)
        {
            return GetSource().IsUnloaded() || GetSource().GetLastModified() + maxAge < DateTime.Now;
        }

        /// <summary>
        /// After the source creates the child, Reload picks it up as a new CacheFolder subnode.
        /// </summary>
        internal bool CreateSubFolder(string name)
        {
            if (GetSource().GetOrCreateChild(name))
            {
                Reload();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The deletion is registered with the move tracker before the remote delete. The parent's
        /// reload then drops this node if the source no longer lists it.
        /// </summary>
        internal override bool Delete()
        {
            AppServices.Instance().GetMoveTracker().RegisterDeletion(this);
            bool deleted = GetSource().Delete();
            parent.Reload();
            return deleted;
        }

        /// <summary>
        /// The tracker is told about each move before the directory actually changes. Each rollback
        /// registers the reverse move, and EndBatch runs in finally even on an early return.
        /// </summary>
        internal override bool Rename(string newName)
        {
            try
            {
                AppServices.Instance().GetMoveTracker().BeginBatch();

                string from = GetLocalPath();
                string to = System.IO.Path.Combine(parent.GetLocalPath(), newName);

                AppServices.Instance().GetMoveTracker().RegisterMove(from, to);
                try
                {
                    if (System.IO.Directory.Exists(from))
                    {
                        System.IO.Directory.Move(from, to);
                    }
                }
                catch
                {
                    AppServices.Instance().GetMoveTracker().RegisterMove(to, from);
                    return false;
                }

                // If the remote rename fails, the local directory is moved back so that the local
                // and remote names stay the same.
                bool renamed = GetSource().Rename(newName);

                if (!renamed)
                {
                    if (System.IO.Directory.Exists(to))
                    {
                        System.IO.Directory.Move(to, from);
                    }
                    AppServices.Instance().GetMoveTracker().RegisterMove(to, from);
                }

                return renamed;
            }
            finally
            {
                AppServices.Instance().GetMoveTracker().EndBatch();
            }
        }

        /// <summary>
        /// Keeps the folder's own name by using the last segment of its current local path. If the
        /// remote move fails, the local move is undone as in Rename.
        /// </summary>
        internal override bool MoveTo(CacheFolder target)
        {

            try
            {
                AppServices.Instance().GetMoveTracker().BeginBatch();

                string from = GetLocalPath();
                string to = System.IO.Path.Combine(target.GetLocalPath(), System.IO.Path.GetFileName(from));

                AppServices.Instance().GetMoveTracker().RegisterMove(from, to);
                try
                {
                    if (System.IO.Directory.Exists(from))
                    {
                        if (System.IO.Directory.Exists(to))
                        {
                            // A folder that already exists at the destination is removed
                            // recursively, because Directory.Move fails when the destination
                            // exists.
                            System.IO.Directory.Delete(to, true);
                        }

                        if (!System.IO.Directory.Exists(target.GetLocalPath()))
                        {
                            System.IO.Directory.CreateDirectory(target.GetLocalPath());
                        }

                        System.IO.Directory.Move(from, to);
                    }
                }
                catch
                {
                    AppServices.Instance().GetMoveTracker().RegisterMove(to, from);
                    return false;
                }

                bool moved = GetSource().MoveInto(target.GetSource());

                if (!moved)
                {
                    if (System.IO.Directory.Exists(to))
                    {
                        System.IO.Directory.Move(to, from);
                    }
                    AppServices.Instance().GetMoveTracker().RegisterMove(to, from);
                }
                else
                {
                    // On success, the node is re-parented in memory so that GetLocalPath resolves
                    // under the target from now on.
                    if (parent != null) lock (parent.GetSubFolders()) { parent.GetSubFolders().Remove(this); }
                    parent = target;
                    lock (target.GetSubFolders()) { target.GetSubFolders().Add(this); }
                }

                return moved;
            }
            finally
            {
                AppServices.Instance().GetMoveTracker().EndBatch();
            }
        }

        internal bool IsEmpty()
        {
            return GetSubFolders().Count == 0 && GetFiles().Count == 0;
        }
    }
}
