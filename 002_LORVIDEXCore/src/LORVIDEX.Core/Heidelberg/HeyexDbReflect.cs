/*
 * Defines the values that identify catalog images and record how far scans over the catalog have
 * got. HeyexDbObjectKey is the four-part identity (patient key, then study, series and image
 * UIDs), with ordinal equality and ordering. HeyexDbObservation pairs a key with the image id,
 * receive stamp and version seen in one read. HeyexDbFastCursor marks a position in (receive
 * stamp, image id) order, and HeyexDbInventoryProgress marks a position by image id within a
 * numbered cycle. HeyexDbProgress bundles both under a generation string, and each cursor's
 * Precedes tells whether a row lies past the saved position.
 */
using System;
using System.Globalization;

namespace LORVIDEX.Core.Heidelberg
{
    public sealed class HeyexDbObjectKey : IEquatable<HeyexDbObjectKey>, IComparable<HeyexDbObjectKey>
    {
        /// <summary>
        /// Every part must be non-empty, or ArgumentException names the offending parameter. Every
        /// key therefore has four usable parts for equality, hashing and ToString.
        /// </summary>
        public HeyexDbObjectKey(
            string patientKey, string studyInstanceUid, string seriesInstanceUid, string imageInstanceUid)
        {
            PatientKey = Require(patientKey, "patientKey");
            StudyInstanceUid = Require(studyInstanceUid, "studyInstanceUid");
            SeriesInstanceUid = Require(seriesInstanceUid, "seriesInstanceUid");
            ImageInstanceUid = Require(imageInstanceUid, "imageInstanceUid");
        }

        public string PatientKey { get; }
        public string StudyInstanceUid { get; }
        public string SeriesInstanceUid { get; }
        public string ImageInstanceUid { get; }

        public bool Equals(HeyexDbObjectKey other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return string.Equals(PatientKey, other.PatientKey, StringComparison.Ordinal)
                && string.Equals(StudyInstanceUid, other.StudyInstanceUid, StringComparison.Ordinal)
                && string.Equals(SeriesInstanceUid, other.SeriesInstanceUid, StringComparison.Ordinal)
                && string.Equals(ImageInstanceUid, other.ImageInstanceUid, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HeyexDbObjectKey);
        }

