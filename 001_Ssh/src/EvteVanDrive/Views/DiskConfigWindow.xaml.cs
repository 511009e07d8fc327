/*
 * Hosts the disk configuration control and hands it the window's DataContext once the window has
 * loaded.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvteVanDrive.Views
{
    public partial class DiskConfigWindow : MetroWindow
    {
        public DiskConfigWindow()
        {
            InitializeComponent();
        }

        #region Event Handler

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Copied once at Loaded, so a DataContext set on the window later does not reach
            // configControl.
            this.configControl.DataContext = this.DataContext;
        }

        private void MetroWindow_Closed(object sender, EventArgs e)
        {

        }

        #endregion
    }
}
