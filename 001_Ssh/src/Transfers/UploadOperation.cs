using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Downloads;
using Ssh.Handlers;

namespace Transfers
{
    /// <summary>
    /// Upload of one stream into a remote folder (FolderEntry.AddFile). Subclasses do the transfer
    /// in StartUpload and end it through OnCompleted.
    /// </summary>
    public class UploadOperation
    {
        protected Stream sourceStream;

        protected string targetName;

        protected long totalSize;

        protected DateTime modifiedTime;

        private long transferredBytes;

        private bool succeeded;

        public UploadOperation(Stream source, string name, long size, DateTime created, DateTime modified, string id)
        {
            sourceStream = source;
            targetName = name;
            totalSize = size;
            modifiedTime = modified;
        }

        public event AsyncCompletedEventHandler Completed;

        public event ProgressHandler ProgressChanged;

        /// <summary>
        /// Starts the upload. False when it could not be started; then Completed is not raised.
        /// </summary>
        public bool Start()
        {
            return StartUpload();
        }

        protected virtual bool StartUpload()
        {
            return false;
        }

        public virtual void Cancel()
        {
        }

        /// <summary>
        /// True once the upload has completed without error or cancel.
        /// </summary>
        public bool Success()
        {
            return succeeded;
        }

        protected void AddTransferredBytes(long count)
        {
            Interlocked.Add(ref transferredBytes, count);
        }

        protected virtual void OnCompleted(AsyncCompletedEventArgs e)
        {
            succeeded = e.Error == null && !e.Cancelled;
            if (Completed != null)
                Completed(this, e);
        }

        protected virtual void OnProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            if (ProgressChanged != null)
                ProgressChanged(sender, e);
        }
    }
}
