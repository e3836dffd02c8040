/*
 * Saves image entities to FITS files and loads them back, and runs batch fixes over folders of
 * image files, with the heavy work done on thread-pool tasks. Saving either reuses a header
 * carried over from a loaded file or builds one from the entity's fields. It then turns the flat
 * pixel array into jagged rows, subtracting BZERO and dividing by BSCALE. Loading reverses this
 * and rebuilds the entity, its observing conditions and its user-defined keywords from the header,
 * so keyword names and value encodings on both sides must stay in step. A shutdown event sets a
 * flag that stops pending writes and further subfolder batches.
 */
using SyvoMex.Common.External;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using BitFactory.Logging;
using nom.tam.fits;
using nom.tam.util;
using Prism.Events;

namespace SyvoMex.Modules.SharedServices.Services
{
    public partial class FitsService : IFitsService
    {
        private const string AdditionalDataKey = "Additional Data";

        /// <summary>
        /// Computes the sunrise and sunset times that LoadFitsFile attaches to each loaded image.
        /// </summary>
        private readonly IAstroCalcService _astroCalcService;
        /// <summary>
        /// Used by LoadFitsFile to handle a failure under the LogRecover policy before the
        /// exception is rethrown.
        /// </summary>
        private readonly IExceptionHandlingService _exceptionHandlingService;
        /// <summary>
        /// Publishes a critical LogMessageEvent when loading fails; the constructor also uses the
        /// aggregator to subscribe to shutdown.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        public FitsService(IEventAggregator eventAggregator, IAstroCalcService astroCalcService,
            IExceptionHandlingService exceptionHandlingService)
        {
            _astroCalcService = astroCalcService;
            _exceptionHandlingService = exceptionHandlingService;
            _eventAggregator = eventAggregator;
            // The handler runs on the publishing thread and only sets _isShutdownInProgress, which
            // nothing clears again, so after one shutdown event this instance skips every later
            // write and stops batch conversion between subfolders.
            eventAggregator.GetEvent<SystemShutdownEvent>().Subscribe(OnSystemShutdown, ThreadOption.PublisherThread);
        }

        #region Extension to IFitsService

