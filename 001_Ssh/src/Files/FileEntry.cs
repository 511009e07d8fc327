using System;
using Model;
using Transfers;
using Ssh.Proxy;
using Checksums.Kinds;
using Pairs;

namespace Files
{

    /// <summary>
    /// Represents a file
    /// </summary>
    public abstract class FileEntry : FsItem, IContentSource
    {
        /// <summary>
        /// Gets the checksum of the given kind
        /// </summary>
        public virtual FileChecksum Lookup(ChecksumKind kind)
        {
            // Returns null when no checksum of that kind is known, so callers have to handle a
            // missing checksum.
            return null;
        }

        public abstract bool SetRemoteFileTime(DateTime creationTime, DateTime lastWriteTime);
        public abstract byte[] ReadSync();
        public abstract TransferBase CreateDownload(ref string nullablePath);
        public abstract string GetPath();
    }
}
