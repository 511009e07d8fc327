/*
 * Declares the operations of an SFTP client: working directory and canonical paths, file and
 * directory attributes, opening, reading, writing, hashing, renaming, deleting, linking and
 * closing handles. It also inherits disposal and connection waiting from its base interfaces. Many
 * operations come as a synchronous call and as a Begin/End pair in the standard .NET asynchronous
 * pattern. In each pair, the Begin call takes an AsyncCallback and a state object and returns a
 * typed async result, which the matching End call accepts to yield the outcome. Calls that act on
 * an already opened file, such as writing, hashing and closing, take a byte-array handle rather
 * than a path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ssh.Synchronization;
using Ssh.Input;

namespace RemoteFileSystem
{
    interface ISftpClient : IDisposable, Ssh.Synchronization.IConnectionWaiter
    {
        uint ProtocolVersion();
        string WorkingDirectory();
        void ChangeDirectory(string path);
        string GetCanonicalPath(string path);
        Ssh.Sftp.SftpFileAttributes StartWrite(byte[] handle, bool nullOnError);
        Ssh.Sftp.SftpFileAttributes GetAttributes(string path, bool nullOnError = false);
        /// <summary>
        /// The SftpOpenAsyncResult returned here is passed to EndOpenFile, which yields the opened
        /// file's attributes.
        /// </summary>
        Ssh.Sftp.SftpOpenAsyncResult BeginOpenFile(string path, AsyncCallback callback, object state);
        Ssh.Sftp.SftpFileAttributes EndOpenFile(Ssh.Sftp.SftpOpenAsyncResult result);
        Ssh.Sftp.SftpFileAttributes OpenDirectory(string path);
        Ssh.Sftp.SftpOpenAsyncResult BeginOpenDirectory(string path, AsyncCallback callback, object state);
        Ssh.Sftp.SftpFileAttributes EndOpenDirectory(Ssh.Sftp.SftpOpenAsyncResult result);
        void DeleteFile(string path);
        byte[] ReadFile(string path, Ssh.Sftp.FileReadMode mode, bool nullOnError = false);
        /// <summary>
        /// The read mode is given on both the synchronous ReadFile and this asynchronous form, and
        /// EndReadFile returns the bytes.
        /// </summary>
        Ssh.Sftp.SftpReadAsyncResult BeginReadFile(string path, Ssh.Sftp.FileReadMode mode, AsyncCallback callback, object state);
        byte[] EndReadFile(Ssh.Sftp.SftpReadAsyncResult result);
        byte[] DownloadFile(string path, bool nullOnError = false);
        void RenameFile(string oldPath, string newPath);
        /// <summary>
        /// The range is a 64-bit offset plus a 32-bit length within an open handle, and the hash
        /// comes back as raw bytes.
        /// </summary>
        byte[] HashFileRange(byte[] handle, ulong offset, uint length);
        Ssh.Sftp.SftpHashAsyncResult BeginHashFileRange(byte[] handle, ulong offset, uint length, AsyncCallback callback, object state);
        byte[] EndHashFileRange(Ssh.Sftp.SftpHashAsyncResult result);
        KeyValuePair<string, Ssh.Sftp.SftpFileAttributes>[] ParseExtendedAttributes(byte[] data);
        Ssh.Sftp.SftpStatusAsyncResult BeginGetStatus(string path, AsyncCallback callback, object state);
        /// <summary>
        /// Completes the SftpStatusAsyncResult that BeginGetStatus returns and yields a string.
        /// </summary>
        string EndReadLink(Ssh.Sftp.SftpStatusAsyncResult result);
        void CreateDirectory(string path);
        void CreateSymbolicLink(string linkPath, string targetPath);
        void DeleteDirectory(string path);
        void SetAttributes(string path, Ssh.Sftp.SftpFileAttributes attributes);
        Ssh.Sftp.SftpDirectoryListing ListDirectory(string path, bool nullOnError = false);
        void CreateHardLink(string linkPath, string targetPath);
        void SetFileContent(byte[] handle, Ssh.Sftp.SftpFileAttributes attributes);
        /// <summary>
        /// Writes length bytes starting at buffer[index] to the handle at the given file offset; it
        /// takes both an AutoResetEvent and an optional callback that receives an SftpStatus.
        /// </summary>
        void WriteFileData(byte[] handle, ulong offset, byte[] buffer, int index, int length, AutoResetEvent waitHandle, Action<Ssh.Sftp.SftpStatus> writeCompleted = null);
        void CloseHandle(byte[] handle);
        Ssh.Sftp.SftpWriteAsyncResult BeginWriteFile(byte[] handle, AsyncCallback callback, object state);
        void EndWriteFile(Ssh.Sftp.SftpWriteAsyncResult result);
        uint GetNextRequestId(uint value);
        /// <summary>
        /// Takes the running CRC and returns an updated one, so successive blocks can be chained by
        /// passing each result back in.
        /// </summary>
        uint ComputeCrc(uint crc, byte[] data);
        Ssh.Input.IStreamReader TransferFile(byte[] handle,ISftpClient target, uint bufferSize, int maxPendingReads,long? fileSize);
    }
}
