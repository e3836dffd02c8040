/*
 * Contract that returns an entity describing the current observing conditions.
 */
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    public interface IObservingConditionsService
    {
        ObservingConditionsEntity GetCurrentObservingConditions();
    }
}
