// Stands in for Prism (Prism.Events): where a subscriber's action runs when an event is published.
namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }
}
