using System;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
  [DisplayName("Indigo Server Connection")]
  [Serializable]
  public class IndigoServerConnectionEntity : BindableEntityBase
  {
    private string ipAddress;

    /// <summary>
    /// Please note that normally this does NOT need to be set because any Indigo server on the network should be discovered automatically.
    /// Only set if your server is not discovered automatically.
    /// </summary>
    [DisplayName("Force Ip Address")]
    [Browsable(true)]
    [Description("Please note that normally this does NOT need to be set because any Indigo server on the network should be discovered automatically." +
                 " Only set if your server is not discovered automatically.")]
    [PropertyOrderAttribute(1)]
    public string IpAddress
    {
      get => this.ipAddress;
      set => this.SetProperty(ref this.ipAddress, value);
    }

    /// <summary>
    ///  Please note that normally this does NOT need to be set because any Indigo server on the network should be discovered automatically.
    ///  Only set if your server is not discovered automatically.
    /// </summary>
    [DisplayName("Force Port Number")]
    [Browsable(true)]
    [Description("Please note that normally this does NOT need to be set because any Indigo server on the network should be discovered automatically." +
                 " Only set if your server is not discovered automatically.")]
    [PropertyOrderAttribute(2)]
    public int Port
    {
      get => this.port;
      set => this.SetProperty(ref this.port, value);
    }

    private int port = 7624;
  }
}
