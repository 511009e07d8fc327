/*
 * Downloads one remote file into a caller's stream, optionally resuming at an offset, as a chain
 * of asynchronous steps. Start opens the remote stream on a task, and OnOpenRead prepares the
 * target and issues the first read. Each completed read lands in OnRead, which writes the chunk
 * and issues the next read until a zero-byte read ends the transfer. Cancel only sets a flag that
 * OnRead checks, and success, failure and cancellation each end in a completed event.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Downloads;
using FluentFTP;

namespace FtpTransfer
{
    internal class FtpDownloadTask : Transfers.TransferBase
    {
        protected Stream remoteStream;
        protected byte[] buffer;
        protected long position;
        protected long bytesRead = 0;
        protected bool cancelRequested = false;
        protected long totalSize = 0;
        private readonly Files.FileEntry file;

        public FtpDownloadTask(Files.FileEntry file)
        {
            this.file = file;
        }

        public override bool Start(Stream dataStream, long position)
        {
            try
            {
                startPosition = position;
                targetStream = dataStream;
                // The client is passed as the open's async state so OnOpenRead can check it.
                var client = (file.GetTree() as App.FtpPlugin.FtpProvider).GetClient();
                // Start returns true once the open is scheduled; a failed open is reported later
                // through RaiseFailed, not through this return value.
                System.Threading.Tasks.Task.Factory.StartNew(state => ((FtpClient)state).OpenRead(file.Id, position), client)
                    .ContinueWith(open => OnOpenRead(open));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void OnOpenRead(IAsyncResult result)
        {
            var client = result.AsyncState as FtpClient;
            try
            {
                if (client == null)
                    throw new InvalidOperationException("The FtpControlConnection object is null!");

                // GetResult rethrows a failed open's own exception rather than an
                // AggregateException, so RaiseFailed gets the underlying error.
                remoteStream = ((System.Threading.Tasks.Task<Stream>)result).GetAwaiter().GetResult();

                buffer = new byte[4096];
                position = 0;
                bytesRead = 0;
                cancelRequested = false;

                // position tracks the absolute file offset and bytesRead only this session:
                // resuming at 1000, one 4096-byte read makes them 5096 and 4096.
                position += startPosition;

                try
                {
                    // A stream that cannot report its length throws or gives 0, and the listed
                    // file size is used instead.
                    totalSize = remoteStream.Length;
                }
                catch
                {
                    totalSize = 0;
                }

                if (totalSize == 0)
                    totalSize = file.Size;

                // The target is positioned at the resume offset and cut there, so older bytes past
                // it are dropped: a 1500-byte target resumed at 1000 is truncated to 1000.
                if (startPosition > 0)
                    targetStream.Seek(startPosition, SeekOrigin.Begin);
                if (targetStream.Length > startPosition)
                    targetStream.SetLength(startPosition);

                // The wait fires once, when the read completes or after 160000 ms; only the
                // timeout case closes the remote stream, in OnReadTimeout. Each read takes at most
                // 4096 bytes, the buffer size.
                ThreadPool.RegisterWaitForSingleObject(
                    remoteStream.BeginRead(buffer,
                            0,
                            buffer.Length,
                            OnRead,
                            null)
                        .AsyncWaitHandle,
                    OnReadTimeout,
                    remoteStream,
                    160000,
                    true);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.ToString());
                RaiseFailed(exc);
            }
        }

        private void OnRead(IAsyncResult result)
        {
            try
            {
                // A Cancel call takes effect only here, between chunks.
                if (cancelRequested)
                {
                    // The read that just finished is neither ended nor written, and Abort raises
                    // completion with the cancelled flag set.
                    Abort();
                    return;
                }

                var bytes = remoteStream.EndRead(result);
                position += bytes;
                bytesRead += bytes;

                RaiseProgress(this,
                    new DownloadProgressEventArgs(position, totalSize, bytesRead));

                targetStream.Write(buffer, 0, bytes);

                ReportPercent(bytes);
                // A zero-byte read marks the end of the remote stream: it is closed, and
                // completion is raised with no error and no cancel.
                if (bytes > 0)
                    ThreadPool.RegisterWaitForSingleObject(
                        remoteStream.BeginRead(buffer,
                                0,
                                buffer.Length,
                                OnRead,
                                null)
                            .AsyncWaitHandle,
                        OnReadTimeout,
                        remoteStream,
                        160000,
                        true);
                else
                {
                    remoteStream.Close();
                    remoteStream = null;
                    RaiseCompleted();
                }
            }
            catch (Exception exc)
            {
                RaiseFailed(exc);
            }
        }

        protected void RaiseCompleted()
        {
            RaiseCompleted(new AsyncCompletedEventArgs(null, false, this));
        }

        private static void OnReadTimeout(object state, bool timedOut)
        {
            if (timedOut)
            {
                var stream = state as Stream;
                if (stream != null)
                    try
                    {
                        stream.Close();
                    }
                    catch
                    {
                    }
            }
        }

        protected void RaiseFailed(Exception exc)
        {
            try
            {
                if (remoteStream != null)
                {
                    remoteStream.Close();
                    remoteStream = null;
                }
            }
            catch
            {
            }

            // The cancelled flag reported is whatever Cancel left set, and it is cleared
            // afterwards.
            RaiseCompleted(new AsyncCompletedEventArgs(exc, cancelRequested, this));
            cancelRequested = false;
        }

        public override void Cancel()
        {
            cancelRequested = true;
        }

        private void Abort()
        {
            try
            {
                if (remoteStream != null)
                {
                    cancelRequested = true;
                    remoteStream.Close();
                    remoteStream = null;
                }
            }
            catch (Exception exc)
            {
                // Other errors from closing the stream are swallowed, and completion is still
                // raised.
                if (exc is OutOfMemoryException || exc is StackOverflowException ||
                    exc is ThreadAbortException) throw;
            }

            RaiseCompleted(new AsyncCompletedEventArgs(null, cancelRequested, this));
        }
    }
}
