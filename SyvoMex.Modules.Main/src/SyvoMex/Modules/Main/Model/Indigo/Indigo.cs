/*
 * Common base of the INDIGO client model (server, device, group, property): each part keeps the
 * logging service it was created with. Declared inside the namespace of the same name so that
 * "Indigo" in these files means this class.
 */
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    public abstract class Indigo
    {
        /// <summary>For logging.</summary>
        protected readonly ILoggingService loggingService;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="loggingService">For logging.</param>
        protected Indigo(ILoggingService loggingService)
        {
            this.loggingService = loggingService;
        }
    }
}
