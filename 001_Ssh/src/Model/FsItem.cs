using System.Collections.Generic;
using CloudStorage;
using Folders;

namespace Model
{
    /// <summary>
    /// Represents a file/folder abstract class
    /// </summary>
    public abstract class FsItem : IStorageNode
    {
        #region attributes
        /// <summary>
        /// Who is parent
        /// </summary>
        protected FolderEntry parentFolder;

        /// <summary>
        /// The Id of the parent folder
        /// </summary>
        private string _parentId;

        /// <summary>
        /// The file/folder Id
        /// </summary>
        private string _id;

        /// <summary>
        /// The storage the file/folder belongs to
        /// </summary>
        private CloudProvider _tree;

        /// <summary>
        /// A free-form label; nothing here reads it.
        /// </summary>
        private string _label;
        #endregion attributes

        #region properties
        /// <summary>
        /// Gets the Id of the parent folder
        /// </summary>
        public string GetParentId() {
            return _parentId;
        }

        /// <summary>
        /// Sets the Id of the parent folder
        /// </summary>
        protected void SetParentId(string path) {
            _parentId = path;
        }

        /// <summary>
        /// Gets the file/folder Id
        /// </summary>
        public string Id
        {
            get
            {
                return _id;
            }
            protected set
            {
                _id = value;
            }
        }

        /// <summary>
        /// The file/folder Parent
        /// </summary>
        public FolderEntry GetParentFolder() {
            return parentFolder;
        }

        public CloudProvider GetTree() {
            return _tree;
        }

        protected void SetTree(CloudProvider tree) {
            _tree = tree;
        }

        /// <summary>
        /// Gets the label of the file/folder
        /// </summary>
        public string GetLabel()
        {
            return _label;
        }

        /// <summary>
        /// Sets the label of the file/folder
        /// </summary>
        public void SetLabel(string label)
        {
            _label = label;
        }
        #endregion properties

        #region methods
        #region abstract methods
        /// <summary>
        /// Renames the file/folder
        /// </summary>
        /// <param name="name">The new name</param>
        public abstract OperationResult Rename(string name);

        public abstract OperationResult Delete();

        public abstract OperationResult MoveInto(FolderEntry target);

        public abstract OperationResult Copy(FolderEntry target);

        public abstract void Flush();

        public abstract string GetFullPath();
        #endregion abstract methods

        /// <summary>
        /// Display path of the file/folder: the parent's path, a slash and the name
        /// </summary>
        public virtual string FullPath
        {
            get { return parentFolder != null ? parentFolder.FullPath + "/" + Name : Name; }
        }

        #region methods

        /// <returns>The file/folder data</returns>
        public virtual Dictionary<string, object> JsonData()
        {
            // Null by default; subclasses that serialize their data override this.
            return null;
        }

        /// <returns>The file/folder kind</returns>
        public virtual ItemKind GetItemKind()
        {
            // Returns the enum's zero value unless a subclass overrides it.
            return default(ItemKind);
        }

        /// <summary>
        /// Does nothing by default, so the kind stays at the value GetItemKind reports.
        /// </summary>
        protected virtual void SetItemKind(ItemKind kind)
        {
        }

        public virtual string GetComment()
        {
            // No comment by default; SetComment does nothing here, so only subclasses can store
            // one.
            return null;
        }

        protected virtual void SetComment(string comment)
        {
        }

        /// <summary>
        /// Updates the content with another file/folder one
        /// /!\ same file/folder (name + path)
        /// </summary>
        /// <param name="file">The file/folder we are updating with</param>
        public virtual void Update(FsItem file)
        {
            // The Id is taken from the other item, so an entry kept by a merge takes on the
            // server's current identity.
            Id = file.Id;
            // The parent reference is copied as well, so the kept entry points at the parent the
            // other item was built with.
            parentFolder = file.GetParentFolder();
            SetParentId(file.GetParentId());
            // Size, DateCreated and the date setters come from IStorageNode and not from this
            // class.
            Size = file.Size;
            SetDateCreated(file.DateCreated());
            SetDateModified(file.DateModified());
        }
        #endregion methods
        #endregion methods
    }
}
