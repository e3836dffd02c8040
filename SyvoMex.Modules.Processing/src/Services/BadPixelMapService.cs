/*
 * Averages a set of images into a dark reference frame, or loads one from FITS. It then finds
 * pixels that differ from a running-median copy of that frame and turns them into hot and cold
 * pixel lists that form the bad pixel map in use. The two entry points that build a reference fill
 * shared fields: the reference image, its 2-D data, the median-filtered data, standard deviation,
 * mean and candidate lists. ReEvaluateBadPixelsWithNewThresholds reads those fields to build the
 * map, and the preview needs both a reference and a map. Maps are stored as XML and reference
 * frames as FITS, and ApplyBadPixelMap runs the current map through the image processing chain.
 */
using Polenter.Serialization;
using Polenter.Serialization.Core;
using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.OutputImage;
using Prism.Events;
using SyvoMex.Common.Localization;
using SyvoMex.Modules.Processing.ImageProcesses;

namespace SyvoMex.Modules.Processing.Services
{
    /// <summary>
    /// State lives in instance fields that one entry point writes and later calls read, so the
    /// order of calls decides what each method sees.
    /// </summary>
    public class BadPixelMapService : IBadPixelMapService
    {
        readonly IExceptionHandlingService _exceptionHandlingService;
        readonly IImageProcessingService _imageProcessingService;
        readonly IFitsService _fitsService;
        readonly IEventAggregator _eventAggregator;
        readonly ISettingsService _settingsService;

        /// <summary>
        /// Cold pixel positions from the last threshold pass, with Key as x and Value as y, as the
        /// preview reads them.
        /// </summary>
        List<KeyValuePairSerializable<int, int>> _coldPixel;
        List<KeyValuePairSerializable<int, int>> _hotPixel;
        /// <summary>
        /// Map used by ApplyBadPixelMap and required by the preview; the reset blocks and
        /// LoadBadPixelMap set it to null.
        /// </summary>
        BadPixelMap _badPixelMap;
        ImageEntity _imageDarkReference;
        /// <summary>
        /// Reference pixels indexed [x, y], matching the loops in the candidate search.
        /// </summary>
        private int[,] _twoDimensionalImageDataDarkReference;
        /// <summary>
        /// Running median of the reference, used as the local background that each pixel is
        /// compared with.
        /// </summary>
        private int[,] _starFilteredImage;
        private double? _standardDeviation;
        /// <summary>
        /// Candidates brighter than the median by more than half a standard deviation; the
        /// threshold pass filters this list again.
        /// </summary>
        private List<PixelDeviation> _brightPixel;
        /// <summary>
        /// Candidates darker than the median by more than half a standard deviation, stored with a
        /// positive deviation.
        /// </summary>
        private List<PixelDeviation> _darkPixel;
        private double? _mean;

        public BadPixelMapService(IEventAggregator eventAggregator,
            IExceptionHandlingService exceptionHandlingService, IImageProcessingService imageProcessingService,
            IFitsService fitsService, ISettingsService settingsService)
        {
            _exceptionHandlingService = exceptionHandlingService;
            _imageProcessingService = imageProcessingService;
            _fitsService = fitsService;
            _eventAggregator = eventAggregator;
            _settingsService = settingsService;
        }

        public BadPixelMap BadPixelMapInUse
        {
            get => _badPixelMap;
            set => _badPixelMap = value;
        }

        /// <summary>
        /// Averages the images pixel by pixel. On success it returns true with a message holding
        /// the standard deviation and the mean, each rounded to one decimal. Each image is expected
        /// to have the same length as the first. An index error inside the task reaches the catch
        /// block and returns false.
        /// </summary>
        public async Task<Tuple<bool, string>> CreateStackedImageFromBadPixelMapImages(List<ImageEntity> badPixelMapImageEntities, bool useMultiCoreProcessing,
            int maxDegreeOfParallelism)
        {
            if (badPixelMapImageEntities == null || badPixelMapImageEntities.Count == 0)
            {
                return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.NoSourceImageSpecified));
            }

