/*
 * Stands for one open of a cached file and forwards size, times, reads, writes, truncation,
 * flushing, length changes and deletion to that cached file. Release and ReleaseOnCleanup make the
 * same call, passing the handle itself, so the cached file can tell which open is ending.
 */
using System;
using DokanNet;

namespace DokanBridge
{
	internal class OpenFileHandle
	{
		public OpenFileHandle(CloudFileCache.CachedFile cachedFile)
		{
			this.cachedFile = cachedFile;
		}

		/// <summary>
		/// Gives callers the cached file behind this open, the same object every forwarded call
		/// uses.
		/// </summary>
		public CloudFileCache.CachedFile Entry
		{
			get
			{
				return this.cachedFile;
			}
		}

		public long GetSize()
		{
			return this.cachedFile.Size;
		}

		public DateTime GetCreationTime()
		{
			return this.cachedFile.GetCreationTime();
		}

		public DateTime GetLastWriteTime()
		{
			return this.cachedFile.GetModifiedTime();
		}

		public void CreateHandle()
		{
			this.cachedFile.CreateHandle();
		}

		public bool ReadFile(byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
		{
			return this.cachedFile.ReadFile(buffer, out bytesRead, offset, info);
		}

		public bool WriteFile(byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
		{
			return this.cachedFile.WriteFile(buffer, out bytesWritten, offset, info);
		}

		public bool Release(IDokanFileInfo info)
		{
			// Passing this handle lets the cached file match the release to the open that created
			// it rather than to the file as a whole.
			return this.cachedFile.ReleaseHandle(info, this);
		}

		public bool ReleaseOnCleanup(IDokanFileInfo info)
		{
			return this.cachedFile.ReleaseHandle(info, this);
		}

		internal void Truncate()
		{
			this.cachedFile.Truncate();
		}

		internal void Flush()
		{
			this.cachedFile.Flush();
		}

		internal bool SetEndOfFile(long size, IDokanFileInfo info)
		{
			return this.cachedFile.SetFileLength(size, info);
		}

		internal bool DeleteFile(IDokanFileInfo info)
		{
			// Delete runs on the cached file before Release, so it happens whatever Release
			// returns.
			this.cachedFile.Delete();
			return this.Release(info);
		}

		private CloudFileCache.CachedFile cachedFile;
	}
}
