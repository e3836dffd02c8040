/*
 * The QHY SDK calls the camera search and the QHY camera share: acquiring and releasing the SDK's
 * resources, counting the connected cameras and reading their ids ("model-serial"). A failing
 * call is logged and raised as an exception.
 */
using System;
using System.Text;
using BitFactory.Logging;
using Prism.Events;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interop.QhyCcdSdk;

namespace SyvoMex.Common.Infrastructure.Interop
{
    public class QhySdk
    {
        private readonly IEventAggregator eventAggregator;

        public QhySdk(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
        }

        public void InitSdk()
        {
            Check(QhyCcdDll.InitQHYCCDResource(), "InitQHYCCDResource");
        }

        public void ReleaseSdk()
        {
            Check(QhyCcdDll.ReleaseQHYCCDResource(), "ReleaseQHYCCDResource");
        }

        public uint GetNumberOfConnectedCameras()
        {
            uint count = QhyCcdDll.ScanQHYCCD();
            eventAggregator?.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>($"QHY SDK: {count} camera(s) connected", MessageOrigin.Acquisition, LogSeverity.Info));
            return count;
        }

        public void GetId(uint index, StringBuilder id)
        {
            Check(QhyCcdDll.GetQHYCCDId(index, id), "GetQHYCCDId");
        }

        public void Check(uint result, string call)
        {
            if (result == QhyCcdDll.QHYCCD_SUCCESS)
                return;
            string message = $"QHY SDK call {call} failed (code {result})";
            eventAggregator?.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(message, MessageOrigin.Acquisition, LogSeverity.Error));
            throw new ApplicationException(message);
        }
    }
}
