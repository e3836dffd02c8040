// Stands in for Prism (Prism.Events): identifies one subscription so that it can be removed again.
using System;

namespace Prism.Events
{
    public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        private readonly Guid token = Guid.NewGuid();

        public bool Equals(SubscriptionToken other)
        {
            return other != null && token.Equals(other.token);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SubscriptionToken);
        }

        public override int GetHashCode()
        {
            return token.GetHashCode();
        }
    }
}
