/*
 * WPF window code-behind whose constructor only loads the window's XAML-defined content.
 */
using System.Windows;

namespace Updates
{
    public partial class UpdateDownloadWindow : Window
    {
        public UpdateDownloadWindow()
        {
            InitializeComponent();
        }
    }
}
