// Stands in for Syncfusion.Licensing: the program registers a licence key at start but uses no
// Syncfusion control, so there is nothing to unlock; the key is neither checked nor kept.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
