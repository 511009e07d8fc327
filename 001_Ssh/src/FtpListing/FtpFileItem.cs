/*
 * Represents one file from an FTP listing as a FileEntry and carries out its operations on the
 * server through the provider's FluentFTP client. Id holds the server path from the listing.
 * Rename, Delete and MoveInto send that path to the server first, and change Id, Name and the
 * folder file lists only if the server call did not throw. An item with no parent folder object
 * refuses those three operations, and downloads go through an FtpDownloadTask.
 */
using System;
using App.Ftp;
using App.FtpPlugin;
using Files;
using Folders;
using FluentFTP;
using FtpTransfer;
using Model;
using Transfers;
namespace FtpListing
{
    internal class FtpFileItem :
        FileEntry
    {
        private byte[] md5Bytes;

        public FtpFileItem(
            FtpListItem item,
            FolderEntry parent)
        {
            parentFolder = parent;

            SetParentId(parent.Id);

            SetTree(parent.GetTree());

            SetItem(item);
        }

        /// <summary>
        /// Used when no parent folder is known: the tree comes straight from the provider and no
        /// parent Id is set here, so Rename, Delete and MoveInto return false.
        /// </summary>
        public FtpFileItem(
            FtpListItem item,
            FtpProvider provider)
        {
            parentFolder = null;

            SetTree(provider);

            SetItem(item);
        }

        public override string FullPath
        {
            get
            {
                // The parent folder is built from the parent Id the first time it is needed, and
                // then kept. Example: parent FullPath "/pub" and Name "a.txt" give "/pub/a.txt",
                // and a parentless item named "/" gives the empty string.
                if (parentFolder == null && GetParentId() != null)
                    parentFolder =
                        new FtpFolder(GetParentId(),
                            (FtpProvider)GetTree());
                if (parentFolder != null)
                    return parentFolder.FullPath + "/" + Name;
                if (Name == "/")
                    return "";
                return Name;
            }
        }

        private void SetItem(
            FtpListItem item)
        {
            Name = item.Name;

            // A listing entry with no date carries DateTime.MinValue, and DateCreated() is used in
            // its place.
            if (item.Modified == DateTime.MinValue)
                SetDateModified(DateCreated());
            else
                SetDateModified(item.Modified);
            Size = item.Size;
            Id = item.FullName;
        }

        public override OperationResult Rename(
            string name)
        {
            if (parentFolder == null)
                return false;
            try
            {
                var full_name = Id;
                // Only the last path segment is replaced: Id "/pub/a.txt" renamed to "b.txt" gives
                // "/pub/b.txt". An Id with no "/" makes Substring throw, which comes back as an
                // OperationError.
                full_name = full_name.Substring(0, full_name.LastIndexOf("/")) + "/" + name;


                ((FtpProvider)GetTree()).GetClient().Rename(Id, full_name);

                Name = name;
                Id = full_name;


                return true;
            }
            catch (Exception exc)
            {
                return new OperationError(exc.Message);
            }
        }

        public override bool SetRemoteFileTime(
            DateTime creationTime, DateTime lastWriteTime)
        {
            // MFMT is sent only when the server advertises it, and the time goes out in UTC. Only
            // lastWriteTime is sent, and any exception is swallowed and reported as false.
            if (((FtpProvider)GetTree()).GetClient()
                .HasFeature(FtpCapability.MFMT))
                try
                {
                    var reply = ((FtpProvider)GetTree()).GetClient()
                        .Execute(string.Format("MFMT {0} {1}", lastWriteTime.ToUniversalTime().ToString("yyyMMddHHmmss"), Id));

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
                ((FtpProvider)GetTree()).GetClient().DeleteFile(Id);
                // The parent's list changes only after the server delete succeeds; a null list is
                // left alone.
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
            if (dir == GetParentFolder())
                return false;
            try
            {
                // Example: dir.Id "/in" and Name "a.txt" give "/in/a.txt". If the server rename
                // throws, Id and both folder lists stay as they were.
                var full_name = dir.Id + "/" + Name;
                ((FtpProvider)GetTree()).GetClient().Rename(Id, full_name);

                Id = full_name;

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

        public override OperationResult Copy(
            FolderEntry dir)
        {
            return false;
        }

        public override TransferBase CreateDownload(
            ref string err)
        {
            return new FtpDownloadTask(this);
        }

        public override byte[] ReadSync()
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
            SetParentId(GetParentFolder().Id);
            // One separator is put between, whether or not the parent Id ends with "/".
            Id = GetParentFolder().Id.TrimEnd('/') + "/" + Name;
        }
    }
}
