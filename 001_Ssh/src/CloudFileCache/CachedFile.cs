/*
 * Serves one remote file through a local cache file: reads, writes and length changes go to a
 * synchronized FileStream on the local path, and a BackgroundDownload fills that file when the
 * requested range is not yet on disk. OpenStream decides whether the bytes already cached can be
 * kept by comparing the local creation time with the remote modified time. EnsureDownloaded and
 * WaitForDownload block the caller until the download passes the needed position, extending the
 * Dokan timeout as bytes arrive. When the last handle is released, ReleaseHandle closes the stream
 * and queues an upload of modified content. Rename and MoveTo wait for any running upload, move
 * the local file first, then the remote one, and move the local file back if the remote step
 * fails. The stream, download, fullyCached, cacheInvalidated, modified and truncatePending fields
 * are shared across these paths and are mostly changed under lock(this).
 */
using EvteVanDrive;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Timers;
using Application;
using Providers;
using CloudUploads;
using DiskMounting;
using DokanNet;
using Files;
using Transfers;
using ViewModels;
using FileWriting;
using Storage.Common;
using DokanBridge;
using Logging2;
using Native;

namespace CloudFileCache
{
    /// <summary>
    /// Backed by a remote FileEntry, or by nothing while remoteFile is null, in which case the file
    /// exists only in the local cache until AttachRemoteFile is called.
    /// </summary>
    internal class CachedFile : FileSystemItem
    {
        public override long Size
        {
            get
            {
                // While uploading or local-only, the file on disk is the current content, so its
                // length wins over the remote size.
                if (IsUploading() || IsLocalOnly())
                {
                    if (File.Exists(GetLocalPath()))
                    {
                        return new System.IO.FileInfo(GetLocalPath()).Length;
                    }
                }
                lock (this)
                {
                    // An open stream is trusted only when fully cached; a partly downloaded file
                    // is shorter than the real content, so the remote size is reported instead. A
                    // local-only file with no local file reports 0.
                    if (this.stream != null && fullyCached)
                    {
                        return stream.Length;
                    }
                    if (this.remoteFile != null)
                    {
                        return this.remoteFile.Size;
                    }
                    return 0L;
                }
            }
        }

        public override string Name
        {
            get
            {
                return name;
            }
            protected set
            {
                name = value;
            }
        }

        public override DateTime GetCreationTime()
        {
            return this.creationTime;
        }

        public override DateTime GetModifiedTime()
        {
            return this.lastWriteTime;
        }

        public bool IsLocalOnly()
        {
            return this.remoteFile == null;
        }

        public bool IsDeleted()
        {
            return this.deleted;
        }

        public CacheFolder GetCacheFolder()
        {
            return this.cacheFolder;
        }

        private string GetLocalPath()
        {
            // The path follows the current folder and Name, so Rename and MoveTo move the local
            // file before they change either one.
            return Path.Combine(this.cacheFolder.GetLocalPath(), this.Name);
        }

        private string name;

        private FileEntry remoteFile;

        private CacheFolder cacheFolder;

        /// <summary>
        /// Open handles; the stream is closed and an upload considered only once this list is
        /// empty.
        /// </summary>
        private List<OpenFileHandle> handles;

        /// <summary>
        /// Set when a truncate arrives before any stream is open; OpenStream consumes it by
        /// creating the local file empty instead of reusing or downloading it.
        /// </summary>
        private bool truncatePending;

        /// <summary>
        /// True when local content differs from the remote copy; releasing the last handle then
        /// queues an upload.
        /// </summary>
        private bool modified;

        private DateTime lastWriteTime;

        private DateTime creationTime;

        private bool deleted;

        /// <summary>
        /// Synchronized stream over the local cache file, null while no access has opened it.
        /// </summary>
        private System.IO.Stream stream;

        private BackgroundDownload download;

        /// <summary>
        /// True when the local file holds the whole content, which lets WaitForDownload return at
        /// once.
        /// </summary>
        private bool fullyCached;

        /// <summary>
        /// Forces the next OpenStream to discard the local bytes; set after a failed download or a
        /// local delete and cleared by that open.
        /// </summary>
        private bool cacheInvalidated;

        private UploadTask upload;

