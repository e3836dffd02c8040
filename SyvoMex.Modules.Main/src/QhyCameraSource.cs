/*
 * Lists the QHY cameras connected to the machine for a camera picker. BuildSelectionListAsync runs
 * GetQHYCameras on a worker thread. That method initialises the SDK, asks how many cameras are
 * connected, reads each camera's id into mCameras keyed by that id, and releases the SDK in a
 * finally block. Exceptions go to the exception handling service with a notify-and-recover policy,
 * so the caller still receives mCameras itself, which the next call clears and refills.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.Interop;
using SyvoMex.Modules.Main.Model.CameraSelectors;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

class QhyCameraSource
{

    private readonly IEventAggregator _eventAggregator;
    private readonly IExceptionHandlingService mExceptionHandlingService;
    private int mCameraCount = 0;
    private readonly Dictionary<string, CameraSelectionInfo> mCameras = new Dictionary<string, CameraSelectionInfo>();


    public QhyCameraSource(IEventAggregator eventAggregator, IExceptionHandlingService ehservice)
    {
        this.mExceptionHandlingService = ehservice;
        this._eventAggregator = eventAggregator;
    }

    public async Task<Dictionary<string, CameraSelectionInfo>> BuildSelectionListAsync(bool suppressNoCameraMsg)
    {
        try
        {
            // GetQHYCameras blocks on SDK calls, so it runs off the calling thread; its exceptions
            // come back here through the await.
            await Task.Run(new Action(GetQHYCameras));
        }
        catch (Exception ex)
        {
            mExceptionHandlingService.HandleException(
                ex,
                ExceptionHandlingPolicy.NotifyRecover,
                MessageOrigin.Acquisition);
        }


        if (suppressNoCameraMsg == false && mCameras.Count == 0)
        {
            Xceed.Wpf.Toolkit.MessageBox.Show("Did not detect any QHY-compatible cameras. Please connect a camera and try again.", "No Camera Detected",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return mCameras;
    }

    private void GetQHYCameras()
    {
        QhySdk qhySdk = null;

        try
        {
            qhySdk = new QhySdk(_eventAggregator);
            qhySdk.InitSdk();

            // The clear comes only after InitSdk succeeds, so if InitSdk throws, the dictionary
            // keeps the cameras of the previous call.
            mCameras.Clear();
            mCameraCount = (int)qhySdk.GetNumberOfConnectedCameras();

            for (int i = 0; i < mCameraCount; i++)
            {
                // attempt to get each camera Id
                var sb = new StringBuilder(100);

                qhySdk.GetId((uint)i, sb);

                var items = sb.ToString().Split('-');
                string camName = items[0];
                // An id "Name-Serial" gives name "Name" and serial "Serial". An id without a dash
                // gives the whole id as name and an empty serial. Pieces after a second dash are
                // dropped.
                string ser = items.Length > 1 ? items[1] : string.Empty;
                // Two cameras reporting the same id make Add throw, which ends the listing and is
                // reported through the exception handling service.
                mCameras.Add(sb.ToString(), new CameraSelectionInfo(sb.ToString(), camName, ser));

            }
        }
        finally
        {
            qhySdk?.ReleaseSdk();
        }

    }
}
