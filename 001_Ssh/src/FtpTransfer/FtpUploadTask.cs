/*
 * Uploads a source stream to a file in an FTP folder as a chain of asynchronous 40960-byte writes.
 * StartUpload opens the remote write stream and issues the first write. Each write completion ends
 * that write, reports progress, reads the next chunk and starts the next write. When the source is
 * exhausted, FinishUpload closes both streams and, if the server supports it, sets the remote
 * modification time. Each pending write is watched for 160 seconds, and a timeout closes the
 * target stream. Cancel only sets a flag, which is acted on at the next write completion by
 * deleting the remote file. Errors end in OnError, which closes the streams and raises completion
 * with the error.
 */
using System;
using System.IO;
using App.FtpPlugin;
using Transfers;
using FluentFTP;
using System.Threading;
using Downloads;
using Folders;
using System.ComponentModel;
namespace FtpTransfer
{
    public class FtpUploadTask : UploadOperation
    {
        protected System.IO.Stream targetStream;

        protected string fileName;

        protected long contentSize;

        /// <summary>
        /// The buffer is reused for every chunk after the first. The next chunk is read only after
        /// EndWrite for the previous one.
        /// </summary>
        protected byte[] buffer;

        /// <summary>
        /// This is the length of the chunk whose write is pending. It is added to both counters
        /// once that write completes.
        /// </summary>
        protected int bytesRead;

        protected long totalBytesTransferred;

        protected long sessionBytesTransferred;

        protected bool cancelled;

        private FolderEntry folder;

        public FtpUploadTask(FolderEntry folder, System.IO.Stream source, string name, long size, System.DateTime created, System.DateTime modified) : 
                base(source, name, size, created, modified, "")
        {
            this.folder = folder;
        }

