namespace CloudUploadStreams {
    internal class PCloudUploadStream : UploadStreamBase {
        private Folders.FolderEntry folder;
    
        public PCloudUploadStream(Folders.FolderEntry folder, System.IO.Stream stream, string name, long length, System.DateTime created, System.DateTime modified) : base(stream, name, length, created, modified, "") {
            this.folder = folder;
        }
    
        private bool UploadEmptyFile() {
            request = null;
            requestStream = null;
            string url = "https://api.pcloud.com/uploadfile?nopartial=1&folderid=" + folder.Id + "&filename=" + System.Web.HttpUtility.UrlEncode(fileName) + "&" + (folder.GetTree() as PCloudApi).GetAuthQuery();
            try {
                System.Net.HttpWebRequest emptyRequest = (System.Net.HttpWebRequest) System.Net.WebRequest.Create(url);
                emptyRequest.Timeout = 3000;
                emptyRequest.ReadWriteTimeout = 3000;
                emptyRequest.Method = "PUT";
                using (System.Net.WebResponse response = emptyRequest.GetResponse()) {
                    new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
            catch (System.Exception ex) {
                if (ex is System.Net.WebException && (ex as System.Net.WebException).Status == System.Net.WebExceptionStatus.Timeout) {
                    OnUploadCompleted(new System.ComponentModel.AsyncCompletedEventArgs(null, false, this));
                    return true;
                }
                return false;
            }
            return true;
        }
    
        public override bool BeginUpload() {
            if (fileLength == 0L) {
                return UploadEmptyFile();
            }
            request = null;
            requestStream = null;
            string method = "PUT";
            string url = "https://api.pcloud.com/uploadfile?nopartial=1&folderid=" + folder.Id + "&filename=" + System.Web.HttpUtility.UrlEncode(fileName) + "&" + (folder.GetTree() as PCloudApi).GetAuthQuery();
            try {
                request = (System.Net.HttpWebRequest) System.Net.WebRequest.Create(url);
                request.ContentType = "application/octet-stream";
                request.Method = method;
                request.KeepAlive = true;
                request.ReadWriteTimeout = 260000;
                request.Timeout = 28800000;
                request.ContentLength = fileLength;
                request.SendChunked = false;
                request.AllowWriteStreamBuffering = false;
                requestStream = request.GetRequestStream();
                StartTransfer();
            }
            catch {
                return false;
            }
            return true;
        }
    
        protected override bool ProcessUploadResponse(string response) {
            System.Collections.Generic.Dictionary<string, object> metadata = new System.Web.Script.Serialization.JavaScriptSerializer {MaxJsonLength = System.Int32.MaxValue}.Deserialize<System.Collections.Generic.Dictionary<string, object>>(response);
            metadata = PCloudApi.NormalizeArray((System.Collections.ArrayList) metadata["metadata"])[0] as System.Collections.Generic.Dictionary<string, object>;
            if (folder.GetFiles() != null) {
                lock (folder.GetFiles()) {
                    FileMatcher matcher = new FileMatcher();
                    matcher.newFile = new PCloudFile(metadata, folder);
                    Files.FileEntry existing = folder.GetFiles().Find(new System.Predicate<Files.FileEntry>(matcher.MatchesName));
                    if (existing != null) {
                        folder.GetFiles().Remove(existing);
                    }
                    folder.GetFiles().Add(matcher.newFile);
                }
            }
            SetUploading(false);
            return true;
        }
    
        private sealed class FileMatcher {
            public PCloudFile newFile;
        
            internal bool MatchesName(Files.FileEntry @file) {
                return @file.Name == newFile.Name;
            }
        }
    }
}

namespace CloudPCloud.Properties {
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    internal class Resources {
        private static System.Resources.ResourceManager resourceManager;
        private static System.Globalization.CultureInfo resourceCulture;
    
        internal Resources() {
        }
    
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager Manager {
            get {
                if (resourceManager == null) {
                    resourceManager = new System.Resources.ResourceManager("EvteVanDrive.Clouds.CloudPCloud.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceManager;
            }
        }
    
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            set { resourceCulture = value; }
        }
    
        internal static System.Drawing.Bitmap GetFavicon32() {
            return (System.Drawing.Bitmap)Manager.GetObject("favicon_32_pcloud", resourceCulture);
        }
    
        internal static System.Drawing.Bitmap GetFavicon48() {
            return (System.Drawing.Bitmap)Manager.GetObject("favicon_48_pcloud", resourceCulture);
        }
    
        internal static System.Drawing.Bitmap GetFavicon() {
            return (System.Drawing.Bitmap)Manager.GetObject("favicon_pcloud", resourceCulture);
        }
    
        internal static System.Drawing.Icon GetFaviconIcon() {
            return (System.Drawing.Icon)Manager.GetObject("faviconpcloud", resourceCulture);
        }
    }
}

namespace SharePointPlugin {
    [CloudClient("SharePoint")]
    [CloudDescription("SharePoint plugin")]
    public class SharePointCloudClient : GraphCloudClient {
        public SharePointCloudClient() {
            apiEndpoint = DefaultApiEndpoint;
            Name = "SharePoint";
            SetSmallImage(CloudClientOneDriveForBusiness.Properties.Resources.GetSmallImage());
            SetLargeImage(CloudClientOneDriveForBusiness.Properties.Resources.GetLargeImage());
            SetIcon(CloudClientOneDriveForBusiness.Properties.Resources.GetIcon());
            hasMultipleRoots = true;
        }
    
