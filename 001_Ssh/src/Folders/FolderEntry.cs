using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Files;
using Model;
using Transfers;
using CloudStorage;

namespace Folders
{
    /// <summary>
    /// Represents a folder
    /// </summary>
    public abstract class FolderEntry : FsItem
    {
        #region attributes

        #region files

        /// <summary>
        /// When true the cached listing is stale and IsUnloaded reports the folder as needing a
        /// reload.
        /// </summary>
        private bool _isStale;

        /// <summary>
        /// Null until the first listing arrives; MergeFolders then takes over the given list as it
        /// is.
        /// </summary>
        private List<FolderEntry> _folders;

        private List<FileEntry> _files;

        private DateTime _lastModified;

        #endregion files

        #endregion attributes

        #region properties

        #region files

        internal bool IsStale()
        {
            // Reads the stale flag, which ForceRefresh sets and the merge methods clear.
            return _isStale;
        }

        internal void SetStale(bool stale)
        {
            _isStale = stale;
        }

        public List<FolderEntry> GetChildren()
        {
            return _folders;
        }

        protected void SetChildren(List<FolderEntry> value)
        {
            _folders = value;
        }

        public List<FileEntry> GetFiles()
        {
            return _files;
        }

        protected void SetFiles(List<FileEntry> value)
        {
            _files = value;
        }

        public DateTime GetLastModified()
        {
            return _lastModified;
        }

        protected void SetLastModified(DateTime date)
        {
            _lastModified = date;
        }

        public virtual bool IsDeleted()
        {
            return false;
        }

        protected virtual void OnStaleChanged(bool stale)
        {
        }

        #endregion files

        #endregion properties

        #region methods

        #region abstract methods

        /// <summary>
        /// Gets if the folder is ready or not
        /// </summary>
        public abstract bool LoadListing();

        /// <summary>
        /// Creates a sub folder
        /// </summary>
        /// <param name="name">The folder name</param>
        public abstract OperationResult GetOrCreateChild(string name);


        /// <summary>
        /// Creates a file
        /// </summary>
        /// <param name="stream">The file stream</param>
        /// <param name="name">The file name</param>
        /// <param name="size">The file size</param>
        /// <param name="dateCreated">The file creation date</param>
        /// <param name="dateModified">The file modification date</param>
        /// <param name="md5">The file MD5</param>
        public abstract UploadOperation AddFile(Stream stream, string name, long size, DateTime dateCreated,
            DateTime dateModified, string md5 = "");

        #endregion abstract methods

        #region methods

