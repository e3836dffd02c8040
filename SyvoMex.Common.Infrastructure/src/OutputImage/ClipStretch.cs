/*
 * Declares an empty public class with no members or behavior.
 */
namespace SyvoMex.Common.Infrastructure.OutputImage
{
    public class ClipStretch
    {
    }    
}
