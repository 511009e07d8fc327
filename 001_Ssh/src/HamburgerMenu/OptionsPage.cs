/*
 * Adds a ToolTip dependency property to a hamburger menu icon item, so XAML can set or bind a
 * tooltip on each page entry.
 */
using MahApps.Metro.Controls;
using System.Windows;

namespace HamburgerMenu
{
	public class OptionsPage : HamburgerMenuIconItem
	{
		public object ToolTip
		{
			get
			{
				return base.GetValue(OptionsPage.ToolTipProperty);
			}
			set
			{
				base.SetValue(OptionsPage.ToolTipProperty, value);
			}
		}

		public OptionsPage()
		{
		}

		static OptionsPage()
		{
			// The default value is null, so entries without a tooltip show none.
			OptionsPage.ToolTipProperty = DependencyProperty.Register("ToolTip", typeof(object), typeof(OptionsPage), new PropertyMetadata(null));
		}

		public static readonly DependencyProperty ToolTipProperty;
	}
}
