using System;

namespace RemoteFiles
{
    /// <summary>
    /// Common interface for both GalbeTor file and folder.
    /// </summary>
    public interface IRemoteFileEntry
    {
        /// <summary>
        /// Type of the item.
        /// </summary>
        LinkTypes.EntryKind Type { get; set; }

        /// <summary>
        /// The link target has only get/set methods, unlike Type, Name and Size.
        /// </summary>
        string GetLinkTarget();

        void SetLinkTarget(string linkTarget);

        /// <summary>
        /// Display name of the GalbeTor item.
        /// </summary>
        string Name { get; set; }

        string GetOwner();

        void SetOwner(string owner);

        /// <summary>
        /// Permissions are carried as an FtpListingEntry rather than a separate permissions type.
        /// </summary>
        FtpListingEntry GetPermissions();

        void SetPermissions(FtpListingEntry permissions);

        DateTime GetLastAccessTime();

        void SetLastAccessTime(DateTime lastAccessTime);

        DateTime GetLastWriteTime();

        void SetLastWriteTime(DateTime lastWriteTime);

        /// <summary>
        /// File size in bytes.
        /// </summary>
        long Size { get; set; }

        FileSystem.RemoteFileAttributes GetAttributes();

        void SetAttributes(FileSystem.RemoteFileAttributes attributes);

        Data.BinaryValue GetContentHash();

        void SetContentHash(Data.BinaryValue contentHash);

        Data.BinaryValue GetFileKey();

        void SetFileKey(Data.BinaryValue fileKey);

        Data.BinaryValue GetMetadata();

        void SetMetadata(Data.BinaryValue metadata);

        /// <summary>
        /// GetFullName sits beside the Name property and is declared separately from it.
        /// </summary>
        string GetFullName();

        /// <summary>
        /// Every object already has ToString, so this adds no requirement to implementers.
        /// </summary>
        string ToString();
    }
}
