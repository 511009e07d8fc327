/*
 * A WPF window whose layout and behaviour are defined by its XAML markup.
 */
using System.Windows;

namespace ErrorReporting
{
    public partial class ErrorReportWindow : Window
    {
        public ErrorReportWindow()
        {
            InitializeComponent();
        }
    }
}