            // Clears every derived value first, so that a failed run cannot leave the statistics,
            // candidates or map of an earlier reference behind.
            _brightPixel = null;
            _darkPixel = null;
            _standardDeviation = null;
            _mean = null;
            _twoDimensionalImageDataDarkReference = null;
            _starFilteredImage = null;
            _imageDarkReference = null;
            _badPixelMap = null;
            _coldPixel = null;
            _hotPixel = null;

            try
            {
                return await Task.Run(async () =>
                {
                    var length = badPixelMapImageEntities[0].ImageData.Length;
                    int[] stackedArray = new int[length];

                    int imageCounter = badPixelMapImageEntities.Count;

                    // Images are summed one after another, and each Parallel.For completes before
                    // the next image starts. Within one pass each index is written by only one
                    // iteration.
                    if (useMultiCoreProcessing)
                    {
                        foreach (var darkImageEntity in badPixelMapImageEntities)
                        {
                            var darkImage = darkImageEntity.ImageData;
                            Parallel.For(0, length, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, j =>
                            {
                                int value = darkImage[j];
                                stackedArray[j] = stackedArray[j] + value;
                            });
                        }
                        // Integer division truncates: images with 10, 10 and 11 at one pixel sum
                        // to 31, and 31 / 3 gives 10.
                        Parallel.For(0, length, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, j => { stackedArray[j] = (int)(stackedArray[j] / imageCounter); });
                    }
                    else
                    {
                        foreach (var darkImage in badPixelMapImageEntities)
                        {
                            var imageData = darkImage.ImageData;
                            for (int j = 0; j < imageData.Length; j++)
                            {
                                int value = imageData[j];
                                stackedArray[j] = stackedArray[j] + value;
                            }
                        }
                        for (int j = 0; j < stackedArray.Length; j++)
                        {
                            stackedArray[j] = (int)(stackedArray[j] / imageCounter);
                        }
                    }
                    // Keeps the first image's metadata and replaces its pixel data with the
                    // average.
                    _imageDarkReference = badPixelMapImageEntities[0].CloneWithNewImageData(stackedArray);
                    _twoDimensionalImageDataDarkReference = await _imageDarkReference.GetImageDataTwoDimensional();
                    // A running median follows smooth structure but not isolated spikes, so
                    // subtracting it leaves single-pixel outliers.
                    _starFilteredImage = ImageProcessing.ApplyRunningMedian(_twoDimensionalImageDataDarkReference, _imageDarkReference.BitsPerPixel, _imageDarkReference.ImageWidth,
                        _imageDarkReference.ImageHeight, 5);
                    // Fills the statistics and candidate lists; the reference was just set, so the
                    // standard deviation and mean read below are present.
                    await CalculateAndStoreBadPixelForCurrentDarkReferenceImageWithDefaultSettings();

                    return new Tuple<bool, string>(true, Loc.Esc(LocalizationKeys.Strings.DarkReferenceFrameCreated) + Math.Round(_standardDeviation.Value, 1) + Loc.Esc(LocalizationKeys.Strings.MeanDn) + Math.Round(_mean.Value, 1));
                });
            }
            catch (Exception e)
            {
                // Clears the reference so that the preview and the save report no reference after
                // a failure.
                _imageDarkReference = null;
                _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogRecover, MessageOrigin.Processing);
                return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.ExceptionCreateDarkReferenceImage));
            }
        }

        /// <summary>
        /// Turns the stored candidates into the map in use; thresholds are multiples of the
        /// standard deviation. With a deviation of 20 and a hot factor of 3, the limit is 60, so a
        /// bright candidate at 75 is kept and one at 45 is dropped. Candidates already exceed half
        /// a deviation, so factors below 0.5 add nothing. Without statistics and candidates the
        /// method does nothing.
        /// </summary>
        public async Task ReEvaluateBadPixelsWithNewThresholds(double coldPixelThresholdSigma,
            double hotPixelThresholdSigma)
        {
            if (_standardDeviation != null && _brightPixel != null && _darkPixel != null)
            {
                await Task.Run(() =>
                {
                    var coldPixelThreshold = _standardDeviation * coldPixelThresholdSigma;
                    var hotPixelThreshold = _standardDeviation * hotPixelThresholdSigma;
                    _hotPixel = _brightPixel.Where(bp => bp.Deviation > hotPixelThreshold)
                        .Select(bp => new KeyValuePairSerializable<int, int>(bp.X, bp.Y)).ToList();
                    _coldPixel = _darkPixel.Where(bp => bp.Deviation > coldPixelThreshold)
                        .Select(bp => new KeyValuePairSerializable<int, int>(bp.X, bp.Y)).ToList();
                    BadPixelMapInUse = new BadPixelMap(_hotPixel, _coldPixel);
                });
            }
        }

        /// <summary>
        /// Reads the reference statistics, then splits pixels into bright and dark candidates by
        /// their difference from the median copy. With a deviation of 8 the cut is 4: a pixel at
        /// 110 over a median of 100 is bright with 10, one at 93 is dark with 7, and one at 103 is
        /// neither. Returns false and changes nothing when there is no reference.
        /// </summary>
        private async Task<bool> CalculateAndStoreBadPixelForCurrentDarkReferenceImageWithDefaultSettings()
        {
            if (_imageDarkReference != null)
            {
                var tuple = await _imageDarkReference.CalculateStandardDeviationAndMean();
                _standardDeviation = tuple.Item1;
                _mean = tuple.Item2;
                // A loose prefilter; the real thresholds are applied later in
                // ReEvaluateBadPixelsWithNewThresholds.
                var deviationSigma = 0.5 * tuple.Item1;

                _darkPixel = new List<PixelDeviation>();
                _brightPixel = new List<PixelDeviation>();

                for (int y = 0; y < _imageDarkReference.ImageHeight; y++)
                {
                    for (int x = 0; x < _imageDarkReference.ImageWidth; x++)
                    {
                        var valueOfStarFiltered = _starFilteredImage[x, y];
                        var diff = _twoDimensionalImageDataDarkReference[x, y] - valueOfStarFiltered;

                        if (diff > deviationSigma)
                        {
                            _brightPixel.Add(new PixelDeviation(x, y, diff));
                        }
                        else if (-diff > deviationSigma)
                        {
                            _darkPixel.Add(new PixelDeviation(x, y, -diff));
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Pixel position plus the size of its difference from the median, which is kept positive
        /// for both bright and dark pixels.
        /// </summary>
        private struct PixelDeviation
        {
            public PixelDeviation(int x, int y, double deviation)
            {
                X = x;
                Y = y;
                Deviation = deviation;
            }

            public int X { get; }
            public int Y { get; }
            public double Deviation { get; }
        }

        /// <summary>
        /// Writes the map that is passed in, not the field. Path.GetDirectoryName throws on a
        /// malformed path, and a null result makes DirectoryInfo throw; both cases return the
        /// invalid-path message.
        /// </summary>
        public async Task<Tuple<bool, string>> SaveBadPixelMap(string fullFileName, BadPixelMap badPixelMap)
        {
            try
            {
                var directoryInfo = new DirectoryInfo(Path.GetDirectoryName(fullFileName));
                if (!directoryInfo.Exists)
                {
                    return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.SpecifiedPathDoesNotExist));
                }
            }
            catch (Exception)
            {
                return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.InvalidFilePath));
            }

            try
            {
                // Serializer failures are wrapped, logged and returned with the exception message
                // attached.
                return await Task.Run(() =>
                {
                    CreateXmlFileSerializer().Serialize(badPixelMap, fullFileName);
                    return new Tuple<bool, string>(true, Loc.Esc(LocalizationKeys.Strings.SuccessfullySaved));
                });
            }
            catch (Exception e)
            {
                _exceptionHandlingService.HandleException(new ApplicationException(Loc.Esc(LocalizationKeys.Strings.CouldNotSaveBadPixelMap), e), ExceptionHandlingPolicy.LogRecover, MessageOrigin.Processing);
                return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.ExceptionSaveBadPixelMap) + e.Message);
            }
        }

        /// <summary>
        /// Builds a processing chain whose only step, at position 1, is the bad pixel repair. The
        /// parameter entry for step 1 passes the current map field, not a map from the caller. It
        /// returns the chain's processed image.
        /// </summary>
        public async Task<ImageEntity> ApplyBadPixelMap(ImageEntity imageToProcess, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            SortedList<int, int> processingSequence = new SortedList<int, int> { { 1, ApplyBadPixelMapRepair.Id } };
            List<ImageProcessingParameterEntry> imageParameters = new List<ImageProcessingParameterEntry>
            {
                new ImageProcessingParameterEntry(1, ImageProcessingParameters.BadPixelMap.Id, _badPixelMap)
            };
            ImageProcessChainEntity imageProcessChainEntity = new ImageProcessChainEntity(new ImageProcessChainInstructionsEntity(processingSequence, imageParameters, LocalizationKeys.Strings.BadPixelMapApplied, false), imageToProcess, null);
            await _imageProcessingService.RunImageProcessChain(imageProcessChainEntity, false, null, null, useMultiCoreProcessing, maxDegreeOfParallelism, _fitsService);
            return imageProcessChainEntity.ProcessedImageEntity;
        }

        public async Task<Tuple<bool, string>> LoadBadPixelMap(string fullFileName)
        {
            FileInfo fi = new FileInfo(fullFileName);
            // Cleared before the file check, so any failure leaves no map in use.
            BadPixelMapInUse = null;
            if (!fi.Exists)
            {
                return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.NoSelectedFile));
            }

            try
            {
                return await Task.Run(() =>
                {
                    // The cast with as leaves the map null when the file holds an object of
                    // another type.
                    BadPixelMapInUse = CreateXmlFileSerializer().Deserialize(fullFileName) as BadPixelMap;
                    return new Tuple<bool, string>(true, string.Empty);
                });
            }
            catch (Exception e)
            {
                _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.Processing);
                return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.ExceptionWhenLoadingBadPixelMap) + e.Message);
            }
        }

        /// <summary>
        /// Type names are written without assembly version, public key token or culture, so saved
        /// files do not depend on those values.
        /// </summary>
        private SharpSerializer CreateXmlFileSerializer()
        {
            SharpSerializerXmlSettings settings = new SharpSerializerXmlSettings();
            settings.IncludeAssemblyVersionInTypeName = false;
            settings.IncludePublicKeyTokenInTypeName = false;
            settings.IncludeCultureInTypeName = false;
            SharpSerializer serializer = new SharpSerializer(settings);
            return serializer;
        }

        /// <summary>
        /// Renders the reference with hot and cold pixels marked, using the given black-point clip
        /// and midpoint stretch. It returns null unless both a map field and a reference exist. The
        /// marks come from the badPixelMap argument.
        /// </summary>
        public async Task<ImageSource> GetBadPixelMapImageSource(double clipBlackPoint, double stretchMidPoint, bool showStackedImage,
            bool showBadPixel, BadPixelMap badPixelMap)
        {
            if (_badPixelMap == null || _imageDarkReference == null)
            {
                return null;
            }

            ImageEntity imageToShow;
            if (showStackedImage)
            {
                imageToShow = _imageDarkReference;
            }
            else
            {
                // An all-zero image of the same size, so that only the marked pixels show.
                imageToShow = _imageDarkReference.CloneWithNewImageData(new int[_imageDarkReference.ImageData.Length]);
            }

            List<Tuple<List<Point>, Color>> markedAreas = new List<Tuple<List<Point>, Color>>();

            if (showBadPixel)
            {
                var coldPixels = new List<Point>();
                foreach (var kvp in badPixelMap.ColdPixel)
                {
                    // Key is the x coordinate and Value the y coordinate, the same order in which
                    // the threshold pass builds the pairs.
                    coldPixels.Add(new Point(kvp.Key, kvp.Value));
                }
                // Cold pixels are drawn in cyan and hot pixels in orange-red.
                markedAreas.Add(new Tuple<List<Point>, Color>(coldPixels, Colors.Cyan));
                var hotPixels = new List<Point>();
                foreach (var kvp in badPixelMap.HotPixel)
                {
                    hotPixels.Add(new Point(kvp.Key, kvp.Value));
                }
                markedAreas.Add(new Tuple<List<Point>, Color>(hotPixels, Colors.OrangeRed));
            }

            var magickImage = await Task.Run(() =>
            {
                Tuple<int[], int[], int[], int[]> channelData;
                // Built for each preview, so the settings in force now are used.
                var outputImageCreator = new OutputImageCreator(_eventAggregator, null, _settingsService, new List<TextOverlayEntity>(), string.Empty, 0, 0, ImageOutputFormat.Png, 90, _settingsService.CurrentSettings, null);
                return outputImageCreator.CreateMagickImageWithOverlay(imageToShow, null, 0, 0, false, false, null, null, null, false,
                    new List<double> { 0d, 0d, 0d, 0d, 0d }, false, false, false, false, false, markedAreas, true, clipBlackPoint, true, stretchMidPoint, out channelData);
            });

            var bitmapSource = magickImage.ToBitmapSource();
            // A frozen bitmap can be used from threads other than the one that created it. The
            // Magick image is disposed once the bitmap holds its pixels.
            bitmapSource.Freeze();
            magickImage.Dispose();

            return bitmapSource;
        }

        /// <summary>
        /// Writes the current reference as FITS. Errors are returned with their message instead of
        /// being passed to the exception handling service.
        /// </summary>
        public async Task<Tuple<bool, string>> SaveDarkReferenceImage(string fullFileName)
        {
            return await Task.Run(async () =>
            {
                if (_imageDarkReference != null)
                {
                    try
                    {
                        await _fitsService.CreateAndSaveFitsFile(_imageDarkReference, fullFileName, true, false, -1);
                        return new Tuple<bool, string>(true, string.Empty);
                    }
                    catch (Exception e)
                    {
                        return new Tuple<bool, string>(false,
                            Loc.Esc(LocalizationKeys.Strings.ExceptionSaveReferenceFrame) + e.Message);
                    }
                }
                else
                {
                    return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.NoDarkReferenceImagePresent));
                }
            });
        }

        /// <summary>
        /// Clears all derived state, loads a FITS reference and runs the same median and candidate
        /// steps as stacking. The map stays null until ReEvaluateBadPixelsWithNewThresholds builds
        /// one.
        /// </summary>
        public async Task<Tuple<bool, string>> LoadAndSetDarkReferenceImage(string fullFileName)
        {
            _brightPixel = null;
            _darkPixel = null;
            _standardDeviation = null;
            _mean = null;
            _twoDimensionalImageDataDarkReference = null;
            _starFilteredImage = null;
            _imageDarkReference = null;
            _badPixelMap = null;
            _coldPixel = null;
            _hotPixel = null;

            return await Task.Run(async () =>
            {
                try
                {
                    // Only the load is inside the try block, so a failed load returns at once and
                    // leaves the reference null.
                    _imageDarkReference = await _fitsService.LoadFitsFile(fullFileName, false, -1);
                }
                catch (Exception e)
                {
                    return new Tuple<bool, string>(false, Loc.Esc(LocalizationKeys.Strings.ExceptionLoadReferenceFrame) + e.Message);
                }

                _twoDimensionalImageDataDarkReference = await _imageDarkReference.GetImageDataTwoDimensional();
                _starFilteredImage = ImageProcessing.ApplyRunningMedian(_twoDimensionalImageDataDarkReference, _imageDarkReference.BitsPerPixel, _imageDarkReference.ImageWidth,
                    _imageDarkReference.ImageHeight, 5);
                await CalculateAndStoreBadPixelForCurrentDarkReferenceImageWithDefaultSettings();
                return new Tuple<bool, string>(true, string.Empty);
            });
        }
    }
}
