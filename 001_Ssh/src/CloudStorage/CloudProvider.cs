using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Model;
using Files;
using Folders;
using FileTransferApp;
using Accounts;
using Providers;
using Checksums.Kinds;
using Transfers;
using ViewModels;
using Logging2;

namespace CloudStorage
{
    /// <summary>
    /// Base class for cloud storage connections
    /// </summary>
    public abstract class CloudProvider
    {
        /// <summary>
        /// Name of the cloud service
        /// </summary>
        string name;

        /// <summary>
        /// Icon of the cloud service
        /// </summary>
        System.Drawing.Image logo;

        /// <summary>
        /// Thumbnail of the cloud service
        /// </summary>
        System.Drawing.Image thumbnail;

        /// <summary>
        /// Preview image of the cloud service
        /// </summary>
        System.Drawing.Image preview;

        /// <summary>
        /// Root folders of the cloud service
        /// </summary>
        protected List<FolderEntry> rootFolders;

        /// <summary>
        /// Used storage of the cloud service in bytes
        /// </summary>
        long usedstorage;

        /// <summary>
        /// Total storage capacity of the cloud service in bytes
        /// </summary>
        long totalstorage;

        /// <summary>
        /// Last refresh error that has occurred
        /// </summary>
        string lastrefresherror;

        /// <summary>
        /// Account of the cloud service
        /// </summary>
        CloudAccount account_info;

        int searchthreads;

        /// <summary>
        /// Login parameters of the current connection
        /// </summary>
        CloudAccount connectedAccount;

        /// <summary>
        /// Interface function that must be implemented to define the login parameters
        /// </summary>
        /// <returns></returns>
        public abstract CloudAccount CreateAccount();

        /// <summary>
        /// Interface function that must be implemented to define how to connect to the cloud service.
        /// </summary>
        /// <param name="account">Login parameters</param>
        /// <returns>Returns true if connection was successfull, false otherwise</returns>
        public abstract bool Authenticate(CloudAccount account);

        /// <summary>
        /// Interface function that must be implemented to define how to read the metadata of the cloud service.
        /// </summary>
        /// <returns>Returns true if reading the metadata was successful, false otherwise</returns>
        public abstract bool Initialize();

        public abstract bool CheckConnection();

        public abstract bool Supports(ProviderCapability capability);

        /// <summary>
        /// Interface function that must be implemented to let the user edit the account's login details
        /// </summary>
        public abstract void EditAccount(CloudAccount account);

        /// <summary>
        /// Name of the cloud service
        /// </summary>
        public string Name
        {
            get { return name; }
            protected set { name = value; }
        }

        /// <summary>
        /// Icon of the cloud service
        /// </summary>
        public System.Drawing.Image GetIcon()
        {
            return logo;
        }

        protected void SetIcon(System.Drawing.Image value)
        {
            logo = value;
        }

        /// <summary>
        /// Thumbnail of the cloud service
        /// </summary>
        public System.Drawing.Image GetThumbnail()
        {
            return thumbnail;
        }

        protected void SetThumbnail(System.Drawing.Image value)
        {
            thumbnail = value;
        }

        /// <summary>
        /// Preview image of the cloud service
        /// </summary>
        public System.Drawing.Image GetPreview()
        {
            return preview;
        }

        protected void SetPreview(System.Drawing.Image value)
        {
            preview = value;
        }

        /// <summary>
        /// Used storage of the cloud service in bytes
        /// </summary>
        public long GetUsedSpace()
        {
            return usedstorage;
        }

        protected void SetUsedSpace(long value)
        {
            usedstorage = value;
        }

        /// <summary>
        /// Total storage capacity of the cloud service in bytes
        /// </summary>
        public long GetTotalSpace()
        {
            return totalstorage;
        }

        protected void SetTotalSpace(long value)
        {
            totalstorage = value;
        }

        /// <summary>
        /// Last refresh error that has occurred
        /// </summary>
        public string GetErrorMessage()
        {
            return lastrefresherror;
        }

        protected void SetErrorMessage(string value)
        {
            lastrefresherror = value;
        }

        /// <summary>
        /// Root folders of the cloud service
        /// </summary>
        public List<FolderEntry> GetRootFolders()
        {
            return rootFolders;
        }

        /// <summary>
        /// Account of the cloud service
        /// </summary>
        public CloudAccount GetAccount()
        {
            return account_info;
        }

        protected void SetAccount(CloudAccount value)
        {
            account_info = value;
        }

