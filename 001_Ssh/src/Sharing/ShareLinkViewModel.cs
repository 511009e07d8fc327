/*
 * Shows the sharing link for one file system item. The constructor fetches the link on a
 * background task while GettingLink is true, and the copy and mail commands stay unavailable until
 * GetLink stores a non-empty link and clears that flag. Both commands report failures through
 * ShellHelper message boxes instead of throwing.
 */
using System;
using System.Diagnostics;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Application;
using Helpers;
using Localization;
using Model;


namespace Sharing
{
    internal class ShareLinkViewModel : ViewModelBase
    {
        private FsItem _item;
        private string _link="";
        private bool _gettingLink = true;

        public ShareLinkViewModel(FsItem item)
        {
            _item = item;
            GettingLink = true;
            // GetLink runs off the UI thread, so the Link and GettingLink change notifications are
            // raised from that background thread.
            System.Threading.Tasks.Task.Factory.StartNew(()=>GetLink());
        }

        public string Link
        {
            get
            {
                return _link;
            }

            set
            {
                Set("Link", ref _link, value);
            }
        }

        public string FileName
        {
            get
            {
                return _item.Name;
            }
        }

        public bool GettingLink
        {
            get
            {
                return _gettingLink;
            }

            set
            {
                Set("GettingLink", ref _gettingLink, value);
            }
        }

        public String BuildStatusText{get{return  "Getting link for "+_item.Name; }}

        public System.Windows.Media.Imaging.BitmapImage CloudAccountIcon
        {
            get
            {
                // Each read converts the item's tree icon into a new frozen BitmapImage through
                // ShellHelper.ToBitmapImage.
                return ((System.Drawing.Bitmap)_item.GetTree()?.GetIcon()).ToBitmapImage();
            }
        }



        private RelayCommand _copyCommand;
        /// <summary>
        /// The command is created once on first read. Its CanExecute is false while the link is
        /// still being fetched, and a failed clipboard write shows a warning.
        /// </summary>
        public RelayCommand GetCopyCommand
        {
            get
            {
            if (_copyCommand == null)
                _copyCommand = new RelayCommand(() =>
                {
                    try
                    {
                        System.Windows.Forms.Clipboard.SetText(Link);
                    }
                    catch
                    {
                        ShellHelper.ShowMessage("The link could not be copied", AppInfo.ProductName(), false, true);
                    }

                },()=>!GettingLink);
            return _copyCommand;
            }
        }

        private RelayCommand _sharebymail;
        public RelayCommand GetMailCommand
        {
            get
            {
            if (_sharebymail == null)
                _sharebymail = new RelayCommand(() =>
                {
                    try
                    {
                        // Builds a mailto URI with no recipient and the item name as subject. The
                        // body joins localized phrases, the name and the link with %0D%0A, the
                        // URL-encoded CR LF line break, and the default mail handler opens it.
                        Process.Start("mailto:?subject=" + _item.Name + "&body=" + Localizer.Instance.GetResource("IHAVESHARED") + ":%0D%0A" + _item.Name + "%0D%0A%0D%0A" + Localizer.Instance.GetResource("CLICKONLINK") + ":%0D%0A" + Link + "%0D%0A%0D%0A" + Localizer.Instance.GetResource("SHAREDUSING"));
                    }
                    catch {

                        ShellHelper.ShowMessage("Email could not be sent", AppInfo.ProductName(), false, true);

                    }
                },()=>!GettingLink);
            return _sharebymail;
            }
        }

        /// <summary>
        /// An empty or null result shows a warning and leaves GettingLink true, so copy and mail
        /// stay disabled for this view model's lifetime.
        /// </summary>
        void GetLink()
        {
            var link = _item.GetFullPath();
            if (!String.IsNullOrEmpty(link))
            {
                Link = link;
                GettingLink = false;
            }               
            else
                ShellHelper.ShowMessage("Shared link could not be generated", AppInfo.ProductName(), false, true); 
        }
    }
}
