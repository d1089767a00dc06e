using System;
using System.Collections.Generic;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// The one decision that makes the catch-up SAFE TO RUN.
    /// </summary>
    public static class OptosAdvanceCatchUpGate
    {
        /// <summary>
        /// May "this visit is already in the cloud, so stop" be believed for one visit.
        /// Never when THIS PC copied part of the visit or there are no photos; otherwise the
        /// photos this PC may have added to the facts are counted in.
        /// </summary>
        public static bool IsWholeVisitInCloud(IEnumerable<CloudImageFact> facts,
            int photoCount,
            DateTime? capturedLocal,
            bool thisPcCopiedPartOfVisit,
            int ownCopiesTheFactsMayHold)
        {
            if (thisPcCopiedPartOfVisit || photoCount <= 0) return false;
            // OptosAdvanceBrowse.IsWholeVisitInCloud owns the inequality; what this class owns
            // is the AMOUNT, which must be at least the number of this PC's photos that may be
            // in `facts`.
            return OptosAdvanceBrowse.IsWholeVisitInCloud(facts, photoCount + Math.Max(0, ownCopiesTheFactsMayHold), capturedLocal);
        }
    }

    /// <summary>
    /// One source's transfer, counted as the catch-up measures it.
    /// </summary>
    public sealed partial class OptosAdvanceTransferCount
    {
        public const string Lane = "photo";
        const string MissingReason = "missing";

        readonly OptosUploadSizes mUploads;
        readonly OptosUploadSizes mFound;
        int mListed, mCame, mAlreadyThere, mRejected, mMissing, mOwedPending, mNotDecided;
        long mInUnifiedBytes, mUploadedBytes;
        int mUploadedRows, mSkipsWithoutSize;
        bool mInUnifiedBytesKnown = true;

        public OptosAdvanceTransferCount()
            : this(null, null)
        {
        }

        public OptosAdvanceTransferCount(OptosUploadSizes uploads)
            : this(uploads, null)
        {
        }

        /// <param name="found">Every file this walk can name, looked up per file for skip rows
        /// that carry no size of their own.</param>
        public OptosAdvanceTransferCount(OptosUploadSizes uploads, OptosUploadSizes found)
        {
            mUploads = uploads;
            mFound = found;
        }

        /// <summary>
        /// The earliest ingest time among the rows this PC copied (0 when none).
        /// </summary>
        public long EarliestCopiedUtcTicks { get; private set; }

        public int Came => mCame;

        public int UploadedRows => mUploadedRows;

        public int SkipsWithoutSize => mSkipsWithoutSize;

        /// <summary>A walked source file: `seen` is the file's seen-ledger row, `owed` its
        /// owed-ledger row when it is still waiting.
        /// isRejected: the plugin's own outcomes walk listed the file as "not an image".</summary>
        public void Add(bool isRejected, bool isOffline, OptosLocalSeenLedgerRow seen, Ingest.OwedItem owed)
        {
            mListed++;
            if (seen != null)
            {
                long sz;
                if (OptosAdvanceCloudSkips.IsCloudSkip(seen))
                {
                    mAlreadyThere++;
                    if (mFound != null && mFound.TryGet(seen.FileName, out sz) && sz > 0)
                        mInUnifiedBytes += sz;
                    // No size in this walk's own measurement: the bar says so rather than
                    // reading a confident 0.
                    else { mInUnifiedBytesKnown = false; mSkipsWithoutSize++; }
                }
                else
                {
                    mCame++;
                    if (seen.IngestedUtcTicks > 0 && (EarliestCopiedUtcTicks == 0 || seen.IngestedUtcTicks < EarliestCopiedUtcTicks))
                        EarliestCopiedUtcTicks = seen.IngestedUtcTicks;
                    if (seen.SizeBytes > 0) mInUnifiedBytes += seen.SizeBytes;
                    else mInUnifiedBytesKnown = false;
                    if (mUploads != null && mUploads.TryGet(seen.FileName, out sz))
                    {
                        mUploadedBytes += sz;
                        mUploadedRows++;
                    }
                }
            }
            else if (isRejected)
                mRejected++;
            else if (isOffline)
                mMissing++;
            else if (owed == null)
                mNotDecided++;
            else if (HoldsTheEnd(owed))
                mOwedPending++;
            else
                mMissing++;
        }

        /// <summary>Still pending: an owed item whose reason is not "missing", or one that has
        /// had fewer than two attempts.</summary>
        public static bool HoldsTheEnd(Ingest.OwedItem owed)
        {
            return owed != null
                && (!string.Equals(owed.Reason, MissingReason, StringComparison.Ordinal)
                    || owed.Attempts < 2);
        }

        /// <param name="sourceRows">every row the export listed</param>
        /// <param name="notListable">source rows the outcomes walk could not place</param>
        /// <param name="walkRemaining">files the walk could not decide in its timebox this tick;
        /// included in Pending so a truncated walk is not invisibly "settled"</param>
        public HistoryTransferRecord ToRecord(long sourceRows, long notListable, int walkRemaining)
        {
            var r = new HistoryTransferRecord("OptosAdvance", Lane)
            {
                SourceRows = Clamp(sourceRows),
                NotListable = Clamp(notListable),
                Listed = mListed,
                Came = mCame,
                AlreadyThere = mAlreadyThere,
                Pending = mOwedPending + Math.Min(mNotDecided, Math.Max(0, walkRemaining)),
                MissingFiles = mMissing,
                Errors = mOwedPending,
            };
            r.SetSkipped("notAnImage", mRejected);
            if (mUploads != null)
            {
                r.InUnifiedBytes = mInUnifiedBytesKnown ? mInUnifiedBytes : -1L;
                r.UploadedBytes = mCame == 0 ? 0
                    : mUploadedRows > 0 ? mUploadedBytes
                    : -1L;
                r.UploadedBytesRows = mUploadedRows;
            }
            return r;
        }

        /// <summary>
        /// True when the walk ended and nothing owed is still pending.
        /// </summary>
        public bool IsSettled(bool walkEnded)
        {
            return walkEnded && mOwedPending == 0;
        }

        static int Clamp(long v)
        {
            return v > int.MaxValue ? int.MaxValue : (int)v;
        }
    }

    /// <summary>
    /// One visit folder from the export, for the visits pool.
    /// OriginName is the origin folder's NAME.
    /// </summary>
    public sealed class OptosAdvanceVisitRow
    {
        public OptosAdvanceVisitRow(int studyDbId, string studyInstanceUid, string familyName,
            string givenName, string patientId, DateTime? dateOfBirth, string sex,
            DateTime? visitLocal, int photoCount, string originName)
        {
            StudyDbId = studyDbId;
            StudyInstanceUid = studyInstanceUid ?? string.Empty;
            FamilyName = (familyName ?? string.Empty).Trim();
            GivenName = (givenName ?? string.Empty).Trim();
            PatientId = (patientId ?? string.Empty).Trim();
            DateOfBirth = dateOfBirth;
            Sex = (sex ?? string.Empty).Trim();
            VisitLocal = visitLocal;
            PhotoCount = photoCount;
            OriginName = (originName ?? string.Empty).Trim();
        }

        public int StudyDbId { get; }
        public string StudyInstanceUid { get; }
        public string FamilyName { get; }
        public string GivenName { get; }
        public string PatientId { get; }
        public DateTime? DateOfBirth { get; }
        public string Sex { get; }
        public DateTime? VisitLocal { get; }
        public int PhotoCount { get; }
        public string OriginName { get; }

        /// <summary>"last, first"; a surname without a first name stays surname-only.</summary>
        public string DisplayName
        {
            get
            {
                if (FamilyName.Length == 0) return GivenName;
                if (GivenName.Length == 0) return FamilyName;
                return FamilyName + ", " + GivenName;
            }
        }

        /// <summary>
        /// A visit whose origin folder is the export's own.
        /// </summary>
        public bool IsMigratedExport => string.Equals(OriginName, "OPTOS-EXPORT", StringComparison.OrdinalIgnoreCase);
    }
}
