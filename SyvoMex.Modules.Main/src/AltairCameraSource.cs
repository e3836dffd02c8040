/*
 * Lists the connected Altair cameras for a selection. The enumeration runs on a thread-pool task
 * and fills a dictionary from camera id to display name. Failures go to the exception handling
 * service, and a warning box appears when nothing is found unless the caller suppresses it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.Interop;

class AltairCameraSource
{
    readonly IExceptionHandlingService mExceptionHandlingService;
    private int mCameraCount = 0;
    private readonly Dictionary<string, string> mCameras = new Dictionary<string, string>();


    public AltairCameraSource(IExceptionHandlingService exceptionHandlingService)
    {
        this.mExceptionHandlingService = exceptionHandlingService;
    }

    /// <summary>
    /// Returns the instance's own dictionary, not a copy, so a later call clears and refills the
    /// object an earlier caller holds; after a caught failure it returns whatever was added before
    /// it.
    /// </summary>
    public async Task<Dictionary<string, string>> BuildSelectionListAsync(bool suppressNoCameraMsg)
    {
        try
        {
            await Task.Run(new Action(GetAltairCameras));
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
            Xceed.Wpf.Toolkit.MessageBox.Show("Did not detect any Altair-compatible cameras. Please connect a camera and try again.", "No Camera Detected",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return mCameras;
    }

    private void GetAltairCameras()
    {
        mCameras.Clear();
        var cameras = Altaircam.EnumV2();
        mCameraCount = cameras.Length;
        for (int i = 0; i < mCameraCount; i++)
        {
            var cam = cameras[i];
            // The 1-based position keeps equal display names apart, as two cameras of one model
            // end in "(1)" and "(2)"; a repeated id makes Add throw, which ends the loop.
            mCameras.Add(cam.id, cam.displayname + " (" + (i + 1).ToString() + ")");
        }
    }
}
