using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Microsoft.Data.Sqlite;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Storage commitment (push model, PS3.4 J): an N-ACTION request is checked against the local DICOM index and
    /// journaled (a kept instance is committed, a missing one failed), then the answer goes back to the requestor as an
    /// N-EVENT-REPORT on a new association. Reports not yet delivered stay outstanding and are replayed at startup.
    /// </summary>
    internal sealed class LocalDicomStorageCommitmentService
    {
        private const string DurabilityLocalRetained = "local-retained";
        private const string DurabilityCloudConfirmed = "cloud-confirmed";
        private const string StateCommitted = "committed";
        private const string StateFailed = "failed";
        private const string StatePending = "pending";

        /// <summary>Failure Reason (0008,1197) values, PS3.3 C.14.1.1.</summary>
        private const int FailureNoSuchObjectInstance = 0x0112;
        private const int FailureClassInstanceConflict = 0x0119;

        private static readonly Lazy<LocalDicomStorageCommitmentService> sInstance = new Lazy<LocalDicomStorageCommitmentService>(() => new LocalDicomStorageCommitmentService());
        private readonly SemaphoreSlim mDeliveryLock = new SemaphoreSlim(1, 1);

        public static LocalDicomStorageCommitmentService Instance => sInstance.Value;

        private LocalDicomStorageCommitmentService()
        {
        }

        public Task InitializeAsync()
        {
            return LocalDicomStorageCommitmentStore.Instance.InitializeAsync();
        }

        /// <summary>Resolves where the report goes, decides each referenced instance and journals the transaction.</summary>
        public async Task<LocalDicomStorageCommitmentPrepareResult> PrepareAndJournalAsync(LocalDicomStorageCommitmentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The report goes only to a registered AE that is on and allowed the "storage-commitment-callback" service.
            if (!ConfigService.TryResolveEnabledDicomStorageCommitmentCallbackDestination(request.RequestorAETitle, out var requestor, out var refusal)
                || string.IsNullOrWhiteSpace(requestor.Host) || requestor.Port <= 0)
            {
                return new LocalDicomStorageCommitmentPrepareResult
                {
                    Accepted = false,
                    FailureDetail = "untrusted-callback-destination",
                    CallbackResolutionDetail = refusal ?? "requestor-address-missing"
                };
            }

            string durabilityPolicy = string.IsNullOrWhiteSpace(requestor.StorageCommitmentDurabilityPolicy)
                ? DurabilityLocalRetained
                : requestor.StorageCommitmentDurabilityPolicy.Trim();
            var references = new List<LocalDicomStorageCommitmentReferenceRecord>();
            int index = 0;
            foreach (var requested in request.ReferencedInstances ?? Array.Empty<LocalDicomStorageCommitmentRequestedInstance>())
            {
                var reference = new LocalDicomStorageCommitmentReferenceRecord
                {
                    TransactionUid = request.TransactionUid,
                    ReferenceIndex = index++,
                    SopClassUid = requested.SopClassUid,
                    SopInstanceUid = requested.SopInstanceUid
                };
                await DecideReferenceAsync(reference, durabilityPolicy).ConfigureAwait(false);
                references.Add(reference);
            }

            var transaction = new LocalDicomStorageCommitmentTransactionRecord
            {
                TransactionUid = request.TransactionUid,
                RequestSopClassUid = DicomUID.StorageCommitmentPushModel.UID,
                RequestSopInstanceUid = DicomUID.StorageCommitmentPushModelInstance.UID,
                RequestorAETitle = request.RequestorAETitle,
                ReportDestinationAETitle = requestor.AETitle,
                ReportDestinationHost = requestor.Host.Trim(),
                ReportDestinationPort = requestor.Port,
                RequestReceivedUtc = DateTimeOffset.UtcNow.ToString("O"),
                ReportDeliveryState = references.Any(r => r.CommitmentState == StatePending)
                    ? LocalDicomStorageCommitmentReportDeliveryState.PendingDurability
                    : LocalDicomStorageCommitmentReportDeliveryState.Pending,
                DurabilityPolicy = durabilityPolicy,
                SuccessCount = references.Count(r => r.CommitmentState == StateCommitted),
                FailureCount = references.Count(r => r.CommitmentState == StateFailed)
            };
            await LocalDicomStorageCommitmentStore.Instance.SaveTransactionAsync(transaction, references).ConfigureAwait(false);
            return new LocalDicomStorageCommitmentPrepareResult
            {
                Accepted = true,
                CallbackResolutionDetail = "registered-remote-ae",
                Transaction = transaction,
                ReferencedInstances = references
            };
        }

        /// <summary>
        /// An instance is committed when the index keeps it (retained, file on disk, same SOP class) and, under the
        /// cloud-confirmed policy, its cloud original is confirmed; it stays pending until then. Otherwise it failed.
        /// </summary>
        private static async Task DecideReferenceAsync(LocalDicomStorageCommitmentReferenceRecord reference, string durabilityPolicy)
        {
            var record = await LocalDicomIndexStore.Instance.TryGetInstanceAsync(reference.SopInstanceUid).ConfigureAwait(false);
            if (record == null || string.IsNullOrWhiteSpace(record.FilePath) || !File.Exists(record.FilePath))
            {
                reference.CommitmentState = StateFailed;
                reference.FailureReasonCode = FailureNoSuchObjectInstance;
                reference.FailureDetail = record == null ? "not-in-local-index" : "retained-file-missing";
                return;
            }

            if (!string.IsNullOrWhiteSpace(record.SopClassUid)
                && !string.Equals(record.SopClassUid.Trim(), reference.SopClassUid, StringComparison.Ordinal))
            {
                reference.CommitmentState = StateFailed;
                reference.FailureReasonCode = FailureClassInstanceConflict;
                reference.FailureDetail = "sop-class-mismatch stored=" + record.SopClassUid;
                return;
            }

            reference.RetainedFilePath = record.FilePath;
            reference.RetainedContentSha256 = record.ContentSha256;
            reference.CloudHdImgUrl = record.CloudHdImgUrl;
            reference.CloudMappingLastSeenUtc = record.CloudMappingLastSeenUtc;
            reference.CloudOriginalState = record.CloudOriginalState;
            bool durable = !string.Equals(durabilityPolicy, DurabilityCloudConfirmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(record.CloudOriginalState, "confirmed", StringComparison.OrdinalIgnoreCase);
            reference.CommitmentState = durable ? StateCommitted : StatePending;
            reference.FailureReasonCode = null;
            reference.FailureDetail = durable ? null : "awaiting-cloud-confirmation";
        }

        /// <summary>
        /// Sends the event report of an outstanding transaction (to the registered address; when that fails and the device
        /// is followed to the address it last called from, once more there). A transaction with pending references waits.
        /// </summary>
        public async Task<LocalDicomStorageCommitmentReportDeliveryResult> DeliverPendingEventReportAsync(string transactionUid, string associationHost = null)
        {
            await mDeliveryLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var snapshot = await LocalDicomStorageCommitmentStore.Instance.GetTransactionAsync(transactionUid).ConfigureAwait(false);
                var transaction = snapshot?.Transaction;
                if (transaction == null)
                {
                    return new LocalDicomStorageCommitmentReportDeliveryResult { FailureDetail = "transaction-not-found" };
                }

                if (string.Equals(transaction.ReportDeliveryState, LocalDicomStorageCommitmentReportDeliveryState.EventReportSent, StringComparison.Ordinal))
                {
                    return new LocalDicomStorageCommitmentReportDeliveryResult { Delivered = true, FailureDetail = "already-delivered", Transaction = transaction };
                }

                var references = snapshot.ReferencedInstances ?? Array.Empty<LocalDicomStorageCommitmentReferenceRecord>();
                foreach (var reference in references.Where(r => r.CommitmentState == StatePending))
                {
                    await DecideReferenceAsync(reference, transaction.DurabilityPolicy).ConfigureAwait(false);
                    await LocalDicomStorageCommitmentStore.Instance.UpdateReferenceAsync(reference).ConfigureAwait(false);
                }

                int pending = references.Count(r => r.CommitmentState == StatePending);
                transaction.SuccessCount = references.Count(r => r.CommitmentState == StateCommitted);
                transaction.FailureCount = references.Count(r => r.CommitmentState == StateFailed);
                if (pending > 0)
                {
                    transaction.ReportDeliveryState = LocalDicomStorageCommitmentReportDeliveryState.PendingDurability;
                    await LocalDicomStorageCommitmentStore.Instance.UpdateTransactionAsync(transaction).ConfigureAwait(false);
                    return new LocalDicomStorageCommitmentReportDeliveryResult { PendingDurability = true, PendingReferenceCount = pending, Transaction = transaction };
                }

                var result = new LocalDicomStorageCommitmentReportDeliveryResult { Attempted = true, Transaction = transaction };
                string status = await SendEventReportAsync(transaction, references, transaction.ReportDestinationHost).ConfigureAwait(false);
                if (!IsSuccessStatus(status))
                {
                    // The device may have moved: follow it to the address it last called from (the follower takes it only
                    // once it answers C-ECHO there and moves the Registry and the outstanding reports), then retry there.
                    string newHost = DicomDeviceAddressFollower.LatestAddress(transaction.ReportDestinationAETitle) ?? associationHost;
                    if (await DicomDeviceAddressFollower.FollowAsync(transaction.ReportDestinationAETitle, transaction.ReportDestinationHost, newHost).ConfigureAwait(false))
                    {
                        result.RetriedHost = LORVIDEX.Core.Dicom.StorageConfirmationRequestBook.NormalizeHost(newHost);
                        transaction.ReportDestinationHost = result.RetriedHost;
                        status = await SendEventReportAsync(transaction, references, result.RetriedHost).ConfigureAwait(false);
                    }
                }

                result.ResponseStatus = status;
                result.Delivered = IsSuccessStatus(status);
                result.FailureDetail = result.Delivered ? null : "event-report-" + status;
                transaction.ReportAttemptCount++;
                transaction.LastReportAttemptUtc = DateTimeOffset.UtcNow.ToString("O");
                if (result.Delivered)
                {
                    transaction.ReportDeliveryState = LocalDicomStorageCommitmentReportDeliveryState.EventReportSent;
                    transaction.LastReportCompletedUtc = transaction.LastReportAttemptUtc;
                    transaction.LastReportFailureDetail = null;
                }
                else
                {
                    transaction.ReportDeliveryState = LocalDicomStorageCommitmentReportDeliveryState.EventReportFailed;
                    transaction.LastReportFailureDetail = result.FailureDetail;
                }

                await LocalDicomStorageCommitmentStore.Instance.UpdateTransactionAsync(transaction).ConfigureAwait(false);
                return result;
            }
            finally
            {
                mDeliveryLock.Release();
            }
        }

        private static bool IsSuccessStatus(string status) => string.Equals(status, "Success", StringComparison.Ordinal);

        /// <summary>One N-EVENT-REPORT (event 1: all committed, 2: some failed); answers the peer's status, or why none came.</summary>
        private static async Task<string> SendEventReportAsync(LocalDicomStorageCommitmentTransactionRecord transaction, IReadOnlyList<LocalDicomStorageCommitmentReferenceRecord> references, string host)
        {
            var dataset = new DicomDataset();
            dataset.AddOrUpdate(DicomTag.TransactionUID, transaction.TransactionUid);
            var committed = references.Where(r => r.CommitmentState == StateCommitted).ToList();
            var failed = references.Where(r => r.CommitmentState == StateFailed).ToList();
            if (committed.Count > 0)
            {
                dataset.AddOrUpdate(new DicomSequence(DicomTag.ReferencedSOPSequence, committed.Select(r => new DicomDataset
                {
                    { DicomTag.ReferencedSOPClassUID, r.SopClassUid },
                    { DicomTag.ReferencedSOPInstanceUID, r.SopInstanceUid }
                })));
            }

            if (failed.Count > 0)
            {
                dataset.AddOrUpdate(new DicomSequence(DicomTag.FailedSOPSequence, failed.Select(r => new DicomDataset
                {
                    { DicomTag.ReferencedSOPClassUID, r.SopClassUid },
                    { DicomTag.ReferencedSOPInstanceUID, r.SopInstanceUid },
                    { DicomTag.FailureReason, (ushort)(r.FailureReasonCode ?? FailureNoSuchObjectInstance) }
                })));
            }

            var request = new DicomNEventReportRequest(DicomUID.StorageCommitmentPushModel, DicomUID.StorageCommitmentPushModelInstance, (ushort)(failed.Count > 0 ? 2 : 1))
            {
                Dataset = dataset
            };
            string status = "no-response";
            request.OnResponseReceived = (_, response) => status = response?.Status?.State == DicomState.Success ? "Success" : (response?.Status?.ToString() ?? "no-response");
            try
            {
                string localAe = DicomReceiver.LastStatus?.AETitle;
                var client = DicomClientFactory.Create(host, transaction.ReportDestinationPort, false, string.IsNullOrWhiteSpace(localAe) ? "STORESCP" : localAe, transaction.ReportDestinationAETitle);
                await client.AddRequestAsync(request).ConfigureAwait(false);
                await client.SendAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                status = "send-exception " + ex.GetType().Name;
            }

            return status;
        }

        public async Task UpdateReportDeliveryStateAsync(string transactionUid, string state, string detail, bool countAttempt)
        {
            var transaction = (await LocalDicomStorageCommitmentStore.Instance.GetTransactionAsync(transactionUid).ConfigureAwait(false))?.Transaction;
            if (transaction == null)
            {
                return;
            }

            transaction.ReportDeliveryState = state;
            transaction.LastReportFailureDetail = detail;
            if (countAttempt)
            {
                transaction.ReportAttemptCount++;
                transaction.LastReportAttemptUtc = DateTimeOffset.UtcNow.ToString("O");
            }

            await LocalDicomStorageCommitmentStore.Instance.UpdateTransactionAsync(transaction).ConfigureAwait(false);
        }

        /// <summary>Transactions whose report was not delivered yet, oldest first.</summary>
        public Task<IReadOnlyList<LocalDicomStorageCommitmentTransactionRecord>> GetOutstandingTransactionsAsync(int maxCount)
        {
            return LocalDicomStorageCommitmentStore.Instance.GetOutstandingTransactionsAsync(maxCount);
        }

        /// <summary>The newest transactions of a requestor (only those referencing one of the SOP classes, when given).</summary>
        public Task<IReadOnlyList<LocalDicomStorageCommitmentTransactionSnapshot>> GetRecentTransactionsAsync(string requestorAETitle, IEnumerable<string> sopClassUids, int maxCount)
        {
            return LocalDicomStorageCommitmentStore.Instance.GetRecentTransactionsAsync(requestorAETitle, sopClassUids, maxCount);
        }

        /// <summary>A kept instance changed (e.g. its cloud original was confirmed): reports waiting on it are sent.</summary>
        public async Task DeliverPendingEventReportsForSopAsync(string sopInstanceUid)
        {
            foreach (string transactionUid in await LocalDicomStorageCommitmentStore.Instance.GetPendingTransactionUidsForSopAsync(sopInstanceUid).ConfigureAwait(false))
            {
                await DeliverPendingEventReportAsync(transactionUid).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The storage commitment journal: an SQLite file beside the local DICOM index.</summary>
    internal sealed class LocalDicomStorageCommitmentStore
    {
        private const string DatabaseFileName = "storage-commitment.db";
        private static readonly Lazy<LocalDicomStorageCommitmentStore> sInstance = new Lazy<LocalDicomStorageCommitmentStore>(() => new LocalDicomStorageCommitmentStore());
        private readonly SemaphoreSlim mInitializeLock = new SemaphoreSlim(1, 1);
        private string mDatabasePath;

        public static LocalDicomStorageCommitmentStore Instance => sInstance.Value;

        private const string TransactionColumns =
            "transaction_uid, request_sop_class_uid, request_sop_instance_uid, requestor_ae_title, report_destination_ae_title, " +
            "report_destination_host, report_destination_port, request_received_utc, report_delivery_state, durability_policy, " +
            "success_count, failure_count, report_attempt_count, last_report_attempt_utc, last_report_completed_utc, last_report_failure_detail";

        private const string ReferenceColumns =
            "transaction_uid, reference_index, sop_class_uid, sop_instance_uid, commitment_state, failure_reason_code, failure_detail, " +
            "retained_file_path, retained_content_sha256, cloud_hd_img_url, cloud_mapping_last_seen_utc, cloud_original_state";

        private LocalDicomStorageCommitmentStore()
        {
        }

        public async Task InitializeAsync()
        {
            if (mDatabasePath != null)
            {
                return;
            }

            await mInitializeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (mDatabasePath != null)
                {
                    return;
                }

                StorageFile file = await LocalDicomIndexStore.EnsureDatabaseFileAsync(DatabaseFileName);
                using (var connection = LocalDicomModalityWorklistStore.Open(file.Path))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "CREATE TABLE IF NOT EXISTS storage_commitment_transactions (transaction_uid TEXT PRIMARY KEY NOT NULL, " +
                        "request_sop_class_uid TEXT, request_sop_instance_uid TEXT, requestor_ae_title TEXT, report_destination_ae_title TEXT, " +
                        "report_destination_host TEXT, report_destination_port INTEGER, request_received_utc TEXT, report_delivery_state TEXT, " +
                        "durability_policy TEXT, success_count INTEGER, failure_count INTEGER, report_attempt_count INTEGER, " +
                        "last_report_attempt_utc TEXT, last_report_completed_utc TEXT, last_report_failure_detail TEXT);" +
                        "CREATE TABLE IF NOT EXISTS storage_commitment_references (transaction_uid TEXT NOT NULL, reference_index INTEGER NOT NULL, " +
                        "sop_class_uid TEXT, sop_instance_uid TEXT, commitment_state TEXT, failure_reason_code INTEGER, failure_detail TEXT, " +
                        "retained_file_path TEXT, retained_content_sha256 TEXT, cloud_hd_img_url TEXT, cloud_mapping_last_seen_utc TEXT, " +
                        "cloud_original_state TEXT, PRIMARY KEY (transaction_uid, reference_index));" +
                        "CREATE INDEX IF NOT EXISTS ix_storage_commitment_references_sop ON storage_commitment_references (sop_instance_uid);";
                    command.ExecuteNonQuery();
                }

                mDatabasePath = file.Path;
            }
            finally
            {
                mInitializeLock.Release();
            }
        }

        private async Task<SqliteConnection> OpenAsync()
        {
            await InitializeAsync().ConfigureAwait(false);
            return LocalDicomModalityWorklistStore.Open(mDatabasePath);
        }

        public async Task SaveTransactionAsync(LocalDicomStorageCommitmentTransactionRecord transaction, IReadOnlyList<LocalDicomStorageCommitmentReferenceRecord> references)
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var dbTransaction = connection.BeginTransaction())
            {
                using (var delete = connection.CreateCommand())
                {
                    delete.Transaction = dbTransaction;
                    delete.CommandText = "DELETE FROM storage_commitment_references WHERE transaction_uid = $uid;";
                    delete.Parameters.AddWithValue("$uid", transaction.TransactionUid);
                    delete.ExecuteNonQuery();
                }

                WriteTransaction(connection, dbTransaction, transaction);
                foreach (var reference in references ?? Array.Empty<LocalDicomStorageCommitmentReferenceRecord>())
                {
                    WriteReference(connection, dbTransaction, reference);
                }

                dbTransaction.Commit();
            }
        }

        public async Task UpdateTransactionAsync(LocalDicomStorageCommitmentTransactionRecord transaction)
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            {
                WriteTransaction(connection, null, transaction);
            }
        }

        public async Task UpdateReferenceAsync(LocalDicomStorageCommitmentReferenceRecord reference)
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            {
                WriteReference(connection, null, reference);
            }
        }

        private static void WriteTransaction(SqliteConnection connection, SqliteTransaction dbTransaction, LocalDicomStorageCommitmentTransactionRecord t)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = dbTransaction;
                command.CommandText = "INSERT OR REPLACE INTO storage_commitment_transactions (" + TransactionColumns + ") VALUES " +
                    "($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15);";
                object[] values =
                {
                    t.TransactionUid, t.RequestSopClassUid, t.RequestSopInstanceUid, t.RequestorAETitle, t.ReportDestinationAETitle,
                    t.ReportDestinationHost, t.ReportDestinationPort, t.RequestReceivedUtc, t.ReportDeliveryState, t.DurabilityPolicy,
                    t.SuccessCount, t.FailureCount, t.ReportAttemptCount, t.LastReportAttemptUtc, t.LastReportCompletedUtc, t.LastReportFailureDetail
                };
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
                }

                command.ExecuteNonQuery();
            }
        }

        private static void WriteReference(SqliteConnection connection, SqliteTransaction dbTransaction, LocalDicomStorageCommitmentReferenceRecord r)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = dbTransaction;
                command.CommandText = "INSERT OR REPLACE INTO storage_commitment_references (" + ReferenceColumns + ") VALUES " +
                    "($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11);";
                object[] values =
                {
                    r.TransactionUid, r.ReferenceIndex, r.SopClassUid, r.SopInstanceUid, r.CommitmentState, r.FailureReasonCode, r.FailureDetail,
                    r.RetainedFilePath, r.RetainedContentSha256, r.CloudHdImgUrl, r.CloudMappingLastSeenUtc, r.CloudOriginalState
                };
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
                }

                command.ExecuteNonQuery();
            }
        }

        private static string Text(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

        private static int Int(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);

        private static LocalDicomStorageCommitmentTransactionRecord ReadTransaction(SqliteDataReader reader)
        {
            return new LocalDicomStorageCommitmentTransactionRecord
            {
                TransactionUid = Text(reader, 0),
                RequestSopClassUid = Text(reader, 1),
                RequestSopInstanceUid = Text(reader, 2),
                RequestorAETitle = Text(reader, 3),
                ReportDestinationAETitle = Text(reader, 4),
                ReportDestinationHost = Text(reader, 5),
                ReportDestinationPort = Int(reader, 6),
                RequestReceivedUtc = Text(reader, 7),
                ReportDeliveryState = Text(reader, 8),
                DurabilityPolicy = Text(reader, 9),
                SuccessCount = Int(reader, 10),
                FailureCount = Int(reader, 11),
                ReportAttemptCount = Int(reader, 12),
                LastReportAttemptUtc = Text(reader, 13),
                LastReportCompletedUtc = Text(reader, 14),
                LastReportFailureDetail = Text(reader, 15)
            };
        }

        private static List<LocalDicomStorageCommitmentReferenceRecord> ReadReferences(SqliteConnection connection, string transactionUid)
        {
            var references = new List<LocalDicomStorageCommitmentReferenceRecord>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + ReferenceColumns + " FROM storage_commitment_references WHERE transaction_uid = $uid ORDER BY reference_index;";
                command.Parameters.AddWithValue("$uid", transactionUid);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        references.Add(new LocalDicomStorageCommitmentReferenceRecord
                        {
                            TransactionUid = Text(reader, 0),
                            ReferenceIndex = Int(reader, 1),
                            SopClassUid = Text(reader, 2),
                            SopInstanceUid = Text(reader, 3),
                            CommitmentState = Text(reader, 4),
                            FailureReasonCode = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                            FailureDetail = Text(reader, 6),
                            RetainedFilePath = Text(reader, 7),
                            RetainedContentSha256 = Text(reader, 8),
                            CloudHdImgUrl = Text(reader, 9),
                            CloudMappingLastSeenUtc = Text(reader, 10),
                            CloudOriginalState = Text(reader, 11)
                        });
                    }
                }
            }

            return references;
        }

        private async Task<List<LocalDicomStorageCommitmentTransactionRecord>> QueryTransactionsAsync(string where, int limit, params (string Name, object Value)[] parameters)
        {
            var records = new List<LocalDicomStorageCommitmentTransactionRecord>();
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + TransactionColumns + " FROM storage_commitment_transactions " + where + " LIMIT $limit;";
                command.Parameters.AddWithValue("$limit", limit <= 0 ? 50 : limit);
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        records.Add(ReadTransaction(reader));
                    }
                }
            }

            return records;
        }

        public async Task<LocalDicomStorageCommitmentTransactionSnapshot> GetTransactionAsync(string transactionUid)
        {
            if (string.IsNullOrWhiteSpace(transactionUid))
            {
                return null;
            }

            var transaction = (await QueryTransactionsAsync("WHERE transaction_uid = $uid", 1, ("$uid", transactionUid.Trim())).ConfigureAwait(false)).FirstOrDefault();
            if (transaction == null)
            {
                return null;
            }

            using (var connection = await OpenAsync().ConfigureAwait(false))
            {
                return new LocalDicomStorageCommitmentTransactionSnapshot { Transaction = transaction, ReferencedInstances = ReadReferences(connection, transaction.TransactionUid) };
            }
        }

        public async Task<IReadOnlyList<LocalDicomStorageCommitmentTransactionRecord>> GetOutstandingTransactionsAsync(int maxCount)
        {
            return await QueryTransactionsAsync(
                "WHERE report_delivery_state IS NULL OR report_delivery_state <> $sent ORDER BY request_received_utc",
                maxCount,
                ("$sent", LocalDicomStorageCommitmentReportDeliveryState.EventReportSent)).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<LocalDicomStorageCommitmentTransactionSnapshot>> GetRecentTransactionsAsync(string requestorAETitle, IEnumerable<string> sopClassUids, int maxCount)
        {
            var classes = new HashSet<string>((sopClassUids ?? Array.Empty<string>()).Where(uid => !string.IsNullOrWhiteSpace(uid)).Select(uid => uid.Trim()), StringComparer.Ordinal);
            var transactions = string.IsNullOrWhiteSpace(requestorAETitle)
                ? await QueryTransactionsAsync("ORDER BY request_received_utc DESC", 500).ConfigureAwait(false)
                : await QueryTransactionsAsync("WHERE requestor_ae_title = $ae ORDER BY request_received_utc DESC", 500, ("$ae", requestorAETitle.Trim())).ConfigureAwait(false);
            var snapshots = new List<LocalDicomStorageCommitmentTransactionSnapshot>();
            using (var connection = await OpenAsync().ConfigureAwait(false))
            {
                foreach (var transaction in transactions)
                {
                    var references = ReadReferences(connection, transaction.TransactionUid);
                    if (classes.Count > 0 && !references.Any(r => r.SopClassUid != null && classes.Contains(r.SopClassUid)))
                    {
                        continue;
                    }

                    snapshots.Add(new LocalDicomStorageCommitmentTransactionSnapshot { Transaction = transaction, ReferencedInstances = references });
                    if (snapshots.Count >= (maxCount <= 0 ? 20 : maxCount))
                    {
                        break;
                    }
                }
            }

            return snapshots;
        }

        /// <summary>The not-yet-reported transactions of an AE that still point at its old host now point at the new one.</summary>
        public async Task<int> RedirectOutstandingReportsAsync(string aeTitle, string expectedOldHost, string newHost)
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE storage_commitment_transactions SET report_destination_host = $newHost " +
                    "WHERE report_destination_ae_title = $ae AND (report_delivery_state IS NULL OR report_delivery_state <> $sent)" +
                    (string.IsNullOrWhiteSpace(expectedOldHost) ? ";" : " AND report_destination_host = $oldHost;");
                command.Parameters.AddWithValue("$newHost", newHost?.Trim() ?? string.Empty);
                command.Parameters.AddWithValue("$ae", aeTitle?.Trim() ?? string.Empty);
                command.Parameters.AddWithValue("$sent", LocalDicomStorageCommitmentReportDeliveryState.EventReportSent);
                if (!string.IsNullOrWhiteSpace(expectedOldHost))
                {
                    command.Parameters.AddWithValue("$oldHost", expectedOldHost.Trim());
                }

                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Of the given SOP instances, those an undelivered report still stands on (their files must be kept).</summary>
        public async Task<HashSet<string>> GetEvictionProtectedSopsAsync(IEnumerable<string> sopInstanceUids)
        {
            var wanted = new HashSet<string>((sopInstanceUids ?? Array.Empty<string>()).Where(uid => !string.IsNullOrWhiteSpace(uid)).Select(uid => uid.Trim()), StringComparer.Ordinal);
            var protectedSops = new HashSet<string>(StringComparer.Ordinal);
            if (wanted.Count == 0)
            {
                return protectedSops;
            }

            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT DISTINCT r.sop_instance_uid FROM storage_commitment_references r " +
                    "JOIN storage_commitment_transactions t ON t.transaction_uid = r.transaction_uid " +
                    "WHERE r.commitment_state <> 'failed' AND (t.report_delivery_state IS NULL OR t.report_delivery_state <> $sent);";
                command.Parameters.AddWithValue("$sent", LocalDicomStorageCommitmentReportDeliveryState.EventReportSent);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string sop = Text(reader, 0);
                        if (sop != null && wanted.Contains(sop))
                        {
                            protectedSops.Add(sop);
                        }
                    }
                }
            }

            return protectedSops;
        }

        public async Task<IReadOnlyList<string>> GetPendingTransactionUidsForSopAsync(string sopInstanceUid)
        {
            var uids = new List<string>();
            if (string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                return uids;
            }

            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT DISTINCT transaction_uid FROM storage_commitment_references WHERE sop_instance_uid = $sop AND commitment_state = 'pending';";
                command.Parameters.AddWithValue("$sop", sopInstanceUid.Trim());
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        uids.Add(reader.GetString(0));
                    }
                }
            }

            return uids;
        }
    }
}
