/*
 * Keeps the result of the add-connection C-ECHO check, along with the trimmed AE title, host and
 * port it ran against. A draft gets those results only while its own endpoint still matches them.
 * StoreAddConnectionVerification saves this record and IsAddConnectionVerificationCurrent compares
 * a draft against it. ApplyCurrentVerificationToDraft then copies the status, detail, timestamps
 * and observed lists onto the draft. ClearAddConnectionVerification resets the record and the
 * verify step badge. The other helpers build status and endpoint text and map the direction combo
 * box to and from text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

using LORVIDEX.Core;
using FellowOakDicom.Network;

using AlbeRo.Models;
namespace AlbeRo
{
    public sealed partial class ConnectionsDashboardPage
    {
        private void StoreAddConnectionVerification(
            AlbeRo.Models.ConnectionDashboardConnectionDraft draft,
            AlbeRo.Models.ConnectionDashboardVerifyResult result)
        {
            mAddConnectionVerificationResult = result;
            mAddConnectionVerificationAETitle = Normalize(draft?.AETitle);
            mAddConnectionVerificationHost = Normalize(draft?.Host);
            // A null draft or a port that is zero or negative is stored as 0. The comparison in
            // IsAddConnectionVerificationCurrent uses the same rule, so both sides agree.
            mAddConnectionVerificationPort = draft != null && draft.Port > 0 ? draft.Port : 0;
            // Round-trip "o" format. This string is copied as-is into LastVerificationAt and
            // ObservedCapabilitiesAt.
            mAddConnectionVerificationAt = DateTimeOffset.Now.ToString("o");
        }

        private void ClearAddConnectionVerification()
        {
            mAddConnectionVerificationResult = null;
            mAddConnectionVerificationAETitle = null;
            mAddConnectionVerificationHost = null;
            mAddConnectionVerificationPort = 0;
            mAddConnectionVerificationAt = null;
            SetAddConnectionStep(AddConnectionStepVerifyBadge, AddConnectionStepVerifyText, "3  Verify", false, false);
        }

        private void ApplyCurrentVerificationToDraft(AlbeRo.Models.ConnectionDashboardConnectionDraft draft)
        {
            // If the AE title, host or port changed after verifying, the draft keeps whatever
            // verification fields it already had.
            if (!IsAddConnectionVerificationCurrent(draft))
                return;

            draft.LastVerificationStatus = mAddConnectionVerificationResult.Status;
            draft.LastVerificationDetail = mAddConnectionVerificationResult.Detail;
            draft.LastVerificationAt = mAddConnectionVerificationAt;
            // The capabilities timestamp is set only when the check actually attempted contact.
            // Otherwise it is cleared to null.
            draft.ObservedCapabilitiesAt = mAddConnectionVerificationResult.Attempted ? mAddConnectionVerificationAt : null;
            // Each list is copied, so the draft and the cached result never share a list. A null
            // source list becomes an empty list.
            draft.ObservedServices = new System.Collections.Generic.List<string>(mAddConnectionVerificationResult.ObservedServices ?? new System.Collections.Generic.List<string>());
            draft.ObservedQueryModels = new System.Collections.Generic.List<string>(mAddConnectionVerificationResult.ObservedQueryModels ?? new System.Collections.Generic.List<string>());
            draft.ObservedCapabilities = new System.Collections.Generic.List<string>(mAddConnectionVerificationResult.ObservedCapabilities ?? new System.Collections.Generic.List<string>());
        }

        private bool IsAddConnectionVerificationCurrent(AlbeRo.Models.ConnectionDashboardConnectionDraft draft)
        {
            if (mAddConnectionVerificationResult == null)
                return false;

            // Normalize turns blank into null and trims, and the comparison ignores case. So "
            // PACS " matches "pacs", and two blank titles also match.
            if (!string.Equals(Normalize(draft?.AETitle), mAddConnectionVerificationAETitle, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(Normalize(draft?.Host), mAddConnectionVerificationHost, StringComparison.OrdinalIgnoreCase))
                return false;

            // A draft port of -5 becomes 0, so it matches a stored port of 0.
            return (draft != null && draft.Port > 0 ? draft.Port : 0) == mAddConnectionVerificationPort;
        }

        private static string BuildDraftVerifyStatusText(AlbeRo.Models.ConnectionDashboardVerifyResult result)
        {
            if (result == null)
                return "C-ECHO finished without a result. You can save and try again later.";

            // Detail and audit path are trimmed or turned into null here. JoinDisplayParts then
            // leaves out the ones that are empty.
            var detail = Normalize(result.Detail);
            var auditFolder = Normalize(result.AuditFolderPath);
            if (result.Succeeded)
            {
                return JoinDisplayParts(
                    " | ",
                    "C-ECHO verified",
                    detail,
                    string.IsNullOrWhiteSpace(auditFolder) ? null : "Audit: " + auditFolder);
            }

            return JoinDisplayParts(
                " | ",
                "C-ECHO did not verify. You can save and try again later.",
                Normalize(result.Status),
                detail,
                string.IsNullOrWhiteSpace(auditFolder) ? null : "Audit: " + auditFolder);
        }

        private static string BuildDraftEndpointText(AlbeRo.Models.ConnectionDashboardConnectionDraft draft)
        {
            // With no usable host, the literal "host" is shown. The port is added only when it is
            // positive, as in "pacs:104".
            var host = Normalize(draft?.Host) ?? "host";
            return draft != null && draft.Port > 0 ? $"{host}:{draft.Port}" : host;
        }

        private static string JoinDisplayParts(string separator, params string[] parts)
        {
            var values = new System.Collections.Generic.List<string>();
            foreach (var part in parts ?? Array.Empty<string>())
            {
                var text = Normalize(part);
                if (!string.IsNullOrWhiteSpace(text))
                    values.Add(text);
            }

            // Blank or null parts are dropped, and null is returned when nothing is left. For
            // example, ("C-ECHO verified", null, "Audit: x") gives "C-ECHO verified | Audit: x".
            return values.Count == 0 ? null : string.Join(separator, values);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private void SelectDirection(string direction)
        {
            // Matching ignores case and surrounding spaces. Null or any value not listed selects
            // index 0.
            var normalized = (direction ?? string.Empty).Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "outbound":
                    AddConnectionDirectionComboBox.SelectedIndex = 1;
                    break;
                case "bidirectional":
                    AddConnectionDirectionComboBox.SelectedIndex = 2;
                    break;
                default:
                    AddConnectionDirectionComboBox.SelectedIndex = 0;
                    break;
            }
        }

        private string GetSelectedDirectionText()
        {
            var comboItem = AddConnectionDirectionComboBox.SelectedItem as Windows.UI.Xaml.Controls.ComboBoxItem;
            // Returns null when the selected item is not a ComboBoxItem or its content is not a
            // string.
            return comboItem?.Content as string;
        }
    }
}
