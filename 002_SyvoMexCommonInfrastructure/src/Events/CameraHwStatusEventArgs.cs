/*
 * Payload of CameraHwStatusChangedEvent: the exception the camera hardware raised.
 */
using System;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class CameraHwStatusEventArgs
    {
        public CameraHwStatusEventArgs(Exception hardwareException)
        {
            HardwareException = hardwareException;
        }

        public Exception HardwareException { get; }
    }
}
