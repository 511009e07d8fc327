/*
 * Implements a WebDav cloud provider that signs in with a user name, password and server URL. It
 * checks them with a PROPFIND for quota properties and stores them, encrypted, in the account's
 * settings. Authenticate loads the stored values and calls Login. When a value is missing or Login
 * fails, it shows ServerSettingsDialog on the UI thread; ShowLoginDialog normalises the entered
 * server and calls Login again. CreateAccount runs Authenticate on a new account and names it
 * after the user and host, and Initialize then builds a single root folder and loads its listing.
 * basePath, taken from the server URL's path, lets ToRelativePath turn links into server-relative
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Windows.Forms;
using Providers;
using CloudStorage;
using Folders;
using Model;
using Accounts;
using Utilities;
using WebDavUi;

namespace WebDavPlugin
{
    [CloudClient("WebDav")]
    [CloudDescription("WebDav plugin")]
    public class WebDavProviderBase : CloudProvider
    {
        /// <summary>
        /// Plain-text credentials for the current session; Login writes them encrypted to the
        /// account, and GetCredential hands them to each request.
        /// </summary>
        protected String userName;
        protected String password;
        /// <summary>
        /// Path part of the server URL, or empty when that path is only "/"; ToRelativePath strips
        /// it from links.
        /// </summary>
        private string basePath;

        public string GetBasePath()
        {
            return basePath;
        }

        protected void SetBasePath(string value)
        {
            basePath = value;
        }
        /// <summary>
        /// When fixedServer is true, this is neither loaded nor saved here, so it must already hold
        /// a value before Authenticate reads its length.
        /// </summary>
        private String server;

        public String Server
        {
            get { return server; }
            protected set { server = value; }
        }
        protected bool fixedServer = false;
        /// <summary>
        /// When true, CreateAccount appends the server host in parentheses to the account name.
        /// </summary>
        protected bool includeHost;
        private bool isBusy;
        private bool isReadOnly;
        private bool tooLowExpectTimeoutForPreAuthenticate;
        private bool compatibilityMode;

        /// <summary>
        /// Settings the presets choose. No transfer reads them.
        /// </summary>
        public bool EnableChunkUpload { get; set; }

        public bool AllowCheckExistenceBeforeUpload { get; set; }

        protected void SetTooLowExpectTimeoutForPreAuthenticate(bool value)
        {
            tooLowExpectTimeoutForPreAuthenticate = value;
        }

        protected void SetCompatibilityMode(bool value)
        {
            compatibilityMode = value;
        }

        public bool GetIsBusy()
        {
            return isBusy;
        }

        public void SetIsBusy(bool value)
        {
            isBusy = value;
        }

        public bool GetIsReadOnly()
        {
            return isReadOnly;
        }

        protected void SetIsReadOnly(bool value)
        {
            isReadOnly = value;
        }

        /// <summary>
        /// Host names are included in account names by default. The server address is read from and
        /// written to the account unless fixedServer is set.
        /// </summary>
        public WebDavProviderBase()
        {
            Name = "WebDav";
            SetIcon(global::CloudWebDav.Properties.Resources.WebDav16x16Image);
            SetThumbnail(global::CloudWebDav.Properties.Resources.WebDav32x32Image);
            SetPreview(global::CloudWebDav.Properties.Resources.Favicon48WebDavIcon);

            fixedServer = false;
            SetIsReadOnly(false);
            includeHost = true;
            SetIsBusy(false);
        }

        public override void EditAccount(CloudAccount account)
        {
        }

        public override CloudAccount CreateAccount()
        {
            SetAccount(new CloudAccount());
            GetAccount().Provider = Name;
            if (Authenticate(GetAccount()))
            {
                try
                {
                    Uri uri = new Uri(Server);
                    GetAccount().Name = userName + (includeHost ? " (" + uri.Host + ")" : "");
                }
                catch
                {
                    return null;
                }
                return GetAccount();
            }
            return null;
        }

        /// <summary>
        /// A new NetworkCredential on each call, so a later change to userName or password reaches
        /// the next request.
        /// </summary>
        internal System.Net.NetworkCredential GetCredential()
        {
            return new System.Net.NetworkCredential(userName, password);
        }

        /// <summary>
        /// Returns false on any failure, whether network, XML or number parsing, and then stores
        /// nothing; only a probe that succeeds saves the credentials.
        /// </summary>
        protected bool Login()
        {
            try
            {
                // These ServicePointManager settings are process-wide: they drop the Expect:
                // 100-continue handshake and limit TLS to versions 1.0 to 1.2 for every later
                // request in the process.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                string data =
                @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<D:propfind xmlns:D=""DAV:"">
  <D:prop>
    <D:quota-available-bytes/>
    <D:quota-used-bytes/>
  </D:prop>
</D:propfind>
    ";


                using (WebClient w = new WebClient())
                {
                    w.Credentials = GetCredential();
                    // Depth 0 asks only for the properties of the collection itself, not of its
                    // children.
                    w.Headers.Add("Depth", "0");
                    w.Headers.Add("Accept", "*/*");
                    w.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                    string ur = Server;
                    if (!(ur.EndsWith("/") || ur.EndsWith(".php")))
                    {
                        ur += "/";
                    }
                    string result = w.UploadString(ur, "PROPFIND", data);
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, references to external DTDs or entities in the response
                    // are not fetched.
                    doc.XmlResolver = null;
                    XmlNamespaceManager nameSpaceManager = new XmlNamespaceManager(doc.NameTable);
                    nameSpaceManager.AddNamespace("d", "DAV:");
                    doc.LoadXml(result);
                    XmlNode node = doc.SelectSingleNode("//d:quota-available-bytes", nameSpaceManager);
                    if (node != null)
                    {
                        if (node.InnerText.Length > 0)
                            SetTotalSpace(long.Parse(node.InnerText));
                    }

                    // Total space becomes available plus used: 700 available and 300 used give
                    // used 300 and total 1000. An empty used value counts as 0.
                    node = doc.SelectSingleNode("//d:quota-used-bytes", nameSpaceManager);
                    if (node != null)
                    {
                        long us = 0;
                        if (node.InnerText.Length > 0)
                            us = long.Parse(node.InnerText);
                        SetUsedSpace(us);
                        SetTotalSpace(GetTotalSpace() + us);
                    }

                    // Settings are saved only after the quota response has parsed, and the server
                    // URL is saved only when this provider does not fix it.
                    GetAccount().SetSetting(Name + ".Login", CryptoAndJsonHelper.Encrypt(userName), false);
                    GetAccount().SetSetting(Name + ".Password", CryptoAndJsonHelper.Encrypt(password), false);
                    if (!fixedServer)
                    {
                        GetAccount().SetSetting(Name + ".Server", CryptoAndJsonHelper.Encrypt(server), false);
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true after a silent login with stored settings; otherwise it returns the login
        /// dialog's result, which includes a retried Login.
        /// </summary>
        public override bool Authenticate(CloudAccount account)
        {
            SetAccount(account);
            userName = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Login", ""));
            password = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Password", ""));
            if (!fixedServer)
            {
                server = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Server", ""));
            }

            bool ret = false;
            if (userName.Length > 0 && password.Length > 0 && server.Length > 0)
            {
                Uri uri = new Uri(server);
                SetBasePath(uri.AbsolutePath);
                if (GetBasePath() == "/")
                    SetBasePath("");
                ret = Login();
            }
            if (ret == false)
            {
                bool res = true;
                // The dialog must run on the UI thread; res carries its result back to this
                // caller.
                CryptoAndJsonHelper.InvokeOnUiThread(
                new System.Windows.Forms.MethodInvoker(delegate
                {
                    res = ShowLoginDialog();
                }));

                return res;
            }
            return true;
        }

        /// <summary>
        /// Cancel, or an empty server, gives false with no request. The entered server is stored in
        /// the field before it is checked, while userName and password are replaced only after the
        /// URI parses.
        /// </summary>
        protected virtual bool ShowLoginDialog()
        {
            using (ServerSettingsDialog f = new ServerSettingsDialog(server, userName, password, fixedServer, Name, null))
            {
                if (f.ShowDialog() == DialogResult.OK)
                {
                    server = f.Server;
                    if (server.Length == 0)
                    {
                        return false;
                    }
                    try
                    {
                        if (server.EndsWith("/"))
                            server = server.Substring(0, server.Length - 1);
                        if (!server.StartsWith("http"))
                        {
                            server = "https://" + server;
                        }
                        Uri uri = new Uri(server);
                        SetBasePath(uri.AbsolutePath);
                        if (GetBasePath() == "/")
                            SetBasePath("");

                        userName = f.UserName;
                        password = f.Password;
                        return Login();
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Builds one root folder for "/". If its listing fails, rootFolders is left as an empty
        /// list; if anything throws, it becomes null, except for InvalidProgramException, which
        /// propagates.
        /// </summary>
        public override bool Initialize()
        {
            try
            {
                rootFolders = new List<FolderEntry>();
                WebDavFolder root = new WebDavFolder("/", null, this);
                if (!root.LoadListing())
                {
                    return false;
                }
                rootFolders.Add(root);
                return true;
            }
            catch (System.InvalidProgramException )
            {
                throw;
            }
            catch
            {
                rootFolders = null;
                return false;
            }
        }

        /// <summary>
        /// Re-runs the quota probe, which also saves the credentials again and updates the space
        /// figures.
        /// </summary>
        public override bool CheckConnection()
        {
            return Login();
        }

        /// <summary>
        /// Compares only the entries held directly in rootFolders, not their descendants, and
        /// returns null when none matches.
        /// </summary>
        internal FolderEntry FindItemById(String ID)
        {
            foreach (FolderEntry entry in rootFolders)
            {
                if (entry.Id == ID)
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// ViewPublicLink is the only capability reported.
        /// </summary>
        public override bool Supports(ProviderCapability operation)
        {
            switch (operation)
            {
                case ProviderCapability.ViewPublicLink:
                    return true;
                default:
                    return false;
            }
        }

        internal string ToRelativePath(string fileLink)
        {
            if (fileLink.StartsWith("http"))
            {
                Uri link = new Uri(fileLink);
                fileLink = link.AbsolutePath;
            }
            if (fileLink.StartsWith(GetBasePath()))
            {
                fileLink = fileLink.Remove(0, GetBasePath().Length);
            }

            return fileLink;
        }

        /// <summary>
        /// Defaults for subclasses: no etag and no preview image.
        /// </summary>
        internal virtual string GetEtag(FsItem item)
        {
            return "";
        }

        internal virtual byte[] GetPublicLinkPreview(FsItem item)
        {
            return null;
        }
    }
}
