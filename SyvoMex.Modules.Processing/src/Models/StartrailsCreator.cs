/*
 * Makes one star-trail image from converted (jpg or png) images: every image is laid over the
 * running result keeping the brighter value of each pixel and channel, so each star leaves its
 * track across the night. The result is written to the output folder as the chosen format, its
 * name optionally followed by the local start and end dates (MMdd-MMdd).
 */
namespace SyvoMex.Modules.Processing.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using Common.Infrastructure;
    using ImageMagick;

    public class StartrailsCreator
    {
        /// <summary>
        /// Creates the star-trail image from the given files (in their date order) and returns
        /// the full name of the written file (null if none was written) with a message.
        /// </summary>
        public async Task<Tuple<string, string>> CreateStartrailsFromConvertedImages(SortedList<DateTime, FileInfo> filesToProcess, string inputImagesDirectoryFullName,
            string outputDirectoryFullName, ImageOutputFormat outputImageFormat, DateTime localStartDateTime, DateTime localEndDateTime,
            string outputImageName, bool addDateInfo, int jpgQuality)
        {
            return await Task.Run(() =>
            {
                if (filesToProcess == null || filesToProcess.Count == 0)
                    return new Tuple<string, string>(null, $"No images found in [{inputImagesDirectoryFullName}] for the selected date range. No star trail image created.");

                var outputDirectory = new DirectoryInfo(outputDirectoryFullName);
                if (!outputDirectory.Exists)
                    return new Tuple<string, string>(null, $"The output directory [{outputDirectoryFullName}] doesn't exist. No star trail image created.");

                var outputFileName = outputImageName;
                if (addDateInfo)
                    outputFileName = $"{outputFileName}{localStartDateTime:MMdd}-{localEndDateTime:MMdd}";
                outputFileName = $"{outputFileName}.{outputImageFormat.ToString().ToLowerInvariant()}";
                var outputFileFullName = Path.Combine(outputDirectory.FullName, outputFileName);

                MagickImage startrails = null;
                try
                {
                    foreach (var file in filesToProcess.Values)
                    {
                        var image = new MagickImage(file.FullName);
                        if (startrails == null)
                        {
                            startrails = image;
                            continue;
                        }
                        using (image)
                        {
                            startrails.Composite(image, CompositeOperator.Lighten);
                        }
                    }

                    if (outputImageFormat == ImageOutputFormat.Jpg)
                    {
                        startrails.Quality = (uint)jpgQuality;
                        startrails.Write(outputFileFullName, MagickFormat.Jpg);
                    }
                    else
                    {
                        startrails.Write(outputFileFullName, MagickFormat.Png);
                    }
                }
                finally
                {
                    startrails?.Dispose();
                }

                return new Tuple<string, string>(outputFileFullName, $"Successfully created {outputFileName} from {filesToProcess.Count} images\r\nin local folder {outputDirectory.FullName}.");
            });
        }
    }
}
