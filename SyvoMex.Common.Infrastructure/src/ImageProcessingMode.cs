/*
 * Chooses whether image clip and stretch values are automatic or fixed.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum ImageProcessingMode
    {
        AutoClipStretch,
        FixedClipStretch
    }
}
