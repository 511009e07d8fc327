using System.Windows;

namespace Updates2
{
    public partial class UpdateDownloadWindow : Window
    {
        public UpdateDownloadWindow()
        {
            InitializeComponent();
        }
    }
}
