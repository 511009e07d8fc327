using System;
using System.ComponentModel;
using System.IO;
using Downloads;
using Ssh.Handlers;

namespace Transfers
{
    /// <summary>
    /// Base for uploads and downloads. Start begins the transfer from an offset and Cancel stops it;
    /// subclasses write the data in chunks and raise Completed.
    /// </summary>
    public abstract class TransferBase
    {
        /// <summary>
        /// Stream of the transferred data
        /// </summary>
        protected Stream targetStream;

        /// <summary>
        /// Total file size
        /// </summary>
        protected long totalSize;

        /// <summary>
        /// Name of the transferred file
        /// </summary>
        protected string fileName;

        /// <summary>
        /// Offset in the file where the transfer starts
        /// </summary>
        protected long startPosition;

        /// <summary>
        /// Event handler «AsyncCompleted» will be raised when the transfer has finished.
        /// </summary>
        public event AsyncCompletedEventHandler Completed;

        /// <summary>
        /// Progress of the transferred data
        /// </summary>
        public event ProgressHandler ProgressChanged;

        /// <summary>
        /// Interface method that must be implemented to define how to start the transfer
        /// </summary>
        /// <param name="target">Stream the data is written to</param>
        /// <param name="offset">Position in the file where the transfer starts</param>
        /// <returns>Returns true if stream to the cloud was opened correctly, false otherwise</returns>
        public abstract bool Start(Stream target, long offset);

        /// <summary>
        /// Interface method that must be implemented to define how to cancel the transfer
        /// </summary>
        public abstract void Cancel();

        /// <summary>
        /// Raises the «Completed» event.
        /// </summary>
        /// <param name="e">A «AsyncCompletedEventArgs» that contains the event data.</param>
        protected virtual void RaiseCompleted(AsyncCompletedEventArgs e)
        {
            // With no subscribers the event is not raised and no exception is thrown.
            if (Completed != null)
                Completed(this, e);
        }

        /// <summary>
        /// Raises the «ProgressChanged» event.
        /// </summary>
        /// <param name="e">A «DownloadProgressEventArgs» that contains the event data.</param>
        protected virtual void RaiseProgress(object sender, DownloadProgressEventArgs e)
        {
            // The sender argument is ignored, so subscribers always receive the transfer as the
            // sender. This lets an inner transfer's progress be forwarded as this one's.
            if (ProgressChanged != null)
                ProgressChanged(this, e);
        }

        /// <summary>
        /// Reports the progress in percent
        /// </summary>
        /// <param name="percent">Progress in percent</param>
        protected virtual void ReportPercent(int percent)
        {
            // The percentage goes to the shared application-wide reporter and not to
            // ProgressChanged, so subscribers to this instance do not see it.
            ProgressReporter.GetInstance().SetProgress(percent);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected TransferBase()
        {
        }
    }
}
