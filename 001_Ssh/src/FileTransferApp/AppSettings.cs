/*
 * Keeps one process-wide settings object, built once by the static constructor and returned by
 * GetInstance. It wraps a SettingsFile and hooks that file's request and change events in the
 * constructor, so defaults can be supplied as soon as the object exists. When the file asks for a
 * setting, OnSettingRequested fills in a fixed default chosen by name, and names it does not list
 * leave the value untouched. The status flags all start false.
 */
using Application;
using System;
using System.Globalization;
namespace FileTransferApp
{
    internal class AppSettings
    {
        private static AppSettings instance;

        public SettingsFile SettingsFile;

        public bool IsLoaded;

        public bool IsDirty;

        public bool IsSaving;

        public bool IsReady;

        public static AppSettings GetInstance()
        {
            return instance;
        }
        /// <summary>
        /// A static constructor runs before the type is first used, so GetInstance never returns
        /// null.
        /// </summary>
        static AppSettings()
        {
            instance = new AppSettings();
        }

        public AppSettings()
        {
            IsLoaded = false;
            IsSaving = false;
            IsReady = false;
            // The file name is the product name in lower case plus ".xml", so a product name
            // "Sync" gives "sync.xml".
            SettingsFile = new SettingsFile("", AppInfo.ProductName().ToLower() + ".xml");
            // Subscribing here, before the constructor returns, means no caller can reach
            // SettingsFile before requests are answered with defaults.
            SettingsFile.SettingRequested += OnSettingRequested;
            SettingsFile.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// The handler is empty, so a changed setting triggers no further action in this class.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedArgs e)
        {
        }

        /// <summary>
        /// The match is an exact, case-sensitive string comparison, so each label must equal the
        /// requested name exactly as written.
        /// </summary>
        private void OnSettingRequested(object sender, SettingRequestArgs e)
        {
            switch (e.Name)
            {
                case "StartMinimized":
                    e.Value = false;
                    break;
                case "ShowSharedDrives":
                    e.Value = false;
                    break;
                case "DefailtProxyAuth":
                    e.Value = true;
                    break;
                case "ProxyUser":
                    e.Value = "";
                    break;
                case "ProxyPass":
                    e.Value = "";
                    break;
                case "MinimizeToTray":
                    e.Value = false;
                    break;
                case "DetailedLog":
                    e.Value = false;
                    break;
                case "SaveLogs":
                    e.Value = false;
                    break;
                case "LogFolder":
                    // This reads through the shared static instance rather than this object, so it
                    // relies on that instance having been created.
                    e.Value = instance.SettingsFile.GetDefaultLogFolder();
                    break;
                case "OpenExplorer":
                    e.Value = true;
                    break;
                case "DownloadSpeedLimit":
                    e.Value = 700;
                    break;
                case "UploadSpeedLimit":
                    e.Value = 700;
                    break;
                case "EnableUploadSpeedLimit":
                    e.Value = false;
                    break;
                case "EnableDownloadSpeedLimit":
                    e.Value = false;
                    break;
                case "ConcurrentDownloads":
                    e.Value = 9;
                    break;
                case "ConcurrentUploads":
                    e.Value = 9;
                    break;
                case "SimultaneousUploads":
                    e.Value = 5;
                    break;
                case "ConcurrentDownloadsPerSite":
                    e.Value = 4;
                    break;
                case "ConcurrentUploadsPerSite":
                    e.Value = 4;
                    break;
                case "Retries":
                    e.Value = 30;
                    break;
                case "Language":
                    // Uses the current culture name, for example "en-US".
                    e.Value = CultureInfo.CurrentCulture.Name;
                    break;
                case "EnablePassword":
                    e.Value = false;
                    break;
                case "EnableParallelChunks":
                    e.Value = false;
                    break;
                case "LastVersioncheck":
                    // Stores the earliest DateTime as text, formatted by the current culture.
                    e.Value = DateTime.MinValue.ToString();
                    break;
            }
        }
    }
}
