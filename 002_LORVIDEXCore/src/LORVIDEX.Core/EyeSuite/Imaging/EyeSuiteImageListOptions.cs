using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// How an instance's image rows are listed.
    /// </summary>
    public sealed class EyeSuiteImageListOptions
    {
        /// <summary>
        /// How many rows a pass reads at once, so a query is never unbounded.
        /// </summary>
        public int PageSize { get; set; } = 5000;

        /// <summary>
        /// Whether image rows EyeSuite has marked deleted are read.
        /// </summary>
        public bool IncludeDeletedImages { get; set; }

        /// <summary>
        /// Whether EyeSuite's settings are read onto each row.
        /// </summary>
        public bool ReadSettings { get; set; }

        /// <summary>
        /// Whether rows are read newest first.
        /// </summary>
        public bool NewestFirst { get; set; } = true;
    }

    /// <summary>One page of image rows, with whether the table was there to list at all.</summary>
    public sealed class EyeSuiteImageListRead
    {
        internal EyeSuiteImageListRead(bool tablePresent, IReadOnlyList<EyeSuiteImageRecord> images)
        {
            TablePresent = tablePresent;
            Images = images;
        }

        /// <summary>Whether the instance has the image table at all.</summary>
        public bool TablePresent { get; }

        /// <summary>The rows read.</summary>
        public IReadOnlyList<EyeSuiteImageRecord> Images { get; }

        /// <summary>The rows not held back.</summary>
        public IReadOnlyList<EyeSuiteImageRecord> Sendable
        {
            get { return Images.Where(image => !image.IsHeld).ToList(); }
        }

        /// <summary>The rows held back.</summary>
        public IReadOnlyList<EyeSuiteImageRecord> Held
        {
            get { return Images.Where(image => image.IsHeld).ToList(); }
        }
    }
}
