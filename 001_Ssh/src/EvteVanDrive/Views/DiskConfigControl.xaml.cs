/*
 * Code-behind for the disk settings control: the clear-cache button runs the CacheViewModel's
 * ClearCacheCommand, and hyperlinks open their URI through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using ViewModels;

namespace EvteVanDrive.Views
{
    public partial class DiskConfigControl : UserControl
    {
        public DiskConfigControl()
        {
            InitializeComponent();
        }

        #region Event Handler

        private void clearCache_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as CacheViewModel).ClearCacheCommand.Execute(null);
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Launch errors are swallowed, and e.Handled is set only when Process.Start returns
            // without throwing.
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;

            }
            catch
            {
            }
        }
        #endregion
    }
}
