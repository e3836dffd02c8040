/*
 * Image formats of the ZWO ASI camera SDK (ASICamera2), values as the native library numbers them.
 */
namespace SyvoMex.Common.Infrastructure.Interop.ASICameraDll2
{
    public enum ASI_IMG_TYPE
    {
        ASI_IMG_RAW8 = 0,
        ASI_IMG_RGB24 = 1,
        ASI_IMG_RAW16 = 2,
        ASI_IMG_Y8 = 3,
        ASI_IMG_END = -1
    }
}
