/*
 * Tab header texts of the main module's views (RunView, ImagePreviewView).
 */
namespace SyvoMex
{
    public static class Main
    {
        public static string TabRunHeaderInfo
        {
            get { return "Run"; }
        }

        public static string TabPreviewImageHeaderInfo
        {
            get { return "Preview Image"; }
        }
    }
}
