using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace SyvoMex.Modules.Main.Properties
{
  [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
  [DebuggerNonUserCode]
  public class Resources
  {
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal Resources()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static ResourceManager ResourceManager
    {
      get
      {
        if (Resources.resourceMan == null)
          Resources.resourceMan = new ResourceManager(ResourceStore.LookupString(47333), typeof (Resources).Assembly);
        return Resources.resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static CultureInfo Culture
    {
      get
      {
        return Resources.resourceCulture;
      }
      set
      {
        Resources.resourceCulture = value;
      }
    }

    public static string License
    {
      get
      {
        return Resources.ResourceManager.GetString(ResourceStore.LookupString(47312), Resources.resourceCulture);
      }
    }

    public static string LicensePlain
    {
      get
      {
        return Resources.ResourceManager.GetString(ResourceStore.LookupString(47144), Resources.resourceCulture);
      }
    }

    public static string ThirdPartyComponents
    {
      get
      {
        return Resources.ResourceManager.GetString(ResourceStore.LookupString(47141), Resources.resourceCulture);
      }
    }
  }
}
