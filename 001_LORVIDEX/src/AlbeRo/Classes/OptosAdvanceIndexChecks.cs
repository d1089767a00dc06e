using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    /// <summary>What the settings card's Find databases check found.</summary>
    public enum IndexMatchState
    {
        /// <summary>The sign-in opened the server; the databases it can see are listed.</summary>
        CheckedOut,
        /// <summary>The server answered but the sign-in may not read the database.</summary>
        PermissionMissing,
        /// <summary>The server refused the sign-in.</summary>
        LoginFailed,
        /// <summary>Nothing answered at the server name.</summary>
        Unreachable,
        Other
    }

    public sealed class IndexMatchOutcome
    {
        public IndexMatchState State { get; set; }

        /// <summary>The databases the sign-in can see on the server.</summary>
        public List<string> Catalogs { get; set; } = new List<string>();

        /// <summary>What went wrong, in the words the card shows.</summary>
        public string Detail { get; set; }

        /// <summary>The grant script for a sign-in that may not read the database; null otherwise.</summary>
        public string FixScript { get; set; }

        /// <summary>The SQL Server instances found on this PC and the local network.</summary>
        public IReadOnlyList<DiscoveredSqlServerInstance> Instances { get; set; }
    }

    /// <summary>Checks whether the saved OptosAdvance index sign-in can open its server and database.</summary>
    public static class IndexMatchEngine
    {
        /// <summary>Opens the index with the saved settings and lists the databases the sign-in sees;
        /// a failure is told apart by <see cref="OptosAdvanceConnectorService.DiagnoseIndexSelectionAsync"/>.</summary>
        public static IndexMatchOutcome CheckAccess(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            OptosAdvanceIndexConnectionSettings settings = OptosAdvanceIndexConnectionSettings.FromApp();
            var outcome = new IndexMatchOutcome();
            try
            {
                using (OptosAdvanceIndexReader.OpenAsync(settings).GetAwaiter().GetResult())
                {
                }
                outcome.State = IndexMatchState.CheckedOut;
                outcome.Catalogs = OptosAdvanceIndexReader.ListDatabasesAsync(settings).GetAwaiter().GetResult() ?? new List<string>();
                if (!outcome.Catalogs.Contains(settings.Database, StringComparer.OrdinalIgnoreCase))
                    outcome.Catalogs.Add(settings.Database);
            }
            catch (Exception ex)
            {
                OptosAdvanceConnectorService.IndexFailure failure = OptosAdvanceConnectorService.DiagnoseIndexSelectionAsync(settings, ex).GetAwaiter().GetResult();
                outcome.Detail = failure.Cause;
                outcome.State = StateFor(failure.Issue);
                if (outcome.State == IndexMatchState.PermissionMissing)
                    outcome.FixScript = BuildFixScript(settings);
                outcome.Catalogs = OptosAdvanceConnectorService.TryListDatabasesAsync(settings).GetAwaiter().GetResult() ?? new List<string>();
            }
            cancellationToken.ThrowIfCancellationRequested();
            outcome.Instances = SqlServerInstanceLocator.DiscoverInstances();
            return outcome;
        }

        /// <summary>The T-SQL that lets the saved sign-in read the index database (run by the server's administrator).</summary>
        public static Task<string> GetFixScript(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(BuildFixScript(OptosAdvanceIndexConnectionSettings.FromApp()));
        }

        private static IndexMatchState StateFor(OptosAdvanceIndexIssue issue)
        {
            switch (issue)
            {
                case OptosAdvanceIndexIssue.NoReadPermission:
                    return IndexMatchState.PermissionMissing;
                case OptosAdvanceIndexIssue.SqlLoginOnThisPc:
                case OptosAdvanceIndexIssue.SqlLoginMissing:
                case OptosAdvanceIndexIssue.SqlPasswordMissing:
                case OptosAdvanceIndexIssue.SqlLoginRefused:
                    return IndexMatchState.LoginFailed;
                case OptosAdvanceIndexIssue.ServerNotAnswering:
                case OptosAdvanceIndexIssue.AnotherPc:
                    return IndexMatchState.Unreachable;
                default:
                    return IndexMatchState.Other;
            }
        }

        private static string BuildFixScript(OptosAdvanceIndexConnectionSettings settings)
        {
            string account = settings.UsesWindowsAuth
                ? Environment.UserDomainName + "\\" + Environment.UserName
                : settings.Login;
            string name = account.Replace("]", "]]");
            string text = account.Replace("'", "''");
            var lines = new List<string>
            {
                "USE [" + settings.Database.Replace("]", "]]") + "];",
            };
            if (settings.UsesWindowsAuth)
                lines.Add("IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'" + text + "') CREATE LOGIN [" + name + "] FROM WINDOWS;");
            lines.Add("IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = N'" + text + "') CREATE USER [" + name + "] FOR LOGIN [" + name + "];");
            lines.Add("ALTER ROLE db_datareader ADD MEMBER [" + name + "];");
            return string.Join("\r\n", lines) + "\r\n";
        }
    }

    /// <summary>What the settings card's Test now found in the index.</summary>
    public enum WillAttendState
    {
        /// <summary>Connected; the newest visit is in the index and its photos will be brought in.</summary>
        Will,
        /// <summary>Connected; the newest visit has no photo to bring in.</summary>
        WouldNot,
        /// <summary>Connected; the index lists no visit yet.</summary>
        NotInIndex,
        NoMindYouNo,
        /// <summary>The index could not be opened.</summary>
        Failed
    }

    public sealed class WillAttendOutcome
    {
        public WillAttendState State { get; set; }

        /// <summary>The study the test read (its instance UID).</summary>
        public string AccessionNumber { get; set; }

        /// <summary>Why the index could not be opened.</summary>
        public string Detail { get; set; }
    }

    /// <summary>Test now: opens the index with the saved settings and reads its newest visit.</summary>
    public static class WillAttendLookup
    {
        public static async Task<WillAttendOutcome> AuthorizeAndCheckAsync(CancellationToken cancellationToken)
        {
            OptosAdvanceIndexConnectionSettings settings = OptosAdvanceIndexConnectionSettings.FromApp();
            try
            {
                using (OptosAdvanceIndexReader reader = await OptosAdvanceIndexReader.OpenAsync(settings).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    List<OptosAdvanceVisitRow> newest = await reader.ReadVisitsAsync(
                        OptosAdvanceBrowse.SinceLocal(OptosAdvanceBrowseWindow.All, DateTime.Now), null, 0, 1).ConfigureAwait(false);
                    OptosAdvanceVisitRow visit = newest == null ? null : newest.FirstOrDefault();
                    if (visit == null)
                        return new WillAttendOutcome { State = WillAttendState.NotInIndex, AccessionNumber = "(none yet)" };
                    return new WillAttendOutcome
                    {
                        State = visit.PhotoCount > 0 ? WillAttendState.Will : WillAttendState.WouldNot,
                        AccessionNumber = visit.StudyInstanceUid
                    };
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                OptosAdvanceConnectorService.IndexFailure failure = await OptosAdvanceConnectorService.DiagnoseIndexSelectionAsync(settings, ex).ConfigureAwait(false);
                OptosAdvanceDiagnostics.Record("OA-WILL-ATTEND", "Index test could not open the index.", failure.Why);
                return new WillAttendOutcome { State = WillAttendState.Failed, Detail = failure.Cause };
            }
        }

        /// <summary>The card's line for a test that could not open the index.</summary>
        public static string FriendlyErrorFor(string detail, string database)
        {
            if (!string.IsNullOrWhiteSpace(detail))
                return detail;
            return "Could not open database " + OptosAdvanceIndexServer.TrimDatabase(database) + ". Check the Database name box, then press Test now.";
        }
    }

    public static class WillAttendEngine
    {
        /// <summary>The card's line for a test that failed with an exception: its type and the last note recorded.</summary>
        public static string FriendlyDiagnosticMessage(string recent, string recentForSupport, string exceptionType, string database)
        {
            string note = recent ?? recentForSupport;
            return "Testing the index on " + OptosAdvanceIndexServer.TrimDatabase(database) + " failed (" + exceptionType + ")."
                + (string.IsNullOrEmpty(note) ? string.Empty : " Last note: " + note + ".")
                + " Send support log if it repeats.";
        }
    }

    /// <summary>The OptosAdvance settings card's own notes, kept for its messages and sent to telemetry.</summary>
    public static class OptosAdvanceDiagnostics
    {
        private static string sRecent;

        /// <summary>The last note recorded; null before the first.</summary>
        public static string Recent
        {
            get { return Volatile.Read(ref sRecent); }
        }

        public static void Record(string code, string text, string detail)
        {
            Volatile.Write(ref sRecent, code + ": " + text + (string.IsNullOrEmpty(detail) ? string.Empty : " (" + detail + ")"));
            App.LogTelemetry("OptosAdvanceCardNote", null, new Dictionary<string, string>
            {
                { "code", code ?? string.Empty },
                { "text", text ?? string.Empty },
                { "detail", detail ?? string.Empty }
            }, null);
        }
    }
}
