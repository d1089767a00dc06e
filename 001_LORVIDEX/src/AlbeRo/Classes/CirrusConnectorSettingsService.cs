using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    /// <summary>Keeps the CIRRUS connector's switch and history window in the app's settings.</summary>
    public static class CirrusConnectorSettingsService
    {
        public static Task SaveAsync(bool enabled, string backfillWindow)
        {
            App.aCirrusConnectorEnabled = enabled;
            App.aCirrusBackfillWindow = CirrusConnectorService.NormalizeWindow(backfillWindow);
            return Task.CompletedTask;
        }
    }
}
