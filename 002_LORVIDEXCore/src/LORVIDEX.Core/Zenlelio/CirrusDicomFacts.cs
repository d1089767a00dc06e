namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The disc analysis in a presentation-free model. Coordinates: x grows right,
    /// y grows up, origin at the grid centre.
    /// </summary>
    public sealed class CirrusDiscFacts
    {
        /// <summary>Ring/contour matrix grid, pixels.</summary>
        public const int GridSize = 200;

        /// <summary>Isotropic pixel size in mm.</summary>
        public const double GridMm = 0.03;

        /// <summary>Reference circle diameter in mm.</summary>
        public const double CircleDiameterMm = 3.46;

        /// <summary>RNFL average thickness, um.</summary>
        public double? AverageRnflUm { get; internal set; }

        /// <summary>Rim area, mm2.</summary>
        public double? RimAreaMm2 { get; internal set; }

        /// <summary>Disc area, mm2.</summary>
        public double? DiscAreaMm2 { get; internal set; }

        /// <summary>Cup/disc area ratio.</summary>
        public double? CupDiscRatio { get; internal set; }

        /// <summary>Vertical cup/disc ratio.</summary>
        public double? VerticalCupDiscRatio { get; internal set; }

        /// <summary>Cup volume, mm3.</summary>
        public double? CupVolumeMm3 { get; internal set; }

        /// <summary>Disc centre x in grid pixels.</summary>
        public int? DiscOffsetX { get; internal set; }

        /// <summary>Disc centre y in grid pixels.</summary>
        public int? DiscOffsetY { get; internal set; }

        /// <summary>RNFL thickness samples in um.</summary>
        public double[] RnflProfileUm { get; internal set; }

        /// <summary>Rim samples in um.</summary>
        public double[] RimProfileUm { get; internal set; }

        /// <summary>RNFL quadrant averages in um.</summary>
        public double[] QuadrantsUm { get; internal set; }

        /// <summary>RNFL clock-hour averages in um.</summary>
        public double[] ClockHoursUm { get; internal set; }

        /// <summary>Disc contour x points on the grid.</summary>
        public int[] DiscX { get; internal set; }

        /// <summary>Disc contour y points on the grid.</summary>
        public int[] DiscY { get; internal set; }

        /// <summary>Cup contour x points on the grid.</summary>
        public int[] CupX { get; internal set; }

        /// <summary>Cup contour y points on the grid.</summary>
        public int[] CupY { get; internal set; }

        /// <summary>Inner limiting membrane surface.</summary>
        public ushort[] IlmMain { get; internal set; }

        /// <summary>Optic nerve head inner limiting membrane surface.</summary>
        public ushort[] IlmOnh { get; internal set; }

        /// <summary>RNFL outer boundary surface.</summary>
        public ushort[] RnflOuter { get; internal set; }

        /// <summary>Disc mask on the grid.</summary>
        public byte[] DiscMask { get; internal set; }

        /// <summary>Cup mask on the grid.</summary>
        public byte[] CupMask { get; internal set; }

        /// <summary>Disc centre x in MILLIMETRES: (offset_x - 100) * 0.030.</summary>
        public double? DiscCenterXMm => DiscOffsetX.HasValue ? (DiscOffsetX.Value - 100) * GridMm : null;

        /// <summary>Disc centre y in MILLIMETRES, y up: (100 - offset_y) * 0.030.</summary>
        public double? DiscCenterYMm => DiscOffsetY.HasValue ? (100 - DiscOffsetY.Value) * GridMm : null;
    }
}
