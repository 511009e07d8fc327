using System;
using System.Collections.Generic;
using System.IO;
using Files;
using Folders;
using Model;
using Transfers;

namespace FolderKinds
{
    /// <summary>
    /// A folder that holds several provider roots side by side. Its listing is those roots; it
    /// refuses new files and folders, and it cannot be moved, renamed or deleted.
    /// </summary>
    internal class ReadOnlyFolderKind : FolderEntry
    {
        public ReadOnlyFolderKind(List<FolderEntry> roots)
        {
            SetTree(roots[0].GetTree());
            Name = "";
            SetChildren(new List<FolderEntry>(roots));
            SetFiles(new List<FileEntry>());
            SetLastModified(DateTime.Now);
        }

        public override bool LoadListing()
        {
            // The roots are the whole listing, so a reload only marks it current.
            SetStale(false);
            SetLastModified(DateTime.Now);
            return true;
        }

        public override OperationResult GetOrCreateChild(string name)
        {
            return false;
        }

        public override UploadOperation AddFile(Stream stream, string name, long size, DateTime dateCreated,
            DateTime dateModified, string md5 = "")
        {
            return null;
        }

        public override OperationResult Rename(string name)
        {
            return false;
        }

        public override OperationResult Delete()
        {
            return false;
        }

        public override OperationResult MoveInto(FolderEntry target)
        {
            return false;
        }

        public override void Flush()
        {
        }

        public override string GetFullPath()
        {
            return "";
        }
    }
}
