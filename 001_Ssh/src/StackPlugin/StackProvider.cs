/*
 * Registers the Stack WebDAV provider, which starts with no server and chunked upload off. It
 * replaces the login dialog so that the user's entry becomes a full WebDAV address under
 * .stackstorage.com before logging in.
 */
using System;
using CloudWebDav.Properties;
using System.Windows.Forms;
using CloudStorage;
using WebDavPlugin;
using WebDavUi;

namespace StackPlugin
{
    [CloudClient("Stack")]
    [CloudDescription("Stack plugin")]
    public class StackProvider : WebDavProviderBase
    {
        public StackProvider()
            : base()
        {
            Name = "Stack";
            SetIcon(Resources.FaviconStackIcon);
            SetThumbnail(Resources.Favicon32StackIcon);
            SetPreview(Resources.Favicon48StackIcon);

            Server = "";
            EnableChunkUpload = false;
            AllowCheckExistenceBeforeUpload = false;
            SetTooLowExpectTimeoutForPreAuthenticate(false);
        }

        protected override bool ShowLoginDialog()
        {
            using (ServerSettingsDialog loginForm = new ServerSettingsDialog(Server, userName, password, EnableChunkUpload, Name, ".stackstorage.com"))
            {
                loginForm.Icon = Resources.FaviconStackAppIcon;

                if (loginForm.ShowDialog() == DialogResult.OK)
                {
                    Server = loginForm.Server;
                    if (Server.Length == 0)
                        return false;

                    try
                    {
                        // A stored server already carries the domain.
                        if (!Server.EndsWith(".stackstorage.com/remote.php/webdav"))
                            Server += ".stackstorage.com/remote.php/webdav";
                        if (!Server.StartsWith("http"))
                        {
                            Server = "https://" + Server;
                        }

                        Uri uri = new Uri(Server);
                        SetBasePath(uri.AbsolutePath);

                        // Credentials are stored only after the address has passed Uri parsing.
                        userName = loginForm.UserName;
                        password = loginForm.Password;

                        return Login();
                    }
                    catch
                    {
                        return false;
                    }
                }
                return false;
            }
        }
    }
}
