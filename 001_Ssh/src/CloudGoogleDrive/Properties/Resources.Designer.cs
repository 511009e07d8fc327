namespace CloudGoogleDrive.Properties
{
  using System.Reflection;


  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
  internal class Resources
  {
    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resources()
    {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager GoogleDriveResourceManager
    {
      get
      {
        if ((resourceMan == null))
        {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("EvteVanDrive.Clouds.CloudGoogleDrive.Properties.Resources", typeof(Resources).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo GoogleDriveCulture
    {
      set
      {
        resourceCulture = value;
      }
    }

    internal static global::System.Drawing.Bitmap GoogleDriveIcon32()
    {
      object obj = GoogleDriveResourceManager.GetObject("_32_Google_Drive", resourceCulture);
      return ((global::System.Drawing.Bitmap)(obj));
    }

    internal static global::System.Drawing.Bitmap GoogleDriveIcon16()
    {
      object obj = GoogleDriveResourceManager.GetObject("favicon__google_drive_16x16", resourceCulture);
      return ((global::System.Drawing.Bitmap)(obj));
    }

    internal static global::System.Drawing.Bitmap GoogleDriveIcon48()
    {
      object obj = GoogleDriveResourceManager.GetObject("favicon_48_Google_Drive", resourceCulture);
      return ((global::System.Drawing.Bitmap)(obj));
    }

    internal static global::System.Drawing.Icon GoogleDriveFaviconIcon()
    {
      object obj = GoogleDriveResourceManager.GetObject("favicongoogledrive", resourceCulture);
      return ((global::System.Drawing.Icon)(obj));
    }
  }
}
