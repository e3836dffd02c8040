using System;
using System.Collections.Generic;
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
    /// stubs): the search finds the simulated camera, a capture returns a frame of its sensor size
    /// whose pixels grow with the exposure, and the cooler reports the state it was set to.
    /// </summary>
    public class CameraTests
    {
        private readonly IEventAggregator eventAggregator = new EventAggregator();
        private readonly IAstroCalcService astroCalcService = new FixedSunAstroCalcService();
        private readonly IObservingConditionsService observingConditionsService = new NoObservingConditionsService();

        [Fact]
        public async Task ZwoCameraFoundCapturesAndCools()
        {
            var found = new ZwoCameraSelector(null).FindCameras();

            var cameraId = Assert.Single(found).Key;
            Assert.False(string.IsNullOrWhiteSpace(found[cameraId].Serial));
            using (var camera = new ZwoCamera(cameraId, eventAggregator, astroCalcService, observingConditionsService, ASI_IMG_TYPE.ASI_IMG_RAW16))
            {
                Assert.Equal(found[cameraId].Serial, camera.CameraInfo.SerialNumber);
                await AssertCaptureGrowsWithExposure(camera, 1280, 960, 100);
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
                await Assert.ThrowsAsync<TaskCanceledException>(() => camera.CaptureImage(30, null, cancellation.Token));
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
            }
        }

        [Fact]
        public async Task QhyCameraFoundCapturesAndCools()
        {
            var sdk = new QhySdk(eventAggregator);
            sdk.InitSdk();
            Assert.Equal(1u, sdk.GetNumberOfConnectedCameras());
            var id = new System.Text.StringBuilder(100);
            sdk.GetId(0, id);
            sdk.ReleaseSdk();

            using (var camera = new QhyCamera(id.ToString(), eventAggregator, astroCalcService, observingConditionsService))
            {
                Assert.Equal(id.ToString().Split('-')[1], camera.CameraInfo.SerialNumber);
                await AssertCaptureGrowsWithExposure(camera, 1024, 768, 20);
                await AssertCoolerFollowsSettings(camera);
            }
        }

        [Fact]
        public async Task SvBonyCameraFoundCapturesAndCools()
        {
            var found = new SvBonyCameraSelector(eventAggregator, null).FindCameras();

            var camera = Assert.Single(found);
            using (var svBonyCamera = new SvBonyCamera(camera.Key, camera.Value, eventAggregator, astroCalcService, observingConditionsService))
            {
                Assert.Equal(camera.Value.Serial, svBonyCamera.CameraInfo.SerialNumber);
                await AssertCaptureGrowsWithExposure(svBonyCamera, 1920, 1080, 100);
                await AssertCoolerFollowsSettings(svBonyCamera);
            }
        }

        [Fact]
        public async Task SxCameraFoundCapturesAndCools()
        {
            var selector = new SxCameraSelector(null);
            var found = selector.FindCameras();

            var handle = Assert.Single(found).Key;
            Assert.StartsWith("H9", found[handle]);
            using (var camera = new SxCamera(handle, selector.GetCameraSerial(handle), eventAggregator, astroCalcService, observingConditionsService))
            {
                var image = await AssertCaptureGrowsWithExposure(camera, 1392, 1040, null);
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
                await AssertCaptureGrowsWithExposure(camera, 1280, 960, 100);
                await AssertCoolerFollowsSettings(camera);
            }
        }

        [Fact]
        public async Task AltairCameraCapturesAndCools()
        {
            string id = Altaircam.EnumV2().Single().id;

            using (var camera = new AltairCamera(id, eventAggregator, astroCalcService, observingConditionsService, SyvoMex.Common.Infrastructure.AltairCameraOperationMode.Pull))
            {
                await AssertCaptureGrowsWithExposure(camera, 1920, 1080, 200);
                await AssertCoolerFollowsSettings(camera);
            }
        }

        [Fact]
        public async Task AltairCameraInPushModeDeliversFrames()
        {
            string id = Altaircam.EnumV2().Single().id;

            using (var camera = new AltairCamera(id, eventAggregator, astroCalcService, observingConditionsService, SyvoMex.Common.Infrastructure.AltairCameraOperationMode.Push))
            {
                await AssertCaptureGrowsWithExposure(camera, 1920, 1080, 200);
            }
        }

        /// <summary>Two captures with the same gain: the longer one is brighter and both carry what they were taken with.</summary>
        private static async Task<ImageEntity> AssertCaptureGrowsWithExposure(ICameraDevice camera, int width, int height, int? gain)
        {
            var shortExposure = await camera.CaptureImage(0.02, gain, CancellationToken.None);
            var longExposure = await camera.CaptureImage(0.2, gain, CancellationToken.None);

            Assert.Equal(width, longExposure.ImageWidth);
            Assert.Equal(height, longExposure.ImageHeight);
            Assert.Equal(width * height, longExposure.ImageData.Length);
            Assert.True(longExposure.ImageData.Average() > shortExposure.ImageData.Average());
            Assert.Equal(0.2, longExposure.ExposureTime);
            Assert.Equal((double?)gain, longExposure.Gain);
            Assert.Equal(camera.CameraInfo.CameraName, longExposure.CameraName);
            Assert.True(longExposure.TryGetObservationUtcDateTime() > DateTime.UtcNow.AddMinutes(-1));
            return longExposure;
        }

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
