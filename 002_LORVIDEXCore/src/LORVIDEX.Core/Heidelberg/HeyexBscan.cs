/*
 * Pairs the metadata of one B-scan with its image; the metadata is required, while a null image is
 * allowed and makes HasImage report false.
 */
using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>One B-scan: its metadata and, when available, its image.</summary>
    public sealed class HeyexBscan
    {
        public HeyexBscan(HeyexBscanMeta meta, HeyexImage image)
        {
            if (meta == null) throw new ArgumentNullException("meta");
            Meta = meta;
            Image = image;
        }

        public HeyexBscanMeta Meta { get; }

        public HeyexImage Image { get; }

        public bool HasImage { get { return Image != null; } }
    }
}