        private System.Collections.Generic.Dictionary<string, string> GetDrives() {
            System.Collections.Generic.Dictionary<string, string> drives = new System.Collections.Generic.Dictionary<string, string>();
            System.Collections.Generic.Dictionary<string, string> sites = new System.Collections.Generic.Dictionary<string, string>();
            long largestTotal = 0L;
            long largestRemaining = 0L;
            try {
                foreach (System.Collections.Generic.Dictionary<string, object> site in GraphCloudClient.NormalizeArray((System.Collections.ArrayList) GetJson("/sites", "search=*")["value"])) {
                    sites.Add((string) site["id"], (string) site["displayName"]);
                }
                foreach (System.Collections.Generic.KeyValuePair<string, string> site in sites) {
                    foreach (System.Collections.Generic.Dictionary<string, object> drive in GraphCloudClient.NormalizeArray((System.Collections.ArrayList) GetJson("/sites/" + site.Key + "/drives", "")["value"])) {
                        string driveId = (string) drive["id"];
                        string driveName = (string) drive["name"];
                        if (drives.ContainsValue(driveName)) {
                            driveName = driveName + "-" + site.Value;
                        }
                        drives.Add(driveId, driveName);
                        System.Collections.Generic.Dictionary<string, object> quota = (System.Collections.Generic.Dictionary<string, object>) drive["quota"];
                        long total = System.Int64.Parse(quota["total"].ToString());
                        long remaining = System.Int64.Parse(quota["remaining"].ToString());
                        if (total > largestTotal) {
                            largestTotal = total;
                            largestRemaining = remaining;
                        }
                    }
                }
                SetFreeSpace(largestRemaining);
                SetTotalSpace(largestTotal);
            }
            catch {
            }
            return drives;
        }
    
        public override bool Initialize() {
            try {
                LoadUserInfo();
                roots = new System.Collections.Generic.List<Folders.FolderEntry>();
                foreach (System.Collections.Generic.KeyValuePair<string, string> drive in GetDrives()) {
                    SharePointDriveItem root = new SharePointDriveItem("root", drive.Value, this, drive.Key);
                    if (root.LoadListing()) {
                        roots.Add(root);
                    }
                }
                return roots.Count > 0;
            }
            catch {
                roots = null;
                return false;
            }
        }
    
        private bool LoadUserInfo() {
            try {
                System.Collections.Generic.Dictionary<string, object> me = GetJson("/me", "");
                userName = (string) me["displayName"];
                SetUserId((string) me["id"]);
                if (System.String.IsNullOrEmpty(userName)) {
                    userName = "SharePoint";
                }
            }
            catch (System.Exception) {
                return false;
            }
            return true;
        }
    
        public override bool CheckAvailable() {
            return LoadUserInfo() && GetDrives().Count > 0;
        }
    
