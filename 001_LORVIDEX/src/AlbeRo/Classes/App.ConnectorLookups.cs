using AlbeRo.Classes;

namespace AlbeRo
{
    public sealed partial class App
    {
        /// <summary>The Optos Advance store's Database folder, as its folder was granted on the settings page; null while none is.</summary>
        public static string aMirageDatabasePath
        {
            get { return ConfigService.GetOptosAdvanceStoreGrantPath(); }
        }

        /// <summary>Whether the connectors look a visit's patient up by the patient ID as the clinic's own record number.</summary>
        public static bool ConnectorLookupPatientByRoot
        {
            get { return GetBool("connectorlookuppatientbyroot", true); }
            set { SetSetting("connectorlookuppatientbyroot", value); }
        }

        /// <summary>A line for the debugger's output only.</summary>
        public static void LogDebug(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }
    }
}
