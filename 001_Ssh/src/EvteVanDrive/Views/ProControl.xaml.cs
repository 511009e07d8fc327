/*
 * A WPF user control whose content is defined by its XAML markup.
 */
using System.Windows.Controls;

namespace EvteVanDrive.Views
{
    public partial class ProControl : UserControl
    {

        public ProControl()
        {
            InitializeComponent();
        }
    }

}
