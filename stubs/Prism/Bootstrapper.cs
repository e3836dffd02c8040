// Stands in for Prism: the order in which an application is started (module catalog, container,
// service locator, shell, modules).
using System.Windows;
using Prism.Modularity;

namespace Prism
{
    public abstract class Bootstrapper
    {
        protected IModuleCatalog ModuleCatalog { get; set; }

        protected DependencyObject Shell { get; set; }

        public abstract void Run();

        protected virtual IModuleCatalog CreateModuleCatalog()
        {
            return new ModuleCatalog();
        }

        protected virtual void ConfigureModuleCatalog()
        {
        }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell()
        {
        }

        protected abstract void ConfigureServiceLocator();

        protected abstract void InitializeModules();
    }
}
