namespace CloudDropBox.Properties
{
  using System.Reflection;


  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  internal class Resources
  {
    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resources()
    {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager DropBoxResourceManager
    {
      get
      {
        if ((resourceMan == null))
        {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("EvteVanDrive.Clouds.CloudDropBox.Properties.Resources", typeof(Resources).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo DropBoxCulture
    {
      set
      {
        resourceCulture = value;
      }
    }

    internal static global::System.Drawing.Bitmap DropBoxIcon32()
    {
      object obj = DropBoxResourceManager.GetObject("_32_Dropbo", resourceCulture);
      return (global::System.Drawing.Bitmap)(obj);
    }
    
    internal static global::System.Drawing.Bitmap DropBoxIcon48()
    {
      object obj = DropBoxResourceManager.GetObject("favicon_48_Dropbox", resourceCulture);
      return (global::System.Drawing.Bitmap)(obj);
    }

    internal static global::System.Drawing.Bitmap DropBoxFavicon()
    {
      object obj = DropBoxResourceManager.GetObject("favicondropbox", resourceCulture);
      return (global::System.Drawing.Bitmap)(obj);
    }
    
    internal static global::System.Drawing.Icon DropBoxFaviconIcon()
    {
      object obj = DropBoxResourceManager.GetObject("favicondropbox1", resourceCulture);
      return ((global::System.Drawing.Icon)(obj));
    }
  }
}
