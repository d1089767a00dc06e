using System; using System.IO; using System.Threading; using LORVIDEX.Core.Zenlelio;
namespace LORVIDEX.Dicom.Zenlelio {
    /// <summary>Assembles the decoded views of a Cirrus disc-scan series from whatever side(s) arrived:
    /// the cube (the volume) and, when it exists, the Zenlelio-made en-face image (200×200).
    /// When no Zenlelio en-face decodes, the cube may supply one of its own.</summary>
    public static class CirrusDiscScanReader {
        /// <param name="facts">disc-scan facts</param>
        /// <param name="eye">the eye, passed through to the cube assembly</param>
        /// <remarks>The views are INDEPENDENT. A present but unreadable en-face never fails the cube, and a cube
        /// failure never discards a decoded en-face.</remarks>
        public static CirrusDiscViews Read(string cubePath, string enFacePath, CirrusDiscFacts facts, string eye, CancellationToken ct) {
            if (facts == null) throw new ArgumentNullException("facts");
            string problem = null;
            byte[] enFace = null;
            string enFaceUid = null;
            if (!string.IsNullOrEmpty(enFacePath))
                try { enFace = ReadEnFace(enFacePath, out enFaceUid, out problem); }
                catch (Exception e) when (!(e is OperationCanceledException)) { problem = "en-face " + e.GetType().Name; }
            CirrusDiscViews views = null;
            if (!string.IsNullOrEmpty(cubePath))
                try { views = ReadCube(cubePath, facts, eye, enFace == null, ct); }
                catch (OperationCanceledException) { throw; }
                catch (CirrusConvertException e) { views = new CirrusDiscViews { Problem = "cube " + e.Reason }; }
                catch (Exception e) { views = new CirrusDiscViews { Problem = "cube " + e.GetType().Name }; }
            // The en-face that arrived from the machine wins when it decodes; otherwise the cube's own en-face is used.
            if (views == null) views = new CirrusDiscViews();
            if (enFace != null) {
                views.EnFace = enFace; views.EnFaceFromZenlelio = true;
                views.SourceEnFace = "zenlelio:" + (enFaceUid ?? string.Empty);
            } else if (views.EnFace != null)
                views.SourceEnFace = "unified-from-cube";
            if (views.Problem == null) views.Problem = problem;
            return views;
        }

        /// <summary>The volume. <paramref name="makeEnFace" /> only when no Zenlelio en-face arrived.</summary>
        static CirrusDiscViews ReadCube(string path, CirrusDiscFacts facts, string eye, bool makeEnFace, CancellationToken ct) {
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.None)) {
                CirrusReadResult r = CirrusArchiveReader.ReadHeader(f, path, new CirrusReadOptions { KeepDataset = true });
                CirrusObject o = r.Object;
                if (o == null) return new CirrusDiscViews { Problem = "cube header " + r.Failure };
                CirrusFrameLocations locs = CirrusArchiveReader.LocateFrames(f, o);
                if (!locs.Success || locs.Locations.Count != o.Frames)
                    return new CirrusDiscViews { Problem = "cube frames " + (locs.Success ? locs.Locations.Count + " of " + o.Frames : locs.Failure.ToString()) };
                int n = o.Frames, aScans = o.Rows, depth = o.Columns;
                Func<int, byte[]> slice = s => {
                    CirrusFrame fr = CirrusArchiveReader.ReadFrame(f, locs.Locations[s]);
                    if (fr == null || !fr.Success) return null;
                    return CirrusJ2kCodec.DecodeGray8(fr.GetCodestream(), depth, aScans, s);
                };
                CirrusDiscViews v = CirrusDiscPaths.FromCube(facts, eye, n, aScans, depth, slice, makeEnFace, ct);
                if (v.HasTomograms) v.SourceCube = o.SopInstanceUid ?? string.Empty;
                return v;
            }
        }

        /// <summary>The Zenlelio en-face.</summary>
        /// <param name="sopUid">the en-face's own identity</param>
        static byte[] ReadEnFace(string path, out string sopUid, out string problem) {
            sopUid = null; problem = null;
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.None)) {
                CirrusReadResult r = CirrusArchiveReader.ReadHeader(f, path, new CirrusReadOptions { KeepDataset = true });
                CirrusObject o = r.Object;
                int side = 200;
                if (o == null || o.Rows != side || o.Columns != side) {
                    problem = "en-face " + (o == null ? "header " + r.Failure : o.Columns + "x" + o.Rows);
                    return null;
                }
                CirrusFrameLocations locs = CirrusArchiveReader.LocateFrames(f, o);
                if (!locs.Success || locs.Locations.Count != 1) { problem = "en-face frames"; return null; }
                CirrusFrame fr = CirrusArchiveReader.ReadFrame(f, locs.Locations[0]);
                if (fr == null || !fr.Success) { problem = "en-face frame unreadable"; return null; }
                sopUid = o.SopInstanceUid;
                return CirrusJ2kCodec.DecodeGray8(fr.GetCodestream(), o.Columns, o.Rows, 0);
            }
        }
    }
}
