using System;
using Files;
using Folders;
using Model;
using Transfers;

namespace WebDavPlugin
{
    /// <summary>
    /// File on a WebDAV server. Id is its path under the server's base path in escaped URL form;
    /// Name is the decoded last segment.
    /// </summary>
    class WebDavFile : FileEntry
    {
        public WebDavFile(string id, FolderEntry parent, long size, DateTime created, DateTime modified)
        {
            parentFolder = parent;
            SetTree(parent.GetTree());
            Id = id;
            Name = Uri.UnescapeDataString(WebDavFolder.LastSegment(id));
            Size = size;
            SetDateCreated(created);
            SetDateModified(modified);
        }

        private WebDavProviderBase GetProvider()
        {
            return (WebDavProviderBase)GetTree();
        }

        internal void RebuildId()
        {
            Id = GetParentFolder().Id + WebDavFolder.LastSegment(Id);
        }

        public override OperationResult Rename(string name)
        {
            try
            {
                string target = parentFolder.Id + Uri.EscapeDataString(name);
                WebDavFolder.Send(GetProvider(), "MOVE", Id, target);
                Name = name;
                Id = target;
                return true;
            }
            catch (Exception ex)
            {
                return new OperationError(ex.Message);
            }
        }

        public override OperationResult MoveInto(FolderEntry dir)
        {
            // Moving into the current parent is refused, since the move would do nothing.
            if (dir == parentFolder)
                return false;
            try
            {
                string target = dir.Id + WebDavFolder.LastSegment(Id);
                WebDavFolder.Send(GetProvider(), "MOVE", Id, target);
                Id = target;
                // The entry moves from the old cached listing to the new one only after the
                // server has moved the file.
                if (parentFolder.GetFiles() != null)
                    parentFolder.GetFiles().Remove(this);
                parentFolder = dir;
                if (dir.GetFiles() != null)
                    dir.GetFiles().Add(this);
                return true;
            }
            catch (Exception ex)
            {
                return new OperationError(ex.Message);
            }
        }

        public override OperationResult Copy(FolderEntry dir)
        {
            try
            {
                WebDavFolder.Send(GetProvider(), "COPY", Id, dir.Id + WebDavFolder.LastSegment(Id));
                return true;
            }
            catch (Exception ex)
            {
                return new OperationError(ex.Message);
            }
        }

        public override OperationResult Delete()
        {
            try
            {
                WebDavFolder.Send(GetProvider(), "DELETE", Id, null);
                // The entry leaves the cached listing only after the server delete succeeds.
                if (parentFolder.GetFiles() != null)
                    parentFolder.GetFiles().Remove(this);
                return true;
            }
            catch (Exception ex)
            {
                return new OperationError(ex.Message);
            }
        }

        /// <summary>
        /// The modification time is a live property the server sets itself, so it is not changed.
        /// </summary>
        public override bool SetRemoteFileTime(DateTime creationTime, DateTime lastWriteTime)
        {
            return false;
        }

        public override byte[] ReadSync()
        {
            return null;
        }

        public override TransferBase CreateDownload(ref string path)
        {
            return new WebDavDownload(this, GetProvider());
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// The file's address on the server.
        /// </summary>
        public override string GetPath()
        {
            return GetProvider().Server + Id;
        }

        public override string GetFullPath()
        {
            return GetPath();
        }
    }
}
