/*
 * FITS file extension choices; RunImageProcessChain uses fit when none is given.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum FitsFileExtension
    {
        fit,
        fits,
        fts
    }
}
