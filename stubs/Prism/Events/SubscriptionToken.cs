// Stands in for Prism (Prism.Events): what Subscribe hands back for one subscription.
namespace Prism.Events
{
    public sealed class SubscriptionToken
    {
    }
}
