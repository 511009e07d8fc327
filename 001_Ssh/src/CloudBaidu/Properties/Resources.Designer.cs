namespace CloudBaidu.Properties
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
    internal static global::System.Resources.ResourceManager BaiduResourceManager
    {
      get
      {
        if ((resourceMan == null))
        {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("EvteVanDrive.Clouds.CloudBaidu.Properties.Resources", typeof(Resources).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo BaiduCulture
    {
      set
      {
        resourceCulture = value;
      }
    }

    internal static global::System.Drawing.Bitmap BaiduIcon32()
    {
      object obj = BaiduResourceManager.GetObject("favicon_32_baidu", resourceCulture);
      return ((global::System.Drawing.Bitmap)(obj));
    }

    internal static global::System.Drawing.Bitmap BaiduIcon48()
    {
      object obj = BaiduResourceManager.GetObject("favicon_48_baidu", resourceCulture);
      return ((global::System.Drawing.Bitmap)(obj));
    }

    internal static global::System.Drawing.Bitmap BaiduFavicon()
    {
      object obj = BaiduResourceManager.GetObject("favicon_baidu", resourceCulture);
      return ((global::System.Drawing.Bitmap)(obj));
    }

    internal static global::System.Drawing.Icon BaiduFaviconIcon()
    {
      object obj = BaiduResourceManager.GetObject("faviconbaidu", resourceCulture);
      return ((global::System.Drawing.Icon)(obj));
    }
  }
}