        /// <summary>
        /// State of the last finished upload, read by Rename and MoveTo after they wait for an
        /// upload.
        /// </summary>
        private UploadTask.UploadState uploadState;

        /// <summary>
        /// Remote-backed file; no stream is opened until the first read, write or length change.
        /// </summary>
        public CachedFile(FileEntry file, CacheFolder folder)
        {
            this.handles = new List<OpenFileHandle>();
            this.cacheFolder = folder;
            this.AttachRemoteFile(file);
            this.deleted = false;
            this.modified = false;
            this.truncatePending = false;
        }

        public CachedFile(string name, CacheFolder folder)
        {
            this.handles = new List<OpenFileHandle>();
            this.cacheFolder = folder;
            this.Name = name;
            this.creationTime = System.DateTime.Now;
            this.lastWriteTime = System.DateTime.Now;
            this.deleted = false;
            // A new file starts as modified so that releasing its last handle uploads it.
            this.modified = true;
            this.truncatePending = false;
            lock (this)
            {
                // With no remote file, OpenStream takes the local-only branch: any existing local
                // file of this name keeps its bytes and fullyCached becomes true.
                this.OpenStream();
            }
        }

        /// <summary>
        /// Takes the name and both timestamps from the remote entry; afterwards IsLocalOnly is
        /// false.
        /// </summary>
        internal void AttachRemoteFile(FileEntry file)
        {
            this.remoteFile = file;
            this.Name = this.remoteFile.Name;
            this.creationTime = this.remoteFile.DateCreated();
            this.lastWriteTime = this.remoteFile.DateModified();
        }

        internal OpenFileHandle CreateHandle()
        {
            lock (this)
            {
                OpenFileHandle handle = new OpenFileHandle(this);
                this.handles.Add(handle);
                return handle;
            }
        }

        internal void Truncate()
        {
            lock (this)
            {
                this.modified = true;
                if (this.stream == null)
                {
                    // Deferred until OpenStream, which will then open the file with
                    // FileMode.Create.
                    this.truncatePending = true;
                    return;
                }
                this.stream.SetLength(0L);
            }
        }

        internal void Flush()
        {
            if (this.stream != null)
            {
                lock (this)
                {
                    this.stream.Flush();
                }
            }
        }

        internal override bool Delete()
        {
            try
            {
                // The upload queue stays paused during the delete and is resumed in finally even
                // if the remote delete throws.
                AppServices.Instance().GetUploadQueue().Pause();
                // Clearing modified before Close means its ReleaseHandle starts no upload, and
                // with deleted set it removes the local file if a stream was open.
                this.modified = false;
                this.deleted = true;
                this.CancelUpload();
                this.Close();
                if (handles.Count == 0)
                {
                    this.DeleteLocalFile();
                }
                // A local-only file has nothing remote to delete and counts as deleted; the folder
                // is reloaded in either case.
                bool result = true;
                if (this.remoteFile != null)
                {
                    result = this.remoteFile.Delete();
                }
                this.cacheFolder.Reload();
                return result;
            }
            finally
            {
                AppServices.Instance().GetUploadQueue().Resume();
            }
        }

        internal bool SetFileLength(long length, IDokanFileInfo info)
        {
            lock (this)
            {
                if (this.stream == null)
                {
                    // Setting the length to zero needs no download, so the open starts from an
                    // empty file and skips the cache check.
                    if (length == 0L)
                    {
                        this.truncatePending = true;
                    }
                    this.OpenStream();
                }
            }
            // long.MaxValue never fits the stream length, so this always goes through
            // WaitForDownload and returns only once the whole file is cached. The full content is
            // needed before the length changes, because the result is later uploaded whole.
            lock (this)
            {
                if (!this.EnsureDownloaded(long.MaxValue, info))
                {
                    return false;
                }
                this.modified = true;
                this.stream.SetLength(length);
                return true;
            }
        }

        public DokanNet.NtStatus SetFileTime(System.Nullable<System.DateTime> creationTime, System.Nullable<System.DateTime> lastAccessTime, System.Nullable<System.DateTime> lastWriteTime, DokanNet.IDokanFileInfo info)
        {
            // The last access time is ignored; the write time is sent to the remote entry as both
            // of its arguments, while the creation time is kept only in this object.
            if (lastWriteTime.HasValue)
            {
                this.lastWriteTime = lastWriteTime.Value;
                if (this.remoteFile != null)
                {
                    this.remoteFile.SetRemoteFileTime(lastWriteTime.Value, lastWriteTime.Value);
                }
            }
            if (creationTime.HasValue)
            {
                this.creationTime = creationTime.Value;
            }
            return NtStatus.Success;
        }

