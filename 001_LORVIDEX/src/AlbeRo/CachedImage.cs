/*
 * Bundles a list of images with an object key that identifies the group.
 */
using System.Collections.Generic;

namespace AlbeRo
{
    public class GalleryThumbnailGroup : List<Entities.Img>
    {
        public GalleryThumbnailGroup(
        object key,
        IEnumerable<Entities.Img> items)
          : base(items)
        {
            Key = key;
        }

        /// <summary>
        /// Only the constructor sets the key, though the images in the list can still change
        /// afterward.
        /// </summary>
        public object Key { get; private set; }
    }
}
