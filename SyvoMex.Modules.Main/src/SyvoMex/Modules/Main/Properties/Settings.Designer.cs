using System.CodeDom.Compiler;
using System.Configuration;

namespace SyvoMex.Modules.Main.Properties
{
  [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
  internal sealed class Settings : ApplicationSettingsBase
  {
    private static Settings defaultInstance = (Settings) SettingsBase.Synchronized((SettingsBase) new Settings());

    public static Settings Instance
    {
      get
      {
        return Settings.defaultInstance;
      }
    }
  }
}
