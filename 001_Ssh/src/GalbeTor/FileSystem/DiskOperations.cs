/*
 * Implements Dokan's file-system callbacks for one MountedDisk, turning each request on the
 * mounted drive into calls on that disk and an NtStatus answer. CreateFile decides for each open
 * whether the request gets an OpenFileHandle from the disk, a plain placeholder object or an
 * error, and stores the outcome in info.Context. Later calls such as ReadFile, WriteFile,
 * FlushFileBuffers, SetEndOfFile and SetFileTime take the handle back from that context, and
 * CloseFile cleans up its entry and clears the context. Mount and unmount events run the callbacks
 * registered through the setters.
 */
namespace GalbeTor.FileSystem
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Security.AccessControl;
    using DokanBridge;
    using DiskMounting;
    using Application;
    using Helpers;

    internal class DiskOperations: DokanNet.IDokanOperations
    {
        /// <summary>
        /// Backing store queried by every callback; it is set once in the constructor.
        /// </summary>
        private MountedDisk disk;
        private readonly int explorerProcessId;
        /// <summary>
        /// Public field that defaults to a logger which discards its output; callers may assign
        /// another.
        /// </summary>
        public DokanNet.Logging.ILogger Logger = new DokanNet.Logging.NullLogger();
        /// <summary>
        /// Run by Mounted and Unmounted through null-conditional invocation, so leaving either
        /// unset simply skips it.
        /// </summary>
        private Action mountedCallback;
        private Action unmountedCallback;

        public Action GetMountedCallback()
        {
            return this.mountedCallback;
        }

        public void SetMountedCallback(Action callback)
        {
            this.mountedCallback = callback;
        }

        public Action GetUnmountedCallback()
        {
            return this.unmountedCallback;
        }

        public void SetUnmountedCallback(Action callback)
        {
            this.unmountedCallback = callback;
        }

        public DiskOperations(MountedDisk mountedDisk)
        {
            this.disk = mountedDisk;
            this.explorerProcessId = ShellHelper.GetExplorerProcessId();
        }

        /// <summary>
        /// The body returns result as is, so wrapping a status in Trace never changes what Dokan
        /// receives. The remaining arguments only describe the call.
        /// </summary>
        private DokanNet.NtStatus Trace(
            string method, string fileName, DokanNet.IDokanFileInfo info, DokanNet.NtStatus result, params object[] parameters)
        {
            return result;
        }

        public void Cleanup(string fileName, DokanNet.IDokanFileInfo info)
        {
            // The disk's result is turned into a status, but Cleanup returns void, so nothing from
            // it reaches Dokan.
            bool bResult = this.disk.CleanupFile(fileName, info);
            this.Trace("Cleanup", fileName, info, bResult ? DokanNet.NtStatus.Success : DokanNet.NtStatus.Error);
        }

        public void CloseFile(string fileName, DokanNet.IDokanFileInfo info)
        {
            if(info == null)
            {
                throw new ArgumentNullException("info");
            }

            this.Trace("CloseFile", fileName, info, DokanNet.NtStatus.Success);

            // Only an OpenFileHandle context owns an entry to clean up; the placeholder object
            // that CreateFile stores for handle-less opens is skipped.
            if(info.Context != null && info.Context is OpenFileHandle)
            {
                (info.Context as OpenFileHandle).Entry.Cleanup(info);
            }

            // The context is cleared so any later callback on the same info finds no handle.
            info.Context = null;
        }

        public DokanNet.NtStatus CreateFile(
            string fileName,
            DokanNet.FileAccess access,
            FileShare share,
            FileMode mode,
            FileOptions options,
            FileAttributes attributes,
            DokanNet.IDokanFileInfo info)
        {
            // A null or empty name is treated as the root.
            if(string.IsNullOrEmpty(fileName))
            {
                fileName = @"\";
            }

            // The root always opens as a directory with Success, whatever the mode, and never
            // reaches the disk lookup.
            if(fileName == @"\")
            {
                info.IsDirectory = true;
                return Trace("CreateFile", fileName, info, DokanNet.NtStatus.Success, new
                {
                    DesiredAccess = access,
                    ShareMode = share,
                    CreationMode = mode,
                    flagsAndAttributes = options,
                    wExtra = attributes
                });
            }

            // bIsDir is meaningful only when bFileExists is true.
            bool bFileExists = this.disk.TryGetItem(fileName, out bool bIsDir);
            DokanNet.NtStatus nResult = DokanNet.NtStatus.Success;

            // Directory requests: Open needs an existing directory, and CreateNew needs an absent
            // name and creates the folder. Every other mode leaves nResult at Success without
            // touching the disk.
            if(info.IsDirectory)
            {
                switch(mode)
                {
                case FileMode.Open:
                    if(!bFileExists)
                    {
                        return Trace(
                            "CreateFile", fileName, info, DokanNet.NtStatus.ObjectNameNotFound, new
                            {
                                DesiredAccess = access,
                                ShareMode = share,
                                CreationMode = mode,
                                flagsAndAttributes = options,
                                wExtra = attributes
                            });
                    }
                    else if(!bIsDir)
                    {
                        return Trace(
                            "CreateFile", fileName, info, DokanNet.NtStatus.NotADirectory, new
                            {
                                DesiredAccess = access,
                                ShareMode = share,
                                CreationMode = mode,
                                flagsAndAttributes = options,
                                wExtra = attributes
                            });
                    }

                    break;
                case FileMode.CreateNew:
                    if(bFileExists)
                    {
                        return Trace(
                            "CreateFile", fileName, info, DokanNet.NtStatus.ObjectNameCollision, new
                            {
                                DesiredAccess = access,
                                ShareMode = share,
                                CreationMode = mode,
                                flagsAndAttributes = options,
                                wExtra = attributes
                            });
                    }
                    else
                    {
                        // CreateNew on a name that does not exist reports Error when disk.CreateFolder
                        // returns false.
                        if(!this.disk.CreateFolder(fileName))
                        {
                            nResult = DokanNet.NtStatus.Error;
                        }
                    }

                    break;
                }
            }
            else
            {
                // Mask of every read, write, append and execute right. bNoDataAccess is true when the
                // request asks for none of them. For example, ReadAttributes | Synchronize masks
                // to 0, so bNoDataAccess is true.
                const uint DATA_ACCESS_MASK =
                    (uint)(DokanNet.FileAccess.GenericRead |
                    DokanNet.FileAccess.GenericWrite |
                    DokanNet.FileAccess.GenericExecute |
                    DokanNet.FileAccess.ReadData |
                    DokanNet.FileAccess.WriteData |
                    DokanNet.FileAccess.AppendData |
                    DokanNet.FileAccess.Execute);
                bool bNoDataAccess = ((uint)access & DATA_ACCESS_MASK) == 0;
                switch(mode)
                {
                case FileMode.Open:
                    if(bFileExists)
                    {
                        // An existing file opened with no data access, or an existing directory
                        // arriving in this branch, gets a placeholder context instead of a disk
                        // handle. For example, a directory opened for ReadData returns Success
                        // with info.IsDirectory set to true.
                        if(bNoDataAccess ||
                            bIsDir)
                        {
                            // Delete access on a directory is refused unless Synchronize is also
                            // requested: Delete alone gives AccessDenied, while Delete |
                            // Synchronize passes.
                            if(bIsDir && ((access & DokanNet.FileAccess.Delete) == DokanNet.FileAccess.Delete
                                        && (access & DokanNet.FileAccess.Synchronize) != DokanNet.FileAccess.Synchronize))
                            {
                                return Trace(
                                    "CreateFile", fileName, info, DokanNet.NtStatus.AccessDenied, new
                                    {
                                        DesiredAccess = access,
                                        ShareMode = share,
                                        CreationMode = mode,
                                        flagsAndAttributes = options,
                                        wExtra = attributes
                                    });
                            }

                            info.IsDirectory = bIsDir;
                            // A plain object marks the open as successful without a handle.
                            // ReadFile's "as" cast treats it as no handle and fetches a temporary
                            // one, and WriteFile answers Error.
                            info.Context = new object();
                            return Trace("CreateFile", fileName, info, DokanNet.NtStatus.Success, new
                            {
                                DesiredAccess = access,
                                ShareMode = share,
                                CreationMode = mode,
                                flagsAndAttributes = options,
                                wExtra = attributes
                            });
                        }
                    }
                    else
                    {
                        return Trace(
                            "CreateFile", fileName, info, DokanNet.NtStatus.ObjectNameNotFound, new
                            {
                                DesiredAccess = access,
                                ShareMode = share,
                                CreationMode = mode,
                                flagsAndAttributes = options,
                                wExtra = attributes
                            });
                    }

                    break;
                case FileMode.CreateNew:
                    if(bFileExists)
                    {
                        return Trace(
                            "CreateFile", fileName, info, DokanNet.NtStatus.ObjectNameCollision, new
                            {
                                DesiredAccess = access,
                                ShareMode = share,
                                CreationMode = mode,
                                flagsAndAttributes = options,
                                wExtra = attributes
                            });
                    }
                    else
                    {
                        // For "\dir\a.txt" the parent is "\dir". The new file needs an existing
                        // folder there, or the open fails with ObjectPathNotFound.
                        string strDirName = Path.GetDirectoryName(fileName);
                        if(!(this.disk.TryGetItem(strDirName, out bool bIsDirDummy) &&
                               bIsDirDummy))
                        {
                            return Trace(
                                "CreateFile", fileName, info, DokanNet.NtStatus.ObjectPathNotFound, new
                                {
                                    DesiredAccess = access,
                                    ShareMode = share,
                                    CreationMode = mode,
                                    flagsAndAttributes = options,
                                    wExtra = attributes
                                });
                        }
                    }

                    break;
                // Truncate needs an existing file. Create, OpenOrCreate and Append pass no checks
                // here and go straight to the handle.
                case FileMode.Truncate:
                    if(!bFileExists)
                    {
                        return Trace(
                            "CreateFile", fileName, info, DokanNet.NtStatus.ObjectNameNotFound, new
                            {
                                DesiredAccess = access,
                                ShareMode = share,
                                CreationMode = mode,
                                flagsAndAttributes = options,
                                wExtra = attributes
                            });
                    }

                    break;
                }
                
                // Each non-directory open that passes the checks, including one for a new name,
                // asks the disk for a handle by name. A null handle ends the open with
                // Unsuccessful and leaves info.Context untouched.
                OpenFileHandle handle = this.disk.GetFileHandle(
                    fileName);
                if(handle == null)
                {
                    return Trace(
                        "CreateFile", fileName, info, DokanNet.NtStatus.Unsuccessful, new
                        {
                            DesiredAccess = access,
                            ShareMode = share,
                            CreationMode = mode,
                            flagsAndAttributes = options,
                            wExtra = attributes
                        });
                }

                info.Context = handle;
                // Create and OpenOrCreate return ObjectNameCollision only when the name exists. In
                // both cases the handle stays in the context.
                if(bFileExists && (mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate || mode == FileMode.Create))
                {
                    nResult = DokanNet.NtStatus.ObjectNameCollision;
                }

                // Create and Truncate empty the file once the handle is stored, so Create on an
                // existing name both returns ObjectNameCollision and discards the old content.
                // OpenOrCreate keeps it.
                if(mode == FileMode.Truncate || mode == FileMode.Create)
                {
                    handle.Truncate();
                }
            }

            // Both branches end here with Success, Error from a failed folder creation, or
            // ObjectNameCollision.
            Trace(
                "CreateFile", fileName, info, nResult, new
                {
                    DesiredAccess = access,
                    ShareMode = share,
                    CreationMode = mode,
                    flagsAndAttributes = options,
                    wExtra = attributes
                });
            return nResult;
        }

        /// <summary>
        /// Only decides whether the directory may be deleted and returns that status; nothing is
        /// removed here. The root gives AccessDenied, a non-empty folder gives DirectoryNotEmpty,
        /// and a missing name or a file gives ObjectNameNotFound.
        /// </summary>
        public DokanNet.NtStatus DeleteDirectory(string fileName, DokanNet.IDokanFileInfo info)
        {
            if(this.disk.TryGetItem(fileName, out bool bIsDir))
            {
                if(bIsDir)
                {
                    if(this.disk.IsRootFolder(fileName))
                    {
                        return this.Trace("DeleteDirectory", fileName, info, DokanNet.NtStatus.AccessDenied);
                    }

                    // When no folder object comes back, the directory counts as empty and deletion
                    // is allowed.
                    this.disk.TryGetItemFolder(fileName, out bool bIsDirDummy, out EvteVanDrive.CacheFolder folder);
                    if(folder != null && !folder.IsEmpty())
                    {
                        return this.Trace("DeleteDirectory", fileName, info, DokanNet.NtStatus.DirectoryNotEmpty);
                    }
                    return this.Trace("DeleteDirectory", fileName, info, DokanNet.NtStatus.Success);
                }
            }

            return this.Trace("DeleteDirectory", fileName, info, DokanNet.NtStatus.ObjectNameNotFound);
        }

        /// <summary>
        /// As with DeleteDirectory, only the answer is produced: a missing name gives
        /// ObjectNameNotFound, a directory gives AccessDenied, and any file gives Success.
        /// </summary>
        public DokanNet.NtStatus DeleteFile(string fileName, DokanNet.IDokanFileInfo info)
        {
            if(!this.disk.TryGetItem(fileName, out bool bIsDir))
            {
                return this.Trace("DeleteFile", fileName, info, DokanNet.NtStatus.ObjectNameNotFound);
            }

            if(bIsDir)
            {
                return this.Trace("DeleteFile", fileName, info, DokanNet.NtStatus.AccessDenied);
            }

            return this.Trace("DeleteFile", fileName, info, DokanNet.NtStatus.Success);
        }

        public DokanNet.NtStatus FindFiles(
            string fileName, out System.Collections.Generic.IList<DokanNet.FileInformation> files, DokanNet.IDokanFileInfo info)
        {
            // The status from FindFilesWithPattern is passed on with whatever list the disk
            // produced.
            return this.Trace("FindFiles", fileName, info, this.FindFilesWithPattern(fileName, "*", out files, info));
        }

        public DokanNet.NtStatus FindFilesWithPattern(
            string fileName,
            string searchPattern,
            out System.Collections.Generic.IList<DokanNet.FileInformation> files,
            DokanNet.IDokanFileInfo info)
        {
            // bError separates a failed listing from an empty one. files is handed back as the
            // disk produced it, even on error.
            files = this.disk.FindFiles(fileName, searchPattern, out bool bError);
            if(bError)
            {
                return this.Trace("FindFilesWithPattern", fileName, info, DokanNet.NtStatus.Error);
            }
            return this.Trace("FindFilesWithPattern", fileName, info, DokanNet.NtStatus.Success);
        }

        public DokanNet.NtStatus FindStreams(
            string fileName, out System.Collections.Generic.IList<DokanNet.FileInformation> streams, DokanNet.IDokanFileInfo info)
        {
            // Alternate streams are not offered: an empty list is returned together with
            // NotImplemented.
            streams = new DokanNet.FileInformation[] { };
            return this.Trace("FindStreams", fileName, info, DokanNet.NtStatus.NotImplemented);
        }

        public DokanNet.NtStatus FlushFileBuffers(string fileName, DokanNet.IDokanFileInfo info)
        {
            if(info == null)
            {
                throw new ArgumentNullException("info");
            }

            try
            {
                OpenFileHandle handle = (OpenFileHandle)info.Context;
                // Only an IOException from the flush is mapped, to DiskFull; other exceptions
                // propagate to Dokan.
                handle.Flush();
                return this.Trace("FlushFileBuffers", fileName, info, DokanNet.NtStatus.Success);
            }
            catch(System.IO.IOException)
            {
                return this.Trace("FlushFileBuffers", fileName, info, DokanNet.NtStatus.DiskFull);
            }
        }

        public DokanNet.NtStatus GetDiskFreeSpace(
            out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, DokanNet.IDokanFileInfo info)
        {
            // The disk reports total, free and used bytes, and used is not passed on. The same
            // free figure fills both the caller-available and the total-free outputs.
            bool bResult = this.disk.GetDiskSpace(out totalNumberOfBytes, out freeBytesAvailable, out long usedBytes);
            totalNumberOfFreeBytes = freeBytesAvailable;
            return this.Trace(
                "GetDiskFreeSpace",
                null,
                info,
                bResult ? DokanNet.NtStatus.Success : DokanNet.NtStatus.Error,
                "out " + freeBytesAvailable.ToString(),
                "out " + totalNumberOfBytes.ToString(),
                "out " + totalNumberOfFreeBytes.ToString());
        }

        public DokanNet.NtStatus GetFileInformation(
            string fileName, out DokanNet.FileInformation fileInfo, DokanNet.IDokanFileInfo info)
        {
            if(info == null)
            {
                throw new ArgumentNullException("info");
            }

            bool bError;
            // The open handle is passed when the context holds one, otherwise null, so placeholder
            // opens can still be queried. Any failure is reported as ObjectPathNotFound.
            fileInfo = this.disk.GetFileInformation(
                fileName, info.Context == null || !(info.Context is OpenFileHandle) ? null : (OpenFileHandle)info.Context, out bError);
            if(bError)
            {
                return this.Trace("GetFileInformation", fileName, info, DokanNet.NtStatus.ObjectPathNotFound);
            }

            return this.Trace(
                "GetFileInformation",
                fileName,
                info,
                DokanNet.NtStatus.Success,
                string.Format(
                    "out {{{0}, [{1}], [{2}], {3}, {4}, {5}}}",
                    fileInfo.FileName,
                    fileInfo.Length,
                    fileInfo.Attributes,
                    fileInfo.CreationTime,
                    fileInfo.LastWriteTime,
                    fileInfo.LastAccessTime).ToString(CultureInfo.CurrentCulture));
        }

        public DokanNet.NtStatus GetFileSecurity(
            string fileName,
            out FileSystemSecurity security,
            AccessControlSections sections,
            DokanNet.IDokanFileInfo info)
        {
            if(info == null)
            {
                throw new ArgumentNullException("info");
            }

            // An empty security object of the matching kind is returned together with
            // NotImplemented.
            security = info.IsDirectory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
            return this.Trace(
                "GetFileSecurity",
                fileName,
                info,
                DokanNet.NtStatus.NotImplemented,
                string.Format("out {0}", security),
                string.Format("{0}", sections).ToString(CultureInfo.CurrentCulture));
        }

        public DokanNet.NtStatus GetVolumeInformation(
            out string volumeLabel,
            out DokanNet.FileSystemFeatures features,
            out string fileSystemName,
            out uint maximumComponentLength,
            DokanNet.IDokanFileInfo info)
        {
            // Longest single path component, in characters, reported to Windows for this volume.
            maximumComponentLength = 1024;
            volumeLabel = this.disk.GetDisplayName();

            features =
                DokanNet.FileSystemFeatures.SupportsRemoteStorage |
                DokanNet.FileSystemFeatures.CaseSensitiveSearch |
                DokanNet.FileSystemFeatures.CasePreservedNames |
                DokanNet.FileSystemFeatures.UnicodeOnDisk;
            // The name carries the disk's capability flags (1 read, 2 write, 4 delete). For
            // example, read plus write gives "<product>-3".
            fileSystemName = AppInfo.ProductName() + "-" + this.disk.GetCapabilities();
            return this.Trace("GetVolumeInformation", null, info,
                DokanNet.NtStatus.Success, "out " + volumeLabel,
                string.Format("out {0}", features),
                ("out " + fileSystemName).ToString(CultureInfo.CurrentCulture));
        }

        public DokanNet.NtStatus LockFile(
            string fileName, long offset, long length, DokanNet.IDokanFileInfo info)
        {
            if(info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Lock and unlock requests accept any range and return Success; no lock state is
            // recorded.
            var handle = (OpenFileHandle)info.Context;
            return this.Trace(
                "LockFile",
                fileName,
                info,
                DokanNet.NtStatus.Success,
                offset.ToString(CultureInfo.InvariantCulture),
                length.ToString(CultureInfo.InvariantCulture));
        }

        public DokanNet.NtStatus Mounted(string mountPoint, DokanNet.IDokanFileInfo info)
        {
            this.GetMountedCallback()?.Invoke();
            return this.Trace("Mounted", null, info, DokanNet.NtStatus.Success);
        }

        public DokanNet.NtStatus MoveFile(
            string oldName, string newName, bool replace, DokanNet.IDokanFileInfo info)
        {
            // The disk performs the rename and chooses the status itself, including the handling
            // of replace.
            DokanNet.NtStatus status = this.disk.MoveFile(
                oldName, newName, replace, info);
            return this.Trace(
                "MoveFile", oldName, info, status,
                newName,
                replace.ToString(CultureInfo.InvariantCulture));
        }

        public DokanNet.NtStatus ReadFile(
            string fileName, byte[] buffer, out int bytesRead, long offset, DokanNet.IDokanFileInfo info)
        {
            // Arguments are checked in this order: buffer, a negative offset, then info.
            if(buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if(offset < 0)
            {
                throw new ArgumentOutOfRangeException(
                    "offset", string.Format(CultureInfo.CurrentCulture, "Out of range read {0}", offset));
            }

            if(info == null)
            {
                throw new ArgumentNullException("info");
            }

            bool bRes = false;
            
            // The "as" cast gives null both for a missing context and for CreateFile's placeholder
            // object, so both take the temporary-handle path.
            OpenFileHandle handle = info.Context as OpenFileHandle;

            if(handle == null)
            {
                // The temporary handle is fetched by name and released in finally, even when the
                // read throws, so it does not outlive this call. When none can be had,
                // AccessDenied comes back directly with zero bytes read.
                handle = this.disk.GetFileHandle(fileName);
                if(handle == null)
                {
                    bytesRead = 0;
                    return DokanNet.NtStatus.AccessDenied;
                }

                try
                {
                    bRes = handle.ReadFile(buffer, out bytesRead, offset, info);
                }
                catch(Exception ex)
                {
                    bytesRead = 0;
                    return this.Trace(
                        "ReadFile", fileName, info, DokanNet.NtStatus.Error, offset.ToString(CultureInfo.InvariantCulture),
                        string.Format("out {0}", bytesRead).ToString(CultureInfo.InvariantCulture),
                        (ex.GetType().Name + " '" + ex.Message + "'").ToString(CultureInfo.CurrentCulture));
                }
                finally
                {
                    handle.Release(info);
                }
            }
            else
            {
                // A handle taken from the context belongs to the open and stays in info.Context
                // for later calls, so it is not released here.
                try
                {
                    bRes = handle.ReadFile(buffer, out bytesRead, offset, info);
                }
                catch(Exception ex)
                {
                    bytesRead = 0;
                    return this.Trace(
                        "ReadFile", fileName, info, DokanNet.NtStatus.Error, offset.ToString(CultureInfo.InvariantCulture),
                        string.Format("out {0}", bytesRead).ToString(CultureInfo.InvariantCulture),
                        (ex.GetType().Name + " '" + ex.Message + "'").ToString(CultureInfo.CurrentCulture));
                }
            }

            // A false result from the handle gives Error with bytesRead as the handle set it,
            // while an exception gives Error with zero.
            if(!bRes)
            {
                return this.Trace(
                    "ReadFile", fileName, info, DokanNet.NtStatus.Error, offset.ToString(CultureInfo.InvariantCulture),
                    string.Format("out {0}", bytesRead).ToString(CultureInfo.InvariantCulture));
            }

            return this.Trace(
                "ReadFile", fileName, info, DokanNet.NtStatus.Success, offset.ToString(CultureInfo.InvariantCulture),
                string.Format("out {0}", bytesRead).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Any allocation size is accepted with Success and the disk is not consulted.
        /// </summary>
        public DokanNet.NtStatus SetAllocationSize(string fileName, long length, DokanNet.IDokanFileInfo info)
        {
            return DokanNet.NtStatus.Success;
        }

        public DokanNet.NtStatus SetEndOfFile(string fileName, long length, DokanNet.IDokanFileInfo info)
        {
            // A null context makes bRes null, and that or a false result both give Error; only an
            // explicit true gives Success.
            bool? bRes = ((OpenFileHandle)info.Context)?.SetEndOfFile(length, info);
            return this.Trace(
                "SetEndOfFile",
                fileName,
                info,
                (bRes.HasValue && bRes.Value) ? DokanNet.NtStatus.Success : DokanNet.NtStatus.Error,
                length.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Attributes are reported as applied but are not stored anywhere.
        /// </summary>
        public DokanNet.NtStatus SetFileAttributes(
            string fileName, FileAttributes attributes, DokanNet.IDokanFileInfo info)
        {
            return this.Trace(
                "SetFileAttributes",
                fileName,
                info,
                DokanNet.NtStatus.Success,
                attributes.ToString());
        }

        public DokanNet.NtStatus SetFileSecurity(
            string fileName,
            FileSystemSecurity security,
            AccessControlSections sections,
            DokanNet.IDokanFileInfo info)
        {
            return this.Trace(
                "SetFileAttributes",
                fileName,
                info,
                DokanNet.NtStatus.NotImplemented,
                sections.ToString());
        }

        public DokanNet.NtStatus SetFileTime(
            string fileName,
            DateTime? creationTime,
            DateTime? lastAccessTime,
            DateTime? lastWriteTime,
            DokanNet.IDokanFileInfo info)
        {
            // Times are applied only when the context holds a handle with an entry. Success is
            // returned either way, and null times are passed through unchanged.
            if(info.Context != null && info.Context is OpenFileHandle)
            {
                (info.Context as OpenFileHandle).Entry?.SetFileTime(creationTime, lastAccessTime, lastWriteTime, info);
            }

            return this.Trace(
                "SetFileTime", 
                fileName,
                info,
                DokanNet.NtStatus.Success,
                creationTime.ToString(),
                lastAccessTime.ToString(),
                lastWriteTime.ToString());
        }

        public DokanNet.NtStatus UnlockFile(
            string fileName, long offset, long length, DokanNet.IDokanFileInfo info)
        {
            var handle = (OpenFileHandle)info.Context;
            return this.Trace(
                "UnlockFile",
                fileName,
                info,
                DokanNet.NtStatus.Success,
                offset.ToString(CultureInfo.InvariantCulture),
                length.ToString(CultureInfo.InvariantCulture));
        }

        public DokanNet.NtStatus Unmounted(DokanNet.IDokanFileInfo info)
        {
            // Runs the registered unmount callback, if any, before reporting Success.
            this.GetUnmountedCallback()?.Invoke();
            return this.Trace("Unmounted", null, info, DokanNet.NtStatus.Success);
        }

        public DokanNet.NtStatus WriteFile(
            string fileName, byte[] buffer, out int bytesWritten, long offset, DokanNet.IDokanFileInfo info)
        {
            // A write needs the handle that CreateFile stored. A placeholder or missing context
            // gives Error with zero bytes written, whereas ReadFile would fetch a temporary handle
            // instead.
            OpenFileHandle handle = info.Context as OpenFileHandle;
            if(handle != null)
            {
                bool bRes = handle.WriteFile(buffer, out bytesWritten, offset, info);
                return this.Trace(
                    "WriteFile", fileName, info, bRes ? DokanNet.NtStatus.Success : DokanNet.NtStatus.Error,
                    offset.ToString(CultureInfo.InvariantCulture),
                    string.Format("out {0}", bytesWritten).ToString(CultureInfo.InvariantCulture));
            }

            bytesWritten = 0;
            return DokanNet.NtStatus.Error;
        }
    }
}
