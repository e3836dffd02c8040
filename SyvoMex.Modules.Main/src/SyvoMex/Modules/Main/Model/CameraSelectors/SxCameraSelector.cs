/*
 * Finds the connected Starlight Xpress cameras through ZenraRio: camera handle -> model name and
 * number. Each search closes the handles of the previous one; the cameras use the handles found.
 */
using System;
using System.Collections.Generic;
using SyvoMex.Common.Infrastructure.Interfaces;
using ZenraRio;

namespace SyvoMex.Modules.Main.Model.CameraSelectors
{
    internal class SxCameraSelector : CameraSelector<nint, string>
    {
        private readonly List<IntPtr> openHandles = new List<IntPtr>();

        public SxCameraSelector(IExceptionHandlingService exceptionHandlingService) : base(exceptionHandlingService, "Starlight Xpress")
        {
        }

        internal override Dictionary<nint, string> FindCameras()
        {
            foreach (var handle in openHandles)
                SxSDKAccess.sxClose(handle);
            openHandles.Clear();

            var handles = new IntPtr[8];
            int count = SxSDKAccess.sxOpen(handles);
            if (count < 0)
                throw new ApplicationException("Starlight Xpress USB driver error while searching for cameras");

            var cameras = new Dictionary<nint, string>();
            for (int i = 0; i < count; i++)
            {
                openHandles.Add(handles[i]);
                cameras.Add(handles[i], $"{sxInfo.readInfoPack(handles[i]).cameraName} ({i + 1})");
            }
            return cameras;
        }

        /// <summary>SX cameras report no serial number through ZenraRio, so there is none to give.</summary>
        public string GetCameraSerial(nint handle)
        {
            return null;
        }
    }
}
