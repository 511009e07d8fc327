// Stand-in for MahApps.Metro (not served here): the controls and members that GalbeTor's XAML and
// code use, built on plain WPF controls. Compile-only; on Windows the real library takes its place.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// This stub adds nothing to Window, so none of the MahApps.Metro window chrome, title bar or
    /// styling is present.
    /// </summary>
    public class MetroWindow : Window
    {
    }

    public class ItemClickEventArgs : RoutedEventArgs
    {
        public ItemClickEventArgs(object clickedItem)
        {
            ClickedItem = clickedItem;
        }

        public object ClickedItem { get; private set; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    /// <summary>A pane of items and options items beside a content area.</summary>
    [ContentProperty("Content")]
    public class HamburgerMenu : ContentControl
    {
        /// <summary>
        /// This stub defines no template, so the pane and its items are never drawn, unlike the
        /// MahApps.Metro HamburgerMenu, which shows them.
        /// </summary>
        public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register("IsPaneOpen", typeof(bool), typeof(HamburgerMenu), new PropertyMetadata(false));
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(HamburgerMenu), new PropertyMetadata(null));
        public static readonly DependencyProperty OptionsItemsSourceProperty = DependencyProperty.Register("OptionsItemsSource", typeof(IEnumerable), typeof(HamburgerMenu), new PropertyMetadata(null));
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(HamburgerMenu), new PropertyMetadata(null));
        public static readonly DependencyProperty OptionsItemTemplateProperty = DependencyProperty.Register("OptionsItemTemplate", typeof(DataTemplate), typeof(HamburgerMenu), new PropertyMetadata(null));

        public bool IsPaneOpen
        {
            get { return (bool)GetValue(IsPaneOpenProperty); }
            set { SetValue(IsPaneOpenProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public IEnumerable OptionsItemsSource
        {
            get { return (IEnumerable)GetValue(OptionsItemsSourceProperty); }
            set { SetValue(OptionsItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public DataTemplate OptionsItemTemplate
        {
            get { return (DataTemplate)GetValue(OptionsItemTemplateProperty); }
            set { SetValue(OptionsItemTemplateProperty, value); }
        }

        /// <summary>
        /// Neither event is ever raised in this stub, unlike MahApps.Metro, which raises ItemClick
        /// or OptionsItemClick when the user clicks an item.
        /// </summary>
        public event ItemClickEventHandler ItemClick;

        public event ItemClickEventHandler OptionsItemClick;
    }

    /// <summary>The item list that XAML gives to ItemsSource and OptionsItemsSource.</summary>
    public class HamburgerMenuItemCollection : FreezableCollection<HamburgerMenuIconItem>
    {
        protected override Freezable CreateInstanceCore()
        {
            return new HamburgerMenuItemCollection();
        }
    }

    /// <summary>An item of the hamburger menu: a label and the page it shows in Tag.</summary>
    public class HamburgerMenuIconItem : Freezable
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(HamburgerMenuIconItem), new PropertyMetadata(null));
        public static readonly DependencyProperty TagProperty = DependencyProperty.Register("Tag", typeof(object), typeof(HamburgerMenuIconItem), new PropertyMetadata(null));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new HamburgerMenuIconItem();
        }
    }
}