        /// <summary>
        /// Builds the header and data unit on a thread-pool task and writes a single HDU to
        /// fileName; exceptions from file creation or writing surface through the returned task.
        /// With allowFileOverwrite false, FileMode.CreateNew makes an existing file throw
        /// IOException instead of being replaced.
        /// </summary>
        public async Task CreateAndSaveFitsFile(
            ImageEntity imageEntity,
            string fileName,
            bool allowFileOverwrite,
            bool useMulticoreProcessing,
            int maxDegreeOfParallelism)
        {
            await Task.Run(() =>
            {
                // BZERO for images over 8 bits is half the value range: for 16 bits, 2^16 / 2 =
                // 32768, so unsigned samples 0..65535 map onto the signed short range
                // -32768..32767. 8-bit images get 0, because FITS stores 8-bit data unsigned.
                var fits = new Fits();

                // Setup an empty header
                var h = new Header();

                // The header keyword BZERO defines the offset for the image data
                var bzeroFor16BitImages = imageEntity.BitsPerPixel > 8
                    ? (int)Math.Pow(2f, imageEntity.BitsPerPixel) / 2
                    : 0;

                // BSCALE defines the scaling factor to use for the image data
                double bscale = 1;

                // When a header is carried over, none of the entity's own metadata fields are
                // added, so edits to those fields are not written in this case. Its user-defined
                // cards are written back unchanged.
                if (imageEntity.FitsHeader != null)
                {
                    // Use the original FITS header from the original FITS file captured by Oculus
                    h = imageEntity.FitsHeader;

                    // The pixels are written with the header's own offset and scaling, as the file was loaded with them
                    bzeroFor16BitImages = h.GetIntValue("BZERO");
                    // A missing BSCALE falls back to 1, which leaves pixel values unscaled.
                    bscale = h.GetDoubleValue("BSCALE", 1);
                }
                else
                {
                    // Add header information
                    h.AddValue("SIMPLE", true, "Conforms to the FITS standard");
                    // BITPIX is taken straight from BitsPerPixel, and the data branch below must
                    // match it: bytes for exactly 8, shorts for any other value.
                    h.AddValue("BITPIX", imageEntity.BitsPerPixel, "Bits per pixel");
                    h.AddValue("NAXIS", 2, "Number of pixel axes");
                    h.AddValue("NAXIS1", imageEntity.ImageWidth, "Width of image (in pixels)");
                    h.AddValue("NAXIS2", imageEntity.ImageHeight, "Height of image (in pixels)");
                    h.AddValue("XPIXSZ", imageEntity.PixelWidth, "Pixel size - horizontal (in microns)");
                    h.AddValue("YPIXSZ", imageEntity.PixelHeight, "Pixel size - vertical (in microns)");
                    h.AddValue("EXPTIME", imageEntity.ExposureTime, "Total exposure time (in seconds)");
                    // DATE-OBS and DATE-LOC are read back as strings in LoadFitsFile and turned
                    // into dates by the entity's TryGet methods for the sunrise and sunset lookup.
                    h.AddValue("DATE-OBS", imageEntity.UtcObservationDateTime, "UTC capture date & time");
                    h.AddValue("DATE-LOC", imageEntity.ObservationDateTime, "Local capture date & time");
                    h.AddValue("SITELAT", imageEntity.SiteLatitude, "Observation site latitude");
                    h.AddValue("SITELONG", imageEntity.SiteLongitude, "Observation site longitude");
                    // Written upper-case; ConvertToCameraSensorType parses it ignoring case.
                    // Unknown is left out, so a file without SENSTYPE also loads as Unknown.
                    if (imageEntity.CameraSensorType != CameraSensorType.Unknown)
                    {
                        h.AddValue("SENSTYPE", imageEntity.CameraSensorType.ToString().ToUpper(), "Camera sensor type");
                    }
                    h.AddValue("BZERO", bzeroFor16BitImages, "Data range offset value");
                    h.AddValue("BSCALE", bscale, "Linear scaling factor");
                    // Optional text keywords are written only when non-empty, so they are absent
                    // rather than blank in the file.
                    if (!string.IsNullOrEmpty(imageEntity.CameraName))
                    {
                        h.AddValue("CAMERA", imageEntity.CameraName, "Imaging camera name");
                    }
                    if (!string.IsNullOrEmpty(imageEntity.ObservedObject))
                    {
                        h.AddValue("OBJECT", imageEntity.ObservedObject, "Observation target object");
                    }
                    if (!string.IsNullOrEmpty(imageEntity.Creator))
                    {
                        h.AddValue("CREATOR", imageEntity.Creator, "Creator software");
                    }
                    if (!string.IsNullOrEmpty(imageEntity.Telescope))
                    {
                        h.AddValue("TELESCOP", imageEntity.Telescope, "Imaging telescope / lens name");
                    }
                    if (!string.IsNullOrEmpty(imageEntity.Filter))
                    {
                        h.AddValue("FILTER", imageEntity.Filter, "Imaging filter name");
                    }
                    if (!string.IsNullOrEmpty(imageEntity.Observer))
                    {
                        h.AddValue("OBSERVER", imageEntity.Observer, "Observer name");
                    }
                    // RA and DEC are written as a pair only when both are numbers; on load each
                    // defaults to NaN when absent.
                    if (!double.IsNaN(imageEntity.ImageCentreRa) && !double.IsNaN(imageEntity.ImageCentreDec))
                    {
                        h.AddValue("RA", imageEntity.ImageCentreRa, "Centre of image RA (decimal degrees)");
                        h.AddValue("DEC", imageEntity.ImageCentreDec, "Centre of image DEC (decimal degrees)");
                    }
                    // GAIN and DET-TEMP are skipped when null; LoadFitsFile reads them with a NaN
                    // default and maps NaN back to null.
                    if (imageEntity.Gain != null)
                    {
                        h.AddValue("GAIN", imageEntity.Gain.Value, "Camera sensor gain");
                    }
                    if (imageEntity.CameraTemperature != null)
                    {
                        h.AddValue("DET-TEMP", imageEntity.CameraTemperature.Value, "Camera sensor temperature");
                    }
                    // Unlike the other text keywords, a whitespace-only marker is also skipped.
                    if (!string.IsNullOrWhiteSpace(imageEntity.ImageMarkerString))
                    {
                        h.AddValue("IMAGEMRK", imageEntity.ImageMarkerString, "Image type marker");
                    }

                    // Add the observing conditions data items
                    if (imageEntity.ImageObservingConditions != null)
                    {
                        // Only properties that have a mapped keyword and a non-null value end up
                        // in the header.
                        AddFitsHeaderObservingConditions(h, imageEntity.ImageObservingConditions);
                    }

                    // MAXEXP packs the nullable flag into an int: null is 0, true is 1, false is
                    // -1. ConvertToNullBool decodes the same values on load.
                    var hasReachedMaxExpTime = 0;
                    if (imageEntity.HasReachedMaxExposureTime != null)
                    {
                        hasReachedMaxExpTime = imageEntity.HasReachedMaxExposureTime.Value ? 1 : -1;
                    }
                    h.AddValue("MAXEXP", hasReachedMaxExpTime, "Max exposure time was reached during the capture");

                    // Add additional user specified FITS keywords
                    if (imageEntity.AdditionalData != null)
                    {
                        // Each user entry keeps its own key and gets the comment "User defined
                        // value". LoadFitsFile recognises additional data only by that comment
                        // text, so changing it here stops these entries from being read back.
                        foreach (var item in imageEntity.AdditionalData)
                        {
                            h.AddValue(item.Key, item.Value, "User defined value");
                        }
                    }
                }

                // Create a data unit based on the image data
                Data d;
                // Both branches expect ImageData to hold ImageWidth * ImageHeight values in
                // row-major order.
                if (imageEntity.BitsPerPixel == 8)
                {
                    // For 8 bit image data create the array with proper dimensions to directly output the byte image data values
                    if (useMulticoreProcessing)
                    {
                        // The parallel and sequential helpers produce the same rows; the flag only
                        // decides whether rows are filled concurrently.
                        d = new ImageData(ConvertDataArray(imageEntity.ImageData, imageEntity.ImageWidth,
                            imageEntity.ImageHeight, maxDegreeOfParallelism));
                    }
                    else
                    {
                        d = new ImageData(ConvertDataArraySequential(imageEntity.ImageData, imageEntity.ImageWidth,
                            imageEntity.ImageHeight));
                    }
                }
                else
                {
                    // With BZERO 32768 and BSCALE 1, a pixel of 40000 is stored as (40000 - 32768)
                    // / 1 = 7232, and 0 is stored as -32768.
                    if (useMulticoreProcessing)
                    {
                        // For 16 bit image data we need to subtract the BZERO offset from the pixel values
                        d = new ImageData(ConvertDataArray16BitParallel(imageEntity.ImageData, bzeroFor16BitImages,
                            bscale, imageEntity.ImageWidth, imageEntity.ImageHeight, maxDegreeOfParallelism));
                    }
                    else
                    {
                        // For 16 bit image data we need to subtract the BZERO offset from the pixel values
                        d = new ImageData(ConvertDataArray16Bit(imageEntity.ImageData, bzeroFor16BitImages, bscale,
                            imageEntity.ImageWidth, imageEntity.ImageHeight));
                    }
                }

                // Combine the header and data unit into a new FITS image unit
                fits.AddHDU(FitsFactory.HDUFactory(h, d));

                // Open a write only / write plus FITS file stream (overwrite bool value)
                using (var fs = new FileStream(fileName, allowFileOverwrite ? FileMode.Create : FileMode.CreateNew))
                {
                    // If shutdown has begun by now, the stream has already created or truncated
                    // the file, so an empty file is left and nothing is written.
                    using (var bds = new BufferedDataStream(fs))
                    {
                        // Check we didn't cancel (this could take some time)
                        if (!_isShutdownInProgress)
                        {
                            // Write the new image FITS file and underlying stream & buffered stream
                            fits.Write(bds);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Writes observing conditions by reflection. Every public property of the object's runtime
        /// type is visited, but only names found in the entity's keyword dictionary with a non-null
        /// value become header cards, all with empty comments.
        /// </summary>
        private void AddFitsHeaderObservingConditions(Header header, ObservingConditionsEntity observingConditions)
        {
            var dictionary = ObservingConditionsEntity.GetPropertyNameFitsHeaderKeywordDictionary();

            foreach (var observingConditionEntityItem in observingConditions.GetType().GetProperties())
            {
                var itemName = observingConditionEntityItem.Name;
                var itemValue = observingConditionEntityItem.GetValue(observingConditions);

                if (!dictionary.ContainsKey(itemName) || itemValue == null) continue;

                // CreationDateTime is written as text in GlobalConstants.FitsDateTimeFormat, one
                // of the two formats ConvertHeaderToObservingConditions accepts when parsing it
                // back.
                if (itemName == nameof(observingConditions.CreationDateTime))
                {
                    var dateTime =
                        ((DateTime)itemValue).ToString(GlobalConstants.FitsDateTimeFormat);
                    header.AddValue(dictionary[itemName], dateTime, "");
                    continue;
                }

                // The unboxing cast succeeds only when the boxed value is exactly a double; any
                // other type, such as a string, throws and falls into the catch.
                try
                {
                    header.AddValue(dictionary[itemName], (double)itemValue, "");
                }
                catch (Exception)
                {
                    // Some items are not doubles (like cloud cover as a string ie. "Partly cloudy")
                    var itemStringValue = (string)itemValue;

                    // The catch casts the value to string, so a value that is neither a double nor
                    // a string throws again and aborts the save. Blank strings are dropped.
                    if (!string.IsNullOrWhiteSpace(itemStringValue))
                    {
                        // A string over 67 characters is cut to 64 and given "...", for 67 in
                        // total; a 100-character value becomes its first 64 characters plus the
                        // dots.
                        itemStringValue = itemStringValue.Length <= 67
                            ? itemStringValue
                            // Limit strings to max 67 chars (FITS 80 column limit minus the required header keyword and quotes)
                            : itemStringValue.Substring(0, 64) + "...";
                        header.AddValue(dictionary[itemName], itemStringValue, "");
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a blank name, a missing file, or a file with no HDU that has a header.
        /// Otherwise it returns the entity built from the first HDU with a header and ignores later
        /// HDUs. Failures are reported and then rethrown, so callers still receive the exception.
        /// </summary>
        public async Task<ImageEntity> LoadFitsFile(string fileName, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            // A blank name returns before any task is started.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            return await Task.Run(() =>
            {
                try
                {
                    var f = new FileInfo(fileName);

                    if (f.Exists)
                    {
                        using (var stream = f.Open(FileMode.Open, FileAccess.Read))
                        {
                            var ff = new Fits(stream);

                            // HDUs are read one at a time until ReadHDU returns null; the loop
                            // only advances past HDUs whose Header is null.
                            var x = ff.ReadHDU();

                            while (x != null)
                            {
                                if (x.Header != null)
                                {
                                    // BZERO and BSCALE are read first because the pixel conversion
                                    // needs them; BSCALE defaults to 1 when absent.
                                    var bzeroLoadValue = x.Header.GetIntValue("BZERO");
                                    var bscaleLoadValue = x.Header.GetDoubleValue("BSCALE", 1);
                                    var bitsPerPixel = x.Header.GetIntValue("BITPIX");
                                    var imageWidthLoadValue = x.Header.GetIntValue("NAXIS1");
                                    var imageHeightLoadValue = x.Header.GetIntValue("NAXIS2");
                                    // Pixels are decoded as raw * BSCALE + BZERO, undoing the
                                    // save-side subtraction. For example, a stored short of -32768
                                    // with BZERO 32768 and BSCALE 1 gives 0.
                                    var data = !useMultiCoreProcessing
                                        ? ConvertToArray(
                                            x.Data.DataArray,
                                            bzeroLoadValue,
                                            bscaleLoadValue,
                                            imageWidthLoadValue,
                                            imageHeightLoadValue)
                                        : ConvertToArrayParallel(
                                            x.Data.DataArray,
                                            bzeroLoadValue,
                                            bscaleLoadValue,
                                            imageWidthLoadValue,
                                            imageHeightLoadValue,
                                            maxDegreeOfParallelism);
                                    // RA, DEC, GAIN and DET-TEMP default to NaN so an absent
                                    // keyword can be detected. Gain and temperature become null
                                    // below, while RA and DEC are passed on as NaN.
                                    var ra = x.Header.GetDoubleValue("RA", double.NaN);
                                    var dec = x.Header.GetDoubleValue("DEC", double.NaN);
                                    var expTime = x.Header.GetDoubleValue("EXPTIME");
                                    var gain = x.Header.GetDoubleValue("GAIN", double.NaN);
                                    var camTemp = x.Header.GetDoubleValue("DET-TEMP", double.NaN);
                                    var camera = x.Header.GetStringValue("CAMERA");
                                    var cameraSensorType = ConvertToCameraSensorType(x.Header.GetStringValue("SENSTYPE"));
                                    // MAXEXP is decoded with ConvertToNullBool, matching the 1 / 0
                                    // / -1 encoding used when saving.
                                    var hasReachedMaxExpTimeValue = ConvertToNullBool(x.Header.GetIntValue("MAXEXP"));
                                    var creator = x.Header.GetStringValue("CREATOR");
                                    var objName = x.Header.GetStringValue("OBJECT");
                                    var telescope = x.Header.GetStringValue("TELESCOP");
                                    var filter = x.Header.GetStringValue("FILTER");
                                    var observer = x.Header.GetStringValue("OBSERVER");
                                    var siteLat = x.Header.GetDoubleValue("SITELAT");
                                    var siteLong = x.Header.GetDoubleValue("SITELONG");
                                    var utcObsDateTime = x.Header.GetStringValue("DATE-OBS");
                                    var localObsDateTime = x.Header.GetStringValue("DATE-LOC");
                                    var imageMarker = x.Header.GetStringValue("IMAGEMRK");
                                    var pixWidth = x.Header.GetDoubleValue("XPIXSZ");
                                    var pixHeight = x.Header.GetDoubleValue("YPIXSZ");

                                    // Populate image entity object
                                    var imageEntity = new ImageEntity(data, bitsPerPixel, imageWidthLoadValue,
                                        imageHeightLoadValue, (float)pixWidth, (float)pixHeight, camera, cameraSensorType, expTime,
                                        hasReachedMaxExpTimeValue, objName, creator, telescope, filter, observer,
                                        utcObsDateTime, localObsDateTime, siteLat, siteLong, null, null,
                                        !double.IsNaN(gain) ? gain : (double?)null, !double.IsNaN(camTemp) ? camTemp : (double?)null,
                                        x.Header, ra, dec, ConvertHeaderToObservingConditions(x),
                                        imageMarker);

                                    // Add all additional FITS record header values to additional user data dictionary
                                    var additionalData = new Dictionary<string, string>();

                                    // The entity keeps x.Header as its FitsHeader, so saving it
                                    // again reuses this header with its own BZERO and BSCALE.
                                    // Every card is scanned, and only those with a non-null value
                                    // whose comment contains the marker written by
                                    // CreateAndSaveFitsFile are copied.
                                    foreach (System.Collections.DictionaryEntry entry in x.Header)
                                    {
                                        // A null card is skipped by the check below.
                                        var headerCard = (HeaderCard)entry.Value;

                                        // Only identify user defined keywords interleaved with the regular keywords
                                        if (headerCard != null && headerCard.Value != null &&
                                            headerCard.Comment != null && headerCard.Comment.Contains("User defined value"))
                                        {
                                            // Dictionary.Add throws on a repeated key, which the
                                            // catch below reports and rethrows.
                                            additionalData.Add(headerCard.Key, headerCard.Value);
                                        }
                                    }

                                    imageEntity.AdditionalData = additionalData;

                                    // The parsed observation times and the site coordinates feed
                                    // the sunrise and sunset lookup, and the two tuple items are
                                    // passed to the entity in that order.
                                    var utcObservationDateTime = imageEntity.TryGetObservationUtcDateTime();
                                    var localObservationDateTime = imageEntity.TryGetObservationLocalDateTime();

                                    var timeZoneSunRiseAndSunsetDateTimes =
                                        _astroCalcService.GetTimeZoneSunriseAndSunsetDateTimes(
                                            imageEntity.SiteLatitude, imageEntity.SiteLongitude, utcObservationDateTime,
                                            localObservationDateTime);

                                    imageEntity.SetSunriseAndSunsetTimes(timeZoneSunRiseAndSunsetDateTimes.Item1,
                                        timeZoneSunRiseAndSunsetDateTimes.Item2);

                                    // Returning here ends the HDU loop at the first HDU that has a
                                    // header.
                                    return imageEntity;
                                }

                                x = ff.ReadHDU();
                            }
                        }
                    }
                    else
                    {
                        return null;
                    }

                    // Reached only when the file held no HDU with a header.
                    return null;
                }
                catch (Exception ex)
                {
                    // The error goes to the exception service and is also published as a critical
                    // log message with the full exception text. It is then rethrown so the
                    // awaiting caller sees it too.
                    _exceptionHandlingService.HandleException(ex,
                        ExceptionHandlingPolicy.LogRecover,
                        MessageOrigin.General);
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(ex.ToString(), MessageOrigin.General, LogSeverity.Critical));
                    throw;
                }
            });
        }

        /// <summary>
        /// Rebuilds observing conditions from the same keyword dictionary the writer uses. The
        /// CreationDateTime keyword acts as the marker: without it the image is treated as having
        /// no observing conditions and null is returned.
        /// </summary>
        private ObservingConditionsEntity ConvertHeaderToObservingConditions(BasicHDU hdu)
        {
            var observingConditions = new ObservingConditionsEntity();

            var dictionary = ObservingConditionsEntity.GetPropertyNameFitsHeaderKeywordDictionary();

            var creationDateTimeKeyword = dictionary[nameof(ObservingConditionsEntity.CreationDateTime)];

            var observingConditionDateString = hdu.Header.GetStringValue(creationDateTimeKeyword);

            if (string.IsNullOrWhiteSpace(observingConditionDateString))
            {
                return null;
            }

            // The TryParseExact result is not checked, so text in neither format leaves dateTime
            // at DateTime.MinValue, and that value is still assigned.
            DateTime.TryParseExact(observingConditionDateString,
                new[] { "yyyy-MM-dd HH':'mm':'ss.fffZ", GlobalConstants.FitsDateTimeFormat },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var dateTime);

            observingConditions.CreationDateTime = dateTime;

            // Every other mapped keyword is set on the property of the same name, so each
            // dictionary key must name a property of ObservingConditionsEntity.
            foreach (var dictionaryItem in dictionary.Where(item => item.Value != creationDateTimeKeyword))
            {
                var property = typeof(ObservingConditionsEntity).GetProperty(dictionaryItem.Key);

                if (property.PropertyType == typeof(string))
                {
                    // Some items are not doubles (like cloud cover as a string ie. "Partly cloudy")
                    property.SetValue(observingConditions, hdu.Header.GetStringValue(dictionaryItem.Value));
                }
                else
                {
                    // A keyword that is absent (the writer skips null values) stays null instead of 0
                    var value = hdu.Header.GetDoubleValue(dictionaryItem.Value, double.NaN);
                    // Non-string properties receive either a boxed double or null, so they must
                    // accept a nullable double.
                    property.SetValue(observingConditions, double.IsNaN(value) ? (double?)null : value);
                }
            }

            return observingConditions;
        }

        /// <summary>
        /// Runs the folder conversion on the top folder and, when asked, on every nested subfolder,
        /// returning the sum of the counts reported for each folder. A blank or missing folder
        /// returns 0 without starting a task.
        /// </summary>
        public async Task<int> BatchFixOriginalOculusSoftwareImageFiles(string folderName, bool includeSubFolders,
            bool deleteOriginalFiles,
            string filenamePrefix)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return 0;
            }

            var d = new DirectoryInfo(folderName);
            var numOfConvertedFiles = 0;

            if (!d.Exists)
            {
                return 0;
            }

            await Task.Run(() =>
            {
                // The top folder is always processed; the shutdown flag is checked only before
                // each subfolder, so this loop never interrupts a folder already under way.
                numOfConvertedFiles += FixOriginalFilesInFolder(folderName, deleteOriginalFiles, filenamePrefix);

                if (includeSubFolders)
                {
                    // AllDirectories already lists every nested level, so one flat loop covers the
                    // whole tree without recursion.
                    var subfolders = Directory.GetDirectories(folderName, "*", SearchOption.AllDirectories);
                    foreach (var subfolder in subfolders)
                    {
                        // Check to cancel
                        if (_isShutdownInProgress)
                        {
                            break;
                        }

                        numOfConvertedFiles += FixOriginalFilesInFolder(subfolder, deleteOriginalFiles, filenamePrefix);
                    }
                }
            });

            // The counter is changed inside the task, but the task is awaited first, so the total
            // is complete here.
            return numOfConvertedFiles;
        }

        #endregion Extension to IFitsService

        #region Private helper methods

        /// <summary>
        /// Keep a private local variable to track cancellation of system shutdown
        /// </summary>
        private bool _isShutdownInProgress;

        /// <summary>
        /// Private helper method that converts a FITS file image data array into a one dimensional int32 array
        /// </summary>
        private static int[] ConvertToArrayParallel(object dataArray, int bzeroLoadValue, double bscaleLoadValue, int imageWidthLoadedVal, int imageHeightLoadedVal, int maxDegreeOfParallelism)
        {
            // The source is a jagged array of rows. Each parallel iteration writes its row into
            // its own slice starting at index * row length, so iterations never share an element;
            // with rows of 4, row 2 fills positions 8 to 11. The flat array is sized from NAXIS1 *
            // NAXIS2 while the loop follows the source rows, so the two must agree.
            var dest = new int[imageWidthLoadedVal * imageHeightLoadedVal];
            var src = (Array)dataArray;

            Parallel.For(0, src.Length, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, index =>
            {
                var innerSrc = (Array)src.GetValue(index);
                var column = 0;

                foreach (var point in innerSrc)
                {
                    var listIndex = index * innerSrc.Length + column;
                    // The int cast truncates toward zero after scaling, so a scaled value of 7.9
                    // becomes 7.
                    dest[listIndex] = (int)(
                        // Convert to original FITS pixel values by applying the bscale and bzero values
                        (Convert.ToDouble(point) * bscaleLoadValue) + bzeroLoadValue);
                    column++;
                }
            });

            return dest;
        }

        /// <summary>
        /// Private helper method that converts a FITS file image data array into a one dimensional int32 array
        /// </summary>
        private static int[] ConvertToArray(object dataArray, int bzeroLoadValue, double bscaleLoadValue, int imageWidthLoadedVal, int imageHeightLoadedVal)
        {
            // Same decoding as the parallel version, but it walks the rows in order with one
            // running index.
            var dest = new int[imageWidthLoadedVal * imageHeightLoadedVal];
            var src = (Array)dataArray;
            var linearIndex = 0;

            foreach (var value in src)
            {
                foreach (var point in (Array)value)
                {
                    dest[linearIndex] = (int)(
                        // Convert to original FITS pixel values by applying the bscale and bzero values
                        (Convert.ToDouble(point) * bscaleLoadValue) + bzeroLoadValue);

                    linearIndex++;
                }
            }

            return dest;
        }

        /// <summary>
        /// Private helper method that converts a one dimensional 8 bit image array into a two dimensional FITS file image data array
        /// </summary>
        private byte[][] ConvertDataArray(int[] data, int imageWidth, int imageHeight, int maxDegreeOfParallelism)
        {
            // Rows are independent: each iteration allocates and fills only dest[i], so the
            // parallel loop needs no locking. Pixel (row i, column j) comes from i * imageWidth +
            // j; with width 4, row 2 column 1 reads index 9.
            var dest = new byte[imageHeight][];

            Parallel.For(0, imageHeight, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, i =>
            {
                dest[i] = new byte[imageWidth];
                for (var j = 0; j < imageWidth; j++)
                {
                    var idx = i * imageWidth + j;
                    // Values from 0 to 255 are copied unchanged into the byte row.
                    dest[i][j] = (byte)data[idx];
                }
            });

            return dest;
        }

        /// <summary>
        /// Private helper method that converts a one dimensional 8 bit image array into a two dimensional FITS file image data array
        /// </summary>
        private byte[][] ConvertDataArraySequential(int[] data, int imageWidth, int imageHeight)
        {
            // Sequential counterpart of ConvertDataArray with the same row-major indexing.
            var dest = new byte[imageHeight][];

            for (var i = 0; i < imageHeight; i++)
            {
                dest[i] = new byte[imageWidth];
                for (var j = 0; j < imageWidth; j++)
                {
                    var idx = i * imageWidth + j;
                    dest[i][j] = (byte)data[idx];
                }
            }

            return dest;
        }

        /// <summary>
        /// Private helper method that converts a one dimensional 16 bit image array into a two dimensional FITS file image data array
        /// </summary>
        private short[][] ConvertDataArray16BitParallel(int[] data, int bz, double bsc, int imageWidth,
            int imageHeight, int maxDegreeOfParallelism)
        {
            // Row-parallel like ConvertDataArray, but each pixel becomes (value - bz) / bsc cast
            // to short. With bz 32768 and bsc 1, the range 0..65535 maps exactly onto
            // -32768..32767.
            var dest = new short[imageHeight][];

            Parallel.For(0, imageHeight, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, i =>
            {
                dest[i] = new short[imageWidth];
                for (var j = 0; j < imageWidth; j++)
                {
                    var idx = i * imageWidth + j;
                    // Subtract the BZERO offset and apply the BSCALE factor per the FITS specification
                    dest[i][j] = (short)((data[idx] - bz) / bsc);
                }
            });

            return dest;
        }

        /// <summary>
        /// Private helper method that converts a one dimensional 16 bit image array into a two dimensional FITS file image data array
        /// </summary>
        private short[][] ConvertDataArray16Bit(int[] data, int bz, double bsc, int imageWidth, int imageHeight)
        {
            // Sequential counterpart of ConvertDataArray16BitParallel. The short cast truncates
            // the double division toward zero, so with bsc 2 a value of 32771 gives (32771 -
            // 32768) / 2 = 1.5, stored as 1.
            var dest = new short[imageHeight][];

            for (var i = 0; i < imageHeight; i++)
            {
                dest[i] = new short[imageWidth];
                for (var j = 0; j < imageWidth; j++)
                {
                    var idx = i * imageWidth + j;
                    // Subtract the BZERO offset and apply the BSCALE factor per the FITS specification
                    dest[i][j] = (short)((data[idx] - bz) / bsc);
                }
            }

            return dest;
        }

        /// <summary>
        /// Parses case-insensitively, which matches the upper-case text written on save; null or
        /// unrecognised text gives Unknown.
        /// </summary>
        private CameraSensorType ConvertToCameraSensorType(string cameraSensorTypeStr)
        {
            if (Enum.TryParse(cameraSensorTypeStr, true, out CameraSensorType sensorType))
            {
                return sensorType;
            }

            return CameraSensorType.Unknown;
        }

        /// <summary>
        /// Decodes MAXEXP: 1 gives true, -1 false, 0 null, and any other number true.
        /// </summary>
        private bool? ConvertToNullBool(int value)
        {
            switch (value)
            {
                case 1:
                    return true;

                case 0:
                    return null;

                case -1:
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Handles shutdown event
        /// </summary>
        /// <param name="obj">The object.</param>
        private void OnSystemShutdown(string obj)
        {
            // Only sets the flag; the write path and the batch loop check it later, and nothing
            // resets it.
            _isShutdownInProgress = true;
        }

        #endregion Private helper methods
    }
}
