namespace LORVIDEX.Core.EyeSuite.Imaging
{
    using System;

    /// <summary>
    /// Eye label of an EyeSuite image.
    /// </summary>
    public enum EyeSuiteImageEye
    {
        Unknown = -1,

        OD = 0,

        OS = 1,

        Both = 2,

        Binocular = 3,

        Single = 4,

        Undefined = 5
    }
}
