using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Contract for a camera that can take exposures and control its cooler.
/// </summary>
internal interface ICameraDevice : IDisposable
{
    CameraInfoEntity CameraInfo { get; }

    Task ApplySettings(SettingsEntity settings);

    Task<ImageEntity> CaptureImage(double exposureSeconds, int? gain, CancellationToken cancellationToken, bool isDark = false, AcquisitionOverrideSettingsEntity overrideSettings = null);

    Task SetCooler(bool enabled, int targetTemperature);

    Task<CoolerState> GetCoolerState();

    Task<double?> GetCcdTemperature();

    Task AbortExposure();
}
