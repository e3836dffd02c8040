// Stands in for Prism: TryResolve on the service locator, which gives null instead of throwing when a
// service cannot be resolved.
using System;

namespace Microsoft.Practices.ServiceLocation
{
    public static class ServiceLocatorExtensions
    {
        public static T TryResolve<T>(this IServiceLocator locator) where T : class
        {
            try
            {
                return locator.GetInstance<T>();
            }
            catch (ActivationException)
            {
                return null;
            }
        }
    }
}
