/*
 * Builds the module's shared services by hand in dependency order, then registers each object with
 * the Unity container so later resolutions of that type return the same object. The exception
 * handling and astro calculation services come first because several later constructors take them,
 * and the settings service is built before every service that reads its CurrentSettings. Logging,
 * folder management and trigger services are built inline at registration and are reachable only
 * through the container.
 */
using Microsoft.Practices.Unity;
using Prism.Events;
using Prism.Modularity;
using Prism.Regions;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.SharedServices.Services;

namespace SyvoMex.Modules.SharedServices
{
    /// <summary>
    /// The Module to activate SharedServices
    /// </summary>
    public class SharedServicesModule : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IEventAggregator _eventAggregator;
        

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="container">IUnityContainer</param>
        /// <param name="regionManager">RegionManager</param>
        /// <param name="eventAggregator">EventAggregator</param>
        public SharedServicesModule(IUnityContainer container, RegionManager regionManager, IEventAggregator eventAggregator)
        {            
            _container = container;
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Initialize event
        /// </summary>
        public void Initialize()
        {
            // SERVICES ARE CREATED AND REGISTERED HERE
            // NOTE: Services are created here and injected into constructors in the correct order. Services can only depend on other services loaded before
            // This means the base level services cannot be dependent on other services

            AstroCalcService astroService = new AstroCalcService();            
            FtpService ftpService = new FtpService(_eventAggregator);
            ExceptionHandlingService exceptionService = new ExceptionHandlingService(_eventAggregator);            
            // Must stay below the astro and exception service lines, since the FITS service takes
            // both.
            FitsService fitsService = new FitsService(_eventAggregator, astroService, exceptionService);            
            SettingsService settingsService = new SettingsService(exceptionService, _eventAggregator);            
            ExternalProcessService externalProcessService = new ExternalProcessService(exceptionService);                        
            // The trigger service registered below takes this instance, so it has to exist before
            // that registration.
            ObservingConditionsService observingCondService = new ObservingConditionsService(_eventAggregator,exceptionService, settingsService.CurrentSettings, astroService);            
            // The lambda reads HasValidLicense each time the web server invokes it, so the server
            // sees the licence state at call time rather than at construction.
            WebServerService webServer = new WebServerService(_eventAggregator, exceptionService, settingsService.CurrentSettings, () => settingsService.HasValidLicense);            

            // Each service is registered as an already-built instance, so the container hands out
            // these exact objects instead of constructing new ones.
            _container.RegisterInstance<IFitsService>(fitsService);
            _container.RegisterInstance<IFtpService>(ftpService);
            _container.RegisterInstance<IAstroCalcService>(astroService);
            _container.RegisterInstance<IExternalProcessService>(externalProcessService);
            _container.RegisterInstance<IExceptionHandlingService>(exceptionService);            
            _container.RegisterInstance<ISettingsService>(settingsService);
            _container.RegisterInstance<ILoggingService>(new LoggingService(settingsService.CurrentSettings, _eventAggregator, exceptionService));
            _container.RegisterInstance<IFolderManagementService>(new FolderManagementService(_eventAggregator, exceptionService, settingsService.CurrentSettings));
            _container.RegisterInstance<ITriggerService>(new TriggerService(_eventAggregator, exceptionService, astroService, externalProcessService,observingCondService, settingsService.CurrentSettings));
            _container.RegisterInstance<IObservingConditionsService>(observingCondService);

            // Registered under its concrete type with no interface, so consumers must request
            // WebServerService itself.
            _container.RegisterInstance<WebServerService>(webServer);
        }
    }
}
