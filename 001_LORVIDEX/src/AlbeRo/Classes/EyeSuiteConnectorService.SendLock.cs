using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Storage;
using CoreM = LORVIDEX.Core;
using CoreE = LORVIDEX.Core.EyeSuite.Connector;
using CoreO = LORVIDEX.Core.OptosLocal;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        private void MarkOwnFolderSlow()
        {
            SetOwnFolderIndex(CoreE.EyeSuiteOwnFolderState.Unavailable, null, null, null, null);
            Interlocked.Exchange(ref mOwnFolderNextIndexUtcTicks,
                DateTimeOffset.UtcNow.UtcDateTime.Ticks + FolderIndexMaxAge.Ticks);
        }
    
        /// <summary>
        /// Recreated counts broken down by their stable reason codes, as a
        /// snapshot copy (a live dictionary view would race).
        /// </summary>
        public IReadOnlyDictionary<string, long> RecreatedBecauseCounts
        {
            get
            {
                lock (mRecreatedCountsLock)
                {
                    return mRecreatedCounts.ToDictionary(pair => CoreE.EyeSuiteOwnPrintouts.RecreatedReasonCode(pair.Key), pair => pair.Value, StringComparer.Ordinal);
                }
            }
        }

        private static bool OwnershipMatchesCurrentScope(CoreM.Queueing.LocalQueueOwnershipStamp expected)
        {
            CoreM.Queueing.LocalQueueOwnershipStamp now;
            return expected != null && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out now) &&
                now.TenantId == expected.TenantId && now.LocationId == expected.LocationId;
        }

        private static string ScopeKeyOf(CoreM.Queueing.LocalQueueOwnershipStamp scope)
        {
            return ScopeKeyOf(scope.TenantId, scope.LocationId);
        }

        private static string ScopeKeyOf(int tenantId, Guid locationId)
        {
            return CoreE.EyeSuiteSendLock.ScopeKeyOf(tenantId, locationId);
        }

        private HashSet<string> CurrentScopeReservedKeys(CoreM.Queueing.LocalQueueOwnershipStamp scope)
        {
            return ReservedKeysOfScope(scope == null ? null : ScopeKeyOf(scope));
        }

        private HashSet<string> ReservedKeysOfScope(string scopeKey)
        {
            return new HashSet<string>(mHandoffReservations.Values
                .Where(reservation => scopeKey != null && string.Equals(ScopeKeyOf(reservation.TenantId, reservation.LocationId), scopeKey, StringComparison.Ordinal))
                .Select(reservation => reservation.ItemKey), StringComparer.OrdinalIgnoreCase);
        }

        private bool IsLedgered(string key)
        {
            CoreO.OptosLocalSeenLedgerRow row;
            return mLedger != null && mLedger.TryGet(key, out row);
        }

        /// <summary>
        /// The Auth0 signed-in user's name claim (App.aAuth0User), as data only.
        /// Best effort: null when
        /// nothing is signed in / the claim is absent.
        /// </summary>
        private static string SignInAccount()
        {
            try
            {
                string name = App.aAuth0User?.Profile?["name"]?.ToString();
                return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The signed-in Auth0 "locationid" claim (App.aAuth0User); empty when
        /// it cannot be read.
        /// </summary>
        private static string SignInLocationClaim()
        {
            try
            {
                return App.aAuth0User?.Profile?["locationid"]?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Whether the office this desktop is signed in to differs from the
        /// office the app has loaded (CoreE.EyeSuiteSendLock.SignInOfficeDiffers).
        /// This never writes anything.
        /// </summary>
        internal static bool SignInOfficeDiffers()
        {
            return CoreE.EyeSuiteSendLock.SignInOfficeDiffers(SignInLocationClaim(), App.aLocationId);
        }

        /// <summary>
        /// The sentence naming both offices when they differ, built by
        /// CoreE.EyeSuiteSendLock.OfficeMismatchSentence.
        /// </summary>
        internal static string OfficeMismatchSentence()
        {
            Guid loaded;
            Guid? serverId = Guid.TryParse(SignInLocationClaim(), out loaded) ? loaded : null;
            string serverName = OfficeNameOf(serverId);
            Guid loggedIn;
            Guid? signedInId = Guid.TryParse(App.aLocationId ?? string.Empty, out loggedIn) ? loggedIn : null;
            string signedInName = OfficeNameOf(signedInId);
            return CoreE.EyeSuiteSendLock.OfficeMismatchSentence(serverName, signedInName);
        }

        /// <summary>
        /// The loaded Locations row's office name for a location id, when the
        /// already loaded Locations list knows it; otherwise "office " followed
        /// by the eight leading characters of the id. Null without an id.
        /// </summary>
        internal static string OfficeNameOf(Guid? locationId)
        {
            if (locationId == null || locationId.Value == Guid.Empty)
                return null;
            try
            {
                var locations = StorageMgr.Instance.Locations;
                if (locations != null)
                {
                    foreach (Location location in locations.ToList())
                    {
                        if (location != null && location.Id == locationId.Value
                            && !string.IsNullOrWhiteSpace(location.Name))
                        {
                            return location.Name.Trim();
                        }
                    }
                }
            }
            catch
            {
            }
            return "office " + locationId.Value.ToString("D").Substring(0, 8);
        }

        private static string BindingSettingOf(string databaseId)
        {
            return "eyesuitesent." + databaseId;
        }

        private static CoreE.EyeSuiteSendBinding ReadSendBinding(string databaseId)
        {
            if (string.IsNullOrEmpty(databaseId)) return null;
            try
            {
                object value;
                return ApplicationData.Current.LocalSettings.Values.TryGetValue(BindingSettingOf(databaseId), out value)
                    ? CoreE.EyeSuiteSendBinding.Parse(value as string) : null;
            }
            catch { return null; }
        }

        private static string ReadLinkedDatabase(CoreE.EyeSuiteConnectionSettings settings)
        {
            try
            {
                object value;
                string key = "eyesuitelinkeddb." + CoreE.EyeSuiteSendLock.ConnectionKeyOf(settings);
                return ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out value) ? value as string : null;
            }
            catch { return null; }
        }

        private void LinkDatabaseIfFirst(CoreE.EyeSuiteConnectionSettings settings, string databaseId)
        {
            // Writes only when this connection has no linked database yet.
            if (string.IsNullOrEmpty(databaseId) || !string.IsNullOrEmpty(ReadLinkedDatabase(settings))) return;
            try
            {
                ApplicationData.Current.LocalSettings.Values["eyesuitelinkeddb." + CoreE.EyeSuiteSendLock.ConnectionKeyOf(settings)] = databaseId;
                RecordStageAsync("eyesuite-database-linked", "This EyeSuite connection is linked to the database it read. databaseId=" + databaseId.Substring(0, Math.Min(8, databaseId.Length)));
            }
            catch { }
        }

        private static string ReadLedgerMissingLatch(string databaseId)
        {
            if (string.IsNullOrEmpty(databaseId)) return null;
            try
            {
                object value;
                return ApplicationData.Current.LocalSettings.Values.TryGetValue("eyesuiteledgermissing." + databaseId, out value) ? value as string : null;
            }
            catch { return null; }
        }

        private void LatchLedgerMissingIfFound(CoreE.EyeSuiteTransferPlan plan, int confirmVersion)
        {
            if (!CoreE.EyeSuiteSendLock.ShouldLatchLedgerMissing(plan) || mDatabaseId == null || mStateScope == null || string.Equals(mLedgerMissingLatch, mStateScope, StringComparison.Ordinal)) return;
            try
            {
                lock (mConfirmLock)
                {
                    if (mConfirmVersion != confirmVersion) return;
                    ApplicationData.Current.LocalSettings.Values["eyesuiteledgermissing." + mDatabaseId] = mStateScope;
                }
                mLedgerMissingLatch = mStateScope;
                mHostPause = CoreE.EyeSuitePauseReason.LedgerMissing;
                TouchSnapshot();
                RecordStageAsync("eyesuite-ledger-missing-latched", "This PC sent from this EyeSuite database before but its sent-list here has no row of it; history stays paused until Send from this office. scope=" + mStateScope + " databaseId=" + mDatabaseId.Substring(0, Math.Min(8, mDatabaseId.Length)));
            }
            catch { }
        }

        /// <summary>Re-read the saved send binding, ledger-missing latch and
        /// pause reason for the current database; the snapshot is touched only
        /// when one of them changed.</summary>
        private void UpdateSendLock(CoreE.EyeSuiteConnectionSettings settings)
        {
            CoreE.EyeSuiteSendBinding next = ReadSendBinding(mDatabaseId);
            bool hadBefore = CoreE.EyeSuiteSendLock.HasSentBefore(next);
            mLedgerMissingLatch = ReadLedgerMissingLatch(mDatabaseId);
            CoreE.EyeSuitePauseReason reason = CoreE.EyeSuiteSendLock.PauseFor(next, mStateScope, ReadLinkedDatabase(settings), mDatabaseId, mLedgerMissingLatch);
            bool bindingChanged = hadBefore != mHasSentBefore || reason != mHostPause;
            bool pointerChanged = !string.Equals(next == null ? null : next.Format(), mSendBinding == null ? null : mSendBinding.Format(), StringComparison.Ordinal);
            mSendBinding = next;
            mHasSentBefore = hadBefore;
            mHostPause = reason;
            // Publish a changed row/pause (blocked, allowed and back), not every
            // pass.
            if (bindingChanged || pointerChanged) TouchSnapshot();
        }

        /// <summary>
        /// Bind this EyeSuite database to the current scope after a send
        /// (CoreE.EyeSuiteSendLock.BindingAfterSend), save it in the local
        /// settings and record the binding on the evidence trail.
        /// </summary>
        private void RememberSentFromThisScope(string databaseId)
        {
            if (string.IsNullOrEmpty(databaseId) || mStateScope == null) return;
            try
            {
                CoreE.EyeSuiteSendBinding binding;
                lock (mConfirmLock)
                {
                    binding = CoreE.EyeSuiteSendLock.BindingAfterSend(ReadSendBinding(databaseId), mStateScope);
                    if (binding == null) return;
                    ApplicationData.Current.LocalSettings.Values[BindingSettingOf(databaseId)] = binding.Format();
                }
                if (string.Equals(databaseId, mDatabaseId, StringComparison.Ordinal))
                {
                    mSendBinding = binding;
                    mHasSentBefore = CoreE.EyeSuiteSendLock.HasSentBefore(binding);
                    TouchSnapshot();
                }
                RecordStageAsync("eyesuite-office-bound", "This EyeSuite database now sends from this scope; another scope pauses until Send from this office. scope=" + binding.ScopeKey + " databaseId=" + databaseId.Substring(0, Math.Min(8, databaseId.Length)));
            }
            catch { }
        }

        /// <summary>
        /// The connection's pause record (EyeSuitePauseInfo): the reason, the
        /// database, the bound and current scopes and the confirm facts at that
        /// moment, so every page paints the same sentence without a fresh disk
        /// judgment of its own. A publisher whose confirm version is stale is
        /// dropped; a pause transition (hold<->clear) is written to the
        /// evidence trail, never every pass.
        /// </summary>
        private void PublishPause(CoreE.EyeSuitePauseReason reason, CoreE.EyeSuiteConnectionSettings settings, int confirmVersion)
        {
            EyeSuitePauseInfo info = reason == CoreE.EyeSuitePauseReason.None ? null : new EyeSuitePauseInfo
            {
                Reason = reason,
                DatabaseId = mDatabaseId,
                BoundScope = mSendBinding == null ? null : mSendBinding.ScopeKey,
                CurrentScope = mStateScope,
                ConnectionKey = CoreE.EyeSuiteSendLock.ConnectionKeyOf(settings),
                Facts = new CoreE.EyeSuiteConfirmFacts
                {
                    Account = SignInAccount(),
                    TenantId = App.aTenantId,
                    Database = settings.Host + ":" + settings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " + settings.Database,
                    Patients = mStamp == null ? -1 : mStamp.Patients,
                    Exams = mStamp == null ? -1 : mStamp.StaticExams
                }
            };
            CoreE.EyeSuitePauseReason previous;
            lock (mConfirmLock)
            {
                // An older publisher can arrive late after a confirm; each
                // confirm advances this version, so a stale writer is rejected.
                if (mConfirmVersion != confirmVersion) return;
                lock (mStateLock)
                {
                    previous = mPauseInfo == null ? CoreE.EyeSuitePauseReason.None : mPauseInfo.Reason;
                    mPauseInfo = info;
                }
            }
            if (previous != reason)
                RecordStageAsync(reason == CoreE.EyeSuitePauseReason.None ? "eyesuite-sending-resumed" : "eyesuite-sending-paused",
                    "reason=" + reason + " from=" + previous + " boundScope=" + (info == null ? string.Empty : (info.BoundScope ?? string.Empty)) + " scope=" + (mStateScope ?? string.Empty));
        }

        private EyeSuitePauseInfo PauseInfo
        {
            get
            {
                lock (mStateLock) return mPauseInfo;
            }
        }

        /// <summary>WHY sending is paused, from the last CHECK (0 = not paused).</summary>
        public CoreE.EyeSuitePauseReason PauseReason
        {
            get
            {
                EyeSuitePauseInfo info = PauseInfo;
                return info == null ? CoreE.EyeSuitePauseReason.None : info.Reason;
            }
        }

        /// <summary>
        /// The pause statement, naming both offices
        /// (CoreE.EyeSuiteSendLock.PauseSentence/OfficeNameOf);
        /// null while nothing is paused.
        /// </summary>
        public string PauseSentence
        {
            get
            {
                EyeSuitePauseInfo info = PauseInfo;
                return info == null ? null : CoreE.EyeSuiteSendLock.PauseSentence(info.Reason,
                    OfficeNameOf(CoreE.EyeSuiteSendLock.LocationOfScopeKey(info.BoundScope)),
                    OfficeNameOf(CoreE.EyeSuiteSendLock.LocationOfScopeKey(info.CurrentScope)), AlsoSendAnyProgression);
            }
        }

        /// <summary>
        /// The remedy's own label and sentence for the lamp's CURRENT pause,
        /// names resolved against the same scope pair the verb performs under —
        /// null while nothing is paused.
        /// </summary>
        public string ConfirmSendFromThisOfficeText
        {
            get
            {
                EyeSuitePauseInfo info = PauseInfo;
                return info == null ? null : CoreE.EyeSuiteSendLock.ConfirmSendFromThisOfficeText(info.Reason,
                    OfficeNameOf(CoreE.EyeSuiteSendLock.LocationOfScopeKey(info.BoundScope)),
                    OfficeNameOf(CoreE.EyeSuiteSendLock.LocationOfScopeKey(info.CurrentScope)), info.Facts, AlsoSendAnyProgression);
            }
        }

        /// <summary>
        /// Confirms sending from this office for a shown pause. It runs only
        /// when the signed-in scope is the paused scope, saves the binding and
        /// link, clears the ledger-missing latch and the pause. Otherwise it
        /// returns the reason it could not.
        /// </summary>
        private string ConfirmSendFromThisOfficeFor(EyeSuitePauseInfo info)
        {
            if (info == null || info.Reason == CoreE.EyeSuitePauseReason.None || string.IsNullOrEmpty(info.DatabaseId)) return "Nothing is paused.";
            if (SignInOfficeDiffers()) return OfficeMismatchSentence();
            CoreM.Queueing.LocalQueueOwnershipStamp scope;
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out scope)) return "Sign in first, then press Send from this office again.";
            string current = ScopeKeyOf(scope);
            if (!string.Equals(current, info.CurrentScope, StringComparison.Ordinal)) return "The office changed since this pause was shown. Wait for the line above to update, then press Send from this office again.";
            try
            {
                lock (mConfirmLock)
                {
                    mConfirmVersion++;
                    Windows.Foundation.Collections.IPropertySet values = ApplicationData.Current.LocalSettings.Values;
                    values[BindingSettingOf(info.DatabaseId)] = CoreE.EyeSuiteSendLock.BindingAfterConfirm(current).Format();
                    if (!string.IsNullOrEmpty(info.ConnectionKey)) values["eyesuitelinkeddb." + info.ConnectionKey] = info.DatabaseId;
                    values.Remove("eyesuiteledgermissing." + info.DatabaseId);
                    lock (mStateLock)
                    {
                        // Cleared inside the same confirm-lock region, so a
                        // late publisher cannot recreate this pause.
                        mPauseInfo = null;
                    }
                }
            }
            catch (Exception ex)
            {
                return "This could not be saved just now (" + ex.GetType().Name + "). Press Send from this office again.";
            }
            TouchSnapshot();
            RecordStageAsync("eyesuite-send-from-this-office", "A person confirmed Send from this office. reason=" + info.Reason + " boundScope=" + (info.BoundScope ?? string.Empty) + " scope=" + current + " databaseId=" + info.DatabaseId.Substring(0, Math.Min(8, info.DatabaseId.Length)));
            string officeName = OfficeNameOf(new Guid?(scope.LocationId));
            return "EyeSuite printouts go from " + (officeName == null ? "this office" : "'" + officeName + "'") + " now. The lines below update within a few seconds.";
        }
    }
}
