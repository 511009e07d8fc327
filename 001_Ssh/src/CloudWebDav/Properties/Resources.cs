namespace CloudWebDav.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.Resources;
    using System.Runtime.CompilerServices;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0"), DebuggerNonUserCode]
    internal class Resources
    {
        static ResourceManager resourceMan;

        static CultureInfo resourceCulture;

        internal Resources()
        {}

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("EvteVanDrive.Clouds.CloudWebDav.Properties.Resources", typeof(Resources).Assembly);
                        resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            set { resourceCulture = value; }
        }

        internal static Bitmap Drive48DattoDriveIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("drive48_dattodrive", resourceCulture)); }
        }

        internal static Bitmap Drive48MagentaCloudIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("drive48_magenta_cloud", resourceCulture)); }
        }

        internal static Bitmap Drive48MailComIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("drive48_mail_com", resourceCulture)); }
        }

        internal static Bitmap Drive48StackIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("drive48_stack", resourceCulture)); }
        }

        internal static Bitmap Drive48YandexIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("drive48_yandex", resourceCulture)); }
        }

        internal static Bitmap Favicon32AdriveIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_32_adrive", resourceCulture)); }
        }

        internal static Bitmap Favicon32DattoDriveIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_32_dattodrive", resourceCulture)); }
        }

        internal static Bitmap Favicon32MagentaIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_32_magenta", resourceCulture)); }
        }

        internal static Bitmap Favicon32MailIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_32_mail", resourceCulture)); }
        }

        internal static Bitmap Favicon32StackIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_32_stack", resourceCulture)); }
        }

        internal static Bitmap Favicon48AdriveIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_adrive", resourceCulture)); }
        }

        internal static Bitmap Favicon48DattoDriveIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_dattodrive", resourceCulture)); }
        }

        internal static Bitmap Favicon48MagentaIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_magenta", resourceCulture)); }
        }

        internal static Bitmap Favicon48MailIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_mail", resourceCulture)); }
        }

        internal static Bitmap Favicon48StackIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_stack", resourceCulture)); }
        }

        internal static Bitmap Favicon48WebDavIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_webdav", resourceCulture)); }
        }

        internal static Bitmap Favicon48YandexIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_yandex", resourceCulture)); }
        }

        internal static Bitmap FaviconAdriveIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_adrive", resourceCulture)); }
        }

        internal static Bitmap favicon_dattodrive
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_dattodrive", resourceCulture)); }
        }

        internal static Bitmap FaviconMagentaIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_magenta", resourceCulture)); }
        }

        internal static Bitmap FaviconMailIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_mail", resourceCulture)); }
        }

        internal static Bitmap FaviconStackIcon
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_stack", resourceCulture)); }
        }

        internal static Bitmap favicon_yandex
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("favicon_yandex", resourceCulture)); }
        }

        internal static Icon FaviconDattoDriveAppIcon
        {
            get { return ((System.Drawing.Icon)ResourceManager.GetObject("favicondattodrive", resourceCulture)); }
        }

        internal static Icon FaviconStackAppIcon
        {
            get { return ((System.Drawing.Icon)ResourceManager.GetObject("faviconstack", resourceCulture)); }
        }

        internal static Bitmap WebDav16x16Image
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("webdav16x16", resourceCulture)); }
        }

        internal static Bitmap WebDav32x32Image
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("webdav32x32", resourceCulture)); }
        }

        internal static Bitmap yandex32
        {
            get { return ((System.Drawing.Bitmap)ResourceManager.GetObject("yandex32", resourceCulture)); }
        }
    }
}