        public virtual OperationResult ValidateItem(FsItem item)
        {
            return true;
        }

        public virtual OperationResult ValidateItemOptions(FsItem item, SearchOptions options)
        {
            return true;
        }

        public virtual OperationResult ValidateItemPath(FsItem item, SearchOptions options, string path)
        {
            return true;
        }

        public virtual OperationResult RenameItem(FsItem item, string source, string target)
        {
            return true;
        }

        public virtual void Search(SearchRequest searchHandler)
        {
            Search(searchHandler, null);
        }

        public virtual void Search(SearchRequest searchHandler, FolderEntry startFolder)
        {
            // Folders still to be searched are kept on a stack, so the search goes depth first;
            // the same stack is the lock object for every worker.
            Stack<FolderEntry> pending = new Stack<FolderEntry>();
            if (startFolder != null)
                pending.Push(startFolder);
            else
            {
                foreach (FolderEntry folder in rootFolders)
                    pending.Push(folder);
            }

            // Counts worker threads that are loading a folder; it must be reset before the first
            // SearchFinish call starts any workers.
            searchthreads = 0;
            SearchFinish(pending, searchHandler);

            // Seeded with the starting count and the running workers, so the wait loop is entered
            // even when SearchFinish has already queued workers.
            int remaining;
            lock (pending) { remaining = pending.Count + searchthreads; }
            // Polls every 300 ms until the stack is empty and no worker is running. Workers push
            // subfolders and call SearchFinish again, so the stack can refill after it first
            // looked empty. Both counts change only under the stack's lock, and a cancelled
            // search drops the folders still on the stack.
            while (remaining > 0)
            {
                lock (pending) { if (searchHandler.Cancelled) pending.Clear(); remaining = pending.Count + searchthreads; }
                System.Threading.Thread.Sleep(300);
            }

            // An empty list with the flag set to true tells the handler the search is over. It is
            // always sent, also after cancellation.
            searchHandler.RemoteFileFound(new List<FsItem>(), true);
        }

        /// <summary>
        /// Runs the loading of one unloaded folder on a thread pool thread. The counter is raised
        /// here, before queuing, so SearchFinish sees the slot as taken at once.
        /// </summary>
        private void SearchStartThread(FolderEntry cloudFolder, Stack<FolderEntry> pending, SearchRequest searchHandler)
        {
            searchthreads++;
            System.Threading.ThreadPool.QueueUserWorkItem(
                delegate(object x)
                {
                    bool finished = false;
                    // The setting counts retries, so total attempts are setting + 1. With the
                    // default 6 there are 7 attempts.
                    int Retries = AppSettings.GetInstance().SettingsFile.ReadSetting("Retries", 6) + 1;
                    int Try = 1;
                    while (!finished)
                    {
                        if (Try > Retries) break;

                        // LoadListing is expected to start or finish loading the folder. It is retried
                        // until it reports true or the attempts run out.
                        finished = cloudFolder.LoadListing();

                        if (searchHandler.Cancelled)
                        {
                            lock (pending) { searchthreads--; pending.Clear(); }
                            return;
                        }
                        Try++;

                        // The backoff grows by powers of three from the second attempt. With 7
                        // attempts the sleeps are 2700, 8100, 24300, 72900, 218700 and 656100 ms,
                        // with no sleep after the last attempt.
                        if (!finished && Try <= Retries) System.Threading.Thread.Sleep(((int)Math.Pow(3, Try)) * 300);
                    }

                    // The slot is freed under the stack's lock together with the SearchFinish call
                    // below, so that call can start a new worker in its place and the wait loop
                    // never sees an empty stack and no worker while folders are still on their way.
                    // A folder that never became ready is skipped, and its subtree is not searched.
                    if (searchHandler.Cancelled) { lock (pending) { searchthreads--; } return; }

                    if (finished)
                    {
                        // found files, list all the files of the folder
                        List<FsItem> entries = new List<FsItem>();
                        foreach (FileEntry file in cloudFolder.GetFiles())
                        {
                            // Matching compares against lowercased names, so it ignores case only
                            // when SearchTerm returns lowercase text.
                            if (file.Name.ToLower().Contains(searchHandler.SearchTerm()))
                                entries.Add(file);
                        }
                        if (entries.Count > 0)
                            searchHandler.RemoteFileFound(entries, false);

                        // proceed on every subfolder
                        foreach (FolderEntry folder in cloudFolder.GetChildren())
                        {
                            if (!searchHandler.Cancelled) lock (pending) { pending.Push(folder); }
                        }
                    }

                    // Each finished worker drains more of the stack, keeping up to 8 workers busy
                    // without a central scheduler.
                    lock (pending)
                    {
                        searchthreads--;
                        SearchFinish(pending, searchHandler);
                    }
                });
        }

