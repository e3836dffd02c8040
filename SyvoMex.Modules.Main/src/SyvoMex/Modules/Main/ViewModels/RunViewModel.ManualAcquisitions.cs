/*
 * Runs manual camera work outside the scheduled run: a single exposure, a repeating exposure loop,
 * and ad hoc image batches requested by id. Each public method publishes Preparing, gets a camera
 * from CreateCamera, does its work, releases it through DisposeCamera inside a using block, and
 * publishes Idle even when no camera was created. The single and loop runs hand exposures to the
 * acquisition runner and replace the shared cancellationTokenSource. Ad hoc batches use their own
 * token source and report through AcquireAdHocImagesCompletedEvent. The public methods are async
 * void, so callers cannot await them.
 */
using Microsoft.Practices.Unity;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Events;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BitFactory.Logging;
using OxyPlot;
using ZenraRio;
using OxyPlot.Series;
using System.Windows;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Modules.Main.ViewModels
{
   public partial class RunViewModel : BindableBase
   {
      /// <summary>
      /// Takes one exposure with the current settings; saveImages and the override entity go
      /// straight to the runner.
      /// </summary>
      public async void RunSingle(bool saveImages, AcquisitionOverrideSettingsEntity acquisitionOverrideSettingsEntity)
      {
         eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Preparing, 0));
         // When CreateCamera returns null, the block is skipped, no log message is sent, and only
         // the Idle status follows.
         using (var cameraToUse = await CreateCamera(false))
         {
            if (cameraToUse != null)
            {
               // Stored so that OnShowCameraInfo can show the camera used last.
               lastUsedCameraInfo = cameraToUse.CameraInfo.ToString();

               // Replacing the shared field means a later Cancel on cancellationTokenSource, for
               // example from OnExposureTimeExceededEvent, reaches this exposure.
               cancellationTokenSource = new CancellationTokenSource();
               await aquisitionRunner.ExposeImageAsync(settings, cameraToUse, cancellationTokenSource.Token, saveImages, acquisitionOverrideSettingsEntity);
               await DisposeCamera(cameraToUse);
               eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(ResourceStore.LookupString(44561), MessageOrigin.General, LogSeverity.Status));
            }
         }

         eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Idle, 0));
      }

      /// <summary>
      /// Repeats exposures until stopLoopAquisition is set elsewhere or the runner reports failure.
      /// </summary>
      public async void RunContinuous(AcquisitionOverrideSettingsEntity acquisitionOverrideSettingsEntity, bool saveImages)
      {
         eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Preparing, 0));
         // The override entity is optional; the mask is forced off only when one is given.
         if (acquisitionOverrideSettingsEntity != null)
            // Just in case we leave this enabled by accident!!
            acquisitionOverrideSettingsEntity.addImageMask = false;
         using (var cameraToUse = await CreateCamera(false))
         {
            if (cameraToUse != null)
            {
               cancellationTokenSource = new CancellationTokenSource();
               // Reset before the loop so that a stop requested during an earlier run does not end
               // this one at once.
               stopLoopAquisition = false;
               while (!stopLoopAquisition)
               {
                  // A false result ends the loop without the delay. After each successful exposure
                  // it waits one second, so three exposures add about two or three seconds on top
                  // of the exposure times, depending on when the stop arrives.
                  if (!await aquisitionRunner.ExposeImageAsync(settings, cameraToUse, cancellationTokenSource.Token, saveImages, acquisitionOverrideSettingsEntity))
                  {
                     break;
                  }
                  await Task.Delay(1000);
               }
               await DisposeCamera(cameraToUse);
               eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Run Completed", MessageOrigin.General, LogSeverity.Status));
            }
         }

         eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Idle, 0));

      }

      /// <summary>
      /// Captures a requested batch of images and answers the requester through
      /// AcquireAdHocImagesCompletedEvent, keyed by the Guid in Item1.
      /// </summary>
      public async void AquireAdHocImages(Tuple<Guid, int, int, int> parameters)
      {
         eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Preparing, 0));
         // Created before the camera so that a cancellation sent while the camera starts reaches this capture.
         cancellationTokenSourceAdHocImages = new CancellationTokenSource();

         using (var cameraToUse = await CreateCamera(false))
         {
            if (cameraToUse != null)
            {
               // The request is (id, number of images, exposure seconds, gain).
               await CaptureAdHocImages(cameraToUse, parameters.Item3, parameters.Item4, parameters.Item2, settings, parameters.Item1);
               
               await DisposeCamera(cameraToUse);
               eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Adhoc Capture Completed", MessageOrigin.General, LogSeverity.Status));
            }
            else
            {
               // When no camera is available, the requester gets a failure result with no image
               // list.
               eventAggregator.GetEvent<AcquireAdHocImagesCompletedEvent>().Publish(new Tuple<Guid, bool, List<ImageEntity>, string> (parameters.Item1, false, null, "Error creating ASCOM Camera Object"));
            }
         }

         eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Idle, 0));
      }

      /// <summary>
      /// Applies the settings to the camera, then captures numberOfImages frames on a pool thread
      /// using the ad hoc token. It reports success with the image list, "cancelled" on
      /// cancellation, or the exception message on any other failure.
      /// </summary>
      private async Task CaptureAdHocImages(ICameraDevice cameraToUse, int exposureTimeSeconds, int gain, int numberOfImages, SettingsEntity settingsToUse, Guid adHocAcquisitionGuid)
      {
         try
         {
            string message = ResourceStore.LookupString(43437) + exposureTimeSeconds.ToString() + ResourceStore.LookupString(43408) + cameraToUse.CameraInfo.CameraName;
            eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(message, MessageOrigin.General, LogSeverity.Status));

            await cameraToUse.ApplySettings(settingsToUse);

            // Publish this for the ExposureTimeSlider that consumes this event i.e. change the text/value
            eventAggregator.GetEvent<ExposureTimeChangedEvent>().Publish(exposureTimeSeconds);

            try
            {
               var adHocImages = new List<ImageEntity>();
               // The list is only filled inside this task and read after it has been awaited.
               await Task.Run(async () =>
               {
                  // When numberOfImages is zero or negative, nothing is captured and success is
                  // reported with an empty list.
                  for (int i = 0; i < numberOfImages; i++)
                  {
                     ImageEntity image = null;
                     try
                     {
                        image = await cameraToUse.CaptureImage(exposureTimeSeconds, gain, cancellationTokenSourceAdHocImages.Token, true, null);
                     }
                     catch (Exception e)
                     {
                        // Cancellation is rethrown so that it is reported as "cancelled" below.
                        // Any other failure gets one retry, and a second failure ends the whole
                        // batch through the outer catch.
                        if (e is OperationCanceledException)
                           throw;

                        // Attempt a retry
                        image = await cameraToUse.CaptureImage(exposureTimeSeconds, gain, cancellationTokenSourceAdHocImages.Token, true, null);
                     }
                     // Sent for each attempt, including attempts that returned no image.
                     eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.AdHocImageCompleted, 0));

                     // Null results are skipped, so the list may hold fewer images than requested.
                     if (image != null)
                        adHocImages.Add(image);
                  }
               });

               eventAggregator.GetEvent<AcquireAdHocImagesCompletedEvent>().Publish(new Tuple<Guid, bool, List<ImageEntity>, string>(adHocAcquisitionGuid, true, adHocImages, string.Empty));
            }
            catch (OperationCanceledException)
            {
               eventAggregator.GetEvent<AcquireAdHocImagesCompletedEvent>().Publish(new Tuple<Guid, bool, List<ImageEntity>, string>(adHocAcquisitionGuid, false, null, "cancelled"));
            }
         }
         catch (Exception exception)
         {
            exceptionHandlingService.HandleException(exception, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General);
            eventAggregator.GetEvent<AcquireAdHocImagesCompletedEvent>().Publish(new Tuple<Guid, bool, List<ImageEntity>, string>(adHocAcquisitionGuid, false, null, exception.Message));
         }
      }
   }
}
