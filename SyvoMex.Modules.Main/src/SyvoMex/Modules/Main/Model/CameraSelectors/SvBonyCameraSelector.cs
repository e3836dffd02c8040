/*
 * Finds the connected SVBONY cameras: camera id -> name and serial number.
 */
using System;
using System.Collections.Generic;
using BitFactory.Logging;
using Prism.Events;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.Interop;

namespace SyvoMex.Modules.Main.Model.CameraSelectors
{
    /// <summary>
    /// Scans the connected SVBONY cameras by index and keys each by its CameraID, with the id as
    /// text, the friendly name and the serial.
    /// </summary>
    internal class SvBonyCameraSelector : CameraSelector<int, CameraSelectionInfo>
    {
        /// <summary>
        /// Used only to publish a log line for each camera found.
        /// </summary>
        private readonly IEventAggregator eventAggregator;

        public SvBonyCameraSelector(IEventAggregator eventAggregator, IExceptionHandlingService exceptionHandlingService) : base(exceptionHandlingService, "SvBony")
        {
            this.eventAggregator = eventAggregator;
        }

        internal override Dictionary<int, CameraSelectionInfo> FindCameras()
        {
            var cameras = new Dictionary<int, CameraSelectionInfo>();
            int count = SVBCameraSdk.SVBGetNumOfConnectedCameras();
            for (int i = 0; i < count; i++)
            {
                // An index whose info read fails is skipped, so the dictionary can hold fewer
                // entries than the count.
                if (SVBCameraSdk.SVBGetCameraInfo(out SVB_CAMERA_INFO info, i) != SVB_ERROR_CODE.SVB_SUCCESS)
                    continue;
                // Dictionary.Add throws on a repeated CameraID; BuildSelectionListAsync in the
                // base class catches and reports it.
                cameras.Add(info.CameraID, new CameraSelectionInfo(info.CameraID.ToString(), info.FriendlyName, info.CameraSN));
                // Logged at Info level for acquisition, with name, id, serial and port type.
                eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>($"SvBony camera found: {info.FriendlyName} (ID {info.CameraID}, S/N {info.CameraSN}, port {info.PortType})", MessageOrigin.Acquisition, LogSeverity.Info));
            }
            return cameras;
        }
    }
}
