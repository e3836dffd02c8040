/*
 * Registers the processing services with the Unity container and places the image processing run
 * view into its region. The image processing service gets a per-thread lifetime, while the bad
 * pixel map service is built once from resolved dependencies and registered as a single instance.
 * The event aggregator, exception handling, FITS and settings services must already be registered
 * before Initialize runs.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.Processing.Services;
using SyvoMex.Modules.Processing.Views;
using Microsoft.Practices.Unity;
using Prism.Modularity;
using Prism.Regions;

namespace SyvoMex.Modules.Processing
{
    public class ProcessingModule : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IRegionManager _regionManager;

        public ProcessingModule(IUnityContainer container, RegionManager regionManager)
        {
            _regionManager = regionManager;
            _container = container;
        }

        public void Initialize()
        {
            //Register Services

            _container.RegisterType<IImageProcessingService, ImageProcessingService>(new PerThreadLifetimeManager());
            // Resolves IImageProcessingService on the calling thread, so the bad pixel map
            // instance keeps the per-thread instance that was current during Initialize.
            _container.RegisterInstance<IBadPixelMapService>(new BadPixelMapService(
                _container.Resolve<Prism.Events.IEventAggregator>(),
                _container.Resolve<IExceptionHandlingService>(),
                _container.Resolve<IImageProcessingService>(),
                _container.Resolve<IFitsService>(),
                _container.Resolve<ISettingsService>()));

            // The view is resolved once, so the region factory hands back this same instance each
            // time it is called.
            var imageProcessingRunView = _container.Resolve<ImageProcessingRunView>();

            _regionManager.RegisterViewWithRegion(RegionNames.ImageProcessingRegion, () => imageProcessingRunView);
        }
    }
}