        public override bool SupportsFeature(ProviderCapability capability) {
            switch (capability) {
                default:
                    return false;
                case ProviderCapability.Copy:
                    return false;
                case ProviderCapability.Name:
                case ProviderCapability.Size:
                case ProviderCapability.Type:
                case ProviderCapability.Modified:
                case ProviderCapability.PublicLinks:
                    return true;
            }
        }
    
        internal override Folders.FolderEntry GetItemById(string id) {
            foreach (Folders.FolderEntry root in roots) {
                if ((root as SharePointDriveItem).GetDriveId() == id) {
                    return root;
                }
            }
            return null;
        }
    
        public override void Search(SearchRequest request) {
            System.Collections.Generic.List<Model.FsItem> results = new System.Collections.Generic.List<Model.FsItem>();
            try {
                System.Collections.ArrayList items = new System.Collections.ArrayList();
                foreach (Folders.FolderEntry root in roots) {
                    System.Collections.ArrayList found = GraphCloudClient.NormalizeArray((System.Collections.ArrayList) GetJson("/drives/" + (root as SharePointDriveItem).GetDriveId() + "/root/search(q='" + System.Web.HttpUtility.UrlEncode((request.Text ?? "").Replace("'", "''")) + "')", "")["value"]);
                    items.AddRange(found);
                }
                foreach (System.Collections.Generic.Dictionary<string, object> item in items) {
                    if (item.ContainsKey("folder")) {
                        SharePointDriveItem folder = new SharePointDriveItem(item, this);
                        if (folder.Name.ToLower().Contains(request.GetSearchTermLower())) {
                            results.Add(folder);
                        }
                    }
                    else {
                        SharePointFile file = new SharePointFile(item, this);
                        if (file.Name.ToLower().Contains(request.GetSearchTermLower())) {
                            results.Add(file);
                        }
                    }
                }
            }
            catch {
            }
            request.Complete(results, true);
        }
    }
}

namespace ResumableUploads {
    internal class ResumableSharePointUpload : UploadStreamBase {
        private Folders.FolderEntry folder;
        private string userId;
        private System.DateTime sessionExpiration;
        private long chunkStart;
        private string uploadUrl;
        private long chunkEnd;
        private readonly long chunkSize;
        private static System.Collections.Generic.Dictionary<string, string> pendingSessions;
    
        public ResumableSharePointUpload(Folders.FolderEntry folder, System.IO.Stream stream, string name, long length, System.DateTime created, System.DateTime modified, string resumeUrl) : base(stream, name, length, created, modified, resumeUrl) {
            if (fileLength > 1073741824L) {
                chunkSize = 52428800L;
            }
            else if (fileLength > 536870912L) {
                chunkSize = 20971520L;
            }
            else {
                chunkSize = 10485760L;
            }
            this.folder = folder;
            userId = (this.folder.GetTree() as GraphCloudClient).GetUserId();
            sessionExpiration = System.DateTime.MaxValue;
            SetResumeUrl(resumeUrl);
            if (!System.String.IsNullOrEmpty(GetResumeUrl())) {
                try {
                    if (sourceStream.CanSeek) {
                        if (!ResumeSession()) {
                            SetResumeUrl("");
                            chunkStart = 0L;
                        }
                    }
                    else {
                        SetResumeUrl("");
                        chunkStart = 0L;
                    }
                }
                catch {
                }
            }
            else {
                chunkStart = 0L;
            }
        }
    
        private bool ResumeSession() {
            try {
                using (System.Net.WebClient client = new System.Net.WebClient()) {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string status = client.DownloadString(GetResumeUrl());
                    string offset = System.Text.RegularExpressions.Regex.Match(((System.Collections.ArrayList) new System.Web.Script.Serialization.JavaScriptSerializer {MaxJsonLength = System.Int32.MaxValue}.Deserialize<System.Collections.Generic.Dictionary<string, object>>(status)["nextExpectedRanges"])[0] as string, "(^\\d+)").Result("${1}");
                    chunkStart = System.Int64.Parse(offset);
                    sourceStream.Seek(chunkStart, System.IO.SeekOrigin.Begin);
                    uploadUrl = GetResumeUrl();
                    return true;
                }
            }
            catch (System.Net.WebException ex) {
                using (System.IO.Stream responseStream = ex.Response.GetResponseStream()) {
                    using (new System.IO.StreamReader(responseStream)) {
                    }
                }
                return false;
            }
            catch {
                return false;
            }
        }
    