        /// <summary>
        /// Iterative depth first search of the pending folders
        /// </summary>
        /// <param name="pending">Folders that will be searched</param>
        private void SearchFinish(Stack<FolderEntry> pending, SearchRequest searchHandler)
        {
            lock (pending)
            {
                // No more than 8 loading workers run at once. Folders that are already loaded are
                // searched inline under the lock and do not use a slot.
                while (searchthreads < 8)
                {
                    if (pending.Count <= 0) break;

                    FolderEntry curr = pending.Pop();

                    // Folders are reported as matches by their own name, as well as by the files
                    // they contain.
                    if (curr.Name.ToLower().Contains(searchHandler.SearchTerm()))
                        searchHandler.RemoteFileFound(new List<FsItem>() { curr }, false);

                    if (!curr.IsUnloaded())
                    {

                        List<FsItem> entries = new List<FsItem>();
                        // found files, list all the files of the folder
                        foreach (FileEntry file in curr.GetFiles())
                        {
                            if (file.Name.ToLower().Contains(searchHandler.SearchTerm()))
                                entries.Add(file);
                        }
                        
                        // found files in folder
                        if (entries.Count > 0 )
                            searchHandler.RemoteFileFound(entries, false);

                        // proceed on every subfolder
                        foreach (FolderEntry folder in curr.GetChildren())
                        {
                            lock (pending) 
                            {
                                if (  !searchHandler.Cancelled )
                                    pending.Push(folder); 
                            }
                        }
                    }
                    else
                        SearchStartThread(curr,pending,searchHandler);

                    // Returning here leaves any folders still on the stack unprocessed.
                    if (searchHandler.Cancelled) return;
                }

            }
        }

        public virtual List<ChecksumKind> GetChecksumKinds()
        {
            return new List<ChecksumKind>();
        }

        public virtual List<CloudMetadata> GetMetadata()
        {
            return null;
        }

        public bool HasRootFolders()
        {
            return GetRootFolders() != null && GetRootFolders().Count>0;
        }

        public uint? Id
        {
            get 
            {
                if (connectedAccount != null)
                    return connectedAccount.Id;
                return null;
            }
        }
        /// <summary>
        /// Connects with cloud service
        /// </summary>
        /// <returns></returns>
        public bool Connect(CloudAccount account = null)
        {
            // Passing null reconnects with the account given last time.
            if (account == null) account = connectedAccount;
            connectedAccount = account;
            // Locks the instance, so concurrent callers cannot authenticate at the same time.
            lock (this)
            {
                // Non-null root folders mean the connection is already in place, so this returns
                // true without authenticating again.
                if (GetRootFolders() == null)
                {
                    bool result;
                    // Initialize runs only after authentication succeeds. CreateConfig runs after
                    // authentication whether or not Initialize succeeds.
                    if (result = Authenticate(account))
                    {
                        result = Initialize();
                        AppServices.Instance().GetDiskRegistry().Save();
                    }

                    if (result)
                        AppLog.GetInstance().ShowBalloonTip(AppLog.LogLevel.Normal, "Connected successfully to " + Name);
                    else
                    {
                        string message = "Error connecting to " + Name;
                        // The last error text set by the provider is added to the message when
                        // there is one.
                        if (!string.IsNullOrEmpty(GetErrorMessage()))
                            message += " : " + GetErrorMessage();
                        AppLog.GetInstance().ShowBalloonTip(AppLog.LogLevel.Normal, message);
                    }
                    return result;
                }
                return true;
            }
        }       

