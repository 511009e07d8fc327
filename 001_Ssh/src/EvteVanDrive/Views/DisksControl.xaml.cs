using System.Windows;
using System.Windows.Controls;
using CloudDriveViewModels;

namespace EvteVanDrive.Views
{
    public partial class DisksControl : UserControl
    {

        public DisksControl()
        {
            InitializeComponent();
        }

        #region Event Handler

        /// <summary>
        /// Requires a CloudAccountsViewModel DataContext; despite its name, this button adds an account.
        /// </summary>
        private void btnHome_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as CloudAccountsViewModel).AddAccountCommand.Execute(null);
        }
        #endregion
    }

}
