using Eremite.Services.Monitors;

namespace ATS_ImperialLogistics.Services
{
    /// <summary>
    /// Severities for the news this mod publishes through the game's news service.
    /// </summary>
    public static class SmartNewsService
    {
        /// <summary>
        /// Good news, such as a camp relocated to fresh resources. It uses the game's neutral
        /// severity, like the mod's other news, so it never reads as a warning.
        /// </summary>
        public const AlertSeverity Success = AlertSeverity.Neutral;
    }
}
