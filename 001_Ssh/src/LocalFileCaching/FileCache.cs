/*
 * Keeps an in-memory index of the files under a local root folder and their total byte size, and
 * deletes files to hold that size under an optional limit. The constructor scans the disk once to
 * build the index. After that, callers report changes through AddOrUpdateFile and RemoveFile.
 * Trimming deletes unprotected entries, least recently accessed first, and RemoveMissingFiles
 * drops entries that a FolderEntry tree no longer holds. Every method that changes the list or
 * CacheSize locks FileList. Monitor locks are reentrant, so AddOrUpdateFile can call TrimToLimit
 * while it already holds the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Files;
using Folders;

namespace LocalFileCaching
{
    partial class FileCache
    {
        /// <summary>
        /// Only NotFound leads RemoveMissingFiles to delete a file. Unloaded means the tree cannot
        /// decide yet, so the file is kept.
        /// </summary>
        private enum NodeMatchResult
        {
            Found,
            NotFound,
            Unloaded
        }

        /// <summary>
        /// Holds the disk metadata of one cached file, keyed by its path relative to the cache
        /// root.
        /// </summary>
        private class CacheEntry : IComparable<CacheEntry>
        {
            private string relativePath;
            private string fileName;
            private bool isProtected;
            private DateTime lastAccessTime;
            private DateTime lastWriteTime;
            private long size;

            internal string GetRelativePath() { return relativePath; }
            internal void SetRelativePath(string value) { relativePath = value; }
            internal string FileName { get { return fileName; } set { fileName = value; } }
            internal bool IsProtected() { return isProtected; }
            internal void SetProtected(bool value) { isProtected = value; }
            internal DateTime GetLastAccessTime() { return lastAccessTime; }
            internal void SetLastAccessTime(DateTime value) { lastAccessTime = value; }
            internal DateTime GetLastWriteTime() { return lastWriteTime; }
            internal void SetLastWriteTime(DateTime value) { lastWriteTime = value; }
            internal long Size { get { return size; } set { size = value; } }

            /// <summary>
            /// Protected entries sort last,
            /// the rest by last access time.
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public int CompareTo(CacheEntry other)
            {
                if (this.IsProtected() && !other.IsProtected()) return 1;
                else if (!this.IsProtected() && other.IsProtected()) return -1;
                else
                    return this.GetLastAccessTime().CompareTo(other.GetLastAccessTime());
            }
        }

        /// <summary>
        /// CacheSize is kept equal to the sum of Size over the entries in FileList. Each add,
        /// update and removal adjusts it by hand, so any new code that changes the list must do the
        /// same.
        /// </summary>
        private List<CacheEntry> FileList;
        private string LocalFullPath;
        private long CacheSize;
        /// <summary>
        /// Both default to off and zero, but the constructor overwrites them.
        /// </summary>
        private bool isEnabled = false;
        private long limitSize = 0;

        public bool IsLimitEnabled()
        {
            return isEnabled;
        }

        /// <summary>
        /// Trimming runs only when the limit is switched on; switching it off leaves the files as
        /// they are.
        /// </summary>
        public void SetLimitEnabled(bool value)
        {
            isEnabled = value;
            if (isEnabled) TrimToLimit();
        }

        public long GetSizeLimit()
        {
            return limitSize;
        }

        /// <summary>
        /// TrimToLimit is always called here, and it returns at once while the limit is disabled.
        /// </summary>
        public void SetSizeLimit(long value)
        {
            limitSize = value; TrimToLimit();
        }

        public string GetRootPath()
        {
            return LocalFullPath;
        }


        /// <summary>
        /// The constructor does not trim, so a cache loaded from disk can start above its limit
        /// until the next add or setter call.
        /// </summary>
        public FileCache(string rootPath, long sizeLimit, bool limitEnabled)
        {            
            FileList = new List<CacheEntry>();
            LocalFullPath = rootPath;                        
            limitSize = sizeLimit;
            isEnabled = limitEnabled;
            InitializeCache();
        }

        public void RemoveFile(string path)
        {
            // This assumes the path starts with the root plus one separator; for example, root
            // "C:\cache" and "C:\cache\a\b.txt" give "a\b.txt". Only the index entry is dropped;
            // the file on disk is not deleted.
            string relativePath = path.Substring(LocalFullPath.Length + 1);
            lock (FileList)
            {
                FileList.RemoveAll(f => 
                {
                    if (f.GetRelativePath() == relativePath)
                    {
                        CacheSize -= f.Size;
                        return true;
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Update or Add a CacheEntry
        /// </summary>
        /// <param name="path"></param>
        /// <param name="isProtected"></param>
        public void AddOrUpdateFile(string path, bool isProtected)
        {
            lock (FileList)
            {
                // This uses the same relative-path rule as RemoveFile, so both methods find an
                // entry by the same key.
                string relativePath = path.Substring(LocalFullPath.Length + 1);
                CacheEntry file = FileList.FirstOrDefault(f => f.GetRelativePath() == relativePath);

                bool isPathAdding = (file == null);
                if (file == null)
                {
                    file = new CacheEntry();
                }
                file.SetRelativePath(relativePath);
                // The metadata is read from disk again on every call, so the file must exist. The
                // protection flag is replaced, not combined, with the one passed in.
                var fileInfo = new FileInfo(Path.Combine(this.LocalFullPath, file.GetRelativePath()));
                file.FileName = fileInfo.Name;
                file.SetProtected(isProtected);
                file.SetLastAccessTime(fileInfo.LastAccessTime);
                file.SetLastWriteTime(fileInfo.LastWriteTime);
                if (isPathAdding)
                {
                    CacheSize += fileInfo.Length;
                }
                else
                {
                    // For an existing entry, only the size difference is applied: an old size of
                    // 100 and a new size of 250 raise CacheSize by 150.
                    CacheSize -= file.Size;
                    CacheSize += fileInfo.Length;
                }
                file.Size = fileInfo.Length;
                if (isPathAdding)
                    FileList.Add(file);
                // Only a newly added file triggers trimming; growing an existing file does not.
                if (isPathAdding)
                    TrimToLimit();
            }
        }


        /// <summary>
        /// A missing root leaves the index empty with CacheSize at zero. This runs from the
        /// constructor without a lock, before any other thread can reach the object.
        /// </summary>
        private void InitializeCache()
        {
            if (!System.IO.Directory.Exists(this.LocalFullPath))
                return;
            System.IO.DirectoryInfo root = new System.IO.DirectoryInfo(this.LocalFullPath);

            // The walk uses an explicit stack, so it visits the tree depth-first without
            // recursion.
            Stack<DirectoryInfo> dirs = new Stack<DirectoryInfo>();
            dirs.Push(root);
            do
            {                
                var dir = dirs.Pop();

                foreach (DirectoryInfo subDir in dir.GetDirectories())
                {
                    dirs.Push(subDir);
                }                                
                foreach (FileInfo file in dir.GetFiles())
                {
                    CacheEntry localFile = new CacheEntry();
                    localFile.SetRelativePath(file.FullName.Substring(LocalFullPath.Length + 1));
                    localFile.FileName = file.Name;
                    // Files found at startup are all unprotected, so any of them can be trimmed
                    // until a caller marks it as protected.
                    localFile.SetProtected(false);
                    localFile.SetLastAccessTime(file.LastAccessTime);
                    localFile.SetLastWriteTime(file.LastWriteTime);
                    localFile.Size = file.Length;
                    FileList.Add(localFile);
                    this.CacheSize += localFile.Size;       // account for cache size
                }
            } while (dirs.Count > 0);                
        }

        /// <summary>
        /// Walks the tree one path segment at a time, matching by name. For "a\b.txt", leftPart is
        /// "a" and rest is "b.txt", so the search goes into child folder "a" and then looks for
        /// file "b.txt" there.
        /// </summary>
        private NodeMatchResult MatchPath(FolderEntry folder, string relativePath)
        {
            lock (folder)
            {
                if (folder.IsUnloaded())
                    return NodeMatchResult.Unloaded;
            }

            string leftPart = relativePath.Contains(Path.DirectorySeparatorChar) ? relativePath.Substring(0, relativePath.IndexOf(Path.DirectorySeparatorChar)) : relativePath;
            string rest = relativePath.Contains(Path.DirectorySeparatorChar) ? relativePath.Substring(relativePath.IndexOf(Path.DirectorySeparatorChar) + 1) : "";

            // The last segment is looked up among the folder's files, not among its child folders.
            if (rest.Length == 0)
            {
                List<FileEntry> files = folder.GetFiles();
                lock (files)
                {
                    if (folder.GetFiles().FirstOrDefault(file => file.Name == leftPart) != null)
                        return NodeMatchResult.Found;
                }
            }
            else
            {
                foreach (FolderEntry child in folder.GetChildren())
                {
                    if (child.Name == leftPart)
                        return MatchPath(child, rest);
                }
            }
            return NodeMatchResult.NotFound;
        }

        /// <summary>
        /// Delete cached files that no longer exist in the folder tree
        /// </summary>
        /// <param name="root"></param>
        public void RemoveMissingFiles(FolderEntry root)
        {
            // A null tree removes nothing.
            if (root == null) return;

            lock (FileList)
            {
                // Entries are collected first and removed afterwards, because changing FileList
                // while iterating it with foreach would throw.
                var removedFiles = new List<CacheEntry>();
                foreach (var f in FileList)
                {
                    if (MatchPath(root, f.GetRelativePath()) == NodeMatchResult.NotFound)
                        removedFiles.Add(f);
                }

                foreach (var f in removedFiles)
                {
                    // If the delete throws, the entry stays in the index and CacheSize is left as
                    // it was, so the file is tried again on a later pass.
                    try
                    {
                        File.Delete(Path.Combine(LocalFullPath, f.GetRelativePath()));
                        FileList.Remove(f);
                        CacheSize -= f.Size;
                    }
                    catch { }
                }
            }
        }


        /// <summary>
        /// Trim old cache if limit is activated
        /// First Level: protected entries
        /// Second Level: DateTime LastAccessTime
        /// </summary>
        public void TrimToLimit()
        {
            if (this.isEnabled == false) return;

            // For example, a CacheSize of 120000 with a limit of 100000 gives 20000 to remove.
            long bytesToRemove = CacheSize - limitSize;

            // no need to flush
            if (bytesToRemove < 16120) return;
            

            lock (FileList)
            {
                // CompareTo puts unprotected entries first, oldest access time first, which is
                // the order trimming deletes in.
                FileList.Sort();

                long bytesSum = 0;
                var removedFiles = new List<CacheEntry>();
                // Protected entries add nothing to bytesSum. Because they sort last, once the loop
                // reaches them the total can no longer grow. In that case, every unprotected file
                // is removed even if the excess remains.
                foreach (var f in FileList)
                {
                    if (f.IsProtected() == false)
                    {
                        bytesSum += f.Size;
                        removedFiles.Add(f);
                    }
                    
                    // break if already have enough space to insert new file in cache
                    if (bytesSum >= bytesToRemove) break;
                }

                // If a delete fails, its bytes are not subtracted, so the cache can stay above the
                // limit after this pass.
                foreach (var f in removedFiles)
                {
                    try
                    {
                        File.Delete(Path.Combine(LocalFullPath, f.GetRelativePath()));
                        FileList.Remove(f);                        
                        CacheSize -= f.Size;    // account for cache size
                    }
                    catch { }
                }

                // delete empty folders
                CleanupDirectories(this.LocalFullPath);
              
            }
        }
                
        /// <summary>
        /// Clears every unprotected file whether or not the limit is enabled, then prunes the
        /// folders left empty.
        /// </summary>
        public void RemoveUnprotectedFiles()
        {
            lock (FileList)
            {
                var removedFiles = new List<CacheEntry>();
                foreach (var f in FileList)
                {                    
                    if(f.IsProtected()==false)
                        removedFiles.Add(f);
                }

                foreach (var f in removedFiles)
                {
                    try
                    {
                        File.Delete(Path.Combine(LocalFullPath, f.GetRelativePath()));
                        FileList.Remove(f);
                        CacheSize -= f.Size;
                    }
                    catch { }
                }

                CleanupDirectories(this.LocalFullPath);
            }
        }
        
        /// <summary>
        /// Recursion handles each subfolder before its parent is checked, so a chain of nested
        /// folders that is now empty is removed from the bottom up. The root itself is never
        /// deleted.
        /// </summary>
        private static void CleanupDirectories(string root)
        {
            try
            {
                var directories = System.IO.Directory.GetDirectories(root);
                for (int i = 0; i < directories.Length; ++i)
                {
                    string dir = directories[i];
                    CleanupDirectories(dir);
                    // no file under directory, delete it
                    if (System.IO.Directory.GetFiles(dir).Length == 0 &&
                        System.IO.Directory.GetDirectories(dir).Length == 0)
                    {
                        try
                        {
                            // Non-recursive delete fails on a folder that is not empty, for
                            // example when a file appears after the check. The error is ignored
                            // and the folder is left in place.
                            System.IO.Directory.Delete(dir, false);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
