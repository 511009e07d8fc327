using System.ComponentModel;

namespace Downloads
{
    /// <summary>
    /// Progress of a transfer: bytes done, total bytes and bytes done since this run started.
    /// </summary>
    public class DownloadProgressEventArgs : ProgressChangedEventArgs
    {
        public DownloadProgressEventArgs(long done, long total, long doneThisRun)
            : base(total > 0 ? (int)(done * 100 / total) : 100, null)
        {
            BytesReceived = done;
            TotalBytesToReceive = total;
        }

        public long BytesReceived { get; private set; }

        public long TotalBytesToReceive { get; private set; }
    }
}
