namespace AlbeRo.Classes
{
    /// <summary>How the Import Center reads a picked folder of DICOM files.</summary>
    public enum LocalDicomFilesystemImportMode
    {
        /// <summary>A DICOM media package: only the files its DICOMDIR names.</summary>
        DicomdirMediaOnly,

        /// <summary>Every DICOM file found under the folder.</summary>
        LooseDicomFolder,

        /// <summary>A study/series folder tree.</summary>
        StudySeriesFolder
    }
}
