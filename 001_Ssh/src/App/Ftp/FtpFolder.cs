/*
 * Presents one FTP server directory as a folder node in the app's folder tree and performs folder
 * operations through the provider's shared FluentFTP client. Nodes are built either from a bare
 * path, which can list at once, or from a listing entry under a parent. LoadListing fills children
 * from the server. Rename and MoveInto change the server first, then rewrite the Ids of the whole
 * subtree through RebuildPaths. Listing and AddFile lock on the node itself, so they do not run at
 * the same time on one folder.
 */
using System;
using System.Collections.Generic;
using App.FtpPlugin;
using FtpTransfer;
using Files;
using Folders;
using FluentFTP;
using FtpListing;
using Logging2;
using Model;
using Transfers;

namespace App.Ftp
{
	/// <summary>
	/// Folder node backed by an FTP directory. Id holds the server path; FullPath rebuilds the
	/// parent on demand from the parent Id.
	/// </summary>
	class FtpFolder : FolderEntry
	{
		private string extraInfo;
		private System.Collections.Generic.List<FileEntry> cachedFiles;
		private System.Collections.Generic.Dictionary<string, object> properties;
		public FtpFolder(string id, string info, FtpProvider plugin)
		{
			parentFolder = null;
			SetTree(plugin);
			Id = id;
			extraInfo = info;
			// The root node gets fixed metadata, and the parent Id is cleared so FullPath stops
			// climbing there.
			if (Id == "/")
			{
				SetParentId(null);
				Size = 0L;
				SetDateCreated(System.DateTime.Now);
				SetDateModified(System.DateTime.Now);
				Name = "ROOT";
			}
		}
		/// <summary>
		/// This overload lists the directory at once, so it makes a network call. Failures are
		/// logged and swallowed by LoadListing.
		/// </summary>
		public FtpFolder(string id, FtpProvider plugin)
		{
			parentFolder = null;
			SetTree(plugin);
			Id = id;
			LoadListing();
		}
		public FtpFolder(FtpListItem entry, FolderEntry parent)
		{
			parentFolder = parent;
			SetParentId(parent.Id);
			SetTree(((FtpFolder)parent).GetTree());
			ApplyListing(entry);
		}
		public override string FullPath
		{
			get
			{
				if (parentFolder == null && GetParentId() != null)
				{
					// A node made from a bare path has no parent object, so the parent is rebuilt
					// with the listing constructor, which queries the server.
					parentFolder = new FtpFolder(GetParentId(), (FtpProvider)GetTree());
				}
				if (parentFolder != null)
				{
					return parentFolder.FullPath + "/" + Name;
				}
				if (!(Name != "/"))
				{
					return "";
				}
				return Name;
			}
		}
		private void ApplyListing(FtpListItem entry)
		{
			// The root gets empty metadata in place of the entry's values.
			if (Id == "/")
			{
				SetParentId(null);
				Size = 0L;
				SetDateCreated(System.DateTime.Now);
				SetDateModified(System.DateTime.Now);
				Name = "";
				return;
			}
			Name = entry.Name;
			SetDateCreated(entry.Created);
			// A modified time of DateTime.MinValue is treated as unknown, and the creation time is
			// used instead.
			if (entry.Modified == System.DateTime.MinValue)
			{
				SetDateModified(DateCreated());
			}
			else
			{
				SetDateModified(entry.Modified);
			}
			Size = entry.Size;
			// Id takes the server's full path, which later listing, rename and delete calls use.
			Id = entry.FullName;
		}
		public override bool LoadListing()
		{
			try
			{
				lock (this)
				{
					List<FileEntry> files = new List<FileEntry>();
					List<FolderEntry> folders = new List<FolderEntry>();
					foreach (FtpListItem current in ((FtpProvider)GetTree()).GetClient().GetListing(Id, FtpListOption.AllFiles))
					{
						if (current.Type == FtpFileSystemObjectType.Directory)
						{
							// Skips the entry that names this folder itself. For a child whose
							// FullPath is "ROOT/a", the entry "/a" gives "ROOT/a" and is skipped.
							// On the root, whose FullPath is "ROOT", the entry "/" is skipped by
							// the second clause.
							if ("ROOT" + current.FullName != FullPath && (!(current.FullName == "/") || !(FullPath == "ROOT")))
							{
								FtpFolder ftpFolder = new FtpFolder(current, this);
								folders.Add(ftpFolder);
							}
						}
						else
						{
							FtpFileItem fileItem = new FtpFileItem(current, this);
							files.Add(fileItem);
						}
					}
					// New lists are built fully first and then merged, so a listing that throws
					// part way leaves the existing children untouched.
					MergeFolders(folders);
					MergeFiles(files);
				}
			}
			catch
			{
				AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Error refreshing FTP folder " + (Name != null ? Name : ""));
				return false;
			}
			return true;
		}
		internal void RebuildPaths()
		{
			SetParentId(GetParentFolder().Id);
			// TrimEnd avoids a double slash under the root. A parent "/" with Name "b" gives "/b",
			// and a parent "/a" gives "/a/b".
			Id = GetParentFolder().Id.TrimEnd('/') + "/" + Name;
			// Children that were never listed are null and are skipped; the recursion updates
			// every loaded descendant.
			if (GetFiles() != null)
			{
				foreach (FileEntry current in GetFiles())
				{
					((FtpFileItem)current).RebuildId();
				}
			}
			if (GetChildren() != null)
			{
				foreach (FolderEntry child in GetChildren())
				{
					((FtpFolder)child).RebuildPaths();
				}
			}
		}
		public override OperationResult Rename(string newName)
		{
			try
			{
				// A node with no parent object, such as the root, is not renamed.
				if (parentFolder == null)
				{
					return false;
				}
				string newPath = Id;
				// Only the last segment is replaced, so "/a/old" with newName "new" becomes
				// "/a/new".
				newPath = newPath.Substring(0, newPath.LastIndexOf("/")) + "/" + newName;
				((FtpProvider)GetTree()).GetClient().Rename(Id, newPath);
				Name = newName;
				Id = newPath;
				// Refreshes the parent Id and the Ids of every loaded file and subfolder below the
				// new path.
				RebuildPaths();
				return true;
			}
			catch (System.Exception ex)
			{
				return new OperationError(ex.Message);
			}
		}
		public override OperationResult MoveInto(FolderEntry target)
		{
			if (parentFolder == null)
			{
				return false;
			}
			// Moving into the current parent is refused as a no-op.
			if (target == GetParentFolder())
			{
				return false;
			}
			try
			{
				// For target Id "/x" and Name "b", the new path is "/x/b".
				string newPath = target.Id + "/" + Name;
				((FtpProvider)GetTree()).GetClient().Rename(Id, newPath);
				Id = newPath;
				if (parentFolder != null && parentFolder.GetChildren() != null)
				{
					parentFolder.GetChildren().Remove(this);
				}
				parentFolder = target;
				SetParentId(target.Id);
				if (target.GetChildren() != null)
				{
					target.GetChildren().Add(this);
				}
				RebuildPaths();
				return true;
			}
			catch (System.Exception ex)
			{
				return new OperationError(ex.Message);
			}
		}
		public override OperationResult GetOrCreateChild(string name)
		{
			// An existing child with that name counts as success, and no server call is made.
			if (FindFolder(name) != null)
			{
				return true;
			}
			try
			{
				string path = Id + "/" + name;
				((FtpProvider)GetTree()).GetClient().CreateDirectory(path);
				// Relisting adds the new directory to this node's children.
				LoadListing();
				return true;
			}
			catch
			{
				return false;
			}
		}
		public override OperationResult Delete()
		{
			if (parentFolder == null)
			{
				return false;
			}
			try
			{
				((FtpProvider)GetTree()).GetClient().DeleteDirectory(Id);
				// The node leaves its parent's children only after the server delete has
				// succeeded.
				if (parentFolder != null && parentFolder.GetChildren() != null)
				{
					parentFolder.GetChildren().Remove(this);
				}
				return true;
			}
			catch (System.Exception ex)
			{
				return new OperationError(ex.Message);
			}
		}
		public override OperationResult Copy(FolderEntry target)
		{
			try
			{
				return false;
			}
			catch
			{
				return false;
			}
		}
		public override UploadOperation AddFile(System.IO.Stream stream, string fileName, long length, System.DateTime created, System.DateTime modified, string extra = "")
		{
			lock (this)
			{
				// Files are listed before an upload is created. If listing fails, null is returned
				// and no upload task is made.
				if (GetFiles() == null && !LoadListing())
				{
					return null;
				}
			}
			return new FtpUploadTask(this, stream, fileName, length, created, modified);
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