        /// <summary>
        /// Needs only the bytes up to offset plus buffer length. For example, offset 4096 with a
        /// 4096-byte buffer waits until 8192 bytes are on disk or the download ends. Near the end
        /// of the file, Read can return fewer bytes than the buffer holds.
        /// </summary>
        public bool ReadFile(byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            lock (this)
            {
                if (this.stream == null)
                {
                    this.OpenStream();
                }
            }
            if (!this.EnsureDownloaded(offset + buffer.Length, info))
            {
                bytesRead = 0;
                return false;
            }
            lock (this)
            {
                // Position and Read are done under one lock so that concurrent reads cannot move
                // each other's position.
                this.stream.Position = offset;
                bytesRead = this.stream.Read(buffer, 0, buffer.Length);
                return true;
            }
        }

        /// <summary>
        /// Returns at once when the stream already reaches position. Otherwise it waits with
        /// lock(this) held, so other calls on this file block until the download reaches the
        /// position or stops.
        /// </summary>
        private bool EnsureDownloaded(long position, IDokanFileInfo info)
        {
            var timeoutKeeper = new CachedFile.TimeoutKeeper();
            timeoutKeeper.dokanFileInfo = info;
            lock (this)
            {
                if (this.stream != null && stream.Length >= position)
                {
                    return true;
                }
                // Each time the download advances, the callback extends the Dokan operation
                // timeout.
                return this.WaitForDownload(position, new System.Action(timeoutKeeper.ResetTimeout));
            }
        }

