/*
 * Finds the connected ZWO ASI cameras: camera id -> name and serial number (the serial is read by
 * opening the camera briefly).
 */
using System.Collections.Generic;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.Interop.ASICameraDll2;
using SyvoMex.Modules.Main.CameraDrivers;

namespace SyvoMex.Modules.Main.Model.CameraSelectors
{
    /// <summary>
    /// Scans the connected ZWO cameras by index and keys each by its CameraID, with the id as text,
    /// the name and the serial when it can be read.
    /// </summary>
    internal class ZwoCameraSelector : CameraSelector<int, CameraSelectionInfo>
    {
        public ZwoCameraSelector(IExceptionHandlingService exceptionHandlingService) : base(exceptionHandlingService, "ZWO")
        {
        }

        internal override Dictionary<int, CameraSelectionInfo> FindCameras()
        {
            var cameras = new Dictionary<int, CameraSelectionInfo>();
            int count = ASICameraSdk.ASIGetNumOfConnectedCameras();
            for (int i = 0; i < count; i++)
            {
                // An index whose property read fails is skipped.
                if (ASICameraSdk.ASIGetCameraProperty(out ASI_CAMERA_INFO info, i) != ASI_ERROR_CODE.ASI_SUCCESS)
                    continue;
                string serial = null;
                // The serial is read from an opened camera, so each one is opened briefly and
                // closed again; if the open fails the serial stays null.
                if (ASICameraSdk.ASIOpenCamera(info.CameraID) == ASI_ERROR_CODE.ASI_SUCCESS)
                {
                    serial = ZwoCamera.ReadSerialNumber(info.CameraID);
                    ASICameraSdk.ASICloseCamera(info.CameraID);
                }
                // A repeated CameraID makes Add throw, which BuildSelectionListAsync in the base
                // class catches and reports.
                cameras.Add(info.CameraID, new CameraSelectionInfo(info.CameraID.ToString(), info.Name, serial));
            }
            return cameras;
        }
    }
}
