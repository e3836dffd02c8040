/*
 * Texts of the processing module's bad-pixel-map messages. Each key is the English text itself,
 * and Loc.Esc hands back the text for a key (a missing key comes back unchanged).
 */
namespace SyvoMex.Common.Localization
{
    internal static class Loc
    {
        /// <summary>
        /// Returns the text for the given key; the plain English text is the key, so it is
        /// returned as it is (an empty string for null).
        /// </summary>
        internal static string Esc(string key)
        {
            return key ?? string.Empty;
        }
    }

    internal static class LocalizationKeys
    {
        internal static class Strings
        {
            internal const string NoSourceImageSpecified = "No source image specified.";
            internal const string DarkReferenceFrameCreated = "Dark reference frame created. Standard deviation (DN): ";
            internal const string MeanDn = ", mean (DN): ";
            internal const string ExceptionCreateDarkReferenceImage = "An error occurred while creating the dark reference image.";
            internal const string SpecifiedPathDoesNotExist = "The specified path does not exist.";
            internal const string InvalidFilePath = "The file path is not valid.";
            internal const string SuccessfullySaved = "Successfully saved.";
            internal const string CouldNotSaveBadPixelMap = "Could not save the bad pixel map.";
            internal const string ExceptionSaveBadPixelMap = "An error occurred while saving the bad pixel map: ";
            internal const string BadPixelMapApplied = "Bad pixel map applied";
            internal const string NoSelectedFile = "The selected file does not exist.";
            internal const string ExceptionWhenLoadingBadPixelMap = "An error occurred while loading the bad pixel map: ";
            internal const string ExceptionSaveReferenceFrame = "An error occurred while saving the dark reference frame: ";
            internal const string NoDarkReferenceImagePresent = "No dark reference image present.";
            internal const string ExceptionLoadReferenceFrame = "An error occurred while loading the dark reference frame: ";
        }
    }
}
