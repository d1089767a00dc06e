namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Why a patient-less file is held, or <see cref="None"/> when it is not
    /// held at all.
    /// </summary>
    public enum NoPatientHoldRule { None, FolderSetting, SiteDefault, SiteSetting }
}
