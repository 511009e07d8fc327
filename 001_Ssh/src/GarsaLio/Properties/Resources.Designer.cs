namespace GarsaLio.Properties
{
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new System.Resources.ResourceManager("EvteVanDrive.Clouds.GarsaLio.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            set
            {
                resourceCulture = value;
            }
        }

        internal static System.Drawing.Bitmap Favicon32Ftp
        {
            get
            {
                return (System.Drawing.Bitmap)ResourceManager.GetObject("favicon_32_ftp", resourceCulture);
            }
        }

        internal static System.Drawing.Bitmap Favicon48Ftp
        {
            get
            {
                return (System.Drawing.Bitmap)ResourceManager.GetObject("favicon_48_ftp", resourceCulture);
            }
        }

        internal static System.Drawing.Bitmap FtpIcon16x16
        {
            get
            {
                return (System.Drawing.Bitmap)ResourceManager.GetObject("ftpIcon16x16", resourceCulture);
            }
        }
    }
}
