/*
 * Code-behind for a user control whose add-account button click runs AddAccountCommand on its view
 * model with no parameter.
 */
using System.Windows;
using System.Windows.Controls;
using CloudDriveViewModels;

namespace EvteVanDrive.Views
{
    public partial class DisksControl : UserControl
    {

        public DisksControl()
        {
            // Builds the XAML-defined content, so named elements and the click handler exist only
            // after this call.
            InitializeComponent();
        }

        #region Event Handler

        /// <summary>
        /// Requires a CloudAccountsViewModel DataContext.
        /// </summary>
        private void btnAddAccount_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as CloudAccountsViewModel).AddAccountCommand.Execute(null);
        }
        #endregion
    }

}
