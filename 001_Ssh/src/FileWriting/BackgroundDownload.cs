/*
 * Downloads a file entry into a local file. The constructor creates the file, wraps it in a
 * synchronized stream and subscribes to the transfer that the entry creates. Start writes from
 * offset zero; progress events refresh BytesWritten before forwarding, and completion closes the
 * stream, sets the flags and raises Completed.
 */
using System.ComponentModel;
using System.IO;

namespace FileWriting
{
	internal class BackgroundDownload
	{
		internal BackgroundDownload(string path, Files.FileEntry entry)
		{
			this.filePath = path;
			this.HasError = false;
			this.IsRunning = false;
			this.IsCompleted = false;
			// FileMode.Create overwrites an existing file, and FileShare.ReadWrite lets other
			// handles open it while the download is writing.
			this.stream = Stream.Synchronized(new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite));
			string resolvedPath = path;
			// CreateDownload gets a copy of the path, so any change it makes through ref never reaches
			// filePath.
			this.transfer = entry.CreateDownload(ref resolvedPath);
			this.transfer.Completed += this.OnTransferCompleted;
			this.transfer.ProgressChanged += this.OnTransferProgress;
		}

		public event AsyncCompletedEventHandler Completed;

		public event Ssh.Handlers.ProgressHandler ProgressChanged;

		private void OnTransferProgress(object sender, Downloads.DownloadProgressEventArgs e)
		{
			this.stream.Flush();
			// After the flush, the position equals the bytes written so far, because Start always
			// begins writing at offset 0.
			this.BytesWritten = this.stream.Position;
			if (this.ProgressChanged != null)
			{
				this.ProgressChanged(sender, e);
			}
		}

		private void OnTransferCompleted(object sender, AsyncCompletedEventArgs e)
		{
			try
			{
				// An IOException while closing counts as an error, but the flags are still set and
				// Completed is still raised.
				this.stream?.Close();
				this.stream = null;
				if (e.Error != null)
				{
					this.HasError = true;
				}
			}
			catch (IOException)
			{
				this.HasError = true;
			}
			this.IsRunning = false;
			this.IsCompleted = true;
			if (this.Completed != null)
			{
				this.Completed(this, e);
			}
		}

		public bool HasError { get; private set; }

		public bool IsRunning { get; private set; }

		public bool IsCompleted { get; private set; }

		public long BytesWritten { get; private set; }

		internal bool Start()
		{
			this.IsRunning = true;
			return this.transfer.Start(this.stream, 0L);
		}

		internal void Stop()
		{
			// Stop has no effect before Start or after completion, since completion sets IsRunning
			// back to false.
			if (this.IsRunning)
			{
				if (this.transfer != null)
				{
					this.transfer.Cancel();
				}
				this.stream?.Close();
				this.stream = null;
			}
		}

		private Transfers.TransferBase transfer;

		private string filePath;

		private Stream stream;
	}
}
