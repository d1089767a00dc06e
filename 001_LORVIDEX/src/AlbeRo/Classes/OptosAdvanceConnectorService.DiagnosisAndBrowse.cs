/*
 * Turns a failed read of the imaging database into an operator-facing finding, and fills browse
 * rows and patient searches with what the cloud holds. DiagnoseIndexSelectionAsync is static and
 * tests the failure against an ordered chain of cases, and the first one that fits returns an
 * IndexFailure: Cause is the text shown to the operator, Issue is a category, and Why is a short
 * diagnostic tag. EnsureLedgerLoadedAsync uses mLedgerLoaded and mLedgerLoadGate so concurrent
 * callers trigger one load between them. DecorateBrowseRowsAsync groups visit rows by cloud key,
 * fetches cloud facts once per group, and matches photos visit by visit in date order.
 * FindCloudPatientsAsync puts a direct match first and then adds name-search hits that
 * IsSamePerson accepts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Connects DradeZa to an OptosAdvance installation: its SQL Server database and the cloud studies its
    /// exams match.
    /// </summary>
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>
        /// Turns a failed attempt to read OptosAdvance's database into a cause the operator can act on.
        /// </summary>
        /// <param name="settings">What was dialled: server, host, database, sign-in kind and login.</param>
        /// <param name="ex">The failure the attempt ended with.</param>
        /// <returns>The finding: Cause [string], Issue [OptosAdvanceIndexIssue], Why [string].</returns>
        public static async Task<IndexFailure> DiagnoseIndexSelectionAsync(OptosAdvanceIndexConnectionSettings settings, Exception ex)
        {
            // The cast gives null for exceptions that are not SQL failures. Every later SQL case
            // tests sqlFailure, so such exceptions reach either one of the two
            // InvalidOperationException cases or the final generic finding.
            ImageNet5SqlException sqlFailure = ex as ImageNet5SqlException;
            // Why starts as the exception type name, or as the category and number, for example
            // "LoginFailed sqlNumber=4060". Later cases append tags to it, such as "
            // login=missing".
            string why = sqlFailure == null ? ex.GetType().Name : sqlFailure.Category.ToString() + " sqlNumber=" + sqlFailure.Number.ToString(CultureInfo.InvariantCulture);
            bool remote = settings.IsRemote;
            bool windows = settings.UsesWindowsAuth;
            // asWho is lower-case so it can sit mid-sentence, while signedInAs opens a sentence.
            // Under SQL login both hold the same "SQL login name" text.
            string asWho = windows ? "the Windows account this PC is signed in as" : "SQL login " + settings.Login;
            string signedInAs = windows ? "The Windows account this PC is signed in as" : asWho;
            // Default category for access refusals: AnotherPc when the server is remote,
            // NoReadPermission for a local Windows sign-in, and Other for a local SQL login.
            OptosAdvanceIndexIssue doorIssue = remote ? OptosAdvanceIndexIssue.AnotherPc
                : (windows ? OptosAdvanceIndexIssue.NoReadPermission : OptosAdvanceIndexIssue.Other);
            // This case must come before the next one, because both match an
            // InvalidOperationException under SQL login. Swapped, an empty login would be reported
            // as a missing password. An InvalidOperationException under Windows sign-in matches
            // neither case and ends at the generic finding.
            if (ex is InvalidOperationException && !windows && settings.Login.Length == 0)
            {
                return new IndexFailure
                {
                    Cause = "Sign in with is set to SQL login but the SQL login box is empty. Type the login, or pick Windows.",
                    Issue = OptosAdvanceIndexIssue.SqlLoginMissing,
                    Why = why + " login=missing",
                };
            }
            // Any remaining InvalidOperationException under SQL login is read as a missing saved
            // password. The hint to switch to Windows is added only when the server is on this PC.
            if (ex is InvalidOperationException && !windows)
            {
                return new IndexFailure
                {
                    Cause = "No password is saved for SQL login " + settings.Login + ". Type it in the Password box." + (remote ? string.Empty : " Or set Sign in with to Windows: OptosAdvance runs on this PC and needs no SQL login."),
                    Issue = OptosAdvanceIndexIssue.SqlPasswordMissing,
                    Why = why + " password=missing",
                };
            }

            // Error 4060: the login was accepted but the database could not be opened; ask which databases exist.
            if (sqlFailure != null && sqlFailure.Category == ImageNet5SqlFailureCategory.LoginFailed
                && sqlFailure.Number == 4060)
            {
                // The list may come back null. A null list and an empty list both skip the two
                // checks below and reach the generic "can't open" finding.
                List<string> databases = await TryListDatabasesAsync(settings).ConfigureAwait(false);
                // The database name is compared case-insensitively. If it is listed, the login
                // reached the server and the database exists, so the problem is read as
                // permission.
                if (databases != null && databases.Any(d => string.Equals(d, settings.Database, StringComparison.OrdinalIgnoreCase)))
                {
                    // Three texts are possible: for a remote server, run the access script; for a
                    // local SQL login, switch to Windows; for local Windows, run the grant script.
                    return new IndexFailure
                    {
                        Cause = remote || !windows
                            ? "Database " + settings.Database + " exists on " + settings.Server + ", but " + asWho + " has no read permission on it. "
                                + (remote
                                    ? "Run Enable-OptosAdvanceAccess.ps1 on the OptosAdvance PC (it opens SQL Server and the photo folder to this PC) and type its green box under Other settings: SQL Server as HOST,port or HOST\\SQLEXPRESS, Sign in with SQL login, the SQL login and password it shows."
                                    : "OptosAdvance runs on this PC, so it needs no SQL login: set Sign in with to Windows.")
                            : "This Windows account may not read OptosAdvance's database (" + settings.Database + " on " + settings.Server + "). Press Get the fix script and run GRANT-OptosAdvanceRead.cmd once from this PC's Downloads folder.",
                        Issue = doorIssue,
                        Why = why + " database=exists-no-permission",
                    };
                }

                // Example: the settings ask for "X" and the server lists "A" and "B". Cause then
                // shows "A, B", and Why gains " database=missing databases=A|B".
                if (databases != null && databases.Count > 0)
                {
                    return new IndexFailure
                    {
                        Cause = "No database called " + settings.Database + " on " + settings.Server + ". Databases "
                            + "there: " + string.Join(", ", databases) + ". Press Open Database and type the right one.",
                        Issue = OptosAdvanceIndexIssue.NoSuchDatabase,
                        Why = why + " database=missing databases=" + string.Join("|", databases),
                    };
                }

                // No list could be had, so the finding cannot tell whether the database is missing
                // or forbidden. A remote server gets no extra hint here.
                return new IndexFailure
                {
                    Cause = signedInAs + " can't open database " + settings.Database + " on " + settings.Server + "."
                        + (remote
                            ? string.Empty
                            : (windows
                                ? " Press Get the fix script and run GRANT-OptosAdvanceRead.cmd once from this PC's Downloads folder."
                                : " OptosAdvance runs on this PC, so it needs no SQL login: set Sign in with to Windows.")),
                    Issue = doorIssue,
                    Why = why,
                };
            }

            // Error 229 is handled here only for a local Windows sign-in, where it is tagged
            // no-select. A 229 under other settings goes on to the checks below and is classified
            // by its category.
            if (sqlFailure != null && sqlFailure.Number == 229 && !remote && windows)
            {
                return new IndexFailure
                {
                    Cause = "This Windows account may not read OptosAdvance's database (" + settings.Database + " on " + settings.Server + "). Press Get the fix script and run GRANT-OptosAdvanceRead.cmd once from this PC's Downloads folder.",
                    Issue = OptosAdvanceIndexIssue.NoReadPermission,
                    Why = why + " database=no-select",
                };
            }
            // Error 4060 under LoginFailed was fully handled above, so this case covers every
            // other refused login.
            if (sqlFailure != null && sqlFailure.Category == ImageNet5SqlFailureCategory.LoginFailed)
            {
                if (!windows && !remote)
                {
                    // The tag marks that a SQL login was used against a server on this PC, which
                    // the text below advises replacing with Windows sign-in.
                    why += " auth=sql-on-this-pc";
                }

                string cause;
                if (windows)
                {
                    cause = remote
                        ? "OptosAdvance's PC (" + settings.Host + ") refused " + asWho + ". Run Enable-OptosAdvanceAccess.ps1 on the OptosAdvance PC (it opens SQL Server and the photo folder to this PC) and type its green box under Other settings: SQL Server as HOST,port or HOST\\SQLEXPRESS, Sign in with SQL login, the SQL login and password it shows. Or switch Sign in with to SQL login and enter the login the kit made."
                        : signedInAs + " is not allowed into SQL Server " + settings.Server + ". Press Get the fix script and run GRANT-OptosAdvanceRead.cmd once from this PC's Downloads folder.";
                }
                else if (remote)
                {
                    cause = "The SQL login or password on the card is wrong. Check the SQL login and Password boxes under Other settings (Sign in with: SQL login) against the kit's green box.";
                }
                else
                {
                    cause = "SQL Server refused SQL login " + settings.Login + ". OptosAdvance runs on this PC, so it needs no SQL login: set Sign in with to Windows.";
                }

                return new IndexFailure
                {
                    Cause = cause,
                    Issue = remote && !windows ? OptosAdvanceIndexIssue.SqlLoginRefused : doorIssue,
                    Why = why,
                };
            }

            // An unresolved instance gets this TCP-specific text only when the server is remote.
            // Locally its category is not Other, so it falls to the not-answering case below.
            if (sqlFailure != null && sqlFailure.Category == ImageNet5SqlFailureCategory.InstanceNotResolved && remote)
            {
                return new IndexFailure
                {
                    Cause = "SQL Server on OptosAdvance's PC (" + settings.Host + ") is running but DradeZa cannot reach it over TCP: its TCP/IP protocol is off, the SQL Server Browser service is stopped, or the firewall blocks this PC. Run Enable-OptosAdvanceAccess.ps1 on the OptosAdvance PC (it opens SQL Server and the photo folder to this PC) and type its green box under Other settings: SQL Server as HOST,port or HOST\\SQLEXPRESS, Sign in with SQL login, the SQL login and password it shows. If TCP is already on, type the server as HOST,PORT (for example " + settings.Host + ",1433) in the SQL Server box to skip the Browser.",
                    Issue = OptosAdvanceIndexIssue.AnotherPc,
                    Why = why,
                };
            }

            // This takes every remaining category other than Other, and also Other with number 0,
            // where no server error number came back. Both are read as the server not answering.
            if (sqlFailure != null && (sqlFailure.Category != ImageNet5SqlFailureCategory.Other || sqlFailure.Number == 0))
            {
                string cause;
                if (!remote)
                {
                    cause = "OptosAdvance's database did not answer on this PC (no SQL Server named " + settings.Server + "). Run ENABLE-ImageNetSqlAccess.cmd once as administrator: it is in the imagenet-sql-access folder of the DradeZa setup ZIP. If this PC's SQL Server has another name, press Open SQL Server and pick it.";
                }
                else
                {
                    // The SQL error number is included so the operator can quote it.
                    cause = "OptosAdvance's PC (" + settings.Host + ") did not answer for " + settings.Server + " (SQL error " + sqlFailure.Number.ToString(CultureInfo.InvariantCulture) + "). Check that PC is on and its name or IP is right (a 100.x address is a VPN: use the clinic IP). Run Enable-OptosAdvanceAccess.ps1 on the OptosAdvance PC (it opens SQL Server and the photo folder to this PC) and type its green box under Other settings: SQL Server as HOST,port or HOST\\SQLEXPRESS, Sign in with SQL login, the SQL login and password it shows. Then press Find servers under Other settings and pick its row, or check the SQL Server box.";
                }

                return new IndexFailure
                {
                    Cause = cause,
                    Issue = remote ? OptosAdvanceIndexIssue.AnotherPc : OptosAdvanceIndexIssue.ServerNotAnswering,
                    Why = why,
                };
            }

            // The fallback covers non-SQL exceptions such as an InvalidOperationException under
            // Windows sign-in, and SQL failures with category Other and a nonzero number.
            return new IndexFailure
            {
                Cause = "SQL Server at " + settings.Server + " refused the request (SQL error " + (sqlFailure == null ? ex.GetType().Name : sqlFailure.Number.ToString(CultureInfo.InvariantCulture)) + ").",
                Issue = OptosAdvanceIndexIssue.Other,
                Why = why,
            };
        }

        /// <summary>
        /// Loads the ledger once; concurrent callers wait on the gate and the second one finds it loaded.
        /// </summary>
        private async Task EnsureLedgerLoadedAsync()
        {
            // Fast path without taking the gate. The flag is checked again after the wait, so a
            // caller that queued behind a finished load does not load a second time.
            if (mLedgerLoaded) { return; }

            await mLedgerLoadGate.WaitAsync();
            try
            {
                if (!mLedgerLoaded)
                {
                    await LoadLedgerAsync();
                }
            }
            finally
            {
                // The release sits in finally so a throwing load does not leave the gate held for
                // every later caller.
                mLedgerLoadGate.Release();
            }
        }

        /// <summary>
        /// Dresses each visit row with what the cloud holds for it, one patient at a time.
        /// </summary>
        /// <param name="rows">The visits to dress.</param>
        /// <param name="progress">Told about each row once it is dressed; may be null.</param>
        /// <param name="patientIdIsClinicMrn">Whether the visit's patient ID is the clinic's MRN.</param>
        public async Task DecorateBrowseRowsAsync(IReadOnlyList<OptosAdvanceVisitBrowseRow> rows, IProgress<OptosAdvanceVisitBrowseRow> progress, bool patientIdIsClinicMrn)
        {
            // A null or empty list returns at once and reports no progress.
            if (rows == null || rows.Count == 0) { return; }

            // Without a signed-in account the cloud cannot be asked; ask once, and mark the rows as such.
            bool signedIn;
            // Any exception from the sign-in check is treated as not signed in, so the rows end up
            // marked Failed instead of the method throwing.
            try { signedIn = StorageMgr.CheckIfAuthenticated(); }
            catch { signedIn = false; }

            // Null rows are dropped and never reported to progress.
            IEnumerable<OptosAdvanceVisitBrowseRow> wanted = rows.Where(r => r != null);

            // Rows sharing a patient key are answered by one cloud lookup.
            IEnumerable<IGrouping<string, OptosAdvanceVisitBrowseRow>> studies = wanted.GroupBy(
                r => (CloudKeyFor(r.Visit.PatientId) ?? string.Empty), StringComparer.Ordinal);
            // A null cloud key becomes the empty string, so all rows without a key fall into one
            // group. Keys compare ordinally. The query is lazy and runs when this loop starts.
            foreach (var study in studies)
            {
                // The lookup is made with the name, ID and date of birth of the group's first row
                // in input order, even if later rows of the group differ.
                OptosAdvanceVisitRow first = study.First().Visit;
                var sample = new CloudPatientSample
                {
                    FamilyName = first.FamilyName, GivenName = first.GivenName,
                    PatientId = first.PatientId, DateOfBirth = first.DateOfBirth,
                };
                CloudPatientFacts cloud;
                // A group with no key is marked Failed without any cloud call, the same as when no
                // one is signed in.
                if (study.Key.Length == 0)
                {
                    cloud = new CloudPatientFacts { Status = OptosAdvanceCloudPresence.Failed, FetchedUtc = DateTimeOffset.UtcNow };
                }
                else if (!signedIn)
                {
                    cloud = new CloudPatientFacts { Status = OptosAdvanceCloudPresence.Failed, FetchedUtc = DateTimeOffset.UtcNow };
                }
                else
                {
                    cloud = await GetCloudFactsAsync(study.Key, sample, patientIdIsClinicMrn, true, false).ConfigureAwait(false);
                }

                // Only Present or Partial facts lead to photo matching. Any other status is copied
                // unchanged onto every row of the group.
                bool cloudIsTrusted = cloud.Status == OptosAdvanceCloudPresence.Present || cloud.Status == OptosAdvanceCloudPresence.Partial;
                // One set is shared by all rows of the group and passed to each CountCloudMatches
                // call. What an earlier visit adds to it carries over to later ones. Rows are
                // visited oldest first, and a missing visit time sorts as DateTime.MinValue, so
                // such rows come first.
                var number = new HashSet<Guid>();
                foreach (OptosAdvanceVisitBrowseRow row in study.OrderBy(r => r.Visit.VisitLocal ?? DateTime.MinValue))
                {
                    // The image ID and matched count are reset on each pass, so decorating a row
                    // again does not keep the previous match.
                    row.CloudPatientId = cloud.PatientId;
                    row.CloudImageId = null;
                    row.CloudMatchedPhotos = 0;
                    if (cloudIsTrusted)
                    {
                        CloudImageFact match;
                        int matched = OptosAdvanceBrowse.CountCloudMatches(cloud.Facts, row.Visit.PhotoCount, row.Visit.VisitLocal, number, out match);
                        row.CloudMatchedPhotos = matched;
                        // PresenceFor derives the presence from the matched count against the
                        // visit's own photo count.
                        row.CloudPresence = OptosAdvanceBrowse.PresenceFor(matched, row.Visit.PhotoCount);
                        if (match != null)
                        {
                            row.CloudImageId = match.ImageId;
                            row.CloudMatchLocal = match.CapturedLocal;
                            row.CloudMatchDateOnly = match.IsDateOnly;
                            row.CloudMatchSource = match.DeviceName;
                        }
                    }
                    else
                    {
                        row.CloudPresence = cloud.Status;
                    }
                    // Progress is reported once per dressed row, group by group and oldest visit
                    // first within each group.
                    if (progress != null) { progress.Report(row); }
                }
            }
        }

        /// <summary>
        /// Finds cloud patients who are probably the local patient: the direct match first, then up to eight
        /// people found by name whose name and date of birth agree.
        /// </summary>
        /// <param name="sample">
        /// Local name and DOB (FamilyName [string], GivenName [string], PatientId [string], DateOfBirth [date]).
        /// </param>
        /// <param name="lookup">Marked Failed when the name search could not be made.</param>
        /// <returns>The matching patients; an empty list if none do.</returns>
        private static async Task<List<Patient>> FindCloudPatientsAsync(CloudPatientSample sample, CloudPersonLookup lookup)
        {
            var results = new List<Patient>();
            // The direct match is tried before the name checks, even when the sample lacks names,
            // and it leads the result list when found.
            Patient direct = await TryMatchCloudPatientAsync(sample, lookup).ConfigureAwait(false);
            if (direct != null)
            {
                results.Add(direct);
            }

            // The name search needs both a family and a given name. Without them only the direct
            // match, if any, is returned.
            if (sample == null || string.IsNullOrWhiteSpace(sample.FamilyName) || string.IsNullOrWhiteSpace(sample.GivenName))
            {
                return results;
            }

            // The date of birth is converted to milliseconds for IsSamePerson. An unknown date
            // passes null, leaving the comparison to the names and IDs.
            long? dob = sample.DateOfBirth.HasValue
                ? DateTimeUtils.ConvertDOBToMillis(sample.DateOfBirth.Value)
                : null;

            // Asked by name alone; the date of birth is compared below.
            ObservableCollection<Patient> candidates;
            try
            {
                // The query uses only the trimmed given and family names at App.aLocationId, with
                // forceInq set, and the date of birth is checked afterwards.
                candidates = await ApiService.Instance.LoadPatientsFromQueryAsync(
                    sample.GivenName.Trim(),
                    sample.FamilyName.Trim(),
                    string.Empty,
                    App.aLocationId,
                    forceInq: true).ConfigureAwait(false);
            }
            catch
            {
                // A call that cannot get through is not an empty answer; remember which it was.
                candidates = null;
                // Flagging the lookup lets the caller tell a search that could not be made from
                // one that found nobody. The direct match stays in the results either way.
                if (lookup != null) { lookup.Failed = true; }
            }

            // A failed search leaves candidates null, and an empty collection is iterated in its
            // place.
            foreach (Patient person in candidates ?? new ObservableCollection<Patient>())
            {
                // Candidates with an empty ID, or already in the list (the direct match included),
                // are skipped before the IsSamePerson comparison.
                if (person != null && person.Id != Guid.Empty && !results.Any(p => p.Id == person.Id)
                    && OptosAdvanceBrowse.IsSamePerson(sample.FamilyName, sample.GivenName, dob, sample.PatientId,
                        person.Lastname, person.Firstname, person.DOB, person.EMRId))
                {
                    // The cap counts the whole list, so with a direct match at most seven people
                    // come from the name search.
                    results.Add(person); if (results.Count >= 8) { break; }
                }
            }

            return results;
        }
    }
}
