/*
 * Plugs the main screen into the Prism shell: at initialization it registers the image-preview
 * view model's lifetime with Unity and binds each view to a named region. Views are not created
 * here; each region registration stores a factory that resolves the view from the container when
 * the region is populated, so the view model registration above is in place before any view that
 * depends on it is built.
 */
using Microsoft.Practices.Unity;
using Prism.Modularity;
using Prism.Regions;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Modules.Main.Views;
using SyvoMex.Modules.Main.ViewModels;

namespace SyvoMex.Modules.Main
{
    public class MainModule : IModule
    {
        private readonly IRegionManager _regionManager;
        private readonly IUnityContainer _container;

        public MainModule(IUnityContainer container, RegionManager regionManager)
        {
            _regionManager = regionManager;
            _container = container;
        }

        public void Initialize()
        {
            // With a per-thread lifetime, every resolve on the same thread returns one shared
            // ImagePreviewViewModel instance. Views built on the UI thread therefore see the same
            // preview state.
            _container.RegisterType<ImagePreviewViewModel>(new PerThreadLifetimeManager());

            _regionManager.RegisterViewWithRegion(RegionNames.StatusRegion, () => _container.Resolve<StatusView>());

            // Views are added to the tab region in registration order, so this sequence sets the
            // order of the tabs.
            _regionManager.RegisterViewWithRegion(RegionNames.TabRegion, () => _container.Resolve<RunView>());
            _regionManager.RegisterViewWithRegion(RegionNames.TabRegion, () => _container.Resolve<ImagePreviewView>());
            _regionManager.RegisterViewWithRegion(RegionNames.TabRegion, () => _container.Resolve<SettingsView>());
            _regionManager.RegisterViewWithRegion(RegionNames.TabRegion, () => _container.Resolve<UtilitiesView>());
            _regionManager.RegisterViewWithRegion(RegionNames.TabRegion, () => _container.Resolve<BadPixelMapView>());
            _regionManager.RegisterViewWithRegion(RegionNames.TabRegion, () => _container.Resolve<WeatherView>());
            _regionManager.RegisterViewWithRegion(RegionNames.TabRegion, () => _container.Resolve<StarOverlayWizardView>());
            _regionManager.RegisterViewWithRegion(RegionNames.TabRegion, () => _container.Resolve<HelpView>());

            _regionManager.RegisterViewWithRegion(RegionNames.NotificationRegion, () => _container.Resolve<NotificationView>());
        }
    }
}
