using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using Downloads;
using Transfers;

namespace WebDavStreams
{
    /// <summary>
    /// Upload sent as the body of one HTTP request. PrepareUpload opens the request and its stream
    /// and calls startTask, which copies the source into it on a pool thread, reads the response
    /// and raises Completed.
    /// </summary>
    internal abstract class UploadStreamBase : UploadOperation
    {
        protected HttpWebRequest _httpRQ;

        protected Stream _apiRequestStream;

        private volatile bool cancelled;

        protected UploadStreamBase(Stream source, string name, long size, DateTime created, DateTime modified, string id)
            : base(source, name, size, created, modified, id)
        {
        }

        protected string mFileName
        {
            get { return targetName; }
        }

        protected long mFileSize
        {
            get { return totalSize; }
        }

        protected DateTime mModified
        {
            get { return modifiedTime; }
        }

        /// <summary>
        /// Opens the request and calls startTask. False when the upload could not be started.
        /// </summary>
        public abstract bool PrepareUpload();

        protected override bool StartUpload()
        {
            return PrepareUpload();
        }

        public override void Cancel()
        {
            cancelled = true;
        }

        protected void startTask()
        {
            ThreadPool.QueueUserWorkItem(delegate { CopyAndComplete(); });
        }

        private void CopyAndComplete()
        {
            long done = 0;
            try
            {
                byte[] buffer = new byte[65536];
                int read;
                while (!cancelled && (read = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    _apiRequestStream.Write(buffer, 0, read);
                    done += read;
                    AddTransferredBytes(read);
                    OnProgressChanged(this, new DownloadProgressEventArgs(done, mFileSize, done));
                }
                if (cancelled)
                {
                    _httpRQ.Abort();
                    OnCompleted(new AsyncCompletedEventArgs(null, true, this));
                    return;
                }
                _apiRequestStream.Close();
                using (HttpWebResponse response = (HttpWebResponse)_httpRQ.GetResponse())
                {
                    response.Close();
                }
                // An empty file reports its end as well.
                if (done == 0)
                    OnProgressChanged(this, new DownloadProgressEventArgs(0, 0, 0));
                OnCompleted(new AsyncCompletedEventArgs(null, false, this));
            }
            catch (Exception ex)
            {
                try
                {
                    _httpRQ.Abort();
                }
                catch
                {
                }
                OnCompleted(new AsyncCompletedEventArgs(ex, cancelled, this));
            }
        }
    }
}
