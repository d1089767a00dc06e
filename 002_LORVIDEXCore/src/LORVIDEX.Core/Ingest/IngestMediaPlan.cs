/*
 * Decides from a file type and the thumbnail setting whether a promoted Working file needs a
 * converted PNG, and whether that PNG must be rebuilt.
 */
using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>Whether a promoted Working file needs its converted PNG before archive evidence
    /// is accepted.</summary>
    public static class IngestMediaPlan {
        /// <summary>
        /// With thumbnails off, no type needs a PNG; otherwise only DCM, TIF, TIFF and PDF do, so
        /// ".pdf" qualifies and "PNG" does not.
        /// </summary>
        public static bool RequiresConvertedPng(string fileType,bool createLocalThumbnails){
            if(!createLocalThumbnails)return false;
            string t=NormalizeFileType(fileType);
            return t=="DCM"||t=="TIF"||t=="TIFF"||t=="PDF";
        }

        public static bool NeedsMediaRebuild(string fileType,bool createLocalThumbnails,bool convertedPngExists,long convertedPngLength){
            return RequiresConvertedPng(fileType,createLocalThumbnails)
                &&(!convertedPngExists||convertedPngLength<=0); // a zero-length PNG is not reusable evidence
        }

        static string NormalizeFileType(string fileType){
            // Blank or null types become empty and match no PNG type.
            if(string.IsNullOrWhiteSpace(fileType))return string.Empty;
            string t=fileType.Trim().ToUpperInvariant();
            // Only one leading dot is removed, so "..tif" stays ".TIF" and matches nothing.
            return t.StartsWith(".",StringComparison.Ordinal)?t.Substring(1):t;
        }
    }
}
