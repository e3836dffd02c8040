/*
 * Camera search for one make: runs the make's device scan on a worker thread, hands a failure to
 * the exception handling service and tells the user when no camera was found (not on auto-start).
 * The result maps the id the camera is opened with to its description.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Main.Model.CameraSelectors
{
    internal abstract class CameraSelector<TKey, TValue>
    {
        private readonly IExceptionHandlingService exceptionHandlingService;
        private readonly string makeName;

        protected CameraSelector(IExceptionHandlingService exceptionHandlingService, string makeName)
        {
            this.exceptionHandlingService = exceptionHandlingService;
            this.makeName = makeName;
        }

        public async Task<Dictionary<TKey, TValue>> BuildSelectionListAsync(bool isAutoStart)
        {
            var cameras = new Dictionary<TKey, TValue>();
            try
            {
                cameras = await Task.Run(FindCameras);
            }
            catch (Exception ex)
            {
                exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.Acquisition);
            }

            if (!isAutoStart && cameras.Count == 0)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show($"Did not detect any {makeName}-compatible cameras. Please connect a camera and try again.", "No Camera Detected",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return cameras;
        }

        /// <summary>Scans the make's SDK for connected cameras.</summary>
        internal abstract Dictionary<TKey, TValue> FindCameras();
    }
}
