using System.Collections.Generic;
using Model;

namespace CloudStorage
{
    /// <summary>
    /// A running search (CloudProvider.Search): the term, a cancel flag and where found items go.
    /// </summary>
    public abstract class SearchRequest
    {
        public bool Cancelled { get; set; }

        /// <summary>
        /// The text looked for in item names.
        /// </summary>
        public abstract string SearchTerm();

        /// <summary>
        /// Receives found items; an empty list with finished set ends the search.
        /// </summary>
        public abstract void RemoteFileFound(List<FsItem> items, bool finished);
    }
}
