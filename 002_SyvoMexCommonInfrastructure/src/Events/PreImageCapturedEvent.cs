/*
 * A frame captured before the full acquisition pipeline.
 */
using Prism.Events;
using System.Windows.Media.Imaging;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class PreImageCapturedEvent : PubSubEvent<WriteableBitmap>
    {
    }
}