        protected override bool StartUpload()
        {
            try
            {
                // The remote path is folder.Id + "/" + targetName. If the tree is not an
                // FtpProvider, the as cast yields null, and the exception is handled by the catch
                // below.
                this.targetStream = (this.folder.GetTree() as FtpProvider).GetClient().OpenWrite(this.folder.Id + "/" + this.targetName);
                // ReadNextChunk throws if the task is already cancelled. Control then reaches the
                // catch, which deletes the file just opened.
                this.ReadNextChunk();
                return true;
            }
            catch
            {
                // A failure to open the remote file or to read and start writing the first chunk
                // is reported only as false, once the streams are closed and a remote file already
                // opened is removed. No completion event is raised.
                try
                {
                    this.sourceStream.Close();
                    if (this.targetStream != null)
                    {
                        this.targetStream.Close();
                        this.targetStream = null;
                        (this.folder.GetTree() as FtpProvider).GetClient().DeleteFile(this.folder.Id + "/" + this.targetName);
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        protected override void OnCompleted(AsyncCompletedEventArgs e)
        {
            base.OnCompleted(e);
        }

        protected override void OnProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            base.OnProgressChanged(sender, e);
        }

        protected void ReadNextChunk()
        {
            if (this.cancelled)
            {
                throw new System.Exception("Cancelled");
            }
            // Chunks are 40960 bytes here and in ReadChunk, so changing the size means changing it
            // in both places.
            this.buffer = new byte[40960];
            // An empty source still issues a zero-byte write. Its completion reads 0 again, and
            // the upload goes straight to FinishUpload.
            this.bytesRead = this.sourceStream.Read(this.buffer, 0, 40960);
            // The pending write's wait handle is watched once for 160000 ms. If it has not
            // signalled by then, OnWriteTimeout closes targetStream, which is passed as state.
            ThreadPool.RegisterWaitForSingleObject(this.targetStream.BeginWrite(this.buffer, 0, this.bytesRead, new AsyncCallback(this.OnWriteCompleted), null).AsyncWaitHandle, new WaitOrTimerCallback(FtpUploadTask.OnWriteTimeout), this.targetStream, 160000, true);
        }

        protected virtual int ReadChunk()
        {
            return this.sourceStream.Read(this.buffer, 0, 40960);
        }

        private void OnWriteCompleted(System.IAsyncResult result)
        {
            try
            {
                // On cancellation the completed write is not ended. The remote file is deleted and
                // completion reports Cancelled.
                if (this.cancelled)
                {
                    this.AbortAndDelete();
                }
                else
                {
                    this.targetStream.EndWrite(result);
                    this.totalBytesTransferred += this.bytesRead;
                    this.sessionBytesTransferred += this.bytesRead;
                    this.AddTransferredBytes(this.bytesRead);
                    this.OnProgressChanged(this, new DownloadProgressEventArgs(this.totalBytesTransferred, this.totalSize, this.sessionBytesTransferred));
                    // The previous write has been ended, so its bytes in the shared buffer may be
                    // overwritten.
                    int count = this.ReadChunk();
                    if (count > 0)
                    {
                        this.bytesRead = count;
                        ThreadPool.RegisterWaitForSingleObject(this.targetStream.BeginWrite(this.buffer, 0, count, new AsyncCallback(this.OnWriteCompleted), null).AsyncWaitHandle, new WaitOrTimerCallback(FtpUploadTask.OnWriteTimeout), this.targetStream, 160000, true);
                    }
                    else
                    {
                        // Checking the flag again means a Cancel that arrives during ReadChunk
                        // deletes the file instead of finishing the upload.
                        if (!this.cancelled)
                        {
                            this.FinishUpload();
                        }
                        else
                        {
                            this.AbortAndDelete();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from ending the write, the progress handlers, reading or starting
                // the next write is reported through OnError.
                this.OnError(ex);
            }
        }

        protected virtual void FinishUpload()
        {
            try
            {
                // targetStream is cleared after closing, so a later OnError or AbortAndDelete
                // neither closes it again nor deletes the uploaded file.
                this.targetStream.Close();
                this.sourceStream.Close();
                this.targetStream = null;
                // MFMT is sent, with the modified time in UTC, only if the server advertises
                // support for it. A failure of MFMT is ignored, and the upload still completes.
                if (((FtpProvider)(this.folder.GetTree())).GetClient().HasFeature(FtpCapability.MFMT))
                {
                    try
                    {
                        ((FtpProvider)(this.folder.GetTree())).GetClient().Execute(string.Format("MFMT {0} {1}", new object[]
                        {
                            this.modifiedTime.ToUniversalTime().ToString("yyyMMddHHmmss"),
                            this.folder.Id + "/" + this.targetName
                        }));
                    }
                    catch
                    {
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.OnError(ex);
                return;
            }
            // This is reached only if closing succeeded. Completion carries no error and Cancelled
            // is false.
            this.OnCompleted(new AsyncCompletedEventArgs(null, false, this));
        }

        /// <summary>
        /// Runs on a thread-pool thread when the registered wait ends. It acts only on a timeout,
        /// and any exception from Close is ignored.
        /// </summary>
        private static void OnWriteTimeout(object state, bool timedOut)
        {
            if (timedOut && state is System.IO.Stream)
            {
                try
                {
                    ((System.IO.Stream)state).Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Closes whichever streams remain, raises completion with the current cancelled flag, and
        /// then clears the flag.
        /// </summary>
        protected virtual void OnError(System.Exception error)
        {
            try
            {
                if (this.targetStream != null)
                {
                    this.targetStream.Close();
                    this.targetStream = null;
                }
                if (this.sourceStream != null)
                {
                    this.sourceStream.Close();
                }
            }
            catch
            {
            }
            this.OnCompleted(new AsyncCompletedEventArgs(error, this.cancelled, this));
            this.cancelled = false;
        }

        /// <summary>
        /// The remote file is deleted only while targetStream is still open.
        /// </summary>
        private void AbortAndDelete()
        {
            try
            {
                if (this.targetStream != null)
                {
                    // Setting the flag here makes the completion below report Cancelled.
                    this.cancelled = true;
                    this.targetStream.Close();
                    this.targetStream = null;
                    (this.folder.GetTree() as FtpProvider).GetClient().DeleteFile(this.folder.Id + "/" + this.targetName);
                }
                this.sourceStream.Close();
            }
            catch (System.Exception ex)
            {
                // Fatal exceptions are rethrown. Any other failure in closing or deleting is
                // ignored, and completion is still raised.
                if (ex is System.OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
                {
                    throw;
                }
            }
            this.OnCompleted(new AsyncCompletedEventArgs(null, this.cancelled, this));
        }

        /// <summary>
        /// Cancel only sets the flag. Nothing else happens until the pending write completes or
        /// ReadNextChunk next runs.
        /// </summary>
        public override void Cancel()
        {
            this.cancelled = true;
        }
    }
}
