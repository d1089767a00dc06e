/*
 * Cirrus report kinds, map kinds and read-failure codes; both failure enums put None at 0, the
 * default.
 */
namespace LORVIDEX.Core.Zenlelio
{
    public enum CirrusReport
    {
        OpticDisc,
        Pachymetry
    }

    public enum CirrusDiscReadFailure
    {
        None,
        NotOnh,
        IoError,
        UnexpectedShape,
        NotValid
    }

    public enum CirrusPachymetryMapKind
    {
        Corneal,
        Epithelial
    }

    public enum CirrusPachymetryReadFailure
    {
        None,
        NotPachymetry,
        IoError,
        UnexpectedShape
    }
}
