namespace AlbeRo.Classes
{
    /// <summary>One study row of the remote query panel (a C-FIND result of a remote source).</summary>
    public sealed class RemoteDicomStudyQueryResultPanelRow
    {
        public string SourceAETitle { get; set; }
        public string StudyInstanceUid { get; set; }
    }

    /// <summary>One remote DICOM source in the remote SCU panel's list.</summary>
    public sealed class RemoteDicomSourcePanelRow
    {
        public string AETitle { get; set; }
    }

    /// <summary>One DICOMweb endpoint card of the settings page.</summary>
    public sealed class DicomWebEndpointPanelRow
    {
        public string EndpointId { get; set; }

        /// <summary>The card's line: id, address, whether it is off, last check.</summary>
        public string Summary { get; set; }
    }

    /// <summary>One QIDO-RS study search result as the settings page lists it.</summary>
    public sealed class DicomWebStudySearchPanelRow
    {
        public string PatientSummary { get; set; }
        public string StudySummary { get; set; }
        public string ModalitySummary { get; set; }
        public string StudyInstanceUid { get; set; }
    }

    /// <summary>A registered remote SCP source as the remote source editor saves it.</summary>
    public sealed class RemoteDicomScpSource
    {
        public string SourceId { get; set; }
        public string RemoteCalledAeTitle { get; set; }
        public string LocalCallingAeTitle { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }

        /// <summary>"auto" when retrieved images are accepted without review, else "manual".</summary>
        public string RetrieveAcceptPolicy { get; set; }
        public bool SupportsStorageScp { get; set; }
        /// <summary>The query/retrieve information model levels the source answers (e.g. "STUDY,SERIES").</summary>
        public string SupportedQueryModelLevels { get; set; }
        public int StoragePresentationContextLimit { get; set; }
        public int QueryModelPresentationContextLimit { get; set; }
    }
}
