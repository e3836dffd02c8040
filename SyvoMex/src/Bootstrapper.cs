/*
 * Starts the program on a Unity container (Prism's Unity bootstrapper, called from App.OnStartup).
 * The module catalog lists SharedServices, then Processing, then Main: Processing resolves the
 * services SharedServices registers, and Main's view models need Processing's services. The Shell
 * is created from the container, gets the one RegionManager (the same instance the modules take as
 * RegionManager), becomes the application's MainWindow and is shown before the modules initialise,
 * because SettingsService and RunViewModel use the shown main window in their constructors.
 */
using System.Windows;
using Microsoft.Practices.Unity;
using Prism.Modularity;
using Prism.Unity;
using SyvoMex.Modules.Main;
using SyvoMex.Modules.Processing;
using SyvoMex.Modules.SharedServices;

namespace SyvoMex
{
    public class Bootstrapper : UnityBootstrapper
    {
        protected override DependencyObject CreateShell()
        {
            return Container.Resolve<Shell>();
        }

        protected override void InitializeShell()
        {
            Application.Current.MainWindow = (Window)Shell;
            Application.Current.MainWindow.Show();
        }

        protected override void ConfigureModuleCatalog()
        {
            ModuleCatalog moduleCatalog = (ModuleCatalog)ModuleCatalog;
            moduleCatalog.AddModule(typeof(SharedServicesModule));
            moduleCatalog.AddModule(typeof(ProcessingModule));
            moduleCatalog.AddModule(typeof(MainModule));
        }
    }
}