        /// <summary>
        /// Gets the sub folder with the given name (not in subfolders)
        /// </summary>
        /// <param name="name">The folder name</param>
        public FolderEntry FindFolder(string name)
        {
            // When the listing cannot be loaded, a missing folder and an unavailable folder both
            // come back as null.
            if (!EnsureLoaded())
                return null;

            lock (GetChildren())
            {
                foreach (var folder in GetChildren())
                {
                    // Names are compared with ordinal equality, so the lookup is case sensitive.
                    if (folder.Name == name)
                        return folder;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the file with the given name in the folder (not in subfolders)
        /// </summary>
        /// <param name="name">The file name</param>
        public FileEntry FindFile(string name)
        {
            if (!EnsureLoaded())
                return null;

            // Locks on the list object itself, the same lock MergeFiles takes, so a lookup never
            // sees a half-merged list.
            lock (GetFiles())
            {
                // string.Compare with no options is culture sensitive, unlike the ordinal equality
                // FindFolder uses.
                return GetFiles().FirstOrDefault(f => string.Compare(f.Name, name) == 0);
            }
        }

        /// <summary>
        /// Merges both list in one, updating old folders with modifications from new folders and adding
        /// new folders
        /// </summary>
        /// <param name="newList"></param>
        protected void MergeFolders(List<FolderEntry> newList)
        {
            // The flag is cleared before the merge, so a ForceRefresh that runs during the merge
            // is lost when the merge finishes.
            SetStale(false);
            SetLastModified(DateTime.Now);
            if (GetChildren() == null)
            {
                // On the first load the caller's list becomes the cached list, and later merges
                // change it in place.
                SetChildren(newList);
                return;
            }
            // Entries to remove are gathered first because the children list cannot change while
            // it is being enumerated.
            var list = new List<FolderEntry>();
            lock (GetChildren())
            {
                foreach (var folder in GetChildren())
                {
                    // Entries are matched by name, so two new entries with one name merge only the
                    // first; the second is added as another child.
                    var newFolder = newList.Find(f => f.Name == folder.Name);
                    // An old entry with no match in the new listing is scheduled for removal.
                    if (newFolder == null)
                    {
                        // Not needed, was deleted
                        list.Add(folder);
                    }
                    else
                    {
                        // Still here, update
                        folder.Update(newFolder);
                    }
                    // Not another time in list
                    newList.Remove(newFolder);
                }
                // Delete folders that are not needed anymore
                foreach (var folder in list)
                {
                    // Removal happens in place, so anyone holding this list sees the change and
                    // should lock on it.
                    GetChildren().Remove(folder);
                }
                // Add all other folders
                GetChildren().AddRange(newList);
            }
        }

        /// <summary>
        /// Merges both list in one, updating old files with modifications from new files and adding
        /// new files
        /// </summary>
        /// <param name="newList"></param>
        protected void MergeFiles(List<FileEntry> newList)
        {
            // As in MergeFolders, the flag is cleared before the merge rather than after it.
            SetStale(false);
            SetLastModified(DateTime.Now);
            if (GetFiles() == null)
            {
                // On the first load the caller's list is taken as it is; the next merge changes it
                // in place.
                SetFiles(newList);
                return;
            }
            lock (GetFiles())
            {
                var list = new List<FileEntry>();
                // The new list shrinks while this loop runs, so after the loop only entries with
                // no old match remain, and they are appended.
                foreach (var file in GetFiles())
                {
                    // For every file in old list, search in newList
                    var newFile = newList.Find(f => f.Name == file.Name);
                    if (newFile == null)
                    {
                        // Not needed, was deleted
                        list.Add(file);
                    }
                    else
                    {
                        // Still here, update
                        file.Update(newFile);
                    }
                    // Not another time in list
                    newList.Remove(newFile);
                }
                // Delete files that are not needed anymore
                foreach (var file in list)
                {
                    // Deleted after the loop, because the list being enumerated cannot be changed
                    // during enumeration.
                    GetFiles().Remove(file);
                }
                // Add all other files
                GetFiles().AddRange(newList);
            }
        }

        public void Refresh()
        {
            ForceRefresh();
        }

        /// <summary>
        /// Gets if the folder is empty or not
        /// </summary>
        public bool IsEmpty()
        {
            // A folder whose listing cannot be loaded counts as not empty.
            return EnsureLoaded() && GetFiles().Count == 0 && GetChildren().Count == 0;
        }

        /// <summary>
        /// Gets if the sub folder exists in this folder (not in subfolders)
        /// </summary>
        /// <param name="name">The folder name</param>
        public bool HasFolder(string name)
        {
            return FindFolder(name) != null;
        }

        /// <summary>
        /// Gets if the file exists in this folder (not in subfolders)
        /// </summary>
        /// <param name="name">The file name</param>
        public bool HasFile(string name)
        {
            return FindFile(name) != null;
        }

        /// <summary>
        /// Copies the folder and its content into the given folder
        /// </summary>
        /// <returns></returns>
        public override OperationResult Copy(FolderEntry folder)
        {
            try
            {
                // The result is ignored; when loading fails, GetFiles may be null below and the
                // catch returns false.
                EnsureLoaded();
                if (!folder.HasFolder(Name))
                {
                    // The create result is ignored; success is checked by the FindFolder that
                    // follows.
                    folder.GetOrCreateChild(Name);
                }
                var parent = folder.FindFolder(Name);
                bool success;
                foreach (var file in GetFiles())
                {
                    // File copy results are not counted; only subfolder results decide the return
                    // value.
                    file.Copy(parent);
                }
                success = true;
                foreach (var subFolder in GetChildren())
                {
                    // Short-circuits, so once one subfolder copy fails, the remaining subfolders
                    // are not copied.
                    success = success && subFolder.Copy(parent);
                }
                return success;
            }
            catch
            {
                // Any exception, including a null parent or a null list, is turned into a false
                // result.
                return false;
            }
        }

        /// <summary>
        /// Tells if the folder content has to be loaded or not
        /// </summary>
        public bool IsUnloaded()
        {
            // The folder needs loading when either list is missing or the folder has been marked
            // stale.
            return GetFiles() == null || GetChildren() == null || IsStale();
        }

        /// <summary>
        /// Loads the folder content if needed
        /// </summary>
        /// <returns>Is the folder content available or not</returns>
        public bool EnsureLoaded()
        {
            // LoadListing is called only when the cache is unusable, so an already loaded folder makes
            // no round trip.
            return !IsUnloaded() || LoadListing();
        }

        /// <summary>
        /// Marks this folder and every cached descendant as stale without reloading anything;
        /// loading happens later on access.
        /// </summary>
        private void ForceRefresh()
        {
            SetStale(true);
            if (GetChildren() != null)
            {
                // Uses an explicit stack instead of recursion, so deep trees cannot overflow the
                // call stack.
                var remaining = new Stack<FolderEntry>();
                {
                    lock (GetChildren())
                    {
                        // Only the push of the direct children happens under the lock; the walk
                        // below takes each child's lock in turn.
                        GetChildren().ForEach(remaining.Push);
                    }
                }
                while (remaining.Count > 0)
                {
                    var folder = remaining.Pop();
                    folder.SetStale(true);
                    if (folder.GetChildren() != null)
                    {
                        lock (folder.GetChildren())
                        {
                            // Adding all subfolders of the current folder
                            folder.GetChildren().ForEach(remaining.Push);
                        }
                    }
                }
            }
        }

        #endregion methods

        #region events

        /// <summary>
        /// Marks the folder as outdated and loads it again
        /// </summary>
        /// <returns></returns>
        public bool TryReload()
        {
            ForceRefresh();
            // Because the folder was just marked stale, LoadListing is relied on to load its content
            // again.
            return LoadListing();
        }

        /// <summary>
        /// Runs a search in this folder
        /// </summary>
        public void Search(SearchRequest request)
        {
            // The search is delegated to the storage tree this item belongs to, with this folder
            // as the scope.
            GetTree().Search(request, this);
        }

        #endregion events
        #endregion methods
    }
}
