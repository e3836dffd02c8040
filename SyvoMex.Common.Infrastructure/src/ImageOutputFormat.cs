/*
 * Still image output formats: JPEG or PNG.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum ImageOutputFormat
    {
        Jpg,
        Png
    }
}
