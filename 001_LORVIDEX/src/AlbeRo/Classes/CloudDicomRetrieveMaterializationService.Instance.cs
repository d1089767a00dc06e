using System;
using System.Threading.Tasks;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>The one instance of the cloud materialisation service and the helpers all its pieces use.</summary>
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        private static readonly Lazy<CloudDicomRetrieveMaterializationService> sInstance =
            new Lazy<CloudDicomRetrieveMaterializationService>(() => new CloudDicomRetrieveMaterializationService());

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>A value cut to a DICOM element's maximum length.</summary>
        private static string TrimDicomText(string value, int maxLength)
        {
            string text = NormalizeText(value);
            return text == null || text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        /// <summary>One support-log line of a cloud retrieve: the stage, the asked keys and the image.</summary>
        private static Task AppendRetrieveDiagnosticAsync(string stage, LocalDicomRetrieveCriteria criteria, Img image, string detail, Exception exception = null)
        {
            return App.AppendSupportDiagnosticAsync(
                "DicomRetrieve",
                "stage=cloud-" + (stage ?? "(none)")
                + " studyInstanceUid=" + (NormalizeText(criteria?.StudyInstanceUid) ?? "(any)")
                + " seriesInstanceUid=" + (NormalizeText(criteria?.SeriesInstanceUid) ?? "(any)")
                + " sopInstanceUid=" + (NormalizeText(criteria?.SopInstanceUid) ?? "(any)")
                + " image=" + (image == null ? "(none)" : image.Id.ToString("D"))
                + " detail=" + (detail ?? "(none)"),
                exception);
        }
    }
}
