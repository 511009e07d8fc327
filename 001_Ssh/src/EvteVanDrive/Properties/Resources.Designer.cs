namespace EvteVanDrive.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("EvteVanDrive.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            set
            {
                resourceCulture = value;
            }
        }

        internal static System.Drawing.Icon AdriveDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("adrive_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon BaiduDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("baidu_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon BoxDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("box_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon DattodriveDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("dattodrive_disk", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48AdriveBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_adrive", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48BaiduBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_baidu", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48BoxBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_box", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48DattodriveBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_dattodrive", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48DropboxBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_dropbox", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48FtpBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_ftp", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48GoogleDriveBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_googledrive", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48HiDriveBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_hidrive", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48MagentaCloudBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_magenta_cloud", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48MailComBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_mail_com", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48MailRuBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_mail_ru", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48MediafireBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_mediafire", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48MegaBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_mega", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48NaverBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_naver", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48OneDriveBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_onedrive", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48PcloudBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_pcloud", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48SftpBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_sftp", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48SharepointBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_sharepoint", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48StackBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_stack", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Drive48YandexBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("drive48_yandex", resourceCulture); }
        }

        internal static System.Drawing.Icon DropboxDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("dropbox_disk", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Favicon48WebdavBitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_webdav", resourceCulture); }
        }

        internal static System.Drawing.Icon FtpDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("ftp_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon GoogleDriveDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("googledrive_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon HiDriveDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("hidrive_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon LogoIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("logo", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Logo256Bitmap
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("logo256x256", resourceCulture); }
        }

        internal static System.Drawing.Icon MagentaDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("magenta_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon MailRuDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("mail_ru_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon MailComDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("mailcom_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon MediafireDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("mediafire_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon MegaDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("mega_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon NaverDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("naver_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon OneDriveDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("onedrive_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon PcloudDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("pcloud_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon SftpDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("sftp_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon SharepointDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("sharepoint_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon StackDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("stack_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon WebdavDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("webdav_disk", resourceCulture); }
        }

        internal static System.Drawing.Icon window_arrow_down
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("window_arrow_down", resourceCulture); }
        }

        internal static System.Drawing.Icon window_arrow_up
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("window_arrow_up", resourceCulture); }
        }

        internal static System.Drawing.Icon window_updown
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("window_updown", resourceCulture); }
        }

        internal static System.Drawing.Icon YandexDiskIcon
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("yandex_disk", resourceCulture); }
        }
    }
}
