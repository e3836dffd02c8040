/*
 * Names of the image processes that take their name from a shared text, and the prefix of the
 * error messages thrown while a process runs.
 */
namespace SyvoMex.Modules.Processing.ImageProcesses
{
    internal static class ImageProcessingStrings
    {
        internal const string ToMonochrome = "To monochrome";
        internal const string NoiseFilterWavelet = "Noise filter (wavelet)";
    }

    internal static class ErrorHandlingConstants
    {
        internal const string PROCESSING_RUNTIME_ERROR = "Image processing runtime error: ";
    }
}
