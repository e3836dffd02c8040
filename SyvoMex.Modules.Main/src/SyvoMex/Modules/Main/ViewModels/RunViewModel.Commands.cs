using Prism.Mvvm;
using Microsoft.Practices.Unity;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using OxyPlot;
using OxyPlot.Series;
using Prism.Commands;
using Ookii.Dialogs.Wpf;
using Polenter.Serialization;
using Xceed.Wpf.Toolkit;
using System.Windows.Threading;
using System.Threading;
using Prism.Events;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenraRio;
using SyvoMex.Common.Infrastructure.Events;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using ImageMagick;
using Diagnostics = System.Diagnostics;
using IoPath = System.IO.Path;
using IoDirectory = System.IO.Directory;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace SyvoMex.Modules.Main.ViewModels
{
	public partial class RunViewModel : BindableBase
	{
		public bool IsAltairCamera
		{
			get { return isAltairCamera; }
			set
			{
				SetProperty(ref isAltairCamera, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();
				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public string SelectedAscomCameraName
		{
			get { return selectedAscomCameraName; }
			set
			{
				SetProperty(ref selectedAscomCameraName, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();
				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public string SelectedIndiGoCameraName
		{
			get { return selectedIndiGoCameraName; }
			set
			{
				SetProperty(ref selectedIndiGoCameraName, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();
				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public int SelectedZwoCameraId
		{
			get { return selectedZwoCameraId; }
			set
			{
				SetProperty(ref selectedZwoCameraId, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();
				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public int SelectedSvBonyCameraId
		{
			get { return selectedSvBonyCameraId; }
			set
			{
				SetProperty(ref selectedSvBonyCameraId, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();
				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public string SelectedQhyCameraId
		{
			get { return selectedQhyCameraId; }
			set
			{
				SetProperty(ref selectedQhyCameraId, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();
				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public string SelectedAltairCameraId
		{
			get { return selectedAltairCameraId; }
			set
			{
				SetProperty(ref selectedAltairCameraId, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();
				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public string SelectedIndiGoCameraCaptureMode
		{
			get { return selectedIndiGoCameraCaptureMode; }
			set
			{
				SetProperty(ref selectedIndiGoCameraCaptureMode, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();

				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public IntPtr? SelectedSxCameraHandle
		{
			get { return selectedSxCameraHandle; }
			set
			{
				SetProperty(ref selectedSxCameraHandle, value);
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();

				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public bool SaveImages
		{
			get { return saveImages; }
			set { this.SetProperty(ref saveImages, value); }
		}

		public SettingsEntity Settings
		{
			get { return settings; }
			set
			{
				SetProperty(ref settings, value);
				if (settings != null)
				{
					PauseIntervalLabel = settings.FixedIntervalMode ? Messages.SAMPLES_TO_AQUISITE : Messages.PAUSE_INTERVAL;
				}
				RunAquisitionCommand.RaiseCanExecuteChanged();
				RunOneAquisitionCommand.RaiseCanExecuteChanged();

				LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
			}
		}

		public string SettingsFileName
		{
			get { return settingsFileName; }
			set { this.SetProperty(ref settingsFileName, value); }
		}

		public string PauseIntervalLabel
		{
			get { return pauseIntervalLabel; }
			set { this.SetProperty(ref pauseIntervalLabel, value); }
		}

		public string SystemOperationMessage
		{
			get { return systemOperationMessage; }
			set { this.SetProperty(ref systemOperationMessage, value); }
		}

		public bool RestartInProgress
		{
			get { return restartInProgress; }
			set { this.SetProperty(ref restartInProgress, value); }
		}

		public string RestartMessage
		{
			get { return restartMessage; }
			set { this.SetProperty(ref restartMessage, value); }
		}

		private bool CanStartAcquisition()
		{
			return
			(isIndiGoCamera &&
					indigoCamera != null &&
					!string.IsNullOrWhiteSpace(SelectedIndiGoCameraName)
				||
				selectedSxCameraHandle != null && isSxCamera ||
				!string.IsNullOrWhiteSpace(SelectedAscomCameraName) && IsAscomCamera ||
				selectedZwoCameraId >= 0 && isZwoCamera ||
				IsQhyCamera && !string.IsNullOrWhiteSpace(selectedQhyCameraId) ||
				isSvBonyCamera && selectedSvBonyCameraId >= 0 ||
				isAltairCamera && !string.IsNullOrWhiteSpace(selectedAltairCameraId) ||
				IsRawFileReaderCamera) &&
			!aquisitionInProgress && settings != null && !ProcessingInProgress;
		}

		private void OnAbortAquisition()
		{
			this.stopLoopAquisition = true;
			aquisitionRunner.StopAcquisition();
			cancellationTokenSource?.Cancel();
		}

		private void OnStopSingleAcquisitions()
		{
			this.stopLoopAquisition = true;
			cancellationTokenSource?.Cancel();
		}

		private void OnAquisitionStatusChanged(AcquisitionStatus acquisitionStatus)
		{
			this.AquisitionInProgress = acquisitionStatus != AcquisitionStatus.Idle && acquisitionStatus != AcquisitionStatus.Stopped;
		}

		private void OnImageProcessingStatusChanged(ImageProcessingStatus imageProcessingStatus)
		{
			this.ProcessingInProgress = imageProcessingStatus == ImageProcessingStatus.Processing;
			switch (imageProcessingStatus)
			{
				case ImageProcessingStatus.OperationFailed:
				case ImageProcessingStatus.Unavailable:
					if (AquisitionInProgress)
					{
						OnAbortAquisition();
					}
					break;
			}
		}

		// Second version of the camera/acquisition code, written against an API that does not exist (static camera classes, TestCamera/GetSingleFrame/GetAutomaticExposureImage, TaskUtilities, "aggregator"): the other RunViewModel pieces hold the built copies.
#if RUNVIEWMODEL_ALTERNATIVE_API
		private async Task DisposeCamera(ICameraDevice camera)
		{
			await Task.Run(() =>
			{
				if (camera != null)
				{
					camera.Dispose();
					camera = null;
				}

				if (SelectedZwoCameraId >= 0)
				{
					ZwoCamera.ZwoCamera.CloseCamera(SelectedZwoCameraId);
				}

				try
				{
					if (SelectedSvBonyCameraId >= 0)
					{
						SvBonyCamera.SvBonyCamera.CloseCamera(SelectedSvBonyCameraId);
					}
				}
				catch (Exception)
				{
				}

				try
				{
					if (!string.IsNullOrWhiteSpace(SelectedQhyCameraId))
					{
						QhyCamera.QhyCamera.CloseCamera(SelectedQhyCameraId);
					}
				}
				catch (Exception)
				{
				}

				try
				{
					if (!string.IsNullOrWhiteSpace(SelectedAltairCameraId))
					{
						AltairCamera.AltairCamera.CloseCamera(SelectedAltairCameraId);
					}
				}
				catch (Exception)
				{
				}

				var closeMenu = settings?.CloseMenuAfterStartInSeconds ?? 0;

				while (closeMenu > 0)
				{
					Thread.Sleep(1000);
					closeMenu--;
				}
			});
		}

		private async void OnRunAquisition(bool isAutoStart)
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
				{
					IsBusy = true;

					System.Drawing.Image autoExposureImage = null;

					var cameraToUse = await CreateCamera(isAutoStart);

					if (cameraToUse == null)
					{
						return;
					}

					var cameraFailed = false;

					// test camera
					await TaskUtilities.ExecuteLongRunningTask(async () =>
					{
						cancellationTokenSource = new CancellationTokenSource();
						stopLoopAquisition = false;
						try
						{
							await aquisitionRunner.TestCamera(
								cameraToUse, settings, cancellationTokenSource.Token);
						}
						catch (OperationCanceledException)
						{
						}
						catch (Exception hwError)
						{
							aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(hwError));
							await DisposeCamera(cameraToUse);

							IsBusy = false;
							cameraFailed = true;
						}
					});

					// auto exposure
					if (!cameraFailed && settings.AutoExposureBeforeExperimentIsSelected)
					{
						await TaskUtilities.ExecuteLongRunningTask(async () =>
						{
							cancellationTokenSource = new CancellationTokenSource();
							stopLoopAquisition = false;
							try
							{
								autoExposureImage = await aquisitionRunner.GetAutomaticExposureImage(
									cameraToUse, settings, cancellationTokenSource.Token);
							}
							catch (OperationCanceledException)
							{
								await DisposeCamera(cameraToUse);

								IsBusy = false;
								cameraFailed = true;

								return;
							}
							catch (Exception autoExposureError)
							{
								aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(autoExposureError));
								await DisposeCamera(cameraToUse);

								IsBusy = false;
								cameraFailed = true;
								return;
							}
						});
					}

					if (cameraFailed)
					{
						return;
					}

					if (saveImages)
					{
						await TaskUtilities.ExecuteLongRunningTask(async () =>
							{
								try
								{
									await aquisitionRunner.Run(
										cameraToUse,
										autoExposureImage,
										settings,
										cancellationTokenSource.Token);
								}
								catch (Exception hwError)
								{
									aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(hwError));
								}
							});
					}
					else // image preview
					{
						var imageMap = default(WriteableBitmap);
						await TaskUtilities.ExecuteLongRunningTask(async () =>
						{
							cancellationTokenSource = new CancellationTokenSource();
							stopLoopAquisition = false;
							try
							{
								imageMap = await aquisitionRunner.GetSingleFrame(
									cameraToUse,
									settings,
									cancellationTokenSource.Token);
							}
							catch (OperationCanceledException)
							{
								await DisposeCamera(cameraToUse);

								IsBusy = false;

								return;
							}
							catch (Exception hwError)
							{
								aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(hwError));
								await DisposeCamera(cameraToUse);

								IsBusy = false;

								return;
							}

							aggregator.GetEvent<PreImageCapturedEvent>().Publish(imageMap);
							await DisposeCamera(cameraToUse);
						});
					}
					OnSettingsUpdated();

					IsBusy = false;
				},
				() =>
				{
				});
		}
#endif

		private void OnRequestStopSingleAcquisition(bool stop)
		{
			if (stop)
			{
				if (this.StopSingleAcquisitionsCommand.CanExecute(null))
				{
					this.OnStopSingleAcquisitions();
				}
				else
				{
					MessageBox.Show("Unable to stop acquisition: stop command is not ready...", "Error", MessageBoxButton.OK,
						MessageBoxImage.Exclamation);
				}
			}
		}

		private void OnRequestStartSingleAcquisition(RequestSingleAcquisitionsEventArgs args)
		{
			var msg = string.Empty;

			if (args.LoopSingleAcquisitions)
			{
				if (this.LoopSingleAcquisitionsCommand.CanExecute(null))
				{
					this.RunContinuous(args.AcquisitionOverrideSettingsEntity, args.SaveImages);
				}
				else
				{
					msg = "Unable to start acquisition: loop command is not ready...";
				}
			}
			else
			{
				if (this.RunOneAquisitionCommand.CanExecute(null))
				{
					RunSingle(args.SaveImages, args.AcquisitionOverrideSettingsEntity);
				}
				else
				{
					msg = "Unable to start acquisition: single acquisition command is not ready...";
				}
			}

			if (!string.IsNullOrWhiteSpace(msg))
			{
				MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}

		// Second version of the camera/acquisition code, written against an API that does not exist (static camera classes, TestCamera/GetSingleFrame/GetAutomaticExposureImage, TaskUtilities, "aggregator"): the other RunViewModel pieces hold the built copies.
#if RUNVIEWMODEL_ALTERNATIVE_API
		private async void OnRunOneAquisition(bool saveImages, AcquisitionOverrideSettingsEntity acquisitionOverrideSettingsEntity = null)
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
			{
				IsBusy = true;

				try
				{
					var cameraToUse = await CreateCamera(false);

					if (cameraToUse == null)
					{
						return;
					}

					if (settings.AutoExposureBeforeExperimentIsSelected && acquisitionOverrideSettingsEntity == null)
					{
						System.Drawing.Image autoExposureImage = null;
						var autoExposureFailed = false;

						// auto exposure
						await TaskUtilities.ExecuteLongRunningTask(async () =>
						{
							cancellationTokenSource = new CancellationTokenSource();
							stopLoopAquisition = false;
							try
							{
								autoExposureImage = await aquisitionRunner.GetAutomaticExposureImage(
									cameraToUse, settings, cancellationTokenSource.Token);
							}
							catch (OperationCanceledException)
							{
								await DisposeCamera(cameraToUse);

								IsBusy = false;
								autoExposureFailed = true;

								return;
							}
							catch (Exception autoExposureError)
							{
								aggregator.GetEvent<SingleAcquisitionCompletedEvent>().Publish(false);
								aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(autoExposureError));
								await DisposeCamera(cameraToUse);

								IsBusy = false;
								autoExposureFailed = true;

								return;
							}
						});

						if (autoExposureFailed)
						{
							return;
						}

						if (saveImages)
						{

							await TaskUtilities.ExecuteLongRunningTask(async () =>
							{
								try
								{
									await aquisitionRunner.Run(
										cameraToUse,
										autoExposureImage,
										settings,
										cancellationTokenSource.Token,
										acquisitionOverrideSettingsEntity);
								}
								catch (Exception hwError)
								{
									aggregator.GetEvent<SingleAcquisitionCompletedEvent>().Publish(false);
									aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(hwError));
								}
							});
							OnSettingsUpdated();
						}
						else // image preview
						{
							var imageMap = default(WriteableBitmap);

							await TaskUtilities.ExecuteLongRunningTask(async () =>
							{
								try
								{
									imageMap = await aquisitionRunner.GetSingleFrame(cameraToUse, settings, cancellationTokenSource.Token, acquisitionOverrideSettingsEntity);
								}
								catch (OperationCanceledException)
								{
									await DisposeCamera(cameraToUse);

									IsBusy = false;

									return;
								}
								catch (Exception hwError)
								{
									aggregator.GetEvent<SingleAcquisitionCompletedEvent>().Publish(false);
									aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(hwError));
									await DisposeCamera(cameraToUse);

									IsBusy = false;
									return;
								}

								aggregator.GetEvent<PreImageCapturedEvent>().Publish(imageMap);
								aggregator.GetEvent<SingleAcquisitionCompletedEvent>().Publish(true);
								await DisposeCamera(cameraToUse);
							});
							OnSettingsUpdated();
						}
					}
					else // single image using manual values
					{
						var imageMap = default(WriteableBitmap);

						await TaskUtilities.ExecuteLongRunningTask(async () =>
						{
							cancellationTokenSource = new CancellationTokenSource();
							try
							{
								imageMap = await aquisitionRunner.GetSingleFrame(cameraToUse, settings, cancellationTokenSource.Token, acquisitionOverrideSettingsEntity);
							}
							catch (OperationCanceledException)
							{
								await DisposeCamera(cameraToUse);

								IsBusy = false;

								return;
							}
							catch (Exception hwError)
							{
								aggregator.GetEvent<SingleAcquisitionCompletedEvent>().Publish(false);
								aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(hwError));
								await DisposeCamera(cameraToUse);

								IsBusy = false;

								return;
							}

							aggregator.GetEvent<PreImageCapturedEvent>().Publish(imageMap);
							aggregator.GetEvent<SingleAcquisitionCompletedEvent>().Publish(true);
							await DisposeCamera(cameraToUse);
						});
						OnSettingsUpdated();
					}

				}
				finally
				{
					IsBusy = false;
				}
			},
			() =>
			{
			});
		}

		private async void OnCreateAdHocImages(Tuple<Guid, int, int, int> parameters)
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
			{
				var adHocAcquisitionGuid = parameters.Item1;
				var numberOfImages = parameters.Item2;
				var exposureTimeSeconds = parameters.Item3;
				var gain = parameters.Item4;

				IsBusy = true;

				try
				{
					var cameraToUse = await CreateCamera(false);

					if (cameraToUse == null)
					{
						return;
					}

					try
					{
						await CaptureAdHocImages(cameraToUse, numberOfImages, exposureTimeSeconds, gain, this.Settings, adHocAcquisitionGuid);
					}
					finally
					{
						await DisposeCamera(cameraToUse);
					}
				}
				catch (OperationCanceledException)
				{
				}
				finally
				{
					IsBusy = false;
				}
			},
			() =>
			{
				IsBusy = false;
			});
		}

		private async Task CaptureAdHocImages(ICameraDevice cameraToUse, int numberOfImages, int exposureTimeSeconds, int gain, SettingsEntity settingsToUse, Guid adHocAcquisitionGuid)
		{
			await Task.Run(async () =>
			{
				var (originalExposureMicroSeconds, originalGain, originalAutoGain) = await cameraToUse.GetCurrentExposureInMicroSeconds();

				var adHocExposureMicroSeconds = exposureTimeSeconds * 1000000;

				try
				{
					await cameraToUse.UpdateExposure(adHocExposureMicroSeconds, gain, originalAutoGain);

					var stopping = false;
					var imagesCaptured = 1;

					while (!stopping)
					{
						if (cancellationTokenSource.IsCancellationRequested)
						{
							stopping = true;
						}

						var (_, preBackground, postBackground, width, height, pixelSize, graphicData, xBayerStart, yBayerStart, cameraIcdNeedsYFlip) = await cameraToUse.GetImage(cancellationTokenSource.Token);

						if (!cameraIcdNeedsYFlip)
						{
							graphicData = ImageUtils.FlipImageAroundYAxis(graphicData, cameraToUse.Width, cameraToUse.Height);
						}

						var hotPixelCorrectedImage = await cameraToUse.HotPixelRemove(cancellationTokenSource.Token, default, graphicData, width, height, pixelSize, xBayerStart, yBayerStart, true, false);

						var imageMap = ImageBinariesService.CreateImageMap(cameraToUse.PixelDepth, cameraToUse.Width, cameraToUse.Height, hotPixelCorrectedImage);

						var id = GuidUtility.DoubleUpGuid(adHocAcquisitionGuid);

						var filePath = IoPath.Combine(settingsToUse.TemporaryDirectory, $"{id}.png");

						filePath = FileUtility.EnsureUniqueFilePath(filePath);

						imageMap.Save(filePath);

						if (++imagesCaptured > numberOfImages)
						{
							stopping = true;
						}
					}

					await cameraToUse.UpdateExposure(originalExposureMicroSeconds, originalGain, originalAutoGain);
				}
				catch (Exception)
				{
					await cameraToUse.UpdateExposure(originalExposureMicroSeconds, originalGain, originalAutoGain);
					throw;
				}
			});
		}

		private async void OnLoopSingleAcquisitions(bool saveImages, AcquisitionOverrideSettingsEntity acquisitionOverrideSettingsEntity = null)
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
			{
				IsBusy = true;

				var cameraToUse = await CreateCamera(false);

				if (cameraToUse == null)
				{
					return;
				}

				var autoExposureFailed = false;

				if (settings.AutoExposureBeforeExperimentIsSelected && acquisitionOverrideSettingsEntity == null)
				{
					System.Drawing.Image autoExposureImage = null;

					// auto exposure
					await TaskUtilities.ExecuteLongRunningTask(async () =>
					{
						cancellationTokenSource = new CancellationTokenSource();
						stopLoopAquisition = false;
						try
						{
							autoExposureImage = await aquisitionRunner.GetAutomaticExposureImage(
								cameraToUse, settings, cancellationTokenSource.Token);
						}
						catch (OperationCanceledException)
						{
							await DisposeCamera(cameraToUse);

							IsBusy = false;
							autoExposureFailed = true;

							return;
						}
						catch (Exception autoExposureError)
						{
							aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(autoExposureError));
							await DisposeCamera(cameraToUse);

							IsBusy = false;
							autoExposureFailed = true;
							return;
						}
					});

					if (autoExposureFailed)
					{
						return;
					}

					if (saveImages)
					{
						await TaskUtilities.ExecuteLongRunningTask(async () =>
							{
								try
								{
									while (stopLoopAquisition == false)
									{
										await aquisitionRunner.Run(
											cameraToUse,
											autoExposureImage,
											settings,
											cancellationTokenSource.Token);
									}
								}
								catch (OperationCanceledException)
								{
								}
								catch (Exception runError)
								{
									aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(runError));
								}
							});
						OnSettingsUpdated();
					}
					else // image preview
					{
						var imageMap = default(WriteableBitmap);
						await TaskUtilities.ExecuteLongRunningTask(async () =>
						{
							try
							{
								while (stopLoopAquisition == false)
								{
									imageMap = await aquisitionRunner.GetSingleFrame(
										cameraToUse,
										settings,
										cancellationTokenSource.Token);
									aggregator.GetEvent<PreImageCapturedEvent>().Publish(imageMap);
								}
							}
							catch (OperationCanceledException)
							{
								await DisposeCamera(cameraToUse);

								IsBusy = false;

								return;
							}
							catch (Exception runError)
							{
								aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(runError));
								await DisposeCamera(cameraToUse);

								IsBusy = false;

								return;
							}

							await DisposeCamera(cameraToUse);
						});
						OnSettingsUpdated();
					}
				}
				else // single image using manual values
				{
					var imageMap = default(WriteableBitmap);

					await TaskUtilities.ExecuteLongRunningTask(async () =>
					{
						stopLoopAquisition = false;
						try
						{
							while (stopLoopAquisition == false)
							{
								cancellationTokenSource = new CancellationTokenSource();
								imageMap = await aquisitionRunner.GetSingleFrame(cameraToUse, settings, cancellationTokenSource.Token, acquisitionOverrideSettingsEntity);
								aggregator.GetEvent<PreImageCapturedEvent>().Publish(imageMap);
							}
						}
						catch (OperationCanceledException)
						{
							await DisposeCamera(cameraToUse);

							IsBusy = false;

							return;
						}
						catch (Exception runError)
						{
							aggregator.GetEvent<CameraHwStatusChangedEvent>().Publish(new CameraHwStatusEventArgs(runError));
							await DisposeCamera(cameraToUse);

							IsBusy = false;

							return;
						}

						await DisposeCamera(cameraToUse);
					});
					OnSettingsUpdated();
				}

				IsBusy = false;
			},
			() =>
			{
			});
		}

		private async void OnSearchForConnectedSxCameras()
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
			{
				await SearchForSxCameras(false);
			});
		}

		private async void OnSearchForConnectedZwoCameras()
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
			{
				await SearchForZwoCameras(false);
			});
		}

		private async void OnSearchForConnectedSvBonyCameras()
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
			{
				await SearchForSvBonyCameras(false);
			});
		}

		private async void OnSearchForConnectedQhyCameras()
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
			{
				await SearchForQhyCameras(false);
			});
		}

		private async void OnSearchForConnectedAltairCameras()
		{
			await TaskUtilities.ExecuteLongRunningTask(async () =>
			{
				await SearchForAltairCameras(false);
			});
		}

		private async Task SearchForSxCameras(bool isAutoStart)
		{
			await Task.Run(async () =>
			{
				try
				{
					var searchResult = await SxCamera.SxCamera.SearchCameras();

					if (searchResult?.Any() != true)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Sx, false));
						}

						return;
					}

					var cameraDesc = searchResult.First();

					try
					{
						selectedSxCameraHandle = cameraDesc.Handle;

						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Sx, true));
						}
					}
					catch (Exception)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Sx, false));
						}
						return;
					}
				}
				catch (Exception)
				{
					if (!isAutoStart)
					{
						aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Sx, false));
					}
				}
			});
		}

		private async Task SearchForAltairCameras(bool isAutoStart)
		{
			await Task.Run(() =>
			{
				try
				{
					var searchResult = AltairCamera.AltairCamera.SearchCameras();

					if (searchResult?.Any() != true)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Altair, false));
						}

						return;
					}

					var cameraId = searchResult.First();

					try
					{
						selectedAltairCameraId = cameraId;

						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Altair, true));
						}
					}
					catch (Exception)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Altair, false));
						}
						return;
					}
				}
				catch (Exception)
				{
					if (!isAutoStart)
					{
						aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Altair, false));
					}
				}
			});
		}

		private async Task SearchForZwoCameras(bool isAutoStart)
		{
			await Task.Run(() =>
			{
				try
				{
					var searchResult = ZwoCamera.ZwoCamera.SearchCameras();

					if (searchResult?.Any() != true)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Zwo, false));
						}

						return;
					}

					var cameraId = searchResult.First();

					try
					{
						SelectedZwoCameraId = cameraId;

						ZwoCamera.ZwoCamera.DebayerHighQuality = Settings.ZwoDebayerHighQuality;
						ZwoCamera.ZwoCamera.InitialiseCamera(SelectedZwoCameraId);

						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Zwo, true));
						}
					}
					catch (Exception)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Zwo, false));
						}
						return;
					}
				}
				catch (Exception)
				{
					if (!isAutoStart)
					{
						aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.Zwo, false));
					}
				}
			});
		}

		private async Task SearchForSvBonyCameras(bool isAutoStart)
		{
			await Task.Run(() =>
			{
				try
				{
					var searchResult = SvBonyCamera.SvBonyCamera.SearchCameras();

					if (searchResult?.Any() != true)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.SvBony, false));
						}

						return;
					}

					var cameraId = searchResult.First();

					try
					{
						selectedSvBonyCameraId = cameraId;

						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.SvBony, true));
						}
					}
					catch (Exception)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.SvBony, false));
						}
						return;
					}
				}
				catch (Exception)
				{
					if (!isAutoStart)
					{
						aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.SvBony, false));
					}
				}
			});
		}

		private async Task SearchForQhyCameras(bool isAutoStart)
		{
			await Task.Run(() =>
			{
				try
				{
					var searchResult = QhyCamera.QhyCamera.SearchCameras();

					if (searchResult?.Any() != true)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.QHY, false));
						}

						return;
					}

					var cameraId = searchResult.First();

					try
					{
						selectedQhyCameraId = cameraId;

						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.QHY, true));
						}
					}
					catch (Exception)
					{
						if (!isAutoStart)
						{
							aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.QHY, false));
						}
						return;
					}
				}
				catch (Exception)
				{
					if (!isAutoStart)
					{
						aggregator.GetEvent<CameraConnectedEvent>().Publish(new Tuple<CameraType, bool>(CameraType.QHY, false));
					}
				}
			});
		}
