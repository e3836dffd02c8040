/*
 * Two operating modes for an Altair camera, Pull or Push.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum AltairCameraOperationMode
    {
        Pull,
        Push
    }
}
