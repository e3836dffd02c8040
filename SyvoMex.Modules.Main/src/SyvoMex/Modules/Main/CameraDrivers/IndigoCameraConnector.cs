/*
 * Connects the Run screen to a camera on an INDIGO server: connects to the server set in the
 * INDIGO server connection (IP address and port, default 7624) or, when no address is set, to the
 * first server found by multicast DNS (service type _indigo._tcp), waits for its devices, picks the
 * CCD device by name (or the first one when none is named and the choice is interactive),
 * switches the device on (CONNECTION) and hands back the device (whose server is the open
 * client), its name, its capture modes (CCD_MODE items, name to label) and the capture mode to
 * use. A device already connected is kept unless a reconnect is forced or another camera is asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using BitFactory.Logging;
using Makaretu.Dns;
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
        /// <summary>The service type INDIGO servers announce by multicast DNS.</summary>
        private const string IndigoServiceType = "_indigo._tcp";

        /// <param name="indigoCamera">The device handed back by the last call, or null.</param>
        /// <param name="directConnect">Connect to the named camera without a choice (start with the last used camera).</param>
        /// <param name="ownerWindow">The Run screen's window; the TCP client shows no dialog of its own.</param>
        /// <param name="serverConnection">The server to connect to; without an IP address the server is found by multicast DNS.</param>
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
                var (host, port) = serverConnection == null || string.IsNullOrWhiteSpace(serverConnection.IpAddress)
                    ? await DiscoverServer(timeoutSeconds)
                    : (serverConnection.IpAddress.Trim(), serverConnection.Port);
                var server = new Server("INDIGO", host, port, loggingService);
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

        /// <summary>
        /// Asks by multicast DNS for INDIGO servers and takes the first that answers with its port
        /// (SRV record) and its IPv4 address (A record of the SRV's host, else the address it answered from).
        /// </summary>
        private static async Task<(string, int)> DiscoverServer(int timeoutSeconds)
        {
            var found = new TaskCompletionSource<(string, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (var mdns = new MulticastService())
            using (var discovery = new ServiceDiscovery(mdns))
            {
                discovery.ServiceInstanceDiscovered += (sender, e) =>
                {
                    List<ResourceRecord> records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
                    SRVRecord service = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == e.ServiceInstanceName);
                    if (service != null)
                    {
                        IPAddress address = records.OfType<ARecord>().FirstOrDefault(r => r.Name == service.Target)?.Address ?? e.RemoteEndPoint.Address;
                        found.TrySetResult((address.ToString(), service.Port));
                    }
                };
                mdns.NetworkInterfaceDiscovered += (sender, e) => discovery.QueryServiceInstances(IndigoServiceType);
                mdns.Start();
                if (await Task.WhenAny(found.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))) != found.Task)
                {
                    throw new TimeoutException("No INDIGO server was found on the network within " + timeoutSeconds + " s: enter its IP address (and port) in the Indigo server connection settings");
                }
                return found.Task.Result;
            }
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
