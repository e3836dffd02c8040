/*
 * Runs each camera class against its simulated device. Each test finds the one camera through its
 * make's selector or SDK, opens it with a shared event aggregator and the stub sun and weather
 * services, then hands it to two shared checks. AssertCaptureGrowsWithExposure sets a subframe and
 * compares a short and a long capture; AssertCoolerFollowsSettings switches the cooler on and off
 * and reads its state back. Two further tests start a 30-second exposure and cancel it after 200
 * ms to check how the capture ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.Interop;
using SyvoMex.Common.Infrastructure.Interop.ASICameraDll2;
using SyvoMex.Modules.Main.CameraDrivers;
using SyvoMex.Modules.Main.Model.CameraSelectors;
using Xunit;

namespace SyvoMex.Tests
{
    /// <summary>
    /// Each make's camera class against its device stand-in (stubs/native, ASCOM and Altaircam
    /// stubs): the search finds the simulated camera, a capture returns a frame of the subframe set
    /// whose pixels grow with the exposure, and the cooler reports the state it was set to.
    /// </summary>
    public class CameraTests
    {
        /// <summary>A window inside every simulated sensor, at an offset, its width a multiple of 8 as ZWO cameras want.</summary>
        private static readonly Rectangle Subframe = new Rectangle(64, 32, 640, 480);

        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own aggregator
        /// and stubs.
        /// </summary>
        private readonly IEventAggregator eventAggregator = new EventAggregator();
        private readonly IAstroCalcService astroCalcService = new FixedSunAstroCalcService();
        private readonly IObservingConditionsService observingConditionsService = new NoObservingConditionsService();

        [Fact]
        public async Task ZwoCameraFoundCapturesAndCools()
        {
            var found = new ZwoCameraSelector(null).FindCameras();

            // Assert.Single fails unless exactly one camera is found and returns it; its Key is
            // the id the camera class is opened with.
            var cameraId = Assert.Single(found).Key;
            Assert.False(string.IsNullOrWhiteSpace(found[cameraId].Serial));
            using (var camera = new ZwoCamera(cameraId, eventAggregator, astroCalcService, observingConditionsService, ASI_IMG_TYPE.ASI_IMG_RAW16))
            {
                // The serial seen during the search must match the one the opened camera reports,
                // which shows the id reached the same device.
                Assert.Equal(found[cameraId].Serial, camera.CameraInfo.SerialNumber);
                await AssertCaptureGrowsWithExposure(camera, 100);
                await AssertCoolerFollowsSettings(camera);
            }
        }

        /// <summary>The acquisition tells a stop from a camera failure by TaskCanceledException.</summary>
        [Fact]
        public async Task CancelledCaptureEndsWithTaskCanceledException()
        {
            int cameraId = new ZwoCameraSelector(null).FindCameras().Keys.Single();
            using (var camera = new ZwoCamera(cameraId, eventAggregator, astroCalcService, observingConditionsService, ASI_IMG_TYPE.ASI_IMG_RAW8))
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
            {
                var started = DateTime.UtcNow;
                // Assert.ThrowsAsync checks the exact type, so an OperationCanceledException or a
                // camera error fails here. The 30-second exposure is far longer than the 200 ms
                // token.
                await Assert.ThrowsAsync<TaskCanceledException>(() => camera.CaptureImage(30, null, cancellation.Token));
                // Ending within 5 s shows the wait was cut short rather than run for the full 30
                // seconds.
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
            }
        }

        [Fact]
        public async Task QhyCameraFoundCapturesAndCools()
        {
            string id = FindQhyCamera();

            using (var camera = new QhyCamera(id, eventAggregator, astroCalcService, observingConditionsService))
            {
                // The serial number is the second dash-separated part of the SDK id.
                Assert.Equal(id.Split('-')[1], camera.CameraInfo.SerialNumber);
                await AssertCaptureGrowsWithExposure(camera, 20);
                await AssertCoolerFollowsSettings(camera);
            }
        }

        /// <summary>A cancelled QHY capture ends the exposure in the SDK rather than waiting it out.</summary>
        [Fact]
        public async Task CancelledQhyCaptureEndsAtOnce()
        {
            using (var camera = new QhyCamera(FindQhyCamera(), eventAggregator, astroCalcService, observingConditionsService))
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
            {
                var cancelled = DateTime.MaxValue;
                // The callback records when the token fired, so the check below measures the time
                // from cancellation to the exception.
                cancellation.Token.Register(() => cancelled = DateTime.UtcNow);
                await Assert.ThrowsAsync<TaskCanceledException>(() => camera.CaptureImage(30, null, cancellation.Token));
                // Less than 1 s after the cancel, far short of the 30-second exposure.
                Assert.True(DateTime.UtcNow - cancelled < TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Opens the QHY SDK only long enough to confirm one connected camera and read the id at
        /// index 0 into a 100-character buffer. It releases the SDK before returning, and the
        /// camera class is given just the id string.
        /// </summary>
        private string FindQhyCamera()
        {
            var sdk = new QhySdk(eventAggregator);
            sdk.InitSdk();
            Assert.Equal(1u, sdk.GetNumberOfConnectedCameras());
            var id = new System.Text.StringBuilder(100);
            sdk.GetId(0, id);
            sdk.ReleaseSdk();
            return id.ToString();
        }

        [Fact]
        public async Task SvBonyCameraFoundCapturesAndCools()
        {
            var found = new SvBonyCameraSelector(eventAggregator, null).FindCameras();

            var camera = Assert.Single(found);
            // The selector's value for the camera is passed into the constructor along with its
            // key, and its Serial is checked against the opened camera.
            using (var svBonyCamera = new SvBonyCamera(camera.Key, camera.Value, eventAggregator, astroCalcService, observingConditionsService))
            {
                Assert.Equal(camera.Value.Serial, svBonyCamera.CameraInfo.SerialNumber);
                await AssertCaptureGrowsWithExposure(svBonyCamera, 100);
                await AssertCoolerFollowsSettings(svBonyCamera);
            }
        }

        [Fact]
        public async Task SxCameraFoundCapturesAndCools()
        {
            var selector = new SxCameraSelector(null);
            var found = selector.FindCameras();

            var handle = Assert.Single(found).Key;
            // The search result maps each handle to a name; the simulated camera's name starts
            // with H9.
            Assert.StartsWith("H9", found[handle]);
            using (var camera = new SxCamera(handle, selector.GetCameraSerial(handle), eventAggregator, astroCalcService, observingConditionsService))
            {
                // A null gain is passed, so the frame must come back with no gain recorded.
                var image = await AssertCaptureGrowsWithExposure(camera, null);
                Assert.Null(image.Gain);
                await AssertCoolerFollowsSettings(camera);
            }
        }

        [Fact]
        public async Task AscomCameraChosenCapturesAndCools()
        {
            string progId = CameraChooser.ChooseDriver(null);

            using (var camera = new AscomCamera(progId, eventAggregator, astroCalcService, observingConditionsService, true))
            {
                await AssertCaptureGrowsWithExposure(camera, 100);
                await AssertCoolerFollowsSettings(camera);
            }
        }

        [Fact]
        public async Task AltairCameraCapturesAndCools()
        {
            // Single throws unless the enumeration lists exactly one camera.
            string id = Altaircam.EnumV2().Single().id;

            using (var camera = new AltairCamera(id, eventAggregator, astroCalcService, observingConditionsService, SyvoMex.Common.Infrastructure.AltairCameraOperationMode.Pull))
            {
                await AssertCaptureGrowsWithExposure(camera, 200);
                await AssertCoolerFollowsSettings(camera);
            }
        }

        /// <summary>Two captures with the same gain: the longer one is brighter and both carry what they were taken with.</summary>
        private static async Task<ImageEntity> AssertCaptureGrowsWithExposure(CameraDeviceBase camera, int? gain)
        {
            // The subframe is set before both captures, so both frames have the 640 × 480 size
            // checked below.
            camera.Subframe = Subframe;
            var shortExposure = await camera.CaptureImage(0.02, gain, CancellationToken.None);
            // The long exposure is ten times the short one at the same gain, so the simulated
            // pixels must average higher.
            var longExposure = await camera.CaptureImage(0.2, gain, CancellationToken.None);

            Assert.Equal(Subframe.Width, longExposure.ImageWidth);
            Assert.Equal(Subframe.Height, longExposure.ImageHeight);
            // There is one array element per pixel: 640 × 480 = 307,200 values, a single channel
            // covering the subframe only.
            Assert.Equal(Subframe.Width * Subframe.Height, longExposure.ImageData.Length);
            Assert.True(longExposure.ImageData.Average() > shortExposure.ImageData.Average());
            Assert.Equal(0.2, longExposure.ExposureTime);
            // Gain is compared as double?, so a null gain must also come back null.
            Assert.Equal((double?)gain, longExposure.Gain);
            Assert.Equal(camera.CameraInfo.CameraName, longExposure.CameraName);
            // The observation time must fall within the last minute, which ties it to this
            // capture.
            Assert.True(longExposure.TryGetObservationUtcDateTime() > DateTime.UtcNow.AddMinutes(-1));
            return longExposure;
        }

        /// <summary>
        /// The camera must report a cooler. The check sets a −10 target and reads back on, −10 and
        /// a current temperature, then switches off with a 20 target and expects the cooler
        /// reported off.
        /// </summary>
        private static async Task AssertCoolerFollowsSettings(ICameraDevice camera)
        {
            Assert.True(camera.CameraInfo.HasCooler);
            await camera.SetCooler(true, -10);
            var on = await camera.GetCoolerState();
            Assert.True(on.CoolerOn);
            Assert.Equal(-10, on.TargetTemperature);
            Assert.NotNull(on.CurrentTemperature);

            await camera.SetCooler(false, 20);
            Assert.False((await camera.GetCoolerState()).CoolerOn);
        }
    }
}
