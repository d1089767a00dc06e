using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Gives each object of a Cirrus acquisition its role from its kind, its frame count, its
    /// geometry and whether it shares the scan's frame of reference; no pixel is read.
    /// OCT frames are stored one A-scan per row, so Rows is the A-scan count.
    /// </summary>
    /// <remarks>
    /// The frame-count bounds are this reading's own: Cirrus cubes carry 128 or more B-scans and its
    /// rasters at most 21, so the cube bound sits between; the angiography cubes are the B-scan counts
    /// <see cref="LORVIDEX.Core.Imaging.LegacyCirrusWindow"/> knows.
    /// </remarks>
    public static class CirrusRoleClassifier
    {
        /// <summary>Fewest B-scans an OCT object needs to be read as a cube.</summary>
        public const int MinCubeFrames = 64;

        private static readonly int[] AngioCubeFrameCounts = { 245, 350, 490 };

        /// <summary>The role of one object seen without the rest of its series.</summary>
        public static CirrusRole ClassifyStandalone(CirrusObject o)
        {
            if (o == null)
            {
                return CirrusRole.Unknown;
            }
            return Classify(o, IsCube(o) ? o : null, true);
        }

        /// <summary>
        /// Sets the role of every object of one series. The cube is the OCT object with the most
        /// B-scans; the other objects are read against its geometry, and of the registered
        /// photographs that are not an en-face picture the lowest instance is the LSO fundus.
        /// </summary>
        public static void ClassifySeries(IList<CirrusObject> series)
        {
            if (series == null)
            {
                return;
            }
            CirrusObject cube = null;
            foreach (CirrusObject o in series)
            {
                if (o != null && IsCube(o) && (cube == null || o.Frames > cube.Frames))
                {
                    cube = o;
                }
            }

            CirrusObject lso = null;
            foreach (CirrusObject o in series)
            {
                if (o != null && IsRegisteredPhoto(o) && !IsEnFace(o, cube)
                    && (lso == null || (o.InstanceNumber ?? int.MaxValue) < (lso.InstanceNumber ?? int.MaxValue)))
                {
                    lso = o;
                }
            }

            foreach (CirrusObject o in series)
            {
                if (o != null)
                {
                    o.Role = Classify(o, cube, lso == null || ReferenceEquals(o, lso));
                }
            }
        }

        private static CirrusRole Classify(CirrusObject o, CirrusObject cube, bool firstPhoto)
        {
            switch (o.Kind)
            {
                case CirrusSopKind.Analysis:
                    return CirrusRole.Analysis;
                case CirrusSopKind.Photo:
                    if (string.IsNullOrEmpty(o.FrameOfReferenceUid))
                    {
                        // Not placed in the scan's frame of reference: the iris camera.
                        return CirrusRole.IrisImage;
                    }
                    if (IsEnFace(o, cube))
                    {
                        return CirrusRole.EnFace;
                    }
                    return firstPhoto ? CirrusRole.LsoFundus : CirrusRole.FundusImage;
                case CirrusSopKind.OctFrames:
                    if (IsCube(o))
                    {
                        return Array.IndexOf(AngioCubeFrameCounts, o.Frames) >= 0 ? CirrusRole.AngioCube : CirrusRole.Cube;
                    }
                    if (o.Frames == 2)
                    {
                        // Lines sampled like the cube are its raw lines; denser ones are the HD lines.
                        return cube != null && o.Rows == cube.Rows ? CirrusRole.RawLinePair : CirrusRole.HdLinePair;
                    }
                    if (o.Frames == 1 && cube != null && o.Rows == cube.Rows && o.Columns == cube.Columns)
                    {
                        return CirrusRole.NoiseFrame;
                    }
                    return o.Frames >= 1 ? CirrusRole.Raster : CirrusRole.Unknown;
                default:
                    return CirrusRole.Unknown;
            }
        }

        private static bool IsCube(CirrusObject o)
        {
            return o.Kind == CirrusSopKind.OctFrames && o.Frames >= MinCubeFrames;
        }

        private static bool IsRegisteredPhoto(CirrusObject o)
        {
            return o.Kind == CirrusSopKind.Photo && !string.IsNullOrEmpty(o.FrameOfReferenceUid);
        }

        // A one-frame picture on the cube's own grid: A-scans by B-scans, either way round.
        private static bool IsEnFace(CirrusObject o, CirrusObject cube)
        {
            if (cube == null || o.Kind != CirrusSopKind.Photo || o.Frames > 1)
            {
                return false;
            }
            return (o.Rows == cube.Frames && o.Columns == cube.Rows)
                || (o.Rows == cube.Rows && o.Columns == cube.Frames);
        }
    }
}
