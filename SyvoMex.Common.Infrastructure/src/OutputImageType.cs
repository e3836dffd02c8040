/*
 * Names the latest-image outputs. The three derived kinds differ from LatestImage only by the
 * suffix added after the extension, so a latest image name of latest with extension .jpg gives
 * latest.jpg-Keogram.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum OutputImageType
    {
        /// <summary>
        /// LatestImageName + Ext  : Latest captured image
        /// </summary>
        LatestImage,
        /// <summary>
        /// LatestImageName + Ext + "-Keogram" : Latest keogram image
        /// </summary>
        LatestImageKeogram,
        /// <summary>
        /// LatestImageName + Ext + "-Projection" : Image projection on sky
        /// </summary>
        LatestImageProjection,
        /// <summary>
        /// LatestImageName + Ext + "-Stacked" : Latest stacked image
        /// </summary>
        LatestImageStacked
    }
}
