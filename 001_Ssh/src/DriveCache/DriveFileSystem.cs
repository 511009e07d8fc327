/*
 * Maps paths on a mounted drive onto a cached tree of cloud folders and files. Mount picks a
 * provider for the account, connects it and builds the root CacheFolder. The space, capability and
 * item methods use the storage field and the path lookups use rootFolder, so both rely on Mount
 * having set them. ResolveNode and ResolveInFolder walk a path one separator-delimited segment at
 * a time, loading each folder on demand. GetFolder and GetFile narrow the result to one kind, and
 * GetFile creates a missing file in an existing parent. InvalidateCache closes every cached file
 * in the tree.
 */
using Accounts;
using EvteVanDrive;
using CloudFileCache;
using CloudStorage;
using DiskMounting;
using Files;
using FileTransferApp;
using Folders;
using Model;
using Providers;
using ViewModels;
using FolderKinds;
using Storage.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DriveCache
{
    internal class DriveFileSystem
    {
        /// <summary>
        /// Provider chosen by Mount; the space, capability and item methods call it directly, so
        /// Mount must have found a provider before they are used.
        /// </summary>
        private CloudProvider storage;
        /// <summary>
        /// Root of the cached tree; it stays null until Mount finds at least one root folder, and
        /// InvalidateCache returns at once while it is null.
        /// </summary>
        private CacheFolder rootFolder;
        private string cachePath;
        public DriveFileSystem(string cachePath)
        {
            this.cachePath = cachePath;
        }

        /// <summary>
        /// Returns the provider's Connect result only when the provider lists at least one root
        /// folder; no provider or no roots gives false. With several roots and the ShowSharedDrives
        /// setting on, all roots are wrapped in one ReadOnlyFolderKind; otherwise only the first
        /// root is used.
        /// </summary>
        public bool Mount(CloudAccount account, MountedDisk disk)
        {
            storage = AppServices.Instance().GetProviders().GetProvider(account.Provider);
            if (storage == null)
            {
                return false;
            }
            bool result = storage.Connect(account);
            if (storage.GetRootFolders() != null && storage.GetRootFolders().Count != 0)
            {
                FolderEntry root = storage.GetRootFolders()[0];
                if (storage.GetRootFolders().Count > 1 && AppSettings.GetInstance().SettingsFile.GetBool("ShowSharedDrives"))
                {
                    root = new ReadOnlyFolderKind(storage.GetRootFolders());
                }
                rootFolder = new CacheFolder(root, disk);
                return result;
            }
            return false;
        }

        /// <summary>
        /// Resolves a path relative to folder, recursing once per segment. At the last segment a
        /// file wins over a subfolder of the same name, and a missing intermediate folder gives
        /// null.
        /// </summary>
        private FileSystemItem ResolveInFolder(CacheFolder folder, string path)
        {
            lock (folder)
            {
                // The walk only proceeds when the folder reports EnsureLoaded; otherwise null is
                // returned even if the item exists.
                if (!folder.EnsureLoaded())
                {
                    return null;
                }
            }
            // Splits at the first separator: for A\B\c.txt, first is A and rest is B\c.txt; with
            // no separator the whole path is first and rest is empty.
            string first = path.Contains(Path.DirectorySeparatorChar) ? path.Substring(0, path.IndexOf(Path.DirectorySeparatorChar)) : path;
            string rest = path.Contains(Path.DirectorySeparatorChar) ? path.Substring(path.IndexOf(Path.DirectorySeparatorChar) + 1) : "";
            if (rest.Length == 0)
            {
                CachedFile cachedFile = folder.FindFile(first);
                if (cachedFile != null)
                {
                    return cachedFile;
                }
                return folder.FindSubFolder(first);
            }
            CacheFolder cacheFolder = folder.FindSubFolder(first);
            if (cacheFolder != null)
            {
                return ResolveInFolder(cacheFolder, rest);
            }
            return null;
        }

        /// <summary>
        /// Resolves a full path whose first segment must be the root folder's name or empty. For
        /// Root\A\b.txt, Root is checked against rootFolder.Name and A\b.txt is resolved below it;
        /// Root alone returns the root itself.
        /// </summary>
        public FileSystemItem ResolveNode(string path)
        {
            string first = path.Contains(Path.DirectorySeparatorChar) ? path.Substring(0, path.IndexOf(Path.DirectorySeparatorChar)) : path;
            string rest = path.Contains(Path.DirectorySeparatorChar) ? path.Substring(path.IndexOf(Path.DirectorySeparatorChar) + 1) : "";
            if (rootFolder.Name != first && first.Length != 0)
            {
                return null;
            }
            if (rest.Length == 0)
            {
                return rootFolder;
            }
            return ResolveInFolder(rootFolder, rest);
        }

        public CacheFolder GetFolder(string path)
        {
            FileSystemItem item = ResolveNode(path);
            if (item is CacheFolder)
            {
                return item as CacheFolder;
            }
            return null;
        }

        /// <summary>
        /// Returns the cached file at path. When nothing resolves there, it asks the parent folder
        /// to create an entry named by the last segment. A path that resolves to a folder, or whose
        /// parent is not a folder, gives null.
        /// </summary>
        internal CachedFile GetFile(string path)
        {
            FileSystemItem item = ResolveNode(path);
            if (item == null)
            {
                // For Root\A\new.txt the parent looked up is Root\A and the created name is
                // new.txt.
                CacheFolder cacheFolder = GetFolder(Path.GetDirectoryName(path));
                if (cacheFolder != null)
                {
                    string fileName = Path.GetFileName(path);
                    return cacheFolder.CreateFile(fileName);
                }
                return null;
            }
            if (item is CachedFile)
            {
                return item as CachedFile;
            }
            return null;
        }

        /// <summary>
        /// The returned flag is the result of the connection check, and the out values are filled
        /// in whether or not that check succeeds.
        /// </summary>
        public bool GetSpace(out long totalBytes, out long usedBytes, out long availableBytes)
        {
            bool result = storage.CheckConnection();
            // When the provider reports zero for both total and used space, a fixed 100 GiB
            // (107374182400 bytes) is reported as total and available, with nothing used.
            if (storage.GetTotalSpace() == 0L && storage.GetUsedSpace() == 0L)
            {
                totalBytes = 107374182400L;
                usedBytes = 0L;
                availableBytes = 107374182400L;
                return result;
            }
            totalBytes = storage.GetTotalSpace();
            usedBytes = storage.GetUsedSpace();
            // Available space is the total minus the used space.
            availableBytes = storage.GetTotalSpace() - storage.GetUsedSpace();
            return result;
        }

        /// <summary>
        /// Packs provider support into bit flags: read 1, write 2, delete 4. A provider that can
        /// read and write but not delete gives 3.
        /// </summary>
        public int GetCapabilities()
        {
            int capabilities = 0;
            if (storage.Supports(ProviderCapability.Read))
            {
                capabilities |= 1;
            }
            if (storage.Supports(ProviderCapability.Write))
            {
                capabilities |= 2;
            }
            if (storage.Supports(ProviderCapability.Delete))
            {
                capabilities |= 4;
            }
            return capabilities;
        }

        /// <summary>
        /// Walks the whole cached tree breadth first from the root and closes every cached file;
        /// the folders themselves stay in the tree.
        /// </summary>
        public void InvalidateCache()
        {
            Queue<CacheFolder> queue = new Queue<CacheFolder>();
            if (rootFolder == null)
            {
                return;
            }
            queue.Enqueue(rootFolder);
            do
            {
                CacheFolder cacheFolder = queue.Dequeue();
                if (cacheFolder == null)
                {
                    continue;
                }
                List<CacheFolder> list = cacheFolder.GetSubFolders();
                if (list != null)
                {
                    foreach (CacheFolder item in cacheFolder.GetSubFolders())
                    {
                        queue.Enqueue(item);
                    }
                }
                if (cacheFolder.GetFiles() != null)
                {
                    // Holds the list's lock while enumerating it, so other code that locks the
                    // same list waits until every file in it is closed.
                    lock (cacheFolder.GetFiles())
                    {
                        foreach (CachedFile file in cacheFolder.GetFiles())
                        {
                            if (file != null)
                            {
                                file.Close();
                            }
                        }
                    }
                }
            }
            while (queue.Count > 0);
        }

        /// <summary>
        /// Drops the first two characters of path before the provider resolves it. Returns the
        /// entry's GetPath value, or an empty string when the item is not a FileEntry.
        /// </summary>
        internal string GetFileUrl(string path)
        {
            var fileEntry = storage.ResolveItem(path.Substring(2)) as FileEntry;
            if (fileEntry == null)
            {
                return "";
            }
            return fileEntry.GetPath();
        }

        /// <summary>
        /// Applies the same two-character trim as GetFileUrl but returns the provider's item of any
        /// kind, or whatever the provider returns when nothing matches.
        /// </summary>
        internal FsItem GetItem(string path)
        {
            return storage.ResolveItem(path.Substring(2));
        }
    }
}
