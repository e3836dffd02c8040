/*
 * Connects the Run screen to a camera on an INDIGO server: connects to the server set in the
 * INDIGO server connection (IP address and port, default 7624), waits for its devices, picks the
 * CCD device by name (or the first one when none is named and the choice is interactive),
 * switches the device on (CONNECTION) and hands back the device (whose server is the open
 * client), its name, its capture modes (CCD_MODE items, name to label) and the capture mode to
 * use. A device already connected is kept unless a reconnect is forced or another camera is asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BitFactory.Logging;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.Main.Model.Indigo;

namespace SyvoMex.Modules.Main
{
    internal static class IndigoCameraConnector
    {
        /// <summary>INDIGO device interface bit of a CCD (INFO.DEVICE_INTERFACE).</summary>
        private const int CcdInterface = 2;
        private const int PollMilliseconds = 50;

        /// <param name="indigoCamera">The device handed back by the last call, or null.</param>
        /// <param name="directConnect">Connect to the named camera without a choice (start with the last used camera).</param>
        /// <param name="ownerWindow">The Run screen's window; the TCP client shows no dialog of its own.</param>
        /// <param name="serverConnection">The server to connect to; without an IP address there is none to connect to.</param>
        public static Task<(object, string, Dictionary<string, string>, string)> ConnectIndigoCamera(object indigoCamera, bool directConnect, string cameraName, NativeWindow ownerWindow,
            int timeoutSeconds, string captureMode, ILoggingService loggingService, IndigoServerConnectionEntity serverConnection, bool forceReconnect)
        {
            return Connect(indigoCamera, directConnect, cameraName, timeoutSeconds, captureMode, loggingService, serverConnection, forceReconnect);
        }

        /// <summary>ConnectIndigoCamera without the window, which the connection does not use.</summary>
        internal static async Task<(object, string, Dictionary<string, string>, string)> Connect(object indigoCamera, bool directConnect, string cameraName,
            int timeoutSeconds, string captureMode, ILoggingService loggingService, IndigoServerConnectionEntity serverConnection, bool forceReconnect)
        {
            Device camera = indigoCamera as Device;
            if (camera == null || forceReconnect || !camera.ParentServer.IsConnected || (!string.IsNullOrWhiteSpace(cameraName) && camera.Name != cameraName))
            {
                camera?.ParentServer.Disconnect();
                if (serverConnection == null || string.IsNullOrWhiteSpace(serverConnection.IpAddress))
                {
                    throw new InvalidOperationException("No INDIGO server is set: enter its IP address (and port) in the Indigo server connection settings");
                }

                var server = new Server("INDIGO", serverConnection.IpAddress.Trim(), serverConnection.Port, loggingService);
                await server.Connect(timeoutSeconds);
                try
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
                    camera = await FindCamera(server, cameraName, directConnect, deadline);
                    await SwitchOn(camera, deadline);
                }
                catch
                {
                    server.Disconnect();
                    throw;
                }
            }

            var captureModes = new Dictionary<string, string>();
            SwitchProperty modes = camera.GetProperty<SwitchProperty>("CCD_MODE");
            if (modes != null)
            {
                foreach (SwitchItem item in modes.Items.Cast<SwitchItem>())
                {
                    captureModes[item.Name] = item.Label ?? item.Name;
                }
            }
            if (string.IsNullOrWhiteSpace(captureMode) || !captureModes.ContainsKey(captureMode))
            {
                captureMode = modes?.Items.Cast<SwitchItem>().FirstOrDefault(i => i.Value)?.Name ?? captureModes.Keys.FirstOrDefault();
            }

            loggingService?.LogEvent($"INDIGO camera '{camera.Name}' on {camera.ParentServer}, capture mode '{captureMode}'", MessageOrigin.Indigo, LogSeverity.Info);
            return (camera, camera.Name, captureModes, captureMode);
        }

        private static bool IsCamera(Device device)
        {
            if (device.GetProperty("CCD_EXPOSURE") != null)
            {
                return true;
            }
            TextItem deviceInterface = device.GetProperty<TextProperty>("INFO")?.Items.Cast<TextItem>().FirstOrDefault(i => i.Name == "DEVICE_INTERFACE");
            return deviceInterface != null && int.TryParse(deviceInterface.Value, out int bits) && (bits & CcdInterface) != 0;
        }

        /// <summary>
        /// Waits for the named camera; without a name (or, when a choice is allowed, when the name
        /// is not found before the deadline) the first camera is taken.
        /// </summary>
        private static async Task<Device> FindCamera(Server server, string cameraName, bool directConnect, DateTime deadline)
        {
            bool named = !string.IsNullOrWhiteSpace(cameraName);
            while (true)
            {
                List<Device> cameras = server.Devices.Where(IsCamera).ToList();
                Device camera = named ? cameras.FirstOrDefault(d => d.Name == cameraName) : cameras.FirstOrDefault();
                if (camera != null)
                {
                    return camera;
                }
                if (DateTime.UtcNow > deadline)
                {
                    if (named && !directConnect && cameras.Count > 0)
                    {
                        return cameras[0];
                    }
                    throw new TimeoutException(named
                        ? $"The INDIGO camera '{cameraName}' was not found on {server}"
                        : $"No INDIGO camera was found on {server}");
                }
                await Task.Delay(PollMilliseconds);
            }
        }

        /// <summary>
        /// Connects the device (CONNECTION.CONNECTED) and waits until its exposure and image
        /// properties are defined.
        /// </summary>
        private static async Task SwitchOn(Device camera, DateTime deadline)
        {
            SwitchProperty connection = camera.GetProperty<SwitchProperty>("CONNECTION");
            if (connection != null && !connection.Items.Cast<SwitchItem>().Any(i => i.Name == "CONNECTED" && i.Value))
            {
                connection.SetSingleValue("CONNECTED", true);
            }
            while (camera.GetProperty("CCD_EXPOSURE") == null || camera.GetProperty("CCD_IMAGE") == null || connection?.State == "Busy")
            {
                if (connection?.State == "Alert")
                {
                    throw new ApplicationException($"The INDIGO camera '{camera.Name}' could not be connected: {connection.Message}");
                }
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"The INDIGO camera '{camera.Name}' did not connect in time");
                }
                await Task.Delay(PollMilliseconds);
            }
        }
    }
}
