using System;
using System.IO;
using Application;
using FileTransferApp;
using Localization;
using Tray;

namespace Logging2
{
    /// <summary>
    /// The application log. Lines go to a file in the LogFolder setting while SaveLogs is on;
    /// Debug and Verbose lines only while DetailedLog is on as well.
    /// </summary>
    public class AppLog
    {
        public enum LogLevel
        {
            Normal,
            Info,
            Debug,
            Important,
            Warning,
            Error,
            Verbose
        }

        private static readonly AppLog instance = new AppLog();

        private readonly object fileLock = new object();

        public static AppLog GetInstance()
        {
            return instance;
        }

        public void Write(LogLevel level, string text)
        {
            SettingsFile settings = AppSettings.GetInstance().SettingsFile;
            if ((level == LogLevel.Debug || level == LogLevel.Verbose) && !settings.GetBool("DetailedLog"))
                return;
            if (!settings.GetBool("SaveLogs"))
                return;
            try
            {
                string folder = settings.GetValue("LogFolder");
                lock (fileLock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, AppInfo.ProductName() + ".log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + text + Environment.NewLine);
                }
            }
            catch
            {
                // A log that cannot be written never stops the caller.
            }
        }

        public void LogLocalized(LogLevel level, string id, params object[] args)
        {
            Write(level, Localizer.Instance.GetFormattedResource(id, args));
        }

        /// <summary>
        /// Logs the text and shows it on the tray icon, on the UI thread, once there is one.
        /// </summary>
        public void ShowBalloonTip(LogLevel level, string text)
        {
            Write(level, text);
            if (GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher != null)
                GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() => TrayIcon.Instance.ShowBalloon(text));
        }
    }
}
