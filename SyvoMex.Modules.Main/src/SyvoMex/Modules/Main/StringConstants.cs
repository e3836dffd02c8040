/*
 * Texts shown by the image preview (histogram axes, file dialog filter names, message boxes).
 */
namespace SyvoMex.Modules.Main
{
    /// <summary>
    /// Being const, each text is copied into the code that uses it at compile time, so a change
    /// needs that code rebuilt.
    /// </summary>
    public static class StringConstants
    {
        public const string HistogramLabel = "Histogram";
        public const string PixelCountLabel = "Pixel count";
        public const string PixelValueLabel = "Pixel value";
        public const string InfoNoImageMaskTitle = "The current image has no image mask, so no active image area can be shown.";
        public const string InfoTitle = "Information";
        public const string FitsFiles = "FITS files";
        public const string AllFiles = "All files";
        /// <summary>
        /// Ends with ": " so the cause text can be appended directly.
        /// </summary>
        public const string CouldNotlLoadFitsFile = "Could not load the FITS file: ";
        public const string Error = "Error";
    }
}
