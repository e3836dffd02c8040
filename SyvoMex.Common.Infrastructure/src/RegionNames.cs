/*
 * Names of the Prism regions that views are placed into. Prism matches regions by these exact
 * strings.
 */
namespace SyvoMex.Common.Infrastructure
{
    public static class RegionNames
    {
        public static readonly string NotificationRegion = "NotificationRegion";
        public static readonly string StatusRegion = "StatusRegion";
        public static readonly string TabRegion = "TabRegion";
        public static readonly string ImageProcessingRegion = "ImageProcessingRegion";
        public static readonly string LicenseRegion = "LicenseRegion";
    }
}
