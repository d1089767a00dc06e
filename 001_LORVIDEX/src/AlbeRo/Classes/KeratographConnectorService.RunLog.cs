namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>Leaves the stage line of an item whose ledger row was just written.</summary>
        private void AddRunLog(string key, string logText)
        {
            _ = RecordStageAsync("keratograph-ledger-written", "key=" + key + " " + logText);
        }
    }
}