        private bool CreateUploadSession() {
            try {
                string body = "{\"item\": {\"@name.conflictBehavior\": \"replace\" , \"fileSystemInfo\": {\"createdDateTime\" : \"" + createdTime.ToString("o") + "\", \"lastModifiedDateTime\" : \"" + modifiedTime.ToString("o") + "\"}}}";
                System.Collections.Generic.Dictionary<string, object> session = (folder.GetTree() as GraphCloudClient).SendJson((folder as SharePointDriveItem).GetItemPath() + ":/" + fileName + ":/createUploadSession", body, "POST");
                uploadUrl = (string) session["uploadUrl"];
                System.DateTime expiration;
                System.DateTime.TryParse((string) session["expirationDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out expiration);
                sessionExpiration = expiration;
                SetResumeUrl(uploadUrl);
                lock (pendingSessions) pendingSessions[folder.Id + ":/" + fileName] = uploadUrl;
            }
            catch (System.Net.WebException ex) {
                string key = folder.Id + ":/" + fileName;
                string pending;
                lock (pendingSessions) pendingSessions.TryGetValue(key, out pending);
                if (!ex.Message.Contains("409") || pending == null || !DeleteUploadSession(pending)) {
                    if (ex.Response == null) {
                        return false;
                    }
                    using (System.IO.Stream responseStream = ex.Response.GetResponseStream()) {
                        using (new System.IO.StreamReader(responseStream)) {
                        }
                    }
                    throw;
                }
                return CreateUploadSession();
            }
            catch {
                return false;
            }
            return true;
        }
    
        public override bool BeginUpload() {
            if (System.String.IsNullOrEmpty(uploadUrl)) {
                if (!CreateUploadSession()) {
                    return false;
                }
            }
            return StartChunk();
        }
    
        private bool StartChunk() {
            request = null;
            requestStream = null;
            try {
                chunkEnd = chunkStart + chunkSize - 1L;
                if (chunkEnd > fileLength - 1L) {
                    chunkEnd = fileLength - 1L;
                }
                sentBytes = chunkStart;
                chunkStartPosition = chunkStart;
                System.Uri uri = new System.Uri(uploadUrl);
                System.Net.ServicePointManager.FindServicePoint(uri).Expect100Continue = false;
                System.Collections.Specialized.NameValueCollection query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                string proofToken = query["prooftoken"];
                string accessToken = query["access_token"];
                string url = uploadUrl;
                if (!System.String.IsNullOrEmpty(proofToken)) {
                    url = url.Replace("&prooftoken=" + proofToken, "");
                }
                if (!System.String.IsNullOrEmpty(accessToken)) {
                    url = url.Replace("&access_token=" + accessToken, "");
                }
                request = (System.Net.HttpWebRequest) System.Net.WebRequest.Create(url);
                if (!System.String.IsNullOrEmpty(accessToken)) {
                    request.Headers.Add("Authorization", "bearer " + accessToken);
                }
                if (!System.String.IsNullOrEmpty(proofToken)) {
                    request.Headers.Add("X-PROOF_TOKEN", proofToken);
                }
                request.ContentLength = chunkEnd - chunkStart + 1L;
                request.Headers.Add("Content-Range", "bytes " + chunkStart + "-" + chunkEnd.ToString() + "/" + fileLength.ToString());
                request.Method = "PUT";
                request.KeepAlive = true;
                request.ReadWriteTimeout = 260000;
                request.Timeout = 86400000;
                request.AllowWriteStreamBuffering = false;
                requestStream = request.GetRequestStream();
                StartTransfer();
            }
            catch {
                return false;
            }
            return true;
        }
    
        protected override int ReadChunk() {
            long remaining = chunkEnd - sourceStream.Position + 1L;
            if (remaining > 0L) {
                return sourceStream.Read(buffer, 0, remaining > 40960L ? 40960 : (int) remaining);
            }
            return 0;
        }
    
        protected override bool ProcessUploadResponse(string response) {
            ResumableFileMatcher matcher = new ResumableFileMatcher();
            System.Collections.Generic.Dictionary<string, object> item = new System.Web.Script.Serialization.JavaScriptSerializer {MaxJsonLength = System.Int32.MaxValue}.Deserialize<System.Collections.Generic.Dictionary<string, object>>(response);
            matcher.newFile = new SharePointFile(item, folder);
            if (folder.GetFiles() != null) {
                lock (folder.GetFiles()) {
                    Files.FileEntry existing = folder.GetFiles().Find(new System.Predicate<Files.FileEntry>(matcher.MatchesName));
                    if (existing != null) {
                        folder.GetFiles().Remove(existing);
                    }
                    folder.GetFiles().Add(matcher.newFile);
                }
            }
            SetUploading(false);
            return true;
        }
    
        internal static string MatchGroup(string input, string pattern, string replacement) {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            System.Text.RegularExpressions.Match match = regex.Match(input);
            if (match.Success) {
                return match.Result(replacement);
            }
            return "";
        }
    
        protected override void HandleErrorResponse(string body, System.Net.WebResponse response) {
            base.HandleErrorResponse(body, response);
            string code = MatchGroup(body, "\"code\":\\s*\"([^\"]+)", "${1}");
            string message = MatchGroup(body, "\"message\":\\s*\"([^\"]+)", "${1}");
            if (code.Length > 0) {
                throw new System.Exception(code + ": " + message);
            }
        }
    
        protected override void FinishChunk() {
            try {
                chunkStart = chunkEnd + 1L;
                if (chunkStart >= fileLength) {
                    lock (pendingSessions) {
                        pendingSessions.Remove(folder.Id + ":/" + fileName);
                    }
                    base.FinishChunk();
                }
                else {
                    System.Net.WebResponse response = null;
                    try {
                        requestStream.Close();
                        response = request.GetResponse();
                        System.IO.Stream responseStream = response.GetResponseStream();
                        System.IO.StreamReader reader = new System.IO.StreamReader(responseStream);
                        try {
                            reader.ReadToEnd();
                        }
                        finally {
                            response.Close();
                            reader.Close();
                            responseStream.Close();
                        }
                        if (!StartChunk()) {
                            OnUploadFailed(new System.Exception("chunk error"));
                        }
                    }
                    catch (System.Net.WebException ex) {
                        uploadUrl = "";
                        chunkStart = 0L;
                        SetResumeUrl("");
                        if (ex.Response != null)
                        using (System.IO.Stream errorStream = ex.Response.GetResponseStream()) {
                            using (System.IO.StreamReader errorReader = new System.IO.StreamReader(errorStream)) {
                                string body = errorReader.ReadToEnd();
                                HandleErrorResponse(body, ex.Response);
                                System.Console.WriteLine(body);
                            }
                        }
                        throw;
                    }
                }
            }
            catch (System.Exception ex) {
                OnUploadFailed(ex);
            }
        }
    
        private bool DeleteUploadSession(string sessionUrl) {
            try {
                using (System.Net.WebClient client = new System.Net.WebClient()) {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers.Add("Authorization", "Bearer " + (folder.GetTree() as GraphCloudClient).GetAccessToken());
                    client.UploadString(sessionUrl, "DELETE", "");
                    lock (pendingSessions) {
                        pendingSessions.Remove(folder.Id + ":/" + fileName);
                    }
                    return true;
                }
            }
            catch {
                return false;
            }
        }
    
        public override void Cleanup() {
            if (!sourceStream.CanSeek) {
                DeleteUploadSession(uploadUrl);
            }
            base.Cleanup();
        }
    
        static ResumableSharePointUpload() {
            pendingSessions = new System.Collections.Generic.Dictionary<string, string>();
        }
    
        private sealed class ResumableFileMatcher {
            public SharePointFile newFile;
        
            internal bool MatchesName(Files.FileEntry @file) {
                return @file.Name == newFile.Name;
            }
        }
    }
}
