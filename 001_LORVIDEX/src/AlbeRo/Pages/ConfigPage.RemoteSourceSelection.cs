using System.Globalization;
using AlbeRo.Classes;
using AlbeRo.Entities;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        /// <summary>
        /// Fills the remote source editor with the source chosen in the list (its AE title, host, port and
        /// patient-id issuer); null empties it, with nothing marked as changed.
        /// </summary>
        private void ApplySelectedRemoteQueryRetrieveSource(DicomRemoteApplicationEntity source)
        {
            if (source == null)
            {
                ResetRemoteSourceEditorDefaults(createNew: false, clearTransient: true);
                txtRemoteScuSelectedSourceTitle.Text = "No source selected";
                return;
            }

            bool previous = mSuppressRemoteSourceEditorDirtyTracking;
            mSuppressRemoteSourceEditorDirtyTracking = true;
            try
            {
                txtRemoteScuSourceId.Text = source.ProfileId ?? string.Empty;
                txtRemoteScuSourceAeTitle.Text = source.AETitle ?? string.Empty;
                txtRemoteScuSourceHost.Text = source.Host ?? string.Empty;
                txtRemoteScuSourcePort.Text = source.Port.ToString(CultureInfo.InvariantCulture);
                txtRemoteScuRegistryAeTitle.Text = source.AETitle ?? string.Empty;
                mRemoteSourceEditorLoadedIssuer = DevicePatientIssuers.IssuerFor(source.AETitle, source.Host) ?? string.Empty;
                mRemoteSourceEditorLoadedIssuerHost = source.Host;
                txtRemoteScuRegistryIssuer.Text = mRemoteSourceEditorLoadedIssuer;
                txtRemoteScuSelectedSourceTitle.Text = string.IsNullOrWhiteSpace(source.FriendlyName) ? source.AETitle : source.FriendlyName;
            }
            finally
            {
                mSuppressRemoteSourceEditorDirtyTracking = previous;
            }

            mRemoteSourceEditorHasUnsavedChanges = false;
        }
    }
}
