/*
 * WPF window code-behind whose constructor only loads the window's XAML-defined content.
 */
using System.Windows;

namespace Sharing
{
    public partial class ShareLinkWindow : Window
    {
        public ShareLinkWindow()
        {
            InitializeComponent();
        }
    }
}
