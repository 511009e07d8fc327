using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace CXmWjUN7pTROcb0U9tL
{
    public partial class BuyLicenseWindow : Window
    {
        public BuyLicenseWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the purchase page in the browser; a failure to open it is ignored.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(e.Uri.AbsoluteUri);
            }
            catch
            {
            }
        }
    }
}