#endif

		private void OnSelectAscomCameraCommand()
		{
			IsBusy = true;

			var camera = settings.CameraTypeInUse == CameraType.Ascom
				? settings.LastUsedCameraName
				: string.Empty;

			try
			{
				var name = CameraChooser.ChooseDriver(camera);

				if (!string.IsNullOrWhiteSpace(name))
				{
					this.SelectedAscomCameraName = name;
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Unable to load pre-existing profile. No Ascom driver selected.", "Unable to load pre-existing profile", MessageBoxButton.OK,
						MessageBoxImage.Hand);
			}
			IsBusy = false;
		}

		// Second version of the camera/acquisition code, written against an API that does not exist (static camera classes, TestCamera/GetSingleFrame/GetAutomaticExposureImage, TaskUtilities, "aggregator"): the other RunViewModel pieces hold the built copies.
#if RUNVIEWMODEL_ALTERNATIVE_API
		private async Task<ICameraDevice> CreateCamera(bool isAutoStart)
		{
			var camera = default(ICameraDevice);

			if (isAutoStart)
			{
				if (PortableConfiguration.Instance.AutoRestore)
				{
					camera = await ConnectLastCamera(false);
				}
			}
			else
			{
				camera = await ConnectLastCamera(true);
			}
			return camera;
		}

		private async Task<ICameraDevice> ConnectLastCamera(bool startSystem)
		{
			return await Task.Run<ICameraDevice>(() =>
			{
				if (SelectedSxCameraHandle != null)
				{
					SxCamera.SxCamera.CloseCamera(SelectedSxCameraHandle);
				}

				if (SelectedZwoCameraId >= 0)
				{
					ZwoCamera.ZwoCamera.CloseCamera(SelectedZwoCameraId);
				}

				try
				{
					if (SelectedSvBonyCameraId >= 0)
					{
						SvBonyCamera.SvBonyCamera.CloseCamera(SelectedSvBonyCameraId);
					}
				}
				catch (Exception)
				{
				}

				try
				{
					if (!string.IsNullOrWhiteSpace(SelectedQhyCameraId))
					{
						QhyCamera.QhyCamera.CloseCamera(SelectedQhyCameraId);
					}
				}
				catch (Exception)
				{
				}

				try
				{
					if (!string.IsNullOrWhiteSpace(SelectedAltairCameraId))
					{
						AltairCamera.AltairCamera.CloseCamera(SelectedAltairCameraId);
					}
				}
				catch (Exception)
				{
				}

				if (startSystem)
				{
					isSxCamera = isIndiGoCamera = isZwoCamera = isSvBonyCamera = IsAscomCamera = IsQhyCamera = isAltairCamera = false;
					CameraTypeInUse = settings.CameraTypeInUse;
				}

				switch (CameraTypeInUse)
				{
					case CameraType.Sx:
						if (startSystem)
						{
							SelectedSxCameraHandle = new IntPtr(settings.LastUsedCameraId);
							isSxCamera = true;
						}

						if (SelectedSxCameraHandle != null)
						{
							return new SxCamera.SxCamera(SelectedSxCameraHandle.GetValueOrDefault(), settings);

						}
						return default;
					case CameraType.Ascom:
						if (startSystem)
						{
							SelectedAscomCameraName = settings.LastUsedCameraName;
							IsAscomCamera = true;
						}

						if (!string.IsNullOrWhiteSpace(SelectedAscomCameraName))
						{
							return new AscomCamera.AscomCamera(settings);
						}
						return default;
					case CameraType.Zwo:
						if (startSystem)
						{
							SelectedZwoCameraId = settings.LastUsedCameraId;
							isZwoCamera = true;
						}

						if (SelectedZwoCameraId >= 0)
						{
							ZwoCamera.ZwoCamera.DebayerHighQuality = settings.ZwoDebayerHighQuality;
							ZwoCamera.ZwoCamera.InitialiseCamera(SelectedZwoCameraId);
							return new ZwoCamera.ZwoCamera(SelectedZwoCameraId, settings);
						}
						return default;
					case CameraType.SvBony:
						if (startSystem)
						{
							SelectedSvBonyCameraId = settings.LastUsedCameraId;
							isSvBonyCamera = true;
						}

						if (SelectedSvBonyCameraId >= 0)
						{
							SvBonyCamera.SvBonyCamera.DebayerHighQuality = settings.SvBonyDebayerHighQuality;
							SvBonyCamera.SvBonyCamera.InitialiseCamera(SelectedSvBonyCameraId);
							return new SvBonyCamera.SvBonyCamera(SelectedSvBonyCameraId, settings);
						}
						return default;
					case CameraType.QHY:
						if (startSystem)
						{
							SelectedQhyCameraId = settings.LastUsedCameraName;
							IsQhyCamera = true;
						}

						if (!string.IsNullOrWhiteSpace(SelectedQhyCameraId))
						{
							QhyCamera.QhyCamera.DebayerHighQuality = settings.QhyDebayerHighQuality;
							QhyCamera.QhyCamera.InitialiseCamera(SelectedQhyCameraId);
							return new QhyCamera.QhyCamera(SelectedQhyCameraId, settings);
						}
						return default;
					case CameraType.Altair:
						if (startSystem)
						{
							SelectedAltairCameraId = settings.LastUsedCameraName;
							isAltairCamera = true;
						}

						if (!string.IsNullOrWhiteSpace(SelectedAltairCameraId))
						{
							AltairCamera.AltairCamera.DebayerHighQuality = settings.AltairDebayerHighQuality;
							AltairCamera.AltairCamera.InitialiseCamera(SelectedAltairCameraId);
							return new AltairCamera.AltairCamera(SelectedAltairCameraId, settings);
						}
						return default;
					default:
						throw new Exception($"Unknown camera type: {CameraTypeInUse}");
				}
			});
		}
#endif

		private void OnSettingsUpdated()
		{
			CameraTypeInUse = this.Settings.CameraTypeInUse;
			SettingsFileName = GlobalConstants.InUseSettingsFileName;
			SetSystemOperationMessage();

			OpenStatusWebPageCommand.RaiseCanExecuteChanged();
		}
	}
}
