// Stand-in for CSJ2K's CSJ2K.Util.PortableImage: a decoded image whose components are read one plane at a time.
using System;

namespace CSJ2K.Util
{
    public sealed class PortableImage
    {
        private readonly int width;
        private readonly int height;
        private readonly ushort[] samples;

        /// <summary>samples are row-major with the components of each pixel together.</summary>
        internal PortableImage(int width, int height, int numberOfComponents, ushort[] samples)
        {
            this.width = width;
            this.height = height;
            NumberOfComponents = numberOfComponents;
            this.samples = samples;
        }

        public int NumberOfComponents { get; private set; }

        /// <summary>The samples of one component, row-major.</summary>
        public int[] GetComponent(int number)
        {
            if (number < 0 || number >= NumberOfComponents)
            {
                throw new ArgumentOutOfRangeException("number");
            }

            int[] plane = new int[width * height];
            for (int p = 0, s = number; p < plane.Length; p++, s += NumberOfComponents)
            {
                plane[p] = samples[s];
            }

            return plane;
        }
    }
}
