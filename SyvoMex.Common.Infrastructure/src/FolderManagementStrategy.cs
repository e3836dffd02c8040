/*
 * Two strategies for folder management: by expiry date or by folder size.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum FolderManagementStrategy
    {
        ExpiryDate,
        FolderSize
    }
}
