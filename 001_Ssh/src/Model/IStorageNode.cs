/*
 * A base for remote file and folder entries. Only derived types can set Name and Size, and the two
 * dates follow the same pattern: public getter methods with protected setters.
 */
using System;

namespace Model
{
    /// <summary>
    /// Name, size and dates of a remote file or folder.
    /// </summary>
    public abstract class IStorageNode
    {
        /// <summary>
        /// Holds DateTime.MinValue until a derived type calls SetDateCreated. The same holds for
        /// the modified date.
        /// </summary>
        private DateTime _dateCreated;

        private DateTime _dateModified;

        public string Name { get; protected set; }

        public long Size { get; protected set; }

        public DateTime DateCreated()
        {
            return _dateCreated;
        }

        protected void SetDateCreated(DateTime date)
        {
            _dateCreated = date;
        }

        public DateTime DateModified()
        {
            return _dateModified;
        }

        protected void SetDateModified(DateTime date)
        {
            _dateModified = date;
        }
    }
}
