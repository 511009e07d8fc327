using System;
using System.Windows.Forms;
using Application;
using Helpers;

namespace Tray
{
    /// <summary>
    /// The notification-area icon: shown while the main window is hidden in the tray; a double
    /// click brings the window back. Created on the UI thread by its first use.
    /// </summary>
    internal class TrayIcon
    {
        private static TrayIcon instance;

        private readonly NotifyIcon notifyIcon;

        private TrayIcon()
        {
            this.notifyIcon = new NotifyIcon();
            this.notifyIcon.Icon = EvteVanDrive.Properties.Resources.LogoIcon;
            this.notifyIcon.Text = AppInfo.ProductName();
            this.notifyIcon.DoubleClick += this.NotifyIcon_DoubleClick;
        }

        public static TrayIcon Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TrayIcon();
                }
                return instance;
            }
        }

        public void Show()
        {
            this.notifyIcon.Visible = true;
        }

        public void Hide()
        {
            this.notifyIcon.Visible = false;
        }

        /// <summary>
        /// Shows the text in a balloon over the icon; the shell shows none while the icon is hidden.
        /// </summary>
        public void ShowBalloon(string text)
        {
            this.notifyIcon.ShowBalloonTip(5000, AppInfo.ProductName(), text, ToolTipIcon.Info);
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShellHelper.ActivateMainWindow();
        }
    }
}
