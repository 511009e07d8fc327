/*
 * Connects to Yandex Disk through its OAuth and REST endpoints and uploads files to it.
 * Authenticate tries a stored unexpired access token, then a stored refresh token, then a browser
 * login whose redirect LoginCallbackHandler exchanges for tokens; the results are saved in the
 * CloudAccount through CryptoAndJsonHelper.Protect together with the expiry. GetAccessToken
 * supplies the token for each request to the disk API and re-authenticates when the token is empty
 * or expired. CheckConnection reads the quota and the login name, Initialize turns that into a
 * single root folder, and SendApiRequest and WaitForOperation carry further REST calls.
 * ResumableUploadStream asks the API for an upload address and streams the file there, sending
 * large archives and videos under a temporary name that it renames afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using CloudYandex.Properties;
using CloudStorage;
using Files;
using Folders;

[CloudDescription("Yandex plugin")]
[CloudClient("Yandex")]
public class YandexCloudProvider : CloudProvider
{
    /// <summary>
    /// Receives the browser's redirect addresses during login. When one carries a code and the
    /// expected state, it exchanges the code at the token endpoint and fills loginTokens, which
    /// LoginWithBrowser reads after the dialog closes.
    /// </summary>
    private sealed class LoginCallbackHandler
    {
        /// <summary>
        /// Filled with access_token, expires_in and refresh_token on a successful exchange; the
        /// caller must create it before use.
        /// </summary>
        public Dictionary<string, string> loginTokens;
        /// <summary>
        /// Random value from LoginWithBrowser; while it is null or empty, every redirect is
        /// rejected.
        /// </summary>
        public string expectedState;

        /// <summary>
        /// Returns true only after a successful code exchange. An address without both code= and
        /// state=, a state mismatch, a failed request or a response lacking any of the three keys
        /// returns false.
        /// </summary>
        internal bool HandleRedirect(string address)
        {
            try
            {
                if (address.Contains("code=")
                    && address.Contains("state="))
                {
                    Uri uri = new Uri(address);

                    var query = HttpUtility.ParseQueryString(uri.Query);
                    string authorizationCode = query["code"];
                    string state = query["state"];

                    // Ordinal comparison, so the state must match exactly, including case.
                    if (string.IsNullOrEmpty(this.expectedState)
                        || !string.Equals(state, this.expectedState, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    using (WebClient cli = new WebClient())
                    {
                        cli.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        cli.Encoding = Encoding.UTF8;

                        // Authorization-code grant sent as a form body; redirect_uri must match
                        // the one sent to the authorize endpoint, so it is encoded the same way.
                        string data = cli.UploadString("https://oauth.yandex.com/token", "client_id=" + ClientId + "&client_secret=" + ClientSecret + "&redirect_uri=" + HttpUtility.UrlEncode(RedirectUri) + "&code=" + authorizationCode + "&grant_type=authorization_code");

                        System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        // Lifts the serializer's default JSON length limit so that large responses
                        // do not fail to parse.
                        serializer.MaxJsonLength = int.MaxValue;
                        Dictionary<string, object> dict = serializer.Deserialize<Dictionary<string, object>>(data);

                        this.loginTokens.Add("access_token", dict["access_token"].ToString());
                        this.loginTokens.Add("expires_in", dict["expires_in"].ToString());
                        this.loginTokens.Add("refresh_token", dict["refresh_token"].ToString());
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Shared OAuth client settings, assigned once in the static constructor.
    /// </summary>
    internal static string ClientId;
    internal static string ClientSecret;
    internal static string RedirectUri;
    internal static string Scope;
    private string accessToken;
    private string username;
    /// <summary>
    /// Local time after which the access token is treated as expired; DateTime.MinValue when none
    /// is stored.
    /// </summary>
    internal DateTime TokenExpiry;

    /// <summary>
    /// Returns a usable access token while holding a lock on this instance. On the first load of an
    /// account it reloads the token and expiry from the account. If the token is empty or expired
    /// it runs Authenticate, which may refresh or open a browser, and returns whatever token that
    /// leaves.
    /// </summary>
    internal string GetAccessToken()
    {
        lock (this)
        {
            if (GetAccount() != null && GetAccount().FirstLoaded())
            {
                GetAccount().SetModified(false);
                this.accessToken = CryptoAndJsonHelper.Unprotect(GetAccount().GetString("Yandex.AccessToken", ""));
                this.TokenExpiry = (DateTime)GetAccount().GetValue("Yandex.ExpireTime", DateTime.MinValue);
            }
            if (accessToken.Length > 0 && TokenExpiry > DateTime.Now)
            {
                return accessToken;
            }
            else
            {
                Authenticate(GetAccount());
                return accessToken;
            }
        }
    }

    public YandexCloudProvider()
    {
        Name = "Yandex";

        SetIcon(Resources.GetYandexIcon());
        SetThumbnail(Resources.GetYandexIcon32());
        SetPreview(Resources.GetYandexIcon48());
    }

    /// <summary>
    /// Sets the client credentials, the redirect address and the URL-encoded scope list used by
    /// every OAuth request.
    /// </summary>
    static YandexCloudProvider()
    {
        ClientId = "YOUR_YANDEX_CLIENT_ID";
        ClientSecret = "YOUR_YANDEX_CLIENT_SECRET";
        RedirectUri = "http://www.cloudtool.example/thanks/";
        Scope = HttpUtility.UrlEncode("cloud_api:disk.app_folder cloud_api:disk.read cloud_api:disk.write cloud_api:disk.info yadisk:disk");            
    }

    internal static ArrayList AsArrayList(ArrayList list)
    {
        return list;
    }

    public override void EditAccount(CloudAccount account)
    {
    }

    /// <summary>
    /// Creates a fresh account, authenticates it and names it after the Yandex login that
    /// CheckConnection reads; returns null if authentication fails.
    /// </summary>
    public override CloudAccount CreateAccount()
    {
        SetAccount(new CloudAccount());

        GetAccount().Provider = "Yandex";

        if (Authenticate(GetAccount()))
        {
            CheckConnection();
            GetAccount().Name = username;
            return GetAccount();
        }
        return null;
    }

    /// <summary>
    /// Exchanges a stored refresh token for a new access token and refresh token, then saves both
    /// with the expiry. Example: expires_in 3600 sets TokenExpiry one hour from now. Any failure in
    /// the request or in parsing returns false.
    /// </summary>
    private bool LoginRefreshToken(string refreshToken)
    {
        try
        {
            using (WebClient cli = new WebClient())
            {
                AppLog.GetInstance().Write(AppLog.LogLevel.Info, Name + ", Login with refresh token...");

                cli.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                cli.Encoding = Encoding.UTF8;
                string data = cli.UploadString("https://oauth.yandex.com/token", "grant_type=refresh_token" + "&refresh_token=" + refreshToken + "&client_id=" + ClientId + "&client_secret=" + ClientSecret);

                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> dict = serializer.Deserialize<Dictionary<string, object>>(data);

                this.accessToken = dict["access_token"].ToString();
                string newRefreshToken = dict["refresh_token"].ToString();
                int expires_in = int.Parse(dict["expires_in"].ToString());
                this.TokenExpiry = DateTime.Now + new TimeSpan(0, 0, expires_in);

                GetAccount().SetValue("Yandex.AccessToken", CryptoAndJsonHelper.Protect(GetAccessToken()), false);
                GetAccount().SetValue("Yandex.ExpireTime", this.TokenExpiry, false);
                GetAccount().SetValue("Yandex.RefreshToken", CryptoAndJsonHelper.Protect(newRefreshToken), true);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries three sources in order and stops at the first that works: the stored access token if
    /// its expiry is still ahead, then the stored refresh token, then an interactive browser login.
    /// It also binds this provider to cm.
    /// </summary>
    public override bool Authenticate(CloudAccount cm)
    {
        SetAccount(cm);
        this.accessToken = CryptoAndJsonHelper.Unprotect(cm.GetString("Yandex.AccessToken", ""));
        this.TokenExpiry = (DateTime)cm.GetValue("Yandex.ExpireTime", DateTime.MinValue);
        if (accessToken.Length > 0 && TokenExpiry > DateTime.Now)
        {
            return true;
        }

        string refreshToken = CryptoAndJsonHelper.Unprotect(cm.GetString("Yandex.RefreshToken", ""));
        if (refreshToken.Length > 0 && LoginRefreshToken(refreshToken))
        {
            return true;
        }

        return LoginWithBrowser();
    }

    /// <summary>
    /// Runs the interactive authorization-code login. A random state is sent with the request and
    /// checked by LoginCallbackHandler, and the tokens it collects are stored with their expiry in
    /// the account. Returns false when the dialog closes without an access token.
    /// </summary>
    private bool LoginWithBrowser()
    {
        LoginCallbackHandler browserLogin = new LoginCallbackHandler();
        browserLogin.loginTokens = new Dictionary<string, string>();

        byte[] stateBytes = new byte[4];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(stateBytes);
        }
        // Masking with int.MaxValue clears the top bit, so the state is a non-negative decimal
        // number from 0 to 2147483647.
        string state = (BitConverter.ToUInt32(stateBytes, 0) & int.MaxValue).ToString();
        browserLogin.expectedState = state;
        string uri = "https://oauth.yandex.com/authorize?scope=" + Scope + "&client_id=" + ClientId + "&state=" + state + "&response_type=code&redirect_uri=" + HttpUtility.UrlEncode(RedirectUri);
        string username = GetAccount().Name;
        // Adds the account name as login_hint when one is set.
        if (!string.IsNullOrEmpty(username))
        {
            uri += "&login_hint=" + HttpUtility.UrlEncode(username);
        }

        BrowserLoginDialog.ShowLogin(uri, Name, 500, 636, browserLogin.HandleRedirect, false, Resources.GetYandexFaviconIcon());

        if (browserLogin.loginTokens != null && browserLogin.loginTokens.ContainsKey("access_token"))
        {
            this.accessToken = browserLogin.loginTokens["access_token"];
            string refreshToken = browserLogin.loginTokens["refresh_token"];
            // Strips an expires_in= prefix if one is present before parsing; the value is a number
            // of seconds.
            int expires_in = int.Parse(browserLogin.loginTokens["expires_in"].Replace("expires_in=", ""));
            this.TokenExpiry = DateTime.Now + new TimeSpan(0, 0, expires_in);

            GetAccount().SetValue("Yandex.AccessToken", CryptoAndJsonHelper.Protect(accessToken), false);
            GetAccount().SetValue("Yandex.ExpireTime", this.TokenExpiry, false);
            GetAccount().SetValue("Yandex.RefreshToken", CryptoAndJsonHelper.Protect(refreshToken), false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the root list as one folder for "/" named after the user. Returns false with an
    /// empty list when its listing fails, and sets rootFolders to null if any exception occurs.
    /// </summary>
    public override bool Initialize()
    {
        try
        {
            rootFolders = new List<FolderEntry>();
            // Called first so that username is filled in before it names the root item.
            CheckConnection();

            RootFolderItem item = new RootFolderItem("/", username, this);
            if (!item.LoadListing())
            {
                return false;
            }

            rootFolders.Add(item);
            return true;
        }
        catch
        {
            rootFolders = null;
            return false;
        }
    }

    /// <summary>
    /// Reads the disk info with the current token and records the total space, the used space and
    /// the user's login. Any failure, including a missing key, returns false and leaves the values
    /// already set in place.
    /// </summary>
    public override bool CheckConnection()
    {
        string data = "";
        try
        {
            using (WebClient cli = new WebClient())
            {
                cli.Headers.Add("Authorization", "OAuth " + GetAccessToken());
                data = cli.DownloadString("https://cloud-api.yandex.net/v1/disk/");

                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> dict = serializer.Deserialize<Dictionary<string, object>>(data);
                // total_space and used_space come from the response.
                SetTotalSpace(long.Parse(dict["total_space"].ToString()));
                long usedSpace = long.Parse(dict["used_space"].ToString());
                SetUsedSpace(usedSpace);

                // The user object nested in the response holds the login name.
                dict = dict["user"] as Dictionary<string, object>;
                username = (string)dict["login"];

                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Searches only the top-level root entries and returns the first whose Id equals path, or
    /// null. rootFolders must be non-null, which a successful Initialize ensures.
    /// </summary>
    internal FolderEntry FindItemById(string path)
    {
        foreach (FolderEntry item in this.rootFolders)
        {
            if (item.Id == path)
            {
                return item;
            }
        }
        return null;
    }

    public override List<ChecksumKind> GetChecksumKinds()
    {
        return new List<ChecksumKind>() { ChecksumKind.Md5, ChecksumKind.Sha256 };
    }

    /// <summary>
    /// Only Trash and Search are reported as supported; the server copy, move, versions and share
    /// cases and every other capability return false.
    /// </summary>
    public override bool Supports(ProviderCapability capability)
    {
        switch (capability)
        {
            default:
                return false;
            case ProviderCapability.ServerCopy:
            case ProviderCapability.ServerMove:
            case ProviderCapability.Versions:
            case ProviderCapability.Share:
                return false;
            case ProviderCapability.Trash:
            case ProviderCapability.Search:
                return true;
        }
    }

    //You can view the contents of a folder using the "disk" directory resource with the "resources" method:
    //GET https://cloud-api.yandex.net/v1/disk/resources?path=/foto
    internal string SendApiRequest(string path, string query, string verb = "GET")
    {
        // Builds the address as the API base plus path, a question mark and query, so query must
        // already be URL-encoded. A GET returns the body from DownloadString; any other verb is
        // sent with an empty body through UploadString.
        using (WebClient cli = new WebClient())
        {
            cli.Headers.Add("Authorization", "OAuth " + GetAccessToken());
            cli.Encoding = Encoding.UTF8;
            if (verb == "GET")
            {
                return cli.DownloadString("https://cloud-api.yandex.net/v1" + path + "?" + query);
            }

            return cli.UploadString("https://cloud-api.yandex.net/v1" + path + "?" + query, verb, "");
        }
    }

    /// <summary>
    /// Joins two URL path parts, adding a slash only when path1 lacks a trailing one. Examples:
    /// ("/a", "b") gives /a/b, ("/a/", "b") gives /a/b, and an empty part returns the other
    /// unchanged; path2 is not trimmed, so ("/a/", "/b") gives /a//b.
    /// </summary>
    internal static string CombineUrlPath(string path1, string path2)
    {
        if (path1 == null || path2 == null)
        {
            throw new ArgumentNullException((path1 == null) ? nameof(path1) : nameof(path2));
        }
        else if (path2.Length == 0)
        {
            return path1;
        }
        else if (path1.Length == 0)
        {
            return path2;
        }
        else if (path1[path1.Length - 1] != '/')
        {
            return path1 + "/" + path2;
        }
        return path1 + path2;
    }

    /// <summary>
    /// Polls an operation status address until the body contains success, which returns true, or
    /// failure, which returns false; a request that throws also returns false. While neither word
    /// appears it keeps polling and sleeps longer each round: 1000 ms, then 1500 ms and so on up to
    /// 4000 ms, then 4000 ms each time.
    /// </summary>
    internal bool WaitForOperation(string address)
    {
        bool completed = false;
        int wait = 500;
        while (!completed)
        {
            try
            {
                using (WebClient cli = new WebClient())
                {
                    cli.Headers.Add("Authorization", "OAuth " + GetAccessToken());
                    cli.Encoding = Encoding.UTF8;

                    string data = cli.DownloadString(address);
                    if (data.Contains("success"))
                    {
                        completed = true;
                        break;
                    }
                    else if (data.Contains("failure"))
                    {
                        break;
                    }
                }

                if (wait < 4000)
                    wait += 500;
                System.Threading.Thread.Sleep(wait);
            }
            catch
            {
                break;
            }
        }
        return completed;
    }
}
namespace UploadStreams
{
    /// <summary>
    /// Uploads one file to Yandex Disk: GetLocation asks the API for an upload href and method,
    /// BeginUpload opens a streaming request to it, and OnUploadCompleted renames temporary
    /// uploads.
    /// </summary>
    internal class ResumableUploadStream : UploadStreamBase
    {
        /// <summary>
        /// The folder the file is uploaded into; its Id is the parent path, and its provider must
        /// be a YandexCloudProvider.
        /// </summary>
        private FolderEntry item;
        /// <summary>
        /// Set by GetLocation; true when the upload goes to a .uploadtmp name that must be renamed
        /// afterwards.
        /// </summary>
        private bool isZip = false;

        public ResumableUploadStream(FolderEntry item, System.IO.Stream sourceStream, string destPath, long contentLength, DateTime creation, DateTime modification)
            : base(sourceStream, destPath, contentLength, creation, modification, "")
        {
            this.item = item;
        }

        /// <summary>
        /// Files larger than 31457280 bytes whose names end, in any letter case, in one of the
        /// listed archive or video extensions are uploaded as name.uploadtmp. Example: a 40 MB
        /// movie.MP4 goes to movie.MP4.uploadtmp, while a 20 MB one keeps its name. The request
        /// always asks to overwrite an existing file.
        /// </summary>
        private Dictionary<string, object> GetLocation()
        {
            //GET /resources/upload?path=foo&overwrite=true
            isZip = (this.contentLength > 31457280 // 30 MB
                && (this.fileName.ToLower().EndsWith(".zip")
                || this.fileName.ToLower().EndsWith(".rar")
                || this.fileName.ToLower().EndsWith(".7z")
                || this.fileName.ToLower().EndsWith(".avi")
                || this.fileName.ToLower().EndsWith(".mp4")
                || this.fileName.ToLower().EndsWith(".mpg")
                || this.fileName.ToLower().EndsWith(".mpeg")
                || this.fileName.ToLower().EndsWith(".mkv")));

            string path = (this.isZip) ? (fileName + ".uploadtmp") : this.fileName;
            string result = (this.item.GetFileSystem() as YandexCloudProvider).SendApiRequest("/disk/resources/upload", "overwrite=true&path=" + HttpUtility.UrlEncode(YandexCloudProvider.CombineUrlPath(this.item.Id, path)));
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            return serializer.Deserialize<Dictionary<string, object>>(result);
        }

        /// <summary>
        /// Returns true once the request stream is open and the base transfer has been started; any
        /// failure while getting the location or opening the stream returns false.
        /// </summary>
        public override bool BeginUpload()
        {
            // Clears any request and stream left from an earlier attempt before building new ones.
            lastHttpReq = null;
            reqStream = null;

            try
            {
                Dictionary<string, object> dict = GetLocation();
                string href = (string)dict["href"];
                string method = (string)dict["method"];

                this.lastHttpReq = (HttpWebRequest)WebRequest.Create(href);
                this.lastHttpReq.Method = method;
                this.lastHttpReq.KeepAlive = true;
                // Each read or write may take 260 s, and the whole request 24 hours rather than
                // the default 100 s.
                this.lastHttpReq.ReadWriteTimeout = 260 * 1000;
                this.lastHttpReq.Timeout = 24 * 60 * 60 * 1000;
                this.lastHttpReq.ContentLength = this.contentLength;
                // Disables buffering so that data is written straight to the network; this
                // requires ContentLength to be set first, as it is above.
                this.lastHttpReq.AllowWriteStreamBuffering = false;
                this.reqStream = this.lastHttpReq.GetRequestStream();

                base.DoWorkAsync();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For uploads under a temporary name, reloads the parent folder's listing, renames
        /// name.uploadtmp back to the file name if it is found, and calls success(false); errors in
        /// these steps are ignored. This runs regardless of e, and the base handler is always
        /// called afterwards.
        /// </summary>
        protected override void OnUploadCompleted(System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (isZip)
            {
                try
                {
                    item.LoadListing();

                    FileEntry uploadTempFile = item.FindFile(fileName + ".uploadtmp");
                    if (uploadTempFile != null)
                        uploadTempFile.Rename(fileName);

                    this.success(false);
                }
                catch
                {
                    ;
                }
            }
            base.OnUploadCompleted(e);
        }
    }
}
namespace CloudYandex.Properties
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // This class was auto-generated by the StronglyTypedResourceBuilder
    // class via a tool like ResGen or Visual Studio.
    // To add or remove a member, edit your .ResX file then rerun ResGen
    // with the /str option, or rebuild your VS project.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        /// <summary>
        /// Created lazily by Manager on first access.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Culture used for lookups; null means the current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager Manager {
            get {
                // Builds the manager from this assembly once and reuses it afterwards.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("EvteVanDrive.Clouds.CloudYandex.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap GetYandexIcon48() {
            // Each getter looks up its named resource and casts it; a missing name gives null,
            // while a resource of another type throws InvalidCastException.
            object obj = Manager.GetObject("favicon_48_yandex", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap GetYandexIcon() {
            object obj = Manager.GetObject("favicon_yandex", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon GetYandexFaviconIcon() {
            object obj = Manager.GetObject("faviconyandex", resourceCulture);
            return ((System.Drawing.Icon)(obj));
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap GetYandexIcon32() {
            object obj = Manager.GetObject("yandex32", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
    }
}
