namespace SollaDor.Properties
{
    using System.Drawing;

    /// <summary>
    /// The menu's image, embedded as a blank 16x16 placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap logo16
        {
            get
            {
                return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("SollaDor.Properties.logo16.png"));
            }
        }
    }
}
