/*
 * Camera states used for ASI native interop: closed, opened, video or snap.
 */
namespace SyvoMex.Common.Infrastructure.Interop
{
    public enum ASI_STATUS
    {
        CLOSED = 0,
        OPENED = 1,
        VIDEO = 2,
        SNAP = 3
    }

}
