/*
 * Asks for one (or looped) single acquisitions from the preview.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class RequestSingleAcquisitionsEvent : PubSubEvent<RequestSingleAcquisitionsEventArgs>
    {
    }
}
