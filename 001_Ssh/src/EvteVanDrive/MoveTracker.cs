using System.Collections.Generic;

namespace EvteVanDrive
{
    /// <summary>
    /// Records the moves and deletions of cache folders that this program makes on disk, so they
    /// can be told apart from outside changes. A batch keeps its records until its outermost
    /// EndBatch.
    /// </summary>
    internal class MoveTracker
    {
        private readonly List<KeyValuePair<string, string>> moves = new List<KeyValuePair<string, string>>();
        private readonly List<string> deletions = new List<string>();
        private int batchDepth;

        public void BeginBatch()
        {
            lock (this)
            {
                batchDepth++;
            }
        }

        public void EndBatch()
        {
            lock (this)
            {
                if (batchDepth > 0 && --batchDepth == 0)
                {
                    moves.Clear();
                    deletions.Clear();
                }
            }
        }

        public void RegisterMove(string from, string to)
        {
            lock (this)
            {
                moves.Add(new KeyValuePair<string, string>(from, to));
            }
        }

        public void RegisterDeletion(CacheFolder folder)
        {
            lock (this)
            {
                deletions.Add(folder.GetLocalPath());
            }
        }
    }
}
