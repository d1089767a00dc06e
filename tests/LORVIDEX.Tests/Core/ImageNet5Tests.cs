using System;
using LORVIDEX.Core.ImageNet5;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class ImageNet5Tests
    {
        // The recorded location is rewritten through the longest granted prefix (any case, either slash), the file
        // name resolves under it, and an OCT dataset gets one candidate per OCT extension.
        [Fact]
        public void ResolveRewritesThroughTheLongestGrantedRoot()
        {
            var roots = new[]
            {
                new ImageNet5GrantedRoot(@"\\IMGSRV\Images", @"Z:\"),
                new ImageNet5GrantedRoot(@"\\IMGSRV\Images\2024", @"Y:\imgs2024"),
            };

            Assert.Equal(@"Y:\imgs2024\March\P001.jpg",
                ImageNet5PathResolver.Resolve(@"\\imgsrv\images\2024/March/", " P001 ", ".jpg", roots));
            Assert.Equal(@"Z:\2023\P002.tif", ImageNet5PathResolver.Resolve(@"\\IMGSRV\Images\2023", "P002", ".tif", roots));
            Assert.Equal(new[] { @"Z:\oct\42.fda", @"Z:\oct\42.fds", @"Z:\oct\42.fas" },
                ImageNet5PathResolver.ResolveOct(@"\\IMGSRV\Images\oct", "42", roots));
        }

        // A row with no location resolves to nothing; a location that only shares letters with a granted root
        // (D:\imagesetter vs D:\image) is not rewritten.
        [Theory]
        [InlineData("  ", "P1", null)]
        [InlineData(@"D:/imagesetter/", "P1", @"D:\imagesetter\P1.jpg")]
        public void ResolveLeavesUnmatchedOrEmptyLocations(string location, string fileName, string expected)
        {
            var roots = new[] { new ImageNet5GrantedRoot(@"D:\image", @"E:\img") };
            Assert.Equal(expected, ImageNet5PathResolver.Resolve(location, fileName, ".jpg", roots));
        }
    }
}
