// Stands in for Prism (Prism.Unity): starts an application on a Unity container. Run makes the module
// catalog, the container with the event aggregator and the one RegionManager, points the service
// locator and the view model locator at the container, creates the shell (giving it the region
// manager) and then initialises each module in catalog order.
using System;
using System.Windows;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Practices.Unity;
using Prism.Events;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;

namespace Prism.Unity
{
    public abstract class UnityBootstrapper : Bootstrapper
    {
        public IUnityContainer Container { get; protected set; }

        public override void Run()
        {
            ModuleCatalog = CreateModuleCatalog();
            ConfigureModuleCatalog();

            Container = CreateContainer();
            ConfigureContainer();
            ConfigureServiceLocator();
            ConfigureViewModelLocator();

            Shell = CreateShell();
            if (Shell != null)
            {
                RegionManager.SetRegionManager(Shell, Container.Resolve<IRegionManager>());
                InitializeShell();
            }

            InitializeModules();
        }

        protected virtual IUnityContainer CreateContainer()
        {
            return new UnityContainer();
        }

        protected virtual void ConfigureContainer()
        {
            Container.RegisterInstance<IUnityContainer>(Container);
            Container.RegisterInstance<IModuleCatalog>(ModuleCatalog);
            Container.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            // One region manager: asked for as RegionManager or as IRegionManager, it is the same instance.
            Container.RegisterType<RegionManager>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IRegionManager, RegionManager>();
        }

        protected override void ConfigureServiceLocator()
        {
            IServiceLocator locator = new UnityServiceLocatorAdapter(Container);
            ServiceLocator.SetLocatorProvider(() => locator);
        }

        protected virtual void ConfigureViewModelLocator()
        {
            ViewModelLocationProvider.SetDefaultViewModelFactory(type => Container.Resolve(type));
        }

        protected override void InitializeModules()
        {
            foreach (ModuleInfo moduleInfo in ModuleCatalog.Modules)
            {
                IModule module = (IModule)Container.Resolve(moduleInfo.ModuleType);
                module.Initialize();
            }
        }
    }
}
