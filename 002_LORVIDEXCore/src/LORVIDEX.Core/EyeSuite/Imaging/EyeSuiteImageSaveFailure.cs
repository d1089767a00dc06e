using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
  // A photo the cloud refused is a ledger row written under its own key (the prefix, the image ID and the photo key),
  // so it is counted once and goes when the ledger resets.
  //
  //   The row: the size column is the failed attempts, the write-time column the reason in the low nibble and the
  //            state above it, the fingerprint the key's pseudo-SHA, and the ingested time when the failure was
  //            recorded.

  /// <summary>A photo the cloud refused, kept where it is counted once and survives a restart.</summary>
  public sealed class EyeSuiteImageSaveFailure
  {
    public EyeSuiteImageSaveFailure(string photoKey, Guid imageId, int failures, EyeSuiteImageSaveFailureReason reason, EyeSuiteImageSaveState state, long atUtcTicks)
    {
      PhotoKey = photoKey;
      ImageId = imageId;
      Failures = Math.Max(1, failures);
      Reason = Enum.IsDefined(typeof(EyeSuiteImageSaveFailureReason), reason) ? reason : EyeSuiteImageSaveFailureReason.Other;
      State = state == EyeSuiteImageSaveState.NeedsPerson ? EyeSuiteImageSaveState.NeedsPerson : EyeSuiteImageSaveState.RetryingFromUnsaved;
      AtUtcTicks = Math.Max(0, atUtcTicks);
    }

    /// <summary>The photo key the failure is kept under.</summary>
    public string PhotoKey { get; }
    /// <summary>The failed copy's image ID.</summary>
    public Guid ImageId { get; }
    public int Failures { get; }
    public EyeSuiteImageSaveFailureReason Reason { get; }
    public EyeSuiteImageSaveState State { get; }
    public long AtUtcTicks { get; }

    public bool NeedsPerson
    {
      get { return State == EyeSuiteImageSaveState.NeedsPerson; }
    }

    /// <summary>The reason phrased as the word that ends a finding line.</summary>
    public string Words
    {
      get { return EyeSuiteImageSaveFailures.Words(Reason); }
    }

    /// <summary>What the status and review say about this row, waiting or abandoned.</summary>
    public string StatusText
    {
      get { return NeedsPerson ? "Save failed: needs a person (" + Words + ")" : "Save failed, retrying from this PC's unsaved list"; }
    }
  }

  /// <summary>The ledger rows that keep a refused photo, and the calls that write, read and forget them.</summary>
  public static class EyeSuiteImageSaveFailures
  {
    /// <summary>The failure-fact key space: one key per (image, photo key).</summary>
    public const string Prefix = "eyesuite-image-savefailed|";

    const int StateShift = 4;

    /// <summary>How long an unsaved copy of a refused photo waits for its retry before the record says a person must decide - the shared retention window (<see cref="UnsavedPatientRetryPolicy.MaxRecordAge"/>).</summary>
    public static readonly TimeSpan UnsavedRetryWindow = UnsavedPatientRetryPolicy.MaxRecordAge;

    public static string KeyFor(Guid imageId, string photoKey)
    {
      if (!EyeSuiteImageKeys.IsImageKey(photoKey)) throw new ArgumentException("A save failure is kept under its photo key.", "photoKey");
      if (imageId == Guid.Empty) throw new ArgumentException("A save failure keeps the failed copy's image id.", "imageId");
      return Prefix + imageId.ToString("N", CultureInfo.InvariantCulture) + "|" + photoKey;
    }

    public static bool IsFailureKey(string key)
    {
      return key != null && key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reads a failure key back into its parts; false for anything that is not one, including every other ledger key.</summary>
    public static bool TryParse(string key, out Guid imageId, out string photoKey)
    {
      imageId = Guid.Empty;
      photoKey = null;
      if (!IsFailureKey(key)) return false;
      var rest = key.Substring(Prefix.Length);
      var split = rest.IndexOf('|');
      if (split != Guid.Empty.ToString("N").Length
        || !Guid.TryParseExact(rest.Substring(0, split), "N", out var parsedId)
        || parsedId == Guid.Empty) return false;
      var parsedKey = rest.Substring(split + 1);
      if (!EyeSuiteImageKeys.IsImageKey(parsedKey)) return false;
      imageId = parsedId;
      photoKey = parsedKey;
      return true;
    }

    static long Code(EyeSuiteImageSaveFailureReason reason, EyeSuiteImageSaveState state)
    {
      return (int)reason | ((long)(int)state << StateShift);
    }

    static EyeSuiteImageSaveFailure FromColumns(string photoKey, Guid imageId, long failures, long code, long atUtcTicks)
    {
      var packed = Math.Max(0L, code);
      return new EyeSuiteImageSaveFailure(photoKey, imageId, (int)Math.Min(int.MaxValue, Math.Max(1L, failures)), (EyeSuiteImageSaveFailureReason)(int)(packed & 0x0F), (EyeSuiteImageSaveState)(int)(packed >> StateShift & 1), atUtcTicks);
    }

    /// <summary>The failure rows in a loaded ledger set, one per photo key - duplicates are resolved newest-first.</summary>
    public static Dictionary<string, EyeSuiteImageSaveFailure> Read(IReadOnlyDictionary<string, Connector.EyeSuiteLedgerFact> ledger)
    {
      var failures = new Dictionary<string, EyeSuiteImageSaveFailure>(StringComparer.OrdinalIgnoreCase);
      if (ledger == null) return failures;
      foreach (var entry in ledger)
      {
        if (entry.Value == null || !TryParse(entry.Key, out var imageId, out var key)) continue;
        var candidate = FromColumns(key, imageId, entry.Value.RecordBytes, entry.Value.RowFingerprint, entry.Value.IngestedUtcTicks);
        if (!failures.TryGetValue(key, out var kept) || candidate.AtUtcTicks >= kept.AtUtcTicks) failures[key] = candidate;
      }
      return failures;
    }

    /// <summary>Every failure row in <paramref name="ledger"/>, one per photo key.</summary>
    public static List<EyeSuiteImageSaveFailure> All(OptosLocalSeenLedger ledger)
    {
      var rows = new Dictionary<string, EyeSuiteImageSaveFailure>(StringComparer.OrdinalIgnoreCase);
      if (ledger == null) return new List<EyeSuiteImageSaveFailure>();
      foreach (var row in ledger.Rows)
      {
        if (!TryParse(row.FileName, out var imageId, out var key)) continue;
        var candidate = FromColumns(key, imageId, row.SizeBytes, row.LastWriteUtcTicks, row.IngestedUtcTicks);
        if (!rows.TryGetValue(key, out var kept) || candidate.AtUtcTicks >= kept.AtUtcTicks) rows[key] = candidate;
      }
      return rows.Values.ToList();
    }

    /// <summary>The failure kept under <paramref name="photoKey"/> whatever ID it carries, or null.</summary>
    public static EyeSuiteImageSaveFailure Get(OptosLocalSeenLedger ledger, string photoKey)
    {
      return All(ledger).FirstOrDefault(failure => string.Equals(failure.PhotoKey, photoKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The failure kept under the copy ID <paramref name="imageId"/>, or null.</summary>
    public static EyeSuiteImageSaveFailure GetByImage(OptosLocalSeenLedger ledger, Guid imageId)
    {
      return All(ledger).FirstOrDefault(failure => failure.ImageId == imageId);
    }

    /// <summary>
    /// Records a refusal under its photo key and the saved copy's ID, replacing whatever was kept under the same photo
    /// key before. The attempt count is the one given.
    /// </summary>
    public static EyeSuiteImageSaveFailure Remember(OptosLocalSeenLedger ledger, string photoKey, Guid imageId, EyeSuiteImageSaveFailureReason reason, EyeSuiteImageSaveState state, int failures, long nowUtcTicks)
    {
      if (ledger == null) throw new ArgumentNullException("ledger");
      var key = KeyFor(imageId, photoKey);
      ForgetPhoto(ledger, photoKey);
      var failure = new EyeSuiteImageSaveFailure(photoKey, imageId, failures, reason, state, nowUtcTicks);
      ledger.Add(key, failure.Failures, Code(failure.Reason, failure.State), Connector.EyeSuiteLedger.PseudoShaOf(key), failure.AtUtcTicks);
      return failure;
    }

    /// <summary>Re-records the same fact with a new state and reason, keeping its attempt count and time.</summary>
    public static EyeSuiteImageSaveFailure Update(OptosLocalSeenLedger ledger, EyeSuiteImageSaveFailure failure, EyeSuiteImageSaveState state, EyeSuiteImageSaveFailureReason reason)
    {
      if (ledger == null || failure == null) return failure;
      var key = KeyFor(failure.ImageId, failure.PhotoKey);
      ledger.Remove(key);
      var updated = new EyeSuiteImageSaveFailure(failure.PhotoKey, failure.ImageId, failure.Failures, reason, state, failure.AtUtcTicks);
      ledger.Add(key, updated.Failures, Code(updated.Reason, updated.State), Connector.EyeSuiteLedger.PseudoShaOf(key), updated.AtUtcTicks);
      return updated;
    }

    /// <summary>Clears every failure fact for <paramref name="photoKey"/> whatever ID it carries; true when one existed.</summary>
    public static bool ForgetPhoto(OptosLocalSeenLedger ledger, string photoKey)
    {
      if (ledger == null || !EyeSuiteImageKeys.IsImageKey(photoKey)) return false;
      var forgot = false;
      foreach (var row in ledger.Rows.ToList())
      {
        if (!TryParse(row.FileName, out _, out var key)) continue;
        if (string.Equals(key, photoKey, StringComparison.OrdinalIgnoreCase)) forgot |= ledger.Remove(row.FileName);
      }
      return forgot;
    }

    /// <summary>Clears the failure fact kept under the copy ID <paramref name="imageId"/>; true when one existed.</summary>
    public static bool ForgetImage(OptosLocalSeenLedger ledger, Guid imageId)
    {
      var failure = GetByImage(ledger, imageId);
      return failure != null && ledger.Remove(KeyFor(failure.ImageId, failure.PhotoKey));
    }

    /// <summary>The reason a failed save teaches: a missing eye, a refused image upsert, or anything else.</summary>
    public static EyeSuiteImageSaveFailureReason ReasonOf(string statusMessage, string detail, bool eyeMissing)
    {
      var words = (statusMessage ?? string.Empty) + " " + (detail ?? string.Empty);
      if (eyeMissing || words.IndexOf("'Eye' must not be empty", StringComparison.OrdinalIgnoreCase) >= 0)
        return EyeSuiteImageSaveFailureReason.EyeMissing;
      return words.IndexOf("image-upsert-failed", StringComparison.OrdinalIgnoreCase) >= 0
        ? EyeSuiteImageSaveFailureReason.ServerRefused
        : EyeSuiteImageSaveFailureReason.Other;
    }

    /// <summary>The state a refusal starts in for its reason.</summary>
    public static EyeSuiteImageSaveState InitialState(EyeSuiteImageSaveFailureReason reason)
    {
      return reason == EyeSuiteImageSaveFailureReason.RefusedForGood || reason == EyeSuiteImageSaveFailureReason.EyeMissing
        ? EyeSuiteImageSaveState.NeedsPerson
        : EyeSuiteImageSaveState.RetryingFromUnsaved;
    }

    /// <summary>
    /// <see cref="EyeSuiteImageSaveState.NeedsPerson"/> or <see cref="EyeSuiteImageSaveState.RetryingFromUnsaved"/>,
    /// or null when there is no failure or the cloud already holds the image (<paramref name="cloudHoldsImage"/> is null
    /// unless that check has been made).
    /// </summary>
    public static EyeSuiteImageSaveState? Resolve(EyeSuiteImageSaveFailure failure, bool parkedCopyExists, bool? cloudHoldsImage, long nowUtcTicks)
    {
      if (failure == null || cloudHoldsImage == true) return null;
      if (failure.NeedsPerson) return EyeSuiteImageSaveState.NeedsPerson;
      if (parkedCopyExists) return nowUtcTicks - failure.AtUtcTicks <= UnsavedRetryWindow.Ticks ? EyeSuiteImageSaveState.RetryingFromUnsaved : EyeSuiteImageSaveState.NeedsPerson;
      return cloudHoldsImage == false ? EyeSuiteImageSaveState.NeedsPerson : EyeSuiteImageSaveState.RetryingFromUnsaved;
    }

    /// <summary>True when the wait has run out, the photo is no longer listed and no unsaved copy is left.</summary>
    public static bool IsAbandoned(EyeSuiteImageSaveFailure failure, bool photoListed, bool parkedCopyExists, long nowUtcTicks)
    {
      return failure != null && !photoListed && !parkedCopyExists && nowUtcTicks - failure.AtUtcTicks > UnsavedRetryWindow.Ticks;
    }

    /// <summary>
    /// True when the failure's photo key names <paramref name="databaseId"/>, or cannot be parsed at all. False for no
    /// failure or no database ID.
    /// </summary>
    public static bool BelongsTo(EyeSuiteImageSaveFailure failure, string databaseId)
    {
      if (failure == null || string.IsNullOrEmpty(databaseId)) return false;
      return !EyeSuiteImageKeys.TryParse(failure.PhotoKey, out var parts) || string.Equals(parts.DatabaseId, databaseId, StringComparison.Ordinal);
    }

    /// <summary>The reason phrased as the words that end "Save failed".</summary>
    public static string Words(EyeSuiteImageSaveFailureReason reason)
    {
      switch (reason)
      {
        case EyeSuiteImageSaveFailureReason.EyeMissing:
          return "the server refused it: eye missing";
        case EyeSuiteImageSaveFailureReason.ServerRefused:
          return "the server did not file it";
        case EyeSuiteImageSaveFailureReason.RefusedForGood:
          return "the server refused it";
        default:
          return "the save did not finish";
      }
    }
  }
}
