/*
 * Works out two kinds of geometry from the same CirrusSourceFacts. CirrusLsoGeometry keeps pixel
 * sizes and spacings, and it is built only for two fixed stored image sizes. CirrusScanPlacement
 * gathers the scan's width, height, frame count and the private acquisition values, and derives a
 * missing width or height from spacings where it can.
 */
using System;
using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Dicom.Zenlelio;

public sealed class CirrusLsoGeometry
{
    public int StoredRows { get; set; }
    public int StoredColumns { get; set; }
    public double RowSpacingMm { get; set; }
    public double ColumnSpacingMm { get; set; }
    public double BetaXMm { get; set; }
    public double BetaYMm { get; set; }
    public bool IsDark { get; set; }

    /// Displayed (upright, viewer-rotated) rows/columns: stored dims swap then.
    public int UprightRows => StoredColumns;
    public int UprightColumns => StoredRows;

    /// <summary>
    /// Returns null when the facts, their object or either pixel spacing is missing, or when the
    /// stored size is neither 512×664 nor 348×290. Only the 512×664 case gets nonzero
    /// BetaXMm/BetaYMm (−0.018 and 0.018). The other case gets zeros.
    /// </summary>
    public static CirrusLsoGeometry? FromFacts(CirrusSourceFacts facts)
    {
        CirrusObject? o = facts?.Object;
        if (o == null || facts!.PixelSpacingRowMm == null || facts.PixelSpacingColumnMm == null)
        {
            return null;
        }

        bool isDense = o.Rows == 512 && o.Columns == 664;
        bool isDeluxe = o.Rows == 348 && o.Columns == 290;
        if (!isDense && !isDeluxe)
        {
            return null;
        }

        return new CirrusLsoGeometry
        {
            StoredRows = o.Rows,
            StoredColumns = o.Columns,
            RowSpacingMm = facts.PixelSpacingRowMm.Value,
            ColumnSpacingMm = facts.PixelSpacingColumnMm.Value,
            BetaXMm = isDense ? -0.018 : 0,
            BetaYMm = isDense ? 0.018 : 0,
        };
    }
}

/// <summary>
/// The scan placement read once from the CIRRUS object - width, height and the
/// private 0073/0075 acquisition values.
/// </summary>
public sealed class CirrusScanPlacement
{
    public double? OffsetXMm { get; set; }
    public double? OffsetYMm { get; set; }
    public double? RotationRad { get; set; }
    public double? Tracking { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public int Frames { get; set; }
    public bool HeightFromWidth { get; set; }

    /// <summary>
    /// Expects facts and facts.Object to be non-null, because Object is used without a check. Width
    /// comes from ScanWidthMm when it is positive. Otherwise it is row spacing × (Rows − 1), for
    /// example 0.01 × (1024 − 1) = 10.23 mm, or 0 if neither can be used. Height is |slice spacing|
    /// × (Frames − 1), for example 0.047 × 127 = 5.969 mm, so a negative spacing still gives a
    /// positive height.
    /// </summary>
    public static CirrusScanPlacement FromFacts(CirrusSourceFacts facts, double? tracking, bool isCube)
    {
        CirrusObject o = facts.Object;
        double width = (o.ScanWidthMm ?? 0) > 0
            ? o.ScanWidthMm!.Value
            : facts.PixelSpacingRowMm.HasValue && o.Rows > 1
                ? facts.PixelSpacingRowMm.Value * (o.Rows - 1)
                : 0;

        double height = o.SpacingBetweenSlicesMm.HasValue && o.Frames > 1
            ? Math.Abs(o.SpacingBetweenSlicesMm.Value) * (o.Frames - 1)
            : 0;
        bool equalized = false;
        // The fallback applies only when every condition holds. HeightFromWidth records it so
        // callers can tell an equalized height from a measured one.
        if (height <= 0 && isCube && o.Frames > 1 && width > 0)
        {
            // Cube without a usable slice spacing: take the height from the width
            // (square acquisition).
            height = width;
            equalized = true;
        }

        return new CirrusScanPlacement
        {
            HeightFromWidth = equalized,
            OffsetXMm = o.Private0073_1105,
            OffsetYMm = o.Private0073_1110,
            RotationRad = o.Private0075_1065,
            Tracking = tracking,
            WidthMm = width,
            HeightMm = height,
            Frames = o.Frames,
        };
    }
}
