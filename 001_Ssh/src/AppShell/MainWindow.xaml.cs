/*
 * Hosts the main shell window: clicking a hamburger-menu item shows that page, minimizing can hide
 * the window to the tray, and the window can start minimized. Closing asks for confirmation when a
 * disk is connected, unless the shutting-down flag is set, and again when uploads are active.
 * AppServices shuts down only when the close goes ahead. The flag starts false and changes only
 * through SetShuttingDown.
 */
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Application;
using DiskMounting;
using FileTransferApp;
using Helpers;
using Tray;
using ViewModels;
using Localization;

namespace AppShell
{

    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// When true, closing skips the connected-disk prompt, but the active-upload prompt still
        /// applies.
        /// </summary>
        private bool isShuttingDown = false;

        public bool IsShuttingDown
        {
            get { return this.isShuttingDown; }
        }

        internal void SetShuttingDown(bool value)
        {
            this.isShuttingDown = value;
        }

        public MainWindow()
        {
            this.InitializeComponent();
            this.SetShuttingDown(false);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!this.IsShuttingDown)
            {
                // Counts disks in the Connected state, and any count above zero triggers the
                // prompt.
                if (AppServices.Instance().GetDiskRegistry().List.Count(d => d.State() == MountedDisk.DiskState.Connected) > 0)
                {
                    // ShowMessage's result is inverted, so a confirmed prompt leaves e.Cancel
                    // false and closing continues.
                    e.Cancel = !ShellHelper.ShowMessage(Localizer.Instance.GetResource("EXITSURE"), AppInfo.ProductName(), true, true);
                }
            }
            // Checked only if the disk prompt did not cancel, so a user who already declined is
            // not asked again.
            if (!e.Cancel && AppServices.Instance().GetUploadQueue().CountActive() > 0)
            {
                // Shows the uploads page and restores the window before asking, so the prompt
                // appears over a visible window rather than from the tray.
                this.HamburgerMenuControl.Content = this.uploadsPage;
                this.HamburgerMenuControl.IsPaneOpen = false;
                ShellHelper.ActivateMainWindow();
                e.Cancel = !ShellHelper.ShowMessage(Localizer.Instance.GetResource("EXITQUEUE"), AppInfo.ProductName(), true, true);

            }
            // Reached uncancelled only when every prompt shown was confirmed.
            if (!e.Cancel)
            {
                AppServices.Instance().Shutdown();
            }

        }

        private void HamburgerMenuControl_OnItemClick(object sender, ItemClickEventArgs e)
        {
            this.HamburgerMenuControl.Content = e.ClickedItem;
            this.HamburgerMenuControl.IsPaneOpen = false;
        }

        /// <summary>
        /// Options items behave like regular items: the clicked item becomes the content and the
        /// pane closes.
        /// </summary>
        private void HamburgerMenuControl_OnOptionsItemClick(object sender, ItemClickEventArgs e)
        {
            this.HamburgerMenuControl.Content = e.ClickedItem;
            this.HamburgerMenuControl.IsPaneOpen = false;
        }
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            (this.DataContext as AppTitleViewModel).LoadedCommand.Execute(null);
        }

        /// <summary>
        /// Any other state, including minimizing with MinimizeToTray off, hides the tray icon, so
        /// restoring the window removes it.
        /// </summary>
        private void MetroWindow_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                if (AppSettings.GetInstance().SettingsFile.GetBool("MinimizeToTray"))
                {
                    TrayIcon.Instance.Show();
                    this.Hide();
                    return;
                }
            }
            TrayIcon.Instance.Hide();
        }

        /// <summary>
        /// Runs after the first render, so the window is already shown when minimized, and
        /// StateChanged then decides whether it goes to the tray.
        /// </summary>
        private void MetroWindow_ContentRendered(object sender, EventArgs e)
        {
            if (AppSettings.GetInstance().SettingsFile.GetBool("StartMinimized"))
            {
                this.WindowState = WindowState.Minimized;
            }
        }
    }
}
