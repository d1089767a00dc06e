namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// One member's verdict from the manifest alone — no folder has been touched.
    /// Unknown is not a guess at what came up: it is the honest answer for an id this
    /// reading does not recognise.
    /// </summary>
    public enum CirrusRole
    {
        Unknown,
        Cube,
        AngioCube,
        HdLinePair,
        RawLinePair,
        NoiseFrame,
        LsoFundus,
        FundusImage,
        IrisImage,
        EnFace,
        Raster,
        Analysis,

        // Finer roles the DICOM writers name; appended so the values above keep their numbers.
        FovealCenter,
        MacularThickness,
        OpticNerveHD,
        OpticNerveImage,
        CubeCfpPair,
        FundusImageExternal,
        FundusImageExternalAlt,
        MlinSm,
        Checksum,
        VolumetricOverlay
    }
}