        public bool WriteFile(byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
        {
            TimeSpan timeSpan;
            // With background uploads, the write waits in 300 ms steps for a running upload and
            // gives up waiting after MountTimeout, then writes anyway. Without them, any running
            // upload is cancelled first.
            if (this.cacheFolder.GetDisk().BackgroundUploads)
            {
                timeSpan = new TimeSpan(0, 0, 0);
                while (this.IsUploading())
                {
                    System.Threading.Thread.Sleep(300);
                    timeSpan = timeSpan.Add(new TimeSpan(0, 0, 0, 0, 300));
                    if (timeSpan > MountedDisk.MountTimeout)
                    {
                        break;
                    }
                }
            }
            else
            {
                this.CancelUpload();
            }
            try
            {
                lock (this)
                {
                    if (stream == null)
                    {
                        OpenStream();
                    }
                }
                // An unmodified remote file is downloaded in full before its first write, because
                // the modified file is later uploaded whole. Once modified is set, later writes
                // skip this wait.
                if (!this.modified && !this.EnsureDownloaded(long.MaxValue, info))
                {
                    bytesWritten = 0;
                    return false;
                }
                lock (this)
                {
                    this.stream.Position = offset;
                    this.stream.Write(buffer, 0, buffer.Length);
                    this.modified = true;
                    // The count comes from how far the position moved, for example offset 100 and
                    // a final position of 612 gives 512.
                    bytesWritten = (int)(this.stream.Position - offset);
                    this.lastWriteTime = System.DateTime.Now;
                }
            }
            catch
            {
                bytesWritten = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns while any handle is still listed. Only with an empty list does it release the
        /// stream through the handle in the Dokan context.
        /// </summary>
        public void Cleanup(IDokanFileInfo info)
        {
            lock (this)
            {
                if (this.handles.Count > 0)
                {
                    return;
                }
                this.ReleaseHandle(info, info.Context as OpenFileHandle);
            }
        }

        public bool Close()
        {
            // The download is stopped whatever remains, and a running upload is cancelled before
            // every handle is dropped.
            this.StopDownload(true);
            this.CancelUpload();
            lock (this)
            {
                if (this.handles != null)
                {
                    this.handles.Clear();
                }
                // With a null info, ReleaseHandle starts no upload and clears modified.
                return this.ReleaseHandle(null, null);
            }
        }

        /// <summary>
        /// Removes the handle, and only when none remain closes the stream, updates the cache
        /// manager and, for modified content, queues an upload. Returns false only when a
        /// foreground upload fails on every retry.
        /// </summary>
        public bool ReleaseHandle(IDokanFileInfo info, OpenFileHandle handle)
        {
            lock (this)
            {
                if (handle != null)
                {
                    this.handles.Remove(handle);
                }
                if (this.handles.Count > 0)
                {
                    return true;
                }
                if (this.stream == null)
                {
                    return true;
                }
                // A download is stopped only when more than 2 MiB remain; otherwise it keeps
                // filling the file after the stream is closed.
                bool downloadStopped = this.StopDownload(false);
                this.CloseStream();
                if (System.IO.File.Exists(this.GetLocalPath()))
                {
                    System.IO.File.SetLastAccessTime(this.GetLocalPath(), System.DateTime.Now);
                    // A stopped download leaves a partial file, so only a file whose download went
                    // on, or never ran, is registered with the cache manager.
                    if (!downloadStopped)
                    {
                        this.cacheFolder.GetDisk().CacheManager().AddOrUpdateFile(this.GetLocalPath(), false);
                    }
                }
                else
                {
                    this.cacheFolder.GetDisk().CacheManager().RemoveFile(this.GetLocalPath());
                }
                if (!this.modified)
                {
                    if (this.deleted)
                    {
                        this.DeleteLocalFile();
                    }
                    return true;
                }
                // Temp-named files and releases without Dokan info are not uploaded, yet still
                // fall through to clearing modified.
                if (!AppInfo.IsTempFile(this.Name) && info != null)
                {
                    this.StartUpload();
                    if (!cacheFolder.GetDisk().BackgroundUploads)
                    {
                        int i = 0;
                        bool uploaded = false;
                        while (true)
                        {
                            while (this.IsUploading())
                            {
                                Thread.Sleep(300);
                                if (info != null)
                                {
                                    info.TryResetTimeout(1000);
                                }
                            }
                            // OnUploadCompleted sets upload to null on success, so a null upload
                            // also counts as success here. Up to five waited attempts are made; if
                            // each ends in Error, the method returns false and modified stays
                            // true.
                            if (upload?.GetState() != UploadTask.UploadState.Error)
                            {
                                uploaded = true;
                                break;
                            }
                            StartUpload();
                            i++;
                            if (i >= 5)
                            {
                                break;
                            }
                        }
                        if (!uploaded)
                        {
                            return false;
                        }
                    }
                }
                this.modified = false;
                return true;
            }
        }

        internal override bool Rename(string newName)
        {
            // Remembers whether an upload was running, because Close would cancel it and the
            // rename must not go ahead over an unfinished upload.
            bool wasUploading = this.IsUploading();
            TimeSpan timeSpan = new TimeSpan(0, 0, 0);
            while (this.IsUploading())
            {
                System.Threading.Thread.Sleep(300);
                timeSpan = timeSpan.Add(new TimeSpan(0, 0, 0, 0, 300));
                if (timeSpan > MountedDisk.MountTimeout)
                {
                    return false;
                }
            }
            this.Close();
            // A rename after an upload goes on only if that upload ended as Completed.
            if (wasUploading && uploadState != UploadTask.UploadState.Completed)
            {
                return false;
            }
            string oldPath = this.GetLocalPath();
            string newPath = System.IO.Path.Combine(this.cacheFolder.GetLocalPath(), newName);
            try
            {
                // A file with no local copy skips the local move; a failed move becomes false
                // through the catch.
                if (System.IO.File.Exists(oldPath) && !FileOperations.MoveFileEx(oldPath, newPath, 11))
                {
                    throw new Exception("Error moving file");
                }
            }
            catch
            {
                return false;
            }
            // A local-only file has no remote name to change; it is uploaded again under its new
            // name unless that name is a temp name.
            if (this.IsLocalOnly())
            {
                this.Name = newName;
                if (!AppInfo.IsTempFile(this.Name))
                {
                    this.StartUpload();
                }
                return true;
            }
            bool renamed = this.remoteFile.Rename(newName);
            if (!renamed)
            {
                // When the remote rename fails, the local file is moved back so the cache path
                // matches the unchanged Name.
                if (System.IO.File.Exists(newPath))
                {
                    FileOperations.MoveFileEx(newPath, oldPath, 11);
                    return renamed;
                }
            }
            else
            {
                this.Name = newName;
                this.lastWriteTime = this.remoteFile.DateModified();
                if (System.IO.File.Exists(newPath))
                {
                    // The local creation time is the stamp that OpenStream compares with the
                    // remote modified time, so setting it keeps the moved cache valid.
                    System.IO.File.SetCreationTime(newPath, this.lastWriteTime);
                }
            }
            return renamed;
        }

        internal override bool MoveTo(CacheFolder target)
        {
            // As in Rename, a running upload is waited for before Close, which would cancel it,
            // and the move goes on only if that upload completed.
            bool wasUploading = this.IsUploading();
            TimeSpan timeSpan = new TimeSpan(0, 0, 0);
            while (this.IsUploading())
            {
                System.Threading.Thread.Sleep(300);
                timeSpan = timeSpan.Add(new TimeSpan(0, 0, 0, 0, 300));
                if (timeSpan > MountedDisk.MountTimeout)
                {
                    return false;
                }
            }
            this.Close();
            if (wasUploading && uploadState != UploadTask.UploadState.Completed)
            {
                return false;
            }
            string oldPath = this.GetLocalPath();
            string newPath = System.IO.Path.Combine(target.GetLocalPath(), this.Name);
            try
            {
                // The target folder may have no local directory yet, so it is created before the
                // move.
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(newPath)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(newPath));
                }
                if (System.IO.File.Exists(oldPath) && !FileOperations.MoveFileEx(oldPath, newPath, 11))
                {
                    throw new Exception("Error moving file");
                }
            }
            catch
            {
                return false;
            }
            if (this.IsLocalOnly())
            {
                // The file is moved between the two folders' file lists, locking each list
                // separately, before cacheFolder changes, which also changes GetLocalPath.
                lock (this.cacheFolder.GetFiles())
                {
                    this.cacheFolder.GetFiles().Remove(this);
                }
                this.cacheFolder = target;
                lock (target.GetFiles())
                {
                    target.GetFiles().Add(this);
                }
                if (!AppInfo.IsTempFile(this.Name))
                {
                    this.StartUpload();
                }
                return true;
            }
            bool moved = this.remoteFile.MoveInto(target.GetSource());
            if (!moved)
            {
                // A failed remote move puts the local file back under the old folder.
                if (System.IO.File.Exists(newPath))
                {
                    FileOperations.MoveFileEx(newPath, oldPath, 11);
                }
            }
            else
            {
                lock (this.cacheFolder.GetFiles())
                {
                    this.cacheFolder.GetFiles().Remove(this);
                }
                this.cacheFolder = target;
                lock (target.GetFiles())
                {
                    target.GetFiles().Add(this);
                }
                this.lastWriteTime = this.remoteFile.DateModified();
                if (System.IO.File.Exists(newPath))
                {
                    // As in Rename, stamping the creation time keeps the moved cache valid for
                    // OpenStream.
                    System.IO.File.SetCreationTime(newPath, this.lastWriteTime);
                }
            }
            return moved;
        }

        public bool CreateEmptyRemoteFile()
        {
            var uploadWaiter = new CachedFile.UploadWaiter();
            // Uploads an empty stream under this name, then waits for it and reloads the folder.
            UploadOperation uploadOperation = this.cacheFolder.GetSource().AddFile(new System.IO.MemoryStream(), this.Name, 0L, System.DateTime.Now, System.DateTime.Now, string.Empty);
            uploadWaiter.uploading = true;
            uploadWaiter.error = false;
            uploadOperation.Completed += uploadWaiter.OnUploadFinished;
            bool started = false;
            try
            {
                started = uploadOperation.Start();
            }
            catch
            {
                started = false;
            }
            // Polls every 100 ms until the Completed handler clears the flag, with no timeout. A
            // start that fails or throws skips the wait and returns false.
            while (started & uploadWaiter.uploading)
            {
                System.Threading.Thread.Sleep(100);
            }
            if (!uploadWaiter.error && started)
            {
                // Both outcomes reload the folder and return true; only an upload that reports an
                // error through Completed, or never started, gives false.
                if (uploadOperation.Success())
                {
                    this.cacheFolder.TryReload();
                }
                else
                {
                    this.cacheFolder.Reload();
                }
                return true;
            }
            return false;
        }

        private void OpenStream()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.GetLocalPath()));
            bool localFileExists = System.IO.File.Exists(this.GetLocalPath());
            bool keepContent;
            // A running download writes into this file, and an upload reads it, so in these two
            // cases the bytes are kept and fullyCached is left as it was.
            if (this.IsDownloading())
            {
                keepContent = true;
            }
            else if (this.IsUploading() & localFileExists)
            {
                keepContent = true;
            }
            else if (!this.truncatePending && !this.IsLocalOnly())
            {
                DateTime localStamp = DateTime.MinValue;
                if (localFileExists)
                {
                    localStamp = System.IO.File.GetCreationTime(this.GetLocalPath());
                }
                bool cacheUsable = localFileExists && !this.cacheInvalidated;
                keepContent = cacheUsable;
                if (cacheUsable)
                {
                    DateTime dateTime;
                    DateTime remoteStamp;
                    // If the parent listing is older than the folder cache time, the parent is
                    // reloaded first so that DateModified is current.
                    if (System.DateTime.Now - this.remoteFile.GetParentFolder().GetLastModified() < this.cacheFolder.GetDisk().GetFolderCacheTime())
                    {
                        dateTime = this.remoteFile.DateModified();
                        // Both times are cut to whole seconds before comparing. For example,
                        // remote 12:00:05.700 and local 12:00:05.200 both become 12:00:05, and the
                        // cache is kept.
                        dateTime = dateTime.AddTicks(-this.remoteFile.DateModified().Ticks % TimeSpan.TicksPerSecond);
                        remoteStamp = dateTime.ToLocalTime();
                        dateTime = localStamp.AddTicks(-localStamp.Ticks % TimeSpan.TicksPerSecond);
                        keepContent = (remoteStamp == dateTime.ToLocalTime());
                    }
                    else
                    {
                        this.remoteFile.GetParentFolder().TryReload();
                        dateTime = this.remoteFile.DateModified();
                        dateTime = dateTime.AddTicks(-this.remoteFile.DateModified().Ticks % TimeSpan.TicksPerSecond);
                        remoteStamp = dateTime.ToLocalTime();
                        dateTime = localStamp.AddTicks(-localStamp.Ticks % TimeSpan.TicksPerSecond);
                        keepContent = (remoteStamp == dateTime.ToLocalTime());
                    }
                }
                // Only kept bytes that already existed count as the whole file; a newly created or
                // emptied file still needs downloading.
                this.fullyCached = (keepContent & localFileExists);
                if (this.download != null)
                {
                    // A download that is still running keeps the bytes but leaves the file marked
                    // incomplete, and a finished download object is dropped so WaitForDownload
                    // starts a new one.
                    if (this.download.IsRunning)
                    {
                        keepContent = true;
                        this.fullyCached = false;
                    }
                    else
                    {
                        this.download = null;
                    }
                }
            }
            else
            {
                // A pending truncate starts from an empty file; a local-only file keeps its bytes.
                keepContent = !this.truncatePending;
                this.truncatePending = false;
                this.fullyCached = true;
            }
            // Invalidation applies to this one open only.
            this.cacheInvalidated = false;
            if (System.IO.File.Exists(this.GetLocalPath()))
            {
                System.IO.File.SetLastAccessTime(this.GetLocalPath(), System.DateTime.Now);
            }
            lock (this)
            {
                // OpenOrCreate keeps the cached bytes; Create empties the file when the cache is
                // stale or a truncate is pending. The synchronized wrapper and shared access let the
                // background download write to the same file while this stream reads it.
                this.stream = System.IO.Stream.Synchronized(new System.IO.FileStream(this.GetLocalPath(), keepContent ? System.IO.FileMode.OpenOrCreate : System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite));
            }
            // Registers the opened file with the disk's cache manager.
            this.cacheFolder.GetDisk().CacheManager().AddOrUpdateFile(this.GetLocalPath(), true);
        }

        private void CloseStream()
        {
            lock (this)
            {
                if (this.stream != null)
                {
                    this.stream.Close();
                    this.stream = null;
                }
            }
        }

        /// <summary>
        /// Returns true only when a download was actually stopped, which ReleaseHandle uses to skip
        /// registering a partial file.
        /// </summary>
        private bool StopDownload(bool force = false)
        {
            if (this.download != null)
            {
                // Unless forced, a download is stopped only when more than 2097152 bytes remain.
                // For example, with 3,000,000 bytes remote and 1,000,000 written, 2,000,000
                // remain, so it keeps running and false is returned.
                if (force || this.IsLocalOnly() || remoteFile.Size - download.BytesWritten > 2097152L)
                {
                    this.download.Stop();
                    this.download = null;
                    return true;
                }
            }
            return false;
        }

        private bool WaitForDownload(long position, System.Action onProgress)
        {
            var downloadWaiter = new CachedFile.DownloadWaiter();
            downloadWaiter.owner = this;
            downloadWaiter.action = onProgress;
            downloadWaiter.position = position;
            // The waiter is set up first but is not needed when the whole file is already on disk.
            if (this.fullyCached)
            {
                return true;
            }
            // A download that failed is dropped so that a fresh one is started below.
            if (this.download != null && download.HasError)
            {
                this.download = null;
            }
            if (this.remoteFile.GetTree().Supports(ProviderCapability.NoPartialDownload))
            {
                // For providers that do not support partial downloads, the wait lasts until the
                // download ends.
                downloadWaiter.position = long.MaxValue;
            }
            if (this.download == null)
            {
                this.download = new BackgroundDownload(this.GetLocalPath(), this.remoteFile);
                this.download.Completed += new System.ComponentModel.AsyncCompletedEventHandler(this.OnDownloadCompleted);
                try
                {
                    if (!this.download.Start())
                    {
                        this.download = null;
                        return false;
                    }
                    // Marks the application busy; OnDownloadCompleted ends it when this download
                    // finishes.
                    AppServices.Instance().GetBusyStateMonitor().BeginLoad();
                }
                catch
                {
                    this.download = null;
                    return false;
                }
            }
            // A timer polls progress every 300 ms on another thread, while this thread blocks
            // until the waiter signals that the position is reached or the download has stopped.
            downloadWaiter.lastPosition = 0L;
            downloadWaiter.readyToStop = new System.Threading.AutoResetEvent(false);
            downloadWaiter.timer = new System.Timers.Timer();
            downloadWaiter.timer.Interval = 300.0;
            downloadWaiter.timer.Elapsed += new ElapsedEventHandler(downloadWaiter.OnPollTick);
            downloadWaiter.timer.Enabled = true;
            downloadWaiter.readyToStop.WaitOne();
            downloadWaiter.timer.Dispose();
            downloadWaiter.readyToStop.Dispose();
            // The download field is cleared when the download is stopped, and the wait then counts
            // as failed.
            if (this.download == null)
            {
                return false;
            }
            // A download that has failed is reported as failure here, even if it reached the
            // requested position.
            if (download.HasError)
            {
                return false;
            }
            return true;
        }

        private void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            AppServices.Instance().GetBusyStateMonitor().EndLoad();
            // Success marks the file as fully cached and stamps its creation time with the remote
            // modified time, which lets a later OpenStream keep this cache.
            if (e.Error == null && !e.Cancelled)
            {
                this.fullyCached = true;
                try
                {
                    System.IO.File.SetCreationTime(this.GetLocalPath(), this.remoteFile.DateModified());
                }
                catch
                {
                }
            }
            else
            {
                // A failed or cancelled download leaves a partial file, which is deleted and
                // marked invalid so the next open starts over.
                lock (this)
                {
                    this.cacheInvalidated = true;
                    this.fullyCached = false;
                    try
                    {
                        System.IO.File.Delete(this.GetLocalPath());
                        this.cacheFolder.GetDisk().CacheManager().RemoveFile(this.GetLocalPath());
                    }
                    catch
                    {
                    }
                }
            }
            if (e.Error == null && !e.Cancelled)
            {
                AppLog.GetInstance().Write(AppLog.LogLevel.Normal, "File downloaded: " + this.remoteFile.Name);
                return;
            }
            if (!e.Cancelled)
            {
                AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Error downloading: " + this.remoteFile.Name + " " + e.Error.Message);
                return;
            }
            AppLog.GetInstance().Write(AppLog.LogLevel.Debug, "Download cancelled: " + this.remoteFile.Name);
        }

        /// <summary>
        /// Only an active upload is cancelled; the field is read once into a local variable before
        /// the call.
        /// </summary>
        private void CancelUpload()
        {
            if (this.IsUploading())
            {
                UploadTask uploadTask = this.upload;
                if (uploadTask != null)
                {
                    uploadTask.Cancel(true, 5000);
                }
            }
        }

        private bool IsUploading()
        {
            return this.upload != null && upload.IsActive();
        }

        private bool IsDownloading()
        {
            return this.download != null && download.IsRunning;
        }

        /// <summary>
        /// Replaces the upload field with the new queued task, whose completion reaches
        /// OnUploadCompleted. The file's creation and write times are passed with it.
        /// </summary>
        private void StartUpload()
        {
            this.upload = AppServices.Instance().GetUploadQueue().AddUpload(this.GetLocalPath(), this.cacheFolder, this.creationTime, this.lastWriteTime, this.cacheFolder.GetDisk().BackgroundUploads, new System.ComponentModel.AsyncCompletedEventHandler(this.OnUploadCompleted));
        }

        /// <summary>
        /// Delete errors are swallowed; whatever happens, the flags are reset so the next open
        /// creates a fresh file and downloads again.
        /// </summary>
        private void DeleteLocalFile()
        {
            try
            {
                System.IO.File.Delete(this.GetLocalPath());
                this.cacheFolder.GetDisk().CacheManager().RemoveFile(this.GetLocalPath());
            }
            catch
            {
            }
            this.fullyCached = false;
            this.cacheInvalidated = true;
        }

        private void OnUploadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A completion with no upload object is recorded as Error, which blocks a later
            // Rename or MoveTo that waits on it.
            this.uploadState = ((this.upload != null) ? this.upload.GetState() : UploadTask.UploadState.Error);
            // On success the upload field is cleared so IsUploading is false. After an error it is
            // kept, so ReleaseHandle's retry loop sees the Error state.
            if (e.Error == null)
            {
                this.upload = null;
                // A local-only file has no remote time to stamp, so its local creation time is
                // left alone.
                if (System.IO.File.Exists(this.GetLocalPath()) && this.remoteFile != null)
                {
                    System.IO.File.SetCreationTime(this.GetLocalPath(), this.remoteFile.DateModified());
                }
            }
        }

        /// <summary>
        /// Carries the Dokan info into the progress callback; each call asks for a 10000 ms timeout
        /// extension.
        /// </summary>
        private sealed class TimeoutKeeper
        {
            internal void ResetTimeout()
            {
                this.dokanFileInfo.TryResetTimeout(10000);
            }

            public IDokanFileInfo dokanFileInfo;
        }

        /// <summary>
        /// Completion flags set by the upload's Completed event and read by the polling loop in
        /// CreateEmptyRemoteFile; error is true when the event carries an exception.
        /// </summary>
        private sealed class UploadWaiter
        {
            internal void OnUploadFinished(object sender, AsyncCompletedEventArgs e)
            {
                this.uploading = false;
                this.error = (e.Error != null);
            }

            public bool uploading;

            public bool error;
        }

        private sealed class DownloadWaiter
        {
            /// <summary>
            /// Disabling the timer first keeps ticks from overlapping while this one runs.
            /// </summary>
            internal void OnPollTick(object t, ElapsedEventArgs args)
            {
                try
                {
                    this.timer.Enabled = false;
                    // The callback runs only when bytes arrived since the previous tick, so a
                    // stalled download stops extending the timeout.
                    if (this.owner.download.BytesWritten != this.lastPosition)
                    {
                        this.action();
                    }
                    this.lastPosition = this.owner.download.BytesWritten;
                    // Polling continues while the download runs and is below the target. For
                    // example, with a target of 8192, 4096 written re-arms the timer, and 8192
                    // signals the waiting thread.
                    if (this.owner.download.IsRunning && owner.download.BytesWritten < this.position)
                    {
                        this.timer.Enabled = true;
                    }
                    else
                    {
                        this.readyToStop.Set();
                    }
                }
                catch (System.NullReferenceException)
                {
                    this.readyToStop.Set();
                }
            }

            public System.Timers.Timer timer;

            public CachedFile owner;

            public long lastPosition;

            public System.Action action;

            public long position;

            public System.Threading.AutoResetEvent readyToStop;
        }
    }
}
