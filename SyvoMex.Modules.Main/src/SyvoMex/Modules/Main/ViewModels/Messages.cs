namespace SyvoMex.Modules.Main.ViewModels
{
    /// <summary>
    /// Labels of the Run screen; the same texts RunViewModel's constructor sets.
    /// </summary>
    internal static class Messages
    {
        /// <summary>Label of the pause setting in fixed-interval mode.</summary>
        public const string SAMPLES_TO_AQUISITE = "Task interval";

        /// <summary>Label of the pause setting between acquisitions.</summary>
        public const string PAUSE_INTERVAL = "Task pause";
    }
}