        /// <summary>
        /// Combines the four ordinal hashes with multiplier 31, consistent with the ordinal Equals.
        /// Overflow wraps around inside unchecked.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = StringComparer.Ordinal.GetHashCode(PatientKey);
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(StudyInstanceUid);
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(SeriesInstanceUid);
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(ImageInstanceUid);
                return hash;
            }
        }

        /// <summary>
        /// Orders by patient key, then by study, series and image UID, each compared by ordinal
        /// character codes, so "10" sorts before "9". Any key sorts after null.
        /// </summary>
        public int CompareTo(HeyexDbObjectKey other)
        {
            if (other == null)
            {
                return 1;
            }
            int compared = string.CompareOrdinal(PatientKey, other.PatientKey);
            if (compared != 0)
            {
                return compared;
            }
            compared = string.CompareOrdinal(StudyInstanceUid, other.StudyInstanceUid);
            if (compared != 0)
            {
                return compared;
            }
            compared = string.CompareOrdinal(SeriesInstanceUid, other.SeriesInstanceUid);
            if (compared != 0)
            {
                return compared;
            }
            return string.CompareOrdinal(ImageInstanceUid, other.ImageInstanceUid);
        }

        public override string ToString()
        {
            // The parts are joined with '/' without escaping.
            return PatientKey + "/" + StudyInstanceUid + "/" + SeriesInstanceUid + "/" + ImageInstanceUid;
        }

        private static string Require(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("Every part of a source image identity is required.", name);
            }
            return value;
        }
    }

    public sealed class HeyexDbObservation
    {
        public HeyexDbObservation(HeyexDbObjectKey key, long sourceImageId, long receiveStamp, string version)
        {
            Key = key ?? throw new ArgumentNullException("key");
            SourceImageId = sourceImageId;
            ReceiveStamp = receiveStamp;
            // An empty version becomes null, so a missing version looks the same whether it was
            // read as null or as empty.
            Version = string.IsNullOrEmpty(version) ? null : version;
        }

        public HeyexDbObjectKey Key { get; }
        public long SourceImageId { get; }
        public long ReceiveStamp { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Start is the default value, with HasPosition false. Any constructed cursor, even (0, 0), has
    /// a position and is not equal to Start.
    /// </summary>
    public struct HeyexDbFastCursor : IEquatable<HeyexDbFastCursor>
    {
        public static readonly HeyexDbFastCursor Start = default(HeyexDbFastCursor);

        public HeyexDbFastCursor(long receiveStamp, long imageId)
        {
            HasPosition = true;
            ReceiveStamp = receiveStamp;
            ImageId = imageId;
        }

        public bool HasPosition { get; }
        public long ReceiveStamp { get; }
        public long ImageId { get; }

        /// <summary>
        /// Without a position, every row counts as after the cursor. Otherwise order is by receive
        /// stamp, then by image id, and strictly greater. For cursor (100, 7), the rows (100, 8)
        /// and (101, 1) are after it, while (100, 7) and (99, 50) are not.
        /// </summary>
        public bool Precedes(long receiveStamp, long imageId)
        {
            if (!HasPosition)
            {
                return true;
            }
            return receiveStamp > ReceiveStamp
                || (receiveStamp == ReceiveStamp && imageId > ImageId);
        }

        public bool Equals(HeyexDbFastCursor other)
        {
            return HasPosition == other.HasPosition
                && ReceiveStamp == other.ReceiveStamp
                && ImageId == other.ImageId;
        }

        public override bool Equals(object obj)
        {
            return obj is HeyexDbFastCursor && Equals((HeyexDbFastCursor)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (HasPosition ? 1 : 0)
                    ^ (ReceiveStamp.GetHashCode() * 397)
                    ^ ImageId.GetHashCode();
            }
        }

        public override string ToString()
        {
            if (!HasPosition)
            {
                return "start";
            }
            return ReceiveStamp.ToString(CultureInfo.InvariantCulture) + "/"
                + ImageId.ToString(CultureInfo.InvariantCulture);
        }
    }

    public struct HeyexDbInventoryProgress : IEquatable<HeyexDbInventoryProgress>
    {
        /// <summary>
        /// AfterImageId is forced to 0 when there is no position, so equality and hashing do not
        /// depend on a leftover id.
        /// </summary>
        public HeyexDbInventoryProgress(
            long cycle, bool hasPosition, long afterImageId, long completedCycles)
        {
            Cycle = cycle;
            HasPosition = hasPosition;
            AfterImageId = hasPosition ? afterImageId : 0L;
            CompletedCycles = completedCycles;
        }

        public long Cycle { get; }
        public bool HasPosition { get; }
        public long AfterImageId { get; }
        public long CompletedCycles { get; }

        /// <summary>
        /// Strictly greater: with AfterImageId 500, image 501 is after the position and 500 is not.
        /// Without a position, every image passes.
        /// </summary>
        public bool Precedes(long imageId)
        {
            return !HasPosition || imageId > AfterImageId;
        }

        public bool Equals(HeyexDbInventoryProgress other)
        {
            return Cycle == other.Cycle
                && HasPosition == other.HasPosition
                && AfterImageId == other.AfterImageId
                && CompletedCycles == other.CompletedCycles;
        }

        public override bool Equals(object obj)
        {
            return obj is HeyexDbInventoryProgress && Equals((HeyexDbInventoryProgress)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Cycle.GetHashCode() * 397;
                hash ^= AfterImageId.GetHashCode();
                hash ^= HasPosition ? 7 : 0;
                return hash ^ (CompletedCycles.GetHashCode() * 31);
            }
        }
    }

    public sealed class HeyexDbProgress
    {
        /// <summary>
        /// Internal constructor: code outside the assembly can read progress values but cannot
        /// create them.
        /// </summary>
        internal HeyexDbProgress(
            string generation, HeyexDbFastCursor fast, HeyexDbInventoryProgress inventory)
        {
            Generation = generation;
            Fast = fast;
            Inventory = inventory;
        }

        public string Generation { get; }
        public HeyexDbFastCursor Fast { get; }
        public HeyexDbInventoryProgress Inventory { get; }
    }
}
