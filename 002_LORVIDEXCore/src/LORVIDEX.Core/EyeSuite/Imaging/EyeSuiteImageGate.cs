using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public sealed class EyeSuiteImageGateOptions
    {
        public const long DefaultMaxStillBytes = 40L * 1024 * 1024;          // 40 MB
        public const long DefaultMaxVideoBytes = 1024L * 1024 * 1024;        // 1 GB

        public long MaxStillBytes { get; set; } = DefaultMaxStillBytes;
        public long MaxVideoBytes { get; set; } = DefaultMaxVideoBytes;

        /// <summary>Off by default. A video photo is held until this is opted into.</summary>
        public bool AllowVideo { get; set; }
    }

    /// <summary>
    /// Whether a photo is to be sent at all: its file type, whether videos are allowed, and
    /// its size against the limit for its kind.
    /// </summary>
    public static class EyeSuiteImageGate
    {
        public static readonly IReadOnlyList<string> StillExtensions =
            new ReadOnlyCollection<string>(new[] { "jpg", "bmp", "png", "tif" });

        public static readonly IReadOnlyList<string> VideoExtensions =
            new ReadOnlyCollection<string>(new[] { "avi" });

        public static EyeSuiteImageFileKind KindOf(EyeSuiteImageRecord image)
        {
            if (image is null) throw new ArgumentNullException(nameof(image));

            string e = Normalized(image.Extension);
            if (image.Medium == EyeSuiteImageMedium.Video || Contains(VideoExtensions, e))
                return EyeSuiteImageFileKind.Video;
            if (!Contains(StillExtensions, e))
                return EyeSuiteImageFileKind.Unsupported;
            return EyeSuiteImageFileKind.Still;
        }

        /// <summary>Everything about a photo this package can decide <i>without</i> its bytes.</summary>
        public static EyeSuiteImageGateVerdict CheckType(
            EyeSuiteImageRecord image, EyeSuiteImageGateOptions? options)
        {
            options ??= new EyeSuiteImageGateOptions();
            var kind = KindOf(image);
            if (kind == EyeSuiteImageFileKind.Unsupported)
                return EyeSuiteImageGateVerdict.ExtensionNotSupported;
            if (kind == EyeSuiteImageFileKind.Video && !options.AllowVideo)
                return EyeSuiteImageGateVerdict.Video;
            return EyeSuiteImageGateVerdict.Ok;
        }

        /// <summary>
        /// The whole gate; <paramref name="fileBytes"/> is null before the file's length is known.
        /// </summary>
        public static EyeSuiteImageGateVerdict Check(
            EyeSuiteImageRecord image, long? fileBytes, EyeSuiteImageGateOptions? options)
        {
            options ??= new EyeSuiteImageGateOptions();
            var type = CheckType(image, options);
            if (type != EyeSuiteImageGateVerdict.Ok || fileBytes is null)
                return type;
            if (fileBytes.Value <= 0) return EyeSuiteImageGateVerdict.Empty;

            long max = KindOf(image) == EyeSuiteImageFileKind.Video ? options.MaxVideoBytes : options.MaxStillBytes;
            return fileBytes.Value <= max ? EyeSuiteImageGateVerdict.Ok : EyeSuiteImageGateVerdict.TooLarge;
        }

        /// <summary>Why a photo is skipped, in words for the <i>log</i>; null when it is not.</summary>
        public static string? Text(EyeSuiteImageGateVerdict verdict) => verdict switch
        {
            EyeSuiteImageGateVerdict.Ok => null,
            EyeSuiteImageGateVerdict.Video => "Videos are not sent.",
            EyeSuiteImageGateVerdict.ExtensionNotSupported => "This file type is not sent.",
            EyeSuiteImageGateVerdict.Empty => "The file is empty.",
            EyeSuiteImageGateVerdict.TooLarge => "The file is larger than the size limit.",
            _ => "The file is held back.",
        };

        /// <summary>The extension trimmed and in lower case.</summary>
        public static string Normalized(string? extension)
            => (extension ?? string.Empty).Trim().ToLowerInvariant();

        // Ordinal: the extension is already normalized, and a culture rule here would make
        // the same photo a different decision on a different PC.
        private static bool Contains(IReadOnlyList<string> list, string value)
        {
            foreach (var item in list)
                if (string.Equals(item, value, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
