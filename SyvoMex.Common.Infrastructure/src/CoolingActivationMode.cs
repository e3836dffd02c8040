/*
 * Chooses when camera cooling is active: never, while acquiring, or while running.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum CoolingActivationMode
    {
        NoCooling = 1,
        CoolWhenAcquiring = 2,
        CoolWhenRunning = 3
    }
}
