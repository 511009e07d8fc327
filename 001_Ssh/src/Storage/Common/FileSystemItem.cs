/*
 * Abstract base for cached file-system entries: it gives the name, timestamps and size, and
 * declares delete, rename and move operations that each return true on success.
 */
namespace Storage.Common
{
    abstract class FileSystemItem
    {
        public abstract string Name
        {
            get;
            protected set;
        }

        public abstract System.DateTime GetCreationTime();
        public abstract System.DateTime GetModifiedTime();

        public abstract long Size
        {
            get;
        }

        abstract internal bool Delete();
        abstract internal bool Rename(string newName);
        abstract internal bool MoveTo(EvteVanDrive.CacheFolder target);
    }
}
