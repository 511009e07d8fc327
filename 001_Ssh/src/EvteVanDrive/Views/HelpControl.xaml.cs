/*
 * A WPF user control whose content is defined by its XAML markup.
 */
using System.Windows.Controls;

namespace EvteVanDrive.Views
{
    public partial class HelpControl : UserControl
    {

        public HelpControl()
        {
            InitializeComponent();
        }
    }

}
