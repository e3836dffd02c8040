using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using IndigoServer;
using Makaretu.Dns;
using Prism.Events;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.Main;
using SyvoMex.Modules.Main.CameraDrivers;
using SyvoMex.Modules.Main.Model.Indigo;
using Xunit;

namespace SyvoMex.Tests
{
    /// <summary>
    /// The INDIGO camera against the INDIGO server stand-in (stubs/IndigoServer), which the tests
    /// host on a free port of 127.0.0.1 set through the server connection setting or found by
    /// multicast DNS.
    /// </summary>
    public class IndigoTests : IDisposable
    {
        private readonly IndigoServerStandIn server = new IndigoServerStandIn();
        private readonly IndigoServerConnectionEntity connection;

        public IndigoTests()
        {
            connection = new IndigoServerConnectionEntity { IpAddress = "127.0.0.1", Port = server.Start(0) };
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Multicast DNS (Makaretu) uses the loopback interface only when no other interface is up, and
        /// would otherwise send its queries onto the network: discovery is tested only where loopback is
        /// the only network, as in the network namespace that .ci/run runs the tests in.
        /// </summary>
        public sealed class FactOnLoopbackOnlyAttribute : FactAttribute
        {
            public FactOnLoopbackOnlyAttribute()
            {
                if (MulticastService.GetNetworkInterfaces().Any(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    Skip = "Needs a machine whose only network is loopback (with a multicast route): multicast DNS would leave this machine through its other interfaces.";
                }
            }
        }

        [Fact]
        public async Task FindsTheServersCameraAndCapturesAnImageOfItsSize()
        {
            var (client, name, captureModes, captureMode) = await IndigoCameraConnector.Connect(null, false, null, 10, null, null, connection, false);

            Assert.Equal(IndigoServerStandIn.DeviceName, name);
            Assert.Contains(captureMode, captureModes.Keys);
            using (var camera = new IndiGoCamera(client, new EventAggregator(), new FixedSunAstroCalcService(), new NoObservingConditionsService(), false, 10000, captureMode))
            {
                ImageEntity image = await camera.CaptureImage(0.2, null, CancellationToken.None);

                Assert.Equal(IndigoServerStandIn.SensorWidth, image.ImageWidth);
                Assert.Equal(IndigoServerStandIn.SensorHeight, image.ImageHeight);

                camera.SetFrame(64, 32, 320, 240);
                image = await camera.CaptureImage(0.2, null, CancellationToken.None);

                Assert.Equal(320, image.ImageWidth);
                Assert.Equal(240, image.ImageHeight);
            }
            ((Device)client).ParentServer.Disconnect();
        }

        /// <summary>Without an address (the Run screen passes no connection then) the server is found by multicast DNS.</summary>
        [FactOnLoopbackOnly]
        public async Task FindsTheServerByMulticastDnsWhenNoAddressIsSet()
        {
            server.Announce();

            var (client, name, _, _) = await IndigoCameraConnector.Connect(null, false, null, 10, null, null, null, false);

            Assert.Equal(IndigoServerStandIn.DeviceName, name);
            Assert.Equal(connection.Port, ((Device)client).ParentServer.Port);
            ((Device)client).ParentServer.Disconnect();
        }

        /// <summary>Starting with the last used camera takes no other camera in its place.</summary>
        [Fact]
        public async Task DirectConnectToAnUnknownCameraFails()
        {
            await Assert.ThrowsAsync<TimeoutException>(() => IndigoCameraConnector.Connect(null, true, "No such camera", 1, null, null, connection, false));
        }
    }
}
