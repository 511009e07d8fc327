using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Settings;

namespace EvteVanDrive.Views
{
    public partial class OptionsControl : UserControl
    {

        public OptionsControl()
        {
            InitializeComponent();
        }

        #region Event Handler

        /// <summary>
        /// A PasswordBox does not bind, so the stored password is copied in on load and written
        /// back when the box loses focus.
        /// </summary>
        private void startupPassword_Loaded(object sender, RoutedEventArgs e)
        {
            this.startupPassword.Password = (this.DataContext as SettingsViewModel).StartupPassword;
        }

        private void startupPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            (this.DataContext as SettingsViewModel).StartupPassword = this.startupPassword.Password;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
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