        private FsItem FindRemoteFile(FolderEntry cloudFolder, string filePath)
        {
            // The folder is loaded before its files and children are read. A folder that cannot be
            // loaded ends the lookup with null.
            lock (cloudFolder)
            {
                if (!cloudFolder.EnsureLoaded()) return null;
            }

            // The path is split at the first separator. For example, "a\b\c" gives "a" and "b\c".
            string leftPart = filePath.Contains(System.IO.Path.DirectorySeparatorChar) ? filePath.Substring(0, filePath.IndexOf(System.IO.Path.DirectorySeparatorChar)) : filePath;
            string rightSection = filePath.Contains(System.IO.Path.DirectorySeparatorChar) ? filePath.Substring(filePath.IndexOf(System.IO.Path.DirectorySeparatorChar) + 1) : "";

            if (rightSection.Length == 0)
            {
                // When a file and a subfolder have the same name, the file is returned.
                lock (cloudFolder.GetFiles())
                {
                    FileEntry file = cloudFolder.GetFiles().FirstOrDefault(file1 => file1.Name == leftPart);
                    if (file != null) return file;
                }

                lock (cloudFolder.GetChildren())
                    return cloudFolder.GetChildren().FirstOrDefault(subfolder => subfolder.Name == leftPart);
            }

            // Only the first subfolder with a matching name is followed. Matching is case
            // sensitive.
            foreach (FolderEntry subfolder in cloudFolder.GetChildren())
                if (subfolder.Name == leftPart)
                    return FindRemoteFile(subfolder, rightSection);

            return null;
        }

        public FolderEntry ResolveFolder(string filePath)
        {
            FsItem remote = ResolveItem(filePath);
            // Returns null both when nothing is found and when the path names a file.
            if (remote is FolderEntry)
                return remote as FolderEntry;
            return null;
        }

        /// <summary>
        /// Gets the remote file
        /// </summary>
        /// <param name="filePath">Absolute filepath</param>
        /// <returns>The remote file, null if it was not found</returns>
        public FsItem ResolveItem(string filePath)
        {
            bool connected=true;
            // Connects on demand when no root folders are known yet. A failed connect gives null.
            if (!HasRootFolders())
                connected = Connect(null);
            if (!connected) return null;
            string pLeftPart = filePath.Contains(System.IO.Path.DirectorySeparatorChar) ? filePath.Substring(0, filePath.IndexOf(System.IO.Path.DirectorySeparatorChar)) : filePath;
            string pRightSection = filePath.Contains(System.IO.Path.DirectorySeparatorChar) ? filePath.Substring(filePath.IndexOf(System.IO.Path.DirectorySeparatorChar) + 1) : "";
            foreach (FolderEntry folder in GetRootFolders())
            {
                // A path that starts with a separator has an empty first part, and this matches
                // the first root folder.
                if (folder.Name == pLeftPart || pLeftPart.Length==0)
                {
                    if (pRightSection.Length == 0)
                        return folder;

                    return FindRemoteFile(folder, pRightSection);
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves the file and creates it empty when it does not exist. Folders give null.
        /// created is set to true only when the create path is taken.
        /// </summary>
        public FileEntry ResolveFileOrUpload(string filePath, ref bool created)
        {
            bool connected = true;
            if (!HasRootFolders())
                connected = Connect();
            if (!connected) return null;

            FsItem cloudFile = ResolveItem(filePath);
            if (cloudFile == null)
            {
                UploadWaiter handler = new UploadWaiter();
                created = true;
                string fileName = Path.GetFileName(filePath);
                FolderEntry cloudFolder = ResolveFolder(Path.GetDirectoryName(filePath));

                // The parent folder must already exist, because only the file itself is created.
                if (cloudFolder == null) return null;

                System.IO.MemoryStream fileContent = new System.IO.MemoryStream();
                // An empty stream with size 0 creates a zero-byte file with the current time as
                // both timestamps.
                UploadOperation upload = cloudFolder.AddFile(fileContent, fileName, 0, DateTime.Now, DateTime.Now, "");

                handler.uploading = true;
                handler.error = false;
                // The handler is attached before Start, so a completion raised during Start is
                // not missed.
                upload.Completed += new System.ComponentModel.AsyncCompletedEventHandler(handler.OnUploadCompleted);

                bool started = upload.Start();

                // Blocks until the Completed event fires, polling every 100 ms. When Start
                // returns false, no wait takes place.
                while(started && handler.uploading)
                    System.Threading.Thread.Sleep(100);

                if (upload.Success())
                    cloudFolder.LoadListing();

                return ResolveItem(filePath) as FileEntry;
            }
            else if (cloudFile is FolderEntry)
                return null;

            return cloudFile as FileEntry;
        }

        private sealed class UploadWaiter
        {
            public bool uploading;
            public bool error;

            /// <summary>
            /// Clearing uploading ends the wait loop in ResolveFileOrUpload.
            /// </summary>
            internal void OnUploadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
            {
                uploading = false;
                error = e.Error == null;
            }
        }
    }
}
