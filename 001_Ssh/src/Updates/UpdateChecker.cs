/*
 * Checks in the background whether a newer build exists and later offers to fetch it. Start begins
 * an async download of the version check address; OnVersionCheckCompleted then removes and
 * disposes the client and reads the reply: "ok" means current, any other text means a new version,
 * which is logged, timestamped in the settings and announced to the user. The reply is kept as the
 * update address only when it starts with the product's website or download prefix. PromptUpdate
 * uses that address afterwards, so _updateUrl is the only state joining the two steps and an empty
 * value means no update.
 */
using System;
using System.Text;
using System.Net;
using System.Web;
using System.Windows.Forms;
using System.Diagnostics;
using Logging2;
using System.Windows;
using AboutViewModels;


namespace Updates
{
    internal class UpdateChecker
    {
        /// <summary>
        /// Exists only from Start until the completion handler runs.
        /// </summary>
        private WebClient _client;
        private string _updateUrl;

        public string UpdateUrl()
        {
            return _updateUrl;
        }

        private void SetUpdateUrl(string value)
        {
            _updateUrl = value;
        }

        public UpdateChecker()
        {
            SetUpdateUrl("");
        }

        /// <summary>
        /// True only after a reply that began with one of the accepted prefixes.
        /// </summary>
        public bool HasUpdate()
        {
            return !String.IsNullOrEmpty(UpdateUrl());
        }

        /// <summary>
        /// Starts the version check; the reply goes to OnVersionCheckCompleted.
        /// </summary>
        public void Start()
        {
            // Start must not run again before the reply arrives: a second call replaces _client,
            // and the first completion would then dispose the newer client.
            _client = new WebClient();
            _client.DownloadStringCompleted += this.OnVersionCheckCompleted;
            _client.DownloadStringAsync(new Uri(Application.AppInfo.VersionCheckUrl()));
        }

        /// <summary>
        /// Called when the version check has finished.
        /// When the server reports a new version, it is logged, the check time is stored,
        /// the update address is kept only when it points to the product's own sites,
        /// and the user is told to restart to install it.
        /// Finally the about view refreshes its version state.
        /// </summary>
        private void OnVersionCheckCompleted(Object sender, System.Net.DownloadStringCompletedEventArgs e)
        {
            // Cleanup comes first so the client is released whatever the outcome.
            _client.DownloadStringCompleted -= this.OnVersionCheckCompleted;
            _client.Dispose();
            _client = null;

            // A cancelled or failed request changes nothing; only the about view refresh below
            // runs.
            if (!e.Cancelled && e.Error == null)
            {
                string curStr = e.Result;
                if (curStr != "ok")
                {
                    string lastVersioncheck = FileTransferApp.AppSettings.GetInstance().SettingsFile.GetValue("LastVersioncheck");
                    DateTime lastVersionDate = DateTime.MinValue;
                    try
                    {
                        // An unset or unreadable stored value leaves DateTime.MinValue.
                        lastVersionDate = DateTime.Parse(lastVersioncheck);
                    }
                    catch
                    {

                    }

                    Logging2.AppLog.GetInstance().Write(Logging2.AppLog.LogLevel.Warning, Localization.Localizer.Instance.GetResource("NEWVERSION"));

                    // Stored in the current culture's date format and saved at once.
                    FileTransferApp.AppSettings.GetInstance().SettingsFile.SetValue("LastVersioncheck", DateTime.Now.ToString());
                    FileTransferApp.AppSettings.GetInstance().SettingsFile.Save();

                    // A reply outside the accepted prefixes still triggers the message but leaves
                    // HasUpdate false.
                    if (curStr.StartsWith(Application.AppInfo.WebsiteUrl())
                    || curStr.StartsWith(Application.AppInfo.DownloadUrl()))
                    {
                        SetUpdateUrl(curStr);
                    }
                    string restart = Localization.Localizer.Instance.GetResource("NEWVERSION") + Environment.NewLine + Localization.Localizer.Instance.GetResource("RESTARTTOINSTALL");

                    Helpers.ShellHelper.ShowMessage(restart, Application.AppInfo.ProductName(), false, false);
                }
                else
                {

                    Logging2.AppLog.GetInstance().Write(Logging2.AppLog.LogLevel.Info, Localization.Localizer.Instance.GetResource("NONEWVERSION"));
                }
            }

            // Runs on every outcome so the about view reflects the latest result.
            CommonServiceLocator.ServiceLocator.Current.GetInstance<AboutViewModel>().RefreshVersionState();
        }

        /// <summary>
        /// Does nothing without an update address; every exception is swallowed.
        /// </summary>
        public void PromptUpdate()
        {
            try
            {
                if (!String.IsNullOrEmpty(UpdateUrl()))
                {
                    if (Helpers.ShellHelper.ShowMessage(Localization.Localizer.Instance.GetResource("NEWVERSION") + ". " + Localization.Localizer.Instance.GetResource("UPGRADENOW"),
                    Application.AppInfo.ProductName(),
                    true,
                    true))
                    {
                        Uri uri = new Uri(this.UpdateUrl());
                        string filename = System.IO.Path.GetFileName(uri.LocalPath);
                        // The test is a case-sensitive suffix on the path's last segment, without
                        // the dot. Example: ".../setup.exe" opens the download window, while a
                        // path ending in "/" gives an empty name and is opened through the shell.
                        if (!filename.EndsWith("exe") && !filename.EndsWith("zip"))
                        {
                            try
                            {
                                System.Diagnostics.Process.Start(this.UpdateUrl());
                            }
                            catch
                            {
                                //ignore
                            }
                            return;
                        }

                        // The address is handed on with an empty second argument.
                        UpdateDownloadViewModel viewModel = new UpdateDownloadViewModel(
                            this.UpdateUrl(), "");
                        WindowManager.MessageBus.ShowWindowByViewModel(viewModel, null);
                    }
                }
            }
            catch
            {
                //ignore
            }
        }
    }
}
