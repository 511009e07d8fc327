/*
 * Runs one HTTP GET for a file. Start builds the request and queues Download on the thread pool,
 * then returns without waiting. Download writes the response into the target stream at the right
 * offset, raises progress after each block and raises Completed once at the end, carrying any
 * exception and the cancel flag. Cancel may be called from another thread: it sets the flag and
 * aborts the request.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using Downloads;
using Files;
using Transfers;

namespace WebDavPlugin
{
    /// <summary>
    /// Downloads one file with a GET from the given offset into the target stream on a pool
    /// thread. Progress is raised after each written block, then Completed once.
    /// </summary>
    internal class WebDavDownload : TransferBase
    {
        private readonly FileEntry file;
        private readonly WebDavProviderBase provider;
        private HttpWebRequest request;
        /// <summary>
        /// Written by Cancel on the caller's thread and read by the pool thread's loop; volatile
        /// makes the loop see the change without a lock.
        /// </summary>
        private volatile bool cancelRequested;

        public WebDavDownload(FileEntry file, WebDavProviderBase provider)
        {
            this.file = file;
            this.provider = provider;
        }

        public override bool Start(Stream target, long position)
        {
            try
            {
                // The stream and offset are stored before the work item is queued, so Download
                // always sees them.
                targetStream = target;
                startPosition = position;
                request = (HttpWebRequest)WebRequest.Create(file.GetPath());
                request.Credentials = provider.GetCredential();
                request.PreAuthenticate = true;
                request.Method = "GET";
                if (position > 0)
                    request.AddRange(position);
                ThreadPool.QueueUserWorkItem(delegate { Download(); });
                return true;
            }
            catch
            {
                // Any failure while building the request returns false; Download is not queued
                // then, so Completed is not raised.
                return false;
            }
        }

        private void Download()
        {
            Exception error = null;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream remote = response.GetResponseStream())
                {
                    // A server that ignores the range sends the whole file, which is then written
                    // from the start.
                    long position = response.StatusCode == HttpStatusCode.PartialContent ? startPosition : 0;
                    // A 206 response's ContentLength counts only the bytes still to come. For
                    // example, a resume from 1000 with 500 bytes remaining gives a total of 1500.
                    // A length of -1, meaning unknown, falls back to file.Size.
                    long total = response.ContentLength >= 0 ? position + response.ContentLength : file.Size;
                    targetStream.Seek(position, SeekOrigin.Begin);
                    // Cuts off bytes past the write position that an earlier attempt left behind,
                    // so a shorter result leaves no stale tail.
                    if (targetStream.Length > position)
                        targetStream.SetLength(position);
                    long done = 0;
                    byte[] buffer = new byte[65536];
                    int read;
                    // The flag is checked before each read, so a cancel stops the copy at the next
                    // 64 KiB boundary at the latest.
                    while (!cancelRequested && (read = remote.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        targetStream.Write(buffer, 0, read);
                        position += read;
                        done += read;
                        // position is the absolute offset in the file, done counts only the bytes
                        // written in this attempt.
                        RaiseProgress(this, new DownloadProgressEventArgs(position, total, done));
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // Reached on success, on error and on cancel alike, so listeners always get exactly
            // one Completed per started download.
            RaiseCompleted(new AsyncCompletedEventArgs(error, cancelRequested, this));
        }

        public override void Cancel()
        {
            cancelRequested = true;
            try
            {
                // Aborting makes a pending GetResponse or Read on the pool thread throw; Download
                // then reports that exception. A Cancel made before Start finds request null, and
                // the empty catch swallows that exception.
                request.Abort();
            }
            catch
            {
            }
        }
    }
}
