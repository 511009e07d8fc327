using System;
using App.Ftp;
using App.FtpPlugin;
using Files;
using Folders;
using FtpTransfer;
using Transfers;
namespace FtpListing
{
    /// <summary>
    /// A file on the FTP server whose Id is its full remote path.
    /// </summary>
    internal class FtpFileItem :
        FileEntry
    {
        private byte[] md5Bytes;

        public FtpFileItem(
            FtpListingEntry item,
            FolderEntry f)
        {
            parentFolder = f;

            SetParentId(f.Id);

            SetDataSource(f.GetDataSource());

            SetItem(item);
        }

        public FtpFileItem(
            FtpListingEntry item,
            FtpPlugin2 file_list)
        {
            parentFolder = null;

            SetDataSource(file_list);

            SetItem(item);
        }

        /// <summary>
        /// A parent folder is built lazily from the parent path when none was given.
        /// </summary>
        public override string FullPath
        {
            get
            {
                if (parentFolder == null && GetParentPath() != null)
                    parentFolder =
                        new FtpFolder(GetParentPath(),
                            (FtpPlugin2)GetDataSource());
                if (parentFolder != null)
                    return parentFolder.FullPath + "/" + Name;
                if (Name == "/")
                    return "";
                return Name;
            }
        }

        private void SetItem(
            FtpListingEntry item)
        {
            Name = item.Name;

            SetIsDirectory(item.IsDirectory());
            // A listing with no modification time falls back to the creation time.
            if (item.GetModified() == DateTime.MinValue)
                SetModifiedTime(GetCreatedTime());
            else
                SetModifiedTime(item.GetModified());
            Size = item.Size;
            Id = item.GetFullName();
        }

        public override OperationResult MoveTo(
            string name)
        {
            // Entries built without a parent folder cannot be renamed, deleted or moved.
            if (parentFolder == null)
                return false;
            try
            {
                var full_name = Id;
                // Keeps the directory part of Id: renaming "/a/b.txt" to "c.txt" gives "/a/c.txt".
                full_name = full_name.Substring(0, full_name.LastIndexOf("/")) + "/" + name;


                ((FtpPlugin2)GetDataSource()).GetClient().Rename(Id, full_name);

                // Local state changes only after the server rename succeeds, so a failure leaves
                // it as it was.
                Name = name;
                Id = full_name;


                return true;
            }
            catch (Exception exc)
            {
                return new OperationError(exc.Message);
            }
        }

        public override bool IsModifiedBetween(
            DateTime creationTime, DateTime lastWriteTime)
        {
            // Only servers that advertise MFMT are asked; otherwise the result is false.
            if (((FtpPlugin2)GetDataSource()).GetClient()
                .HasFeature(FtpFeature.MFMT))
                try
                {
                    var reply = ((FtpPlugin2)GetDataSource()).GetClient()
                        .Execute("MFMT {0} {1}", lastWriteTime.ToString("yyyMMddHHmmss"), Id);

                    return reply.Success;
                }
                catch
                {
                }

            return false;
        }

        public override OperationResult Delete()
        {
            if (parentFolder == null)
                return false;
            try
            {
                ((FtpPlugin2)GetDataSource()).GetClient().DeleteFile(Id);
                // The entry leaves the cached listing only after the server delete succeeds.
                if (parentFolder != null && parentFolder.GetFiles() != null)
                    parentFolder.GetFiles().Remove(this);

                return true;
            }
            catch (Exception exc)
            {
                return new OperationError(exc.Message);
            }
        }

        public override OperationResult MoveInto(
            FolderEntry dir)
        {
            if (parentFolder == null)
                return false;
            // Moving into the current parent is refused, since the rename would do nothing.
            if (dir == GetParent())
                return false;
            try
            {
                var full_name = dir.Id + "/" + Name;
                ((FtpPlugin2)GetDataSource()).GetClient().Rename(Id, full_name);

                Id = full_name;

                // The entry is moved from the old cached listing to the new one to keep both in
                // step with the server.
                if (parentFolder != null && parentFolder.GetFiles() != null)
                    parentFolder.GetFiles().Remove(this);
                parentFolder = dir;

                SetParentId(dir.Id);
                if (dir.GetFiles() != null)
                    dir.GetFiles().Add(this);

                return true;
            }
            catch (Exception exc)
            {
                return new OperationError(exc.Message);
            }
        }

        public override OperationResult CopyTo(
            FolderEntry dir)
        {
            return false;
        }

        public override TransferBase Resolve(
            ref string err)
        {
            return new FtpDownloadTask(this);
        }

        public override byte[] Md5Checksum()
        {
            return null;
        }

        public override void Flush()
        {
        }
        public override string GetPath()
        {
            return "";
        }
        public override string GetFullPath()
        {
            return "";
        }

        internal void RebuildId()
        {
            SetParentId(GetParent().Id);
            // No separator is added, so the parent Id must already end with "/".
            Id = GetParent().Id + Name;
        }
    }
}
