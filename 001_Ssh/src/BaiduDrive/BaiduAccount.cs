/*
 * Connects the cloud-storage framework to Baidu's OAuth and PCS REST services. It obtains and
 * caches an access token, reads the user name and quota, lists one root folder and runs searches.
 * Tokens are kept with their expiry in the account's custom properties, encrypted through
 * CryptoAndJsonHelper. GetAccessToken and Authenticate reload the stored token and, when it has
 * expired, fall back to a refresh-token request and then to an interactive browser login. Each
 * network call here fetches its token through GetAccessToken, so an expired token is renewed on
 * demand. Initialize must run before FindItemById and Search, because both read rootFolders.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Web;
using System.Collections;
using CloudStorage;
using Provisioning;
using Folders;
using Model;
using BaiduCloud;
using BaiduPan.Files;
using Logging2;
using PyCn5xXRXQtoRU5NtuI;
using LoginDialogs;
using CLwXwGX2seafIlsxdS0;
using UXaM5PXgOb4012JHR8Z;
using Nrqne1pnKQ3GDWs1qGw;

namespace BaiduDrive
{
    [CloudClient("Baidu")]
    [CloudDescription("Baidu plugin")]
    class BaiduAccount : CloudProvider
    {
        /// <summary>
        /// _accessToken and tokenExpiry are the in-memory copy of the stored token. _userName is
        /// filled by CheckConnection and becomes the account name and the root folder's name.
        /// </summary>
        string _accessToken, _userName;

        /// <summary>
        /// Client credentials and the redirect URI are shared by the refresh request, the authorize
        /// URL and LoginState's code exchange. clientSecretSuffix is appended directly after
        /// clientSecret in both token requests.
        /// </summary>
        internal static string clientId = "YOUR_BAIDU_CLIENT_ID";
        internal static string clientSecret = "YOUR_BAIDU_CLIENT_SECRET";
        internal static string clientSecretSuffix = "";
        internal static string redirectUri = "https://www.clouddrive.example/links/thanks/";

        internal DateTime tokenExpiry;
        /// <summary>
        /// Remote folder under which listing and searching happen; Initialize builds the only root
        /// folder from it.
        /// </summary>
        internal static string appRootPath = "/apps/GalbeTor";

        /// <summary>
        /// Returns a token that has not yet expired, under a lock on this instance so that
        /// concurrent callers do not authenticate twice. When the account is flagged as newly
        /// created, the stored token and expiry are reloaded once and the flag is cleared. If the
        /// token is empty or tokenExpiry is not in the future, Authenticate runs its full fallback
        /// chain, which may open a login window. The lock is re-entrant, which matters because
        /// GetTokenFromRefreshToken calls back into this method while Authenticate is still inside
        /// it.
        /// </summary>
        internal string GetAccessToken()
        {
            lock (this)
            {
                if (GetAccount() != null && GetAccount().IsNewCreated())
                {
                    GetAccount().SetNewCreated(false);
                    _accessToken = CryptoAndJsonHelper.DecryptString(GetAccount().GetCustomProperty("Baidu.AccessTokenEnc", ""));
                    tokenExpiry = (DateTime)GetAccount().GetCustomProperty("Baidu.ExpireTime", (object)DateTime.MinValue);
                }

                if (_accessToken.Length > 0 && tokenExpiry > DateTime.Now)
                    return _accessToken;

                Authenticate(GetAccount());
                return _accessToken;
            }
        }

        /// <summary>
        /// Returns the given list unchanged.
        /// </summary>
        internal static ArrayList ToArrayList(ArrayList list)
        {
            return list;
        }

        /// <summary>
        /// Sets the provider name and the icon, thumbnail and preview images for this provider.
        /// </summary>
        public BaiduAccount()
        {
            Name = "Baidu";
            SetIcon(CloudBaidu.Properties.Resources.BaiduFavicon());
            SetThumbnail(CloudBaidu.Properties.Resources.BaiduIcon32());
            SetPreview(CloudBaidu.Properties.Resources.BaiduIcon48());
        }

        public override void EditAccount(CloudAccount settings)
        {

        }

        /// <summary>
        /// Creates and authenticates a fresh account, then CheckConnection fills _userName, which
        /// becomes the account name. Returns null when every login path fails; the new,
        /// unauthenticated account then stays set on this provider.
        /// </summary>
        public override CloudAccount CreateAccount()
        {
            SetAccount(new CloudAccount());
            GetAccount().Provider = "Baidu";
            if (Authenticate(GetAccount()))
            {
                CheckConnection();
                GetAccount().Name = _userName;
                return GetAccount();
            }

            return null;
        }

        /// <summary>
        /// Trades a refresh token for a new access token with a GET to the token endpoint, then
        /// stores the new access token, its expiry and the returned refresh token. Any failure,
        /// whether from the network, from JSON parsing or from a missing key, returns false, so
        /// Authenticate moves on to FullLogin.
        /// </summary>
        private bool GetTokenFromRefreshToken(string refreshToken)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    AppLog.GetInstance().WriteToLog(AppLog.LogLevel.Info, Name + ", Login with refresh token");

                    client.Encoding = System.Text.Encoding.UTF8;
                    string result = client.DownloadString("https://openapi.baidu.com/oauth/2.0/token?grant_type=refresh_token&refresh_token=" + refreshToken + "&client_id=" + clientId + "&scope=basic,netdisk&client_secret=" + clientSecret + clientSecretSuffix);
                    var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                    var jsonBmeta = serializer.Deserialize<Dictionary<string, object>>(result);
                    _accessToken = jsonBmeta["access_token"].ToString();

                    string newrefreshToken = jsonBmeta["refresh_token"].ToString();
                    int expiresIn = Int32.Parse(jsonBmeta["expires_in"].ToString());

                    // Expiry is local time plus the lifetime in seconds; for example, an
                    // expires_in of 3600 read at 10:00 gives 11:00.
                    tokenExpiry = DateTime.Now + new TimeSpan(0, 0, expiresIn);

                    // GetAccessToken returns the token just set here, because tokenExpiry is
                    // already in the future by this point.
                    GetAccount().SetCustomProperty("Baidu.AccessTokenEnc", CryptoAndJsonHelper.EncryptString(GetAccessToken()), false);

                    GetAccount().SetCustomProperty("Baidu.ExpireTime", tokenExpiry, false);
                    GetAccount().SetCustomProperty("Baidu.RefreshTokenEnc", CryptoAndJsonHelper.EncryptString(newrefreshToken), true);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries three sources in order: the stored access token if it has not expired, then a
        /// refresh-token request, then the interactive browser login. Missing properties default to
        /// an empty string and to DateTime.MinValue, which count as no token and as already
        /// expired.
        /// </summary>
        public override bool Authenticate(CloudAccount settings)
        {
            SetAccount(settings);

            _accessToken = CryptoAndJsonHelper.DecryptString(settings.GetCustomProperty("Baidu.AccessTokenEnc", ""));
            tokenExpiry = (DateTime)settings.GetCustomProperty("Baidu.ExpireTime", (object)DateTime.MinValue);

            if (_accessToken.Length > 0 && tokenExpiry > DateTime.Now)
                return true;

            string refreshTokenString = CryptoAndJsonHelper.DecryptString(settings.GetCustomProperty("Baidu.RefreshTokenEnc", ""));
            if (refreshTokenString.Length>0 && GetTokenFromRefreshToken(refreshTokenString))
                return true;

            return FullLogin();
        }

        /// <summary>
        /// Opens a browser dialog on the authorize URL and lets LoginState.ExchangeCodeForTokens
        /// inspect the URLs the dialog reaches. Once the callback has exchanged the returned code,
        /// the tokens are read from data.loginTokens and persisted. Returns false if the dialog
        /// ends without an access_token entry.
        /// </summary>
        private bool FullLogin()
        {
            LoginState data = new LoginState()
            { loginTokens = new Dictionary<string, string>() };

            // The state value is a random unsigned 32-bit number written in decimal, built from
            // four bytes of the cryptographic RNG.
            byte[] stateBytes = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(stateBytes);
            string state = BitConverter.ToUInt32(stateBytes, 0).ToString();

            BrowserLoginDialog.DoLogin("https://openapi.baidu.com/oauth/2.0/authorize?client_id=" + clientId // Our applicationID
                + "&state=" + state //Our state
                + "&display=popup&scope=basic,netdisk&force_login=1&response_type=code&redirect_uri=" + System.Web.HttpUtility.UrlEncode(redirectUri), //Our redirect URI
                Name, 957, 573,
                data.ExchangeCodeForTokens,
                false, CloudBaidu.Properties.Resources.BaiduFaviconIcon());

            if (data.loginTokens != null && data.loginTokens.ContainsKey("access_token"))
            {
                this._accessToken = data.loginTokens["access_token"];
                string refreshToken = data.loginTokens["refresh_token"];
                // Any "expires_in=" prefix is stripped before parsing; a value of 2592000 gives an
                // expiry thirty days from now.
                int expiresIn = Int32.Parse(data.loginTokens["expires_in"].Replace("expires_in=", ""));

                tokenExpiry = DateTime.Now + new TimeSpan(0, 0, expiresIn);

                GetAccount().SetCustomProperty("Baidu.AccessTokenEnc", CryptoAndJsonHelper.EncryptString(_accessToken), false);
                GetAccount().SetCustomProperty("Baidu.ExpireTime", tokenExpiry, false);
                GetAccount().SetCustomProperty("Baidu.RefreshTokenEnc",CryptoAndJsonHelper.EncryptString(refreshToken), false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a remote directory by POSTing an empty body to the mkdir method, with the path
        /// encoded by EncodePathUpper. The response body is not examined, so only an exception
        /// yields false.
        /// </summary>
        private bool CreateFolder(string dname)
        {
            using (WebClient client = new WebClient())
            {
                try
                {

                    string dirs = "method=mkdir&path=" + EncodePathUpper(dname) + "&access_token=" + GetAccessToken();

                    client.Encoding = System.Text.Encoding.UTF8;
                    String result = client.UploadString("https://pcs.baidu.com/rest/2.0/pcs/file?" + dirs, "");
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds rootFolders with a single BaiduFolder for appRootPath, named after the user name
        /// that CheckConnection fetched. If the listing fails, the method returns false and leaves
        /// the list empty. Other exceptions set rootFolders to null, except
        /// InvalidProgramException, which is rethrown.
        /// </summary>
        public override bool Initialize()
        {

            try
            {
                rootFolders = new List<FolderEntry>();
                CheckConnection();

                BaiduFolder root = new BaiduFolder(appRootPath, _userName, this);
                if (!root.LoadListing())
                    return false;

                rootFolders.Add(root);
                return true;
            }
            catch (InvalidProgramException p)
            {
                throw p;
            }
            catch
            {
                rootFolders = null;
                return false;
            }
        }

        /// <summary>
        /// Reads the logged-in user name, then the quota and used bytes, and passes both to the
        /// provider's space counters. A WebException returns true and any other exception returns
        /// false; in either case, values not yet read keep their earlier state.
        /// </summary>
        public override bool CheckConnection()
        {
            using (WebClient client = new WebClient())
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                string result = "";

                try
                {
                    result = client.DownloadString("https://openapi.baidu.com/rest/2.0/passport/users/getLoggedInUser?access_token=" + GetAccessToken());
                    var jsonBmeta = serializer.Deserialize<Dictionary<string, object>>(result);
                    _userName = (string)jsonBmeta["uname"];

                    result = client.DownloadString("https://pcs.baidu.com/rest/2.0/pcs/quota?method=info&access_token=" + GetAccessToken());
                    jsonBmeta = serializer.Deserialize<Dictionary<string, object>>(result);
                    SetTotalSpace(long.Parse(jsonBmeta["quota"].ToString()));
                    long used = long.Parse(jsonBmeta["used"].ToString());
                    SetUsedSpace(used);
                }
                catch (WebException)
                {
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks only the top-level entries in rootFolders and compares Id exactly; nested items
        /// are not searched, and a miss returns null.
        /// </summary>
        internal FolderEntry FindItemById(string id)
        {
            foreach (FolderEntry bf in rootFolders)
            {
                if (bf.Id == id)
                {
                    return bf;
                }
            }
            return null;
        }



        /// <summary>
        /// Client, Link and WebDavServer are reported as supported; DokanNetDrive and every other
        /// capability return false.
        /// </summary>
        public override bool Supports(ProviderCapability m)
        {
            bool ret = false;

            switch (m)
            {
                case ProviderCapability.Client:
                    ret = true;
                    break;
                case ProviderCapability.Link:
                    ret = true;
                    break;
                case ProviderCapability.WebDavServer:
                    ret = true;
                    break;
                case ProviderCapability.DokanNetDrive:
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// MD5 is the only checksum kind offered.
        /// </summary>
        public override List<ChecksumKind> GetChecksumKinds()
        {
            return new List<ChecksumKind> { ChecksumKind.Md5 };
        }

        /// <summary>
        /// Searches under the root folder's path and turns each hit into a BaiduFolder when isdir
        /// is "1", and into a BaiduPanFile otherwise. Errors are swallowed, so Done is always
        /// called with whatever was collected, which may be an empty list.
        /// </summary>
        public override void Search(SearchRequest listSearchResults)
        {
            List<FsItem> genFiles = new List<FsItem>();

            using (WebClient client = new WebClient())
            {
                string result = "";

                try
                {
                    //query parameteres http://developer.baidu.com/wiki/index.php?title=docs/pcs/rest/file_data_apis_list
                    string dirs = "https://pcs.baidu.com/rest/2.0/pcs/file?method=search&access_token=" + GetAccessToken() + "&re=1&path=" + System.Web.HttpUtility.UrlEncode(rootFolders[0].Id) + "&wd=" + System.Web.HttpUtility.UrlEncode(listSearchResults.Text);

                    result = client.DownloadString(dirs);

                    var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                    var jsonBmeta = serializer.Deserialize<Dictionary<string, object>>(result);
                    ArrayList fileMeta = (ArrayList)jsonBmeta["list"];

                    foreach (Dictionary<string, object> j in fileMeta)
                    {
                        if (j["isdir"].ToString() == "1")
                        {
                            BaiduFolder file = new BaiduFolder(j, this);
                            genFiles.Add(file);
                        }
                        else
                        {
                            BaiduPanFile file = new BaiduPanFile(j, this);
                            genFiles.Add(file);
                        }
                    }
                }
                catch
                {
                }
            }
            listSearchResults.Done(genFiles, true);
        }

        /// <summary>
        /// URL-encodes a path and upper-cases the two characters after each '%'. For "a/b",
        /// UrlEncode gives "a%2fb"; the '%' at index 1 turns "2f" into "2F", giving "a%2Fb". The
        /// loop stops two characters before the end, so the i+2 write stays in range, and an empty
        /// path comes back empty.
        /// </summary>
        internal static string EncodePathUpper(string path)
        {
            char[] chars = HttpUtility.UrlEncode(path).ToCharArray();
            for (int i = 0; i < chars.Length - 2; i++)
            {
                //lowercase turns to uppercase, for example %2f to %2F which is what Baidu uses as path fingerprint, otherwise conflict, and file will be overwritten
                if (chars[i] == '%')
                {
                    chars[i + 1] = char.ToUpper(chars[i + 1]);
                    chars[i + 2] = char.ToUpper(chars[i + 2]);
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Holds state between FullLogin and the dialog callback; FullLogin creates loginTokens
        /// beforehand and ExchangeCodeForTokens fills it.
        /// </summary>
        private sealed class LoginState
        {
            public Dictionary<string, string> loginTokens;

            /// <summary>
            /// Called with a URL from the login dialog. It returns false until the URL carries a
            /// non-empty code, then POSTs that code with the client credentials and stores
            /// access_token, expires_in and refresh_token as strings. Any failure returns false,
            /// including a second exchange, which would add duplicate keys.
            /// </summary>
            internal bool ExchangeCodeForTokens(string currentUrl)
            {
                try
                {
                    Uri url = new Uri(currentUrl);
                    String reqURL = url.ToString();
                    if (reqURL.Contains("code="))
                    {
                        //Second step, get token
                        string tokenExchangeCode = HttpUtility.ParseQueryString(url.Query)["code"];
                        if (string.IsNullOrEmpty(tokenExchangeCode)) return false;
                        String result;
                        using (WebClient client = new WebClient())
                        {
                            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                            client.Encoding = System.Text.Encoding.UTF8;
                            result = client.UploadString("https://openapi.baidu.com/oauth/2.0/token", "client_id=" + BaiduAccount.clientId + "&client_secret=" + BaiduAccount.clientSecret + BaiduAccount.clientSecretSuffix + "&redirect_uri=" + System.Web.HttpUtility.UrlEncode(BaiduAccount.redirectUri) + "&code=" + tokenExchangeCode + "&grant_type=authorization_code");
                            var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                            var jsonBmeta = serializer.Deserialize<Dictionary<string, object>>(result);
                            loginTokens.Add("access_token", jsonBmeta["access_token"].ToString());
                            loginTokens.Add("expires_in", jsonBmeta["expires_in"].ToString());
                            loginTokens.Add("refresh_token", jsonBmeta["refresh_token"].ToString());
                        }
                        return true;
                    }

                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
