/*
 * The exposure the acquisition loop is to use next, as decided by the ExposureCalculator: the time
 * in seconds, whether the median tracker has reached its brightness target at least once (or given
 * up trying after the initial number of tries), and whether it is held at the maximum time.
 */
namespace SyvoMex.Modules.Main.Model
{
    internal class ExposureCalculationResult
    {
        internal ExposureCalculationResult(double exposureTimeInSeconds, bool hasReachedFirstTarget, bool hasReachedMaxAutoExposureTime)
        {
            ExposureTimeInSeconds = exposureTimeInSeconds;
            HasReachedFirstTarget = hasReachedFirstTarget;
            HasReachedMaxAutoExposureTime = hasReachedMaxAutoExposureTime;
        }

        public double ExposureTimeInSeconds { get; }

        public bool HasReachedFirstTarget { get; }

        public bool HasReachedMaxAutoExposureTime { get; }
    }
}
