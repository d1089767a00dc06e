/*
 * Turns a parsed device share code into an open network share, or into one plain sentence saying
 * why it could not be opened. ConnectAsync probes every address of the code on the SMB port in
 * parallel and runs a raw SMB sign-in check with the code's password. It then stores the password
 * and host facts, tries the folder, and falls back to the system credential dialog and further
 * open attempts. DiagnoseAsync later reuses the stored facts and password to re-test a saved
 * folder without any prompt. Both paths gather step notes in a shared detail list, which Done
 * folds into the Result and Log sends to telemetry in each finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.ApplicationModel.DataTransfer;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The device share code connector: turns a code into a share that Windows really opens. It checks which
    /// of the code's addresses answer on the SMB port, checks the code's password against the share itself,
    /// has Windows' own sign-in dialog remember the sign-in for the host, and opens the folder. Every failure
    /// is worded as one plain sentence for the person.
    /// </summary>
    public static class DeviceShareConnector
    {
        /// <summary>
        /// Bounds each single TCP connect to the SMB port in ReachAsync; a slower connect is
        /// reported as "no-answer".
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Bounds the PC-name lookup that runs alongside the address probes; a slower lookup counts
        /// as not found.
        /// </summary>
        private static readonly TimeSpan NameTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Bounds the whole open-and-list step in OpenAsync, including the direct pre-check and the
        /// folder listing.
        /// </summary>
        private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// One token with this timeout covers the connect and every request/response exchange of a
        /// single SMB check, not each step separately.
        /// </summary>
        private static readonly TimeSpan SmbCheckTimeout = TimeSpan.FromSeconds(10);
        private const string SmbPort = "445";
        /// <summary>
        /// Settings key prefix; the kind is appended, so each kind keeps one facts entry, which is
        /// overwritten on every ConnectAsync.
        /// </summary>
        private const string FactsSettingPrefix = "deviceshare.facts.";
        /// <summary>
        /// Resource name under which every code password is stored in the password vault; entries
        /// are told apart by a "kind|PC" user name.
        /// </summary>
        private const string VaultResource = "DradeZa device share code (IA-264)";

        /// <summary>
        /// Uses the usual two-call pattern: called first with a null buffer to learn the required
        /// size, then again with a buffer of that size.
        /// </summary>
        [DllImport("credui.dll", EntryPoint = "CredPackAuthenticationBufferW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredPackAuthenticationBufferW(int flags, string userName, string password, [Out] byte[] packed, ref int packedSize);

        /// <summary>One connection attempt: whether it reached the folder, and what went wrong in plain words.</summary>
        public sealed class Result
        {
            /// <summary>
            /// True only when the folder opened; every failure path through Done passes false.
            /// </summary>
            public bool Ok { get; internal set; }
            /// <summary>The folder that was reached, or null.</summary>
            public string Unc { get; internal set; }
            /// <summary>
            /// The classified cause; ConnectAsync also uses SignInNotRemembered for picker, dialog
            /// and unexpected-exception outcomes.
            /// </summary>
            public DeviceShareProblem Problem { get; internal set; }
            /// <summary>The one sentence the person reads.</summary>
            public string Sentence { get; internal set; }
            /// <summary>The steps the telemetry carries.</summary>
            public string Detail { get; internal set; }
            /// <summary>The folder has to be chosen in the system folder picker.</summary>
            public bool NeedsPicker { get; internal set; }
        }

        /// <summary>
        /// The outcome of probing one host: whether port 445 accepted a connection, whether the
        /// name was seen to exist, and a short status word for the detail log.
        /// </summary>
        private sealed class Reach
        {
            public string Host;
            /// <summary>
            /// Set only when the TCP connect to the SMB port completed within the connect timeout.
            /// </summary>
            public bool PortOpen;
            /// <summary>
            /// Set by a completed connect or a refused connection, and OR-ed afterwards with the
            /// separate PC-name lookup in ReachAllAsync.
            /// </summary>
            public bool NameFound;
            /// <summary>
            /// One of "open", "no-answer", "name-not-found", "refused", "unreachable" or
            /// "error-&lt;status&gt;", with "-on-retry" appended when a name-not-found host opened
            /// on its second try.
            /// </summary>
            public string Status;
        }

        /// <summary>
        /// The outcome of one open-and-list attempt from OpenAsync, read by the callers and by
        /// Describe.
        /// </summary>
        private sealed class Opened
        {
            public bool Ok;
            public int HResult;
            /// <summary>
            /// Set on UnauthorizedAccessException, or when the direct pre-check's Win32 code
            /// extracts to 5.
            /// </summary>
            public bool AccessDenied;
            public bool TimedOut;
            /// <summary>
            /// True when the folder is opened through the future-access grant instead of by its
            /// path, which happens only when the file system permission is off and the grant names
            /// this same folder.
            /// </summary>
            public bool ThroughGrant;
            /// <summary>
            /// Meaningful only together with Ok: the listing of up to five items came back with
            /// none.
            /// </summary>
            public bool Empty;
            /// <summary>
            /// Marks a failure raised by the direct pre-check in OpenAsync, not by the storage API.
            /// </summary>
            public bool Direct;
        }

        /// <summary>
        /// Carries the HRESULT-style code built from a Win32 error in OpenAsync's direct pre-check,
        /// so that failure can be caught apart from storage API exceptions.
        /// </summary>
        private sealed class ShareOpenException : Exception
        {
            public ShareOpenException(int code)
            {
                Code = code;
            }

            public int Code { get; }
        }

        /// <summary>
        /// The result of RememberSignInAsync: Problem is null when the dialog saved the sign-in,
        /// and Prefilled says whether the dialog was shown with a packed credential.
        /// </summary>
        private sealed class SignIn
        {
            public string Problem;
            public bool Prefilled;
        }

        /// <summary>
        /// Returns true for a fixed set of Win32 error codes; OpenAsync uses it to decide whether a
        /// failed direct read ends the open attempt before any storage API call is made.
        /// </summary>
        private static bool IsNotThereError(int error)
        {
            switch (error)
            {
                case 2:
                case 3:
                case 51:
                case 53:
                case 64:
                case 67:
                case 121:
                case 1231:
                case 1232:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Use the code: finds an address of the code's PC that answers, checks the code's password against the
        /// share, saves the password, and opens the folder. If Windows does not open it, Windows' sign-in dialog
        /// is raised (prefilled from the code where possible) and the share is tried again.
        /// </summary>
        public static async Task<Result> ConnectAsync(DeviceShareCode code, string grantToken)
        {
            // Step notes collected across the whole attempt; each return goes through Done, which
            // joins them into Result.Detail, and the finally block logs them.
            var detail = new List<string>();
            var kindLabel = DeviceShareCode.KindLabel(code.Kind);
            try
            {
                // Facts are saved before anything is probed, so DiagnoseAsync can later find the
                // code's addresses and account even if this attempt fails.
                DeviceShareConnector.SaveFacts(code);

                // The PC name is looked up while the addresses are probed; a found name sets
                // NameFound on every entry, which feeds the no-answer diagnosis below.
                var reach = await ReachAllAsync(code.Hosts, code.Pc);
                detail.Add("reach " + string.Join(" ", reach.Select(r => r.Host + "=" + r.Status)));
                // The first host in code order whose port answered wins, so an earlier address is
                // preferred over a later one that also answers.
                var reachable = reach.FirstOrDefault(r => r.PortOpen);
                if (reachable == null)
                {
                    // Not one address answered on the SMB port.
                    var nameSeen = reach.Any(r => r.NameFound) || await DeviceShareConnector.AnyNodeStatusAsync(code.Addresses);
                    var diagnosis = DeviceShareDiagnosis.Classify(false, false, nameSeen, 0, false);
                    return Done(false, null, diagnosis,
                        DeviceShareDiagnosis.Sentence(diagnosis, kindLabel, code.Pc, code.Addresses, code.Share, code.Account, 0), detail);
                }

                // The UNC path is built from the host that actually answered, not from the PC
                // name, so the share is opened on an address known to be reachable.
                var unc = code.UncFor(reachable.Host);

                // The result is null when the check could not run, 0 when sign-in and tree connect
                // passed, and otherwise the failing result code.
                var smbCheck = await DeviceShareConnector.SmbCheckAsync(reachable.Host, code.Share, code.Pc, code.User, code.Password, detail);
                // A null result is not treated as failure: the flow goes on and the share itself
                // decides whether the password works.
                if (smbCheck.HasValue && smbCheck.Value != 0)
                {
                    var diagnosis = DeviceShareDiagnosis.Classify(false, true, true, smbCheck.Value, false);
                    return Done(false, null, diagnosis,
                        DeviceShareDiagnosis.Sentence(diagnosis, kindLabel, reachable.Host, code.Addresses, code.Share, code.Account, smbCheck.Value), detail);
                }
                // The password is stored only after the SMB check did not report a failure, so
                // DiagnoseAsync can repeat the check later without the code.
                DeviceShareConnector.SavePassword(code);

                // Probed freshly here by trying to open C:\ by path; OpenAsync repeats the same
                // probe for its own routing.
                if (await FileSystemPermissionOffAsync())
                {
                    // Without the file system permission the folder cannot be opened by its path, only through
                    // a folder already chosen for this card; otherwise the person picks it in the folder picker.
                    detail.Add("file-system-permission off");
                    var o = await DeviceShareConnector.OpenAsync(unc, grantToken);
                    // An empty listing counts as success only when the SMB check returned 0; a
                    // null check compares as not equal to 0, so an empty folder is then
                    // distrusted.
                    if (o.Ok && o.ThroughGrant && !(o.Empty && smbCheck != 0))
                    {
                        detail.Add("open grant ok");
                        return Done(true, unc, DeviceShareProblem.None, "Connected to " + unc + " (the folder already chosen for this card).", detail);
                    }
                    // Without the permission the sign-in is still remembered first, so the folder
                    // the person picks next opens with stored credentials.
                    var grantSignIn = await DeviceShareConnector.RememberSignInAsync(reachable.Host, code.Account, code.Password, kindLabel, true, detail);
                    if (grantSignIn.Problem != null)
                    {
                        return Done(false, null, DeviceShareProblem.SignInNotRemembered, SignInSentence(grantSignIn.Problem, reachable.Host, code), detail);
                    }
                    // Unc is returned even though Ok is false, because the caller needs the path
                    // to show the folder picker.
                    var pick = Done(false, unc, DeviceShareProblem.SignInNotRemembered, FileSystemPermissionSentence(unc, kindLabel), detail);
                    pick.NeedsPicker = true;
                    return pick;
                }

                // First attempt without any dialog: a sign-in Windows already keeps for the host
                // may be enough.
                var o1 = await OpenAsync(unc, grantToken);
                detail.Add("open1 " + Describe(o1));
                // Same empty-listing rule as the grant branch: an empty result is accepted only
                // when the SMB check returned 0.
                if (o1.Ok && !(o1.Empty && smbCheck != 0))
                {
                    detail.Add("signin not-needed");
                    return Done(true, unc, DeviceShareProblem.None, "Connected to " + unc + ".", detail);
                }

                var problem1 = DeviceShareDiagnosis.Classify(false, true, true, o1.HResult, o1.AccessDenied);
                // A wrong password is final here, because remembering the same code password
                // through the dialog could not change the result.
                if (problem1 == DeviceShareProblem.WrongPassword)
                {
                    return Done(false, null, problem1,
                        DeviceShareDiagnosis.Sentence(problem1, kindLabel, reachable.Host, code.Addresses, code.Share, code.Account, o1.HResult), detail);
                }

                // Prefill is allowed on the first dialog, so the packed account and password from
                // the code are offered before the person is asked to type anything.
                var signIn = await DeviceShareConnector.RememberSignInAsync(reachable.Host, code.Account, code.Password, kindLabel, true, detail);
                if (signIn.Problem != null)
                {
                    return Done(false, null, DeviceShareProblem.SignInNotRemembered, SignInSentence(signIn.Problem, reachable.Host, code), detail);
                }

                // Up to two retries three seconds apart, three opens in total, and the retries
                // happen only when the SMB check returned exactly 0.
                var o2 = await DeviceShareConnector.OpenSavedAsync(unc, grantToken, smbCheck, "open2", 2, detail);
                // When the helper judges that the prefilled sign-in was shown but the share still
                // did not open, the dialog is raised once more with prefill turned off.
                if (DeviceShareSignIn.AskTypedAfterPrefill(signIn.Prefilled, smbCheck, o2.Ok))
                {
                    // The filled-in sign-in did not open the share: ask once more with the dialog left blank.
                    detail.Add("signin prefilled-not-taken");
                    // AllowPrefill false means only the typed packing (-1) is offered and the
                    // dialog message says the filled-in sign-in did not work.
                    signIn = await DeviceShareConnector.RememberSignInAsync(reachable.Host, code.Account, code.Password, kindLabel, false, detail);
                    if (signIn.Problem != null)
                    {
                        var sentence = signIn.Problem == "cancelled"
                            ? "Sign-in cancelled. " + code.UncFor(reachable.Host) + " did not open with the filled-in sign-in. Press Use code again and type the password the share kit printed (user " + code.Account + ")."
                            : SignInSentence(signIn.Problem, reachable.Host, code);
                        return Done(false, null, DeviceShareProblem.SignInNotRemembered, sentence, detail);
                    }
                    // Zero retries: after a typed sign-in the share gets a single open.
                    o2 = await DeviceShareConnector.OpenSavedAsync(unc, grantToken, smbCheck, "open3", 0, detail);
                }

                if (o2.Ok && !(o2.Empty && smbCheck != 0))
                {
                    return Done(true, unc, DeviceShareProblem.None,
                        "Connected to " + unc + ". Windows remembers the sign-in " + code.Account + " for " + reachable.Host + ".", detail);
                }
                // Reached only when the open succeeded but listed nothing and the SMB check was
                // not exactly 0, that is, it failed or did not run.
                if (o2.Ok && o2.Empty)
                {
                    return Done(false, null, DeviceShareProblem.SignInNotRemembered,
                        DeviceShareDiagnosis.EmptyThroughGrantSentence(kindLabel, unc), detail);
                }

                // Classified with reachability and name known to be true, so the sentence depends
                // only on the open's HResult and access-denied flag.
                var problem2 = DeviceShareDiagnosis.Classify(false, true, true, o2.HResult, o2.AccessDenied);
                return Done(false, null, problem2,
                    DeviceShareDiagnosis.Sentence(problem2, kindLabel, reachable.Host, code.Addresses, code.Share, code.Account, o2.HResult), detail);
            }
            catch (Exception exception)
            {
                // Only the exception type name is kept, both in the sentence and in the detail
                // notes.
                detail.Add("failed " + exception.GetType().Name);
                return Done(false, null, DeviceShareProblem.SignInNotRemembered,
                    "The code could not be used just now (" + exception.GetType().Name + "). Press Use code again.", detail);
            }
            finally
            {
                // Runs on every return path, including the early ones and the exception path, so
                // each attempt leaves one telemetry entry.
                DeviceShareConnector.Log("DeviceShareCodeUse", code.Kind, detail);
            }
        }

        /// <summary>
        /// Test connection: checks that the saved folder's host answers, checks the saved code password against
        /// the share when one is stored, and opens the folder once the way an import will, without any prompt.
        /// </summary>
        public static async Task<Result> DiagnoseAsync(string kind, string folderPath, string grantToken)
        {
            var detail = new List<string>();
            var kindLabel = DeviceShareCode.KindLabel(kind);
            try
            {
                // A folder path that does not parse as \\host\share means nothing has been
                // connected for this kind yet.
                if (!DeviceShareCode.TryParseUnc(folderPath, out var hostName, out var share))
                {
                    return Done(false, null, DeviceShareProblem.None, kindLabel + " folder is not chosen yet. Use the code first.", detail);
                }

                // Stored facts are used only when they describe this folder: the saved PC name
                // equals the path's host, or the host is one of the saved addresses.
                var facts = DeviceShareConnector.LoadFacts(kind);
                var savedPc = hostName;
                string savedUser = null;
                var candidates = new List<string>();
                if (facts != null && (string.Equals(facts[0], hostName, StringComparison.OrdinalIgnoreCase)
                    || facts[1].Split(',').Contains(hostName, StringComparer.OrdinalIgnoreCase)))
                {
                    savedPc = facts[0];
                    savedUser = facts[3];
                    candidates.AddRange(facts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
                // An IPv4 host that was not among the saved addresses is put first in the
                // candidates, so diagnosis sentences name it.
                if (DeviceShareCode.IsIPv4(hostName) && !candidates.Contains(hostName)) candidates.Insert(0, hostName);

                // The folder's own host always comes first, so reach[0] is its result; saved
                // addresses follow without duplicates of it, and the name lookup runs only when
                // the saved PC is a name rather than an address.
                var reach = await ReachAllAsync(Enumerable.Repeat(hostName, 1).Concat(candidates.Where(candidate => !string.Equals(candidate, hostName, StringComparison.OrdinalIgnoreCase))), DeviceShareCode.IsIPv4(savedPc) ? null : savedPc);
                detail.Add("reach " + string.Join(" ", reach.Select(r => r.Host + "=" + r.Status)));
                // Only the host named in the folder path matters for opening; other answering
                // addresses just shape the message.
                if (!reach[0].PortOpen)
                {
                    // Another of the PC's addresses answering means the PC is up but the path's
                    // host is not usable.
                    var alive = reach.FirstOrDefault(r => r.PortOpen);
                    if (alive != null)
                    {
                        // The PC answered on another of its addresses, not on the one the folder's path names.
                        return Done(false, null, DeviceShareProblem.FileSystemPermissionOff,
                            DeviceShareDiagnosis.NameOnlySentence(kindLabel, hostName, alive.Host), detail);
                    }
                    var nameSeen = reach.Any(r => r.NameFound) || await AnyNodeStatusAsync(candidates);
                    var diagnosis = DeviceShareDiagnosis.Classify(false, false, nameSeen, 0, false);
                    return Done(false, null, diagnosis,
                        DeviceShareDiagnosis.Sentence(diagnosis, kindLabel, savedPc, candidates, share, savedUser, 0), detail);
                }
                var unc = @"\\" + hostName + @"\" + share;
                // A saved password is loaded only when the facts matched and gave an account, so
                // an unrelated folder never gets another PC's password.
                var savedPassword = savedUser != null ? DeviceShareConnector.LoadPassword(kind, savedPc) : null;
                var checkedPassword = false;
                if (savedPassword == null)
                {
                    detail.Add("smb check not run (no saved code password)");
                }
                else
                {
                    // Only the part after a backslash is used as the user, e.g. "PC7\share"
                    // becomes "share", while "share" with no backslash stays whole because IndexOf
                    // gives -1 and the substring starts at 0.
                    var check = await DeviceShareConnector.SmbCheckAsync(hostName, share, savedPc, savedUser.Substring(savedUser.IndexOf('\\') + 1), savedPassword, detail);
                    if (check.HasValue && check.Value != 0)
                    {
                        var diagnosis = DeviceShareDiagnosis.Classify(false, true, true, check.Value, false);
                        return Done(false, null, diagnosis,
                            DeviceShareDiagnosis.Sentence(diagnosis, kindLabel, savedPc, candidates, share, savedUser, check.Value), detail);
                    }
                    // True only when the check ran and returned 0; a null result leaves it false.
                    checkedPassword = check.HasValue;
                }

                // The saved path is opened as it was stored, apart from trimming, so a trailing
                // backslash is kept; OpenAsync compares it with the grant path without trailing
                // backslashes.
                var o = await OpenAsync(folderPath.Trim(), grantToken);
                detail.Add("open " + Describe(o));
                // The permission message is shown only when the open failed by path; an open
                // through the grant is judged on its own result.
                if (!o.Ok && !o.ThroughGrant && await FileSystemPermissionOffAsync())
                {
                    detail.Add("file-system-permission off");
                    return Done(false, null, DeviceShareProblem.SignInNotRemembered,
                        "DradeZa's File system permission is off, so Test connection cannot open " + unc + " by its path. " +
                        "Press the " + kindLabel + " folder's Choose... button and pick " + unc + " (or paste the code again and press Use code).", detail);
                }
                // An empty result is distrusted unless the code password was verified over SMB;
                // this also catches an open that failed, since Empty is set only on success.
                if (o.Empty && !checkedPassword)
                {
                    return Done(false, null, DeviceShareProblem.SignInNotRemembered,
                        DeviceShareDiagnosis.EmptyThroughGrantSentence(kindLabel, unc), detail);
                }
                // With a verified password, an empty listing is read as an empty folder or missing
                // read rights inside it.
                if (o.Ok && o.Empty)
                {
                    return Done(false, null, DeviceShareProblem.SignInNotRemembered,
                        "Signed in to " + hostName + " and " + unc + " opens, but it lists nothing: the " + kindLabel + " folder is empty, or " + (savedUser ?? "the share account") + " may not read inside it. Run SHARE-DeviceFolder.cmd on the " + kindLabel + " PC again (it gives that account read access).", detail);
                }
                // Classify gets o.Ok here, so a successful open yields the no-problem
                // classification along with the success sentence.
                var problem = DeviceShareDiagnosis.Classify(o.Ok, true, true, o.HResult, o.AccessDenied);
                var sentence = o.Ok
                    ? "✓ Connection OK: " + unc + " opens and lists with the sign-in Windows keeps for " + hostName + "."
                    : DeviceShareDiagnosis.Sentence(problem, kindLabel, savedPc, candidates, share, savedUser, o.HResult);
                return Done(o.Ok, o.Ok ? unc : null, problem, sentence, detail);
            }
            catch (Exception exception)
            {
                // As in ConnectAsync, an unexpected exception becomes a retry sentence and is
                // still logged by the finally block.
                detail.Add("failed " + exception.GetType().Name);
                return Done(false, null, DeviceShareProblem.SignInNotRemembered, "Test connection could not run just now (" + exception.GetType().Name + "). Press it again.", detail);
            }
            finally
            {
                DeviceShareConnector.Log("DeviceShareTest", kind, detail);
            }
        }

        /// <summary>Opens the folder, and while the password check passed but the folder is not readable yet, waits three seconds and tries again, up to <paramref name="retries"/> times.</summary>
        private static async Task<Opened> OpenSavedAsync(string unc, string grantToken, int? check, string step, int retries, List<string> detail)
        {
            // The first open always happens; the retries below only repeat it.
            var opened = await OpenAsync(unc, grantToken);
            detail.Add(step + " " + Describe(opened));
            // Retries only while the SMB check returned exactly 0 and the folder either failed or
            // listed nothing; a null or failing check never retries.
            for (var attempt = 0; attempt < retries && check == 0 && (!opened.Ok || opened.Empty); attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                opened = await OpenAsync(unc, grantToken);
                detail.Add(step + "-retry " + Describe(opened));
            }
            return opened;
        }

        /// <summary>
        /// The single place results are built: it appends the problem as the last detail note and
        /// joins all notes with "; ".
        /// </summary>
        private static Result Done(bool ok, string unc, DeviceShareProblem problem, string sentence, List<string> detail)
        {
            detail.Add("problem " + problem.ToString());
            return new Result
            {
                Ok = ok,
                Unc = unc,
                Problem = problem,
                Sentence = sentence,
                Detail = string.Join("; ", detail)
            };
        }

        /// <summary>Checks all hosts in parallel; a host whose name was not found is tried once more a second later.</summary>
        private static async Task<List<Reach>> ReachAllAsync(IEnumerable<string> hosts, string pcName)
        {
            // All host probes start at once, so the overall wait is set by the slowest probe
            // rather than their sum.
            var checks = hosts.Select(h => ReachAsync(h)).ToList();
            // A null or empty PC name skips the lookup and counts as not found.
            var nameFound = string.IsNullOrEmpty(pcName) ? Task.FromResult(false) : NameFoundAsync(pcName);
            var reached = await Task.WhenAll(checks);
            // Name-not-found hosts are retried one after another, each after a one-second pause,
            // so several such hosts add several seconds.
            for (var i = 0; i < reached.Length; i++)
            {
                if (reached[i].Status == "name-not-found")
                {
                    await Task.Delay(1000);
                    var again = await ReachAsync(reached[i].Host);
                    // A retry that still fails keeps its new status as it is; only a retry that
                    // opened is marked "-on-retry".
                    again.Status = again.Status + (again.PortOpen ? "-on-retry" : string.Empty);
                    reached[i] = again;
                }
            }
            var seen = await nameFound;
            foreach (var r in reached)
            {
                // A successful name lookup marks every entry, so one resolvable PC name counts as
                // seen for all of its addresses.
                r.NameFound |= seen;
            }
            return reached.ToList();
        }

        /// <summary>Does one host answer on the SMB port?</summary>
        private static async Task<Reach> ReachAsync(string host)
        {
            // Starts as "no-answer", which is what a timed-out connect returns since the status is
            // never changed on that path.
            var reach = new Reach { Host = host, Status = "no-answer" };
            StreamSocket socket = null;
            using (var cancel = new CancellationTokenSource())
            {
                try
                {
                    try
                    {
                        socket = new StreamSocket();
                        socket.Control.NoDelay = true;
                        // The cancel token is linked into the connect so a timed-out attempt can
                        // be stopped instead of left running.
                        var connect = socket.ConnectAsync(new HostName(host), SmbPort).AsTask(cancel.Token);
                        if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout)) != connect)
                        {
                            cancel.Cancel();
                            // The abandoned connect may still fault after cancellation; Observe
                            // keeps that exception from going unobserved.
                            Observe(connect);
                            return reach;
                        }
                        await connect;
                        reach.PortOpen = true;
                        // A completed connect proves the name resolved, so NameFound is set along
                        // with PortOpen.
                        reach.NameFound = true;
                        reach.Status = "open";
                    }
                    catch (Exception exception)
                    {
                        // Maps the WinRT exception's HResult to a socket status, so name failures,
                        // refusals and unreachable hosts are told apart.
                        var status = SocketError.GetStatus(exception.HResult);
                        switch (status)
                        {
                            case SocketErrorStatus.HostNotFound:
                            case SocketErrorStatus.NoDataRecordOfRequestedType:
                            case SocketErrorStatus.NoAddressesFound:
                                reach.Status = "name-not-found";
                                break;
                            case SocketErrorStatus.ConnectionRefused:
                                reach.Status = "refused";
                                // A refusal means something at that address answered, so the host
                                // is counted as found even though the port is closed.
                                reach.NameFound = true;
                                break;
                            case SocketErrorStatus.NetworkIsUnreachable:
                            case SocketErrorStatus.UnreachableHost:
                            case SocketErrorStatus.HostIsDown:
                                reach.Status = "unreachable";
                                break;
                            default:
                                reach.Status = "error-" + status.ToString();
                                break;
                        }
                    }
                }
                finally
                {
                    if (socket != null)
                    {
                        try
                        {
                            // Dispose errors are ignored so they cannot replace the probe result.
                            socket.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return reach;
        }

        /// <summary>Does the PC's name resolve to an IPv4 address within the name timeout?</summary>
        private static async Task<bool> NameFoundAsync(string name)
        {
            try
            {
                // Port "0" is passed only to satisfy the API; only the resolved remote host names
                // are used.
                var lookup = DatagramSocket.GetEndpointPairsAsync(new HostName(name), "0").AsTask();
                if (await Task.WhenAny(lookup, Task.Delay(NameTimeout)) != lookup)
                {
                    Observe(lookup);
                    return false;
                }
                var pairs = await lookup;
                // Only IPv4 results count, so a name that resolves only to IPv6 is reported as not
                // found.
                return pairs != null && pairs.Any(p => p.RemoteHostName != null && p.RemoteHostName.Type == HostNameType.Ipv4);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Does any of these addresses answer a NetBIOS node status request within three seconds?</summary>
        private static async Task<bool> AnyNodeStatusAsync(IEnumerable<string> addresses)
        {
            // A null address list is treated as empty; each address gets its own three-second
            // limit and is tried in order until one answers.
            foreach (var address in addresses ?? Enumerable.Empty<string>())
            {
                try
                {
                    using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                    {
                        if (await HeyexServerFinder.NodeStatusNameAsync(address, cancel.Token) != null)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>Opens the folder (through the saved grant when the permission is off and the grant is this folder) and lists at most five items, bounded by the open timeout.</summary>
        private static async Task<Opened> OpenAsync(string unc, string grantToken)
        {
            var opened = new Opened();
            // The grant token is resolved to the folder path it was stored for, so it is used only
            // for that same folder.
            var grantPath = string.IsNullOrEmpty(grantToken) ? null : ConfigService.GetGrantPath(grantToken);
            var grantIsFolder = grantPath != null && string.Equals(grantPath.TrimEnd('\\'), unc.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            var permissionOn = !await FileSystemPermissionOffAsync();
            // The grant route is taken only when the permission is off and the grant names this
            // folder; with the permission on, the path is always used.
            opened.ThroughGrant = grantIsFolder && !permissionOn;
            var throughGrant = opened.ThroughGrant;
            var listing = Task.Run(async () =>
            {
                // With the permission on, a direct read of the folder is tried first; when it
                // returns 0 and the error is a not-there code, the attempt fails fast with that
                // code instead of waiting on the storage API.
                if (permissionOn && DirectFolderStamp.TryRead(unc.TrimEnd('\\') + "\\", out int error) == 0L && IsNotThereError(error))
                {
                    // Puts the Win32 error in the low 16 bits of an HRESULT-style value with the
                    // Win32 facility, e.g. error 2 becomes 0x80070002, which Win32CodeOf later
                    // takes apart.
                    throw new ShareOpenException(unchecked((int)0x80070000) | error);
                }
                var folder = throughGrant
                    ? await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(grantToken)
                    : await StorageFolder.GetFolderFromPathAsync(unc);
                // At most five items are listed, enough to tell an empty folder from a readable
                // one without walking a large share.
                var items = await folder.GetItemsAsync(0, 5);
                return items == null ? 0 : items.Count;
            });
            try
            {
                // The listing task runs on the thread pool and is abandoned, not cancelled, after
                // the open timeout.
                if (await Task.WhenAny(listing, Task.Delay(OpenTimeout)) != listing)
                {
                    Observe(listing);
                    opened.TimedOut = true;
                    return opened;
                }
                var count = await listing;
                opened.Ok = true;
                opened.Empty = count == 0;
            }
            catch (ShareOpenException exception)
            {
                opened.HResult = exception.Code;
                // Access is counted as denied when the extracted Win32 code is 5.
                opened.AccessDenied = DeviceShareDiagnosis.Win32CodeOf(exception.Code) == 5;
                opened.Direct = true;
            }
            catch (UnauthorizedAccessException exception)
            {
                opened.AccessDenied = true;
                opened.HResult = exception.HResult;
            }
            catch (Exception exception)
            {
                opened.HResult = exception.HResult;
            }
            return opened;
        }

        /// <summary>Is the app's file system permission off (opening C:\ by path is refused)?</summary>
        private static async Task<bool> FileSystemPermissionOffAsync()
        {
            try
            {
                // C:\ is used as a probe: an UnauthorizedAccessException means the app may not
                // open folders by path, which is read as the permission being off.
                await Task.Run(async () => await StorageFolder.GetFolderFromPathAsync(@"C:\"));
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch
            {
                // Any other failure is read as the permission being on, so a broken probe does not
                // send the person to the picker.
                return false;
            }
        }

        private static string FileSystemPermissionSentence(string unc, string label)
        {
            try
            {
                // The path is copied to the clipboard so the person can paste it into the picker;
                // a clipboard failure is ignored and the sentence is still returned.
                var package = new DataPackage();
                package.SetText(unc);
                Clipboard.SetContent(package);
            }
            catch
            {
            }
            return "Windows remembers the sign-in. DradeZa's File system permission is off, so the " + label + " folder picker opens now: paste " + unc + " into its Folder box (it is on the clipboard), press Enter, then Select Folder. (Or turn the permission on: Windows Settings > Privacy & security > File system > DradeZa.)";
        }

        /// <summary>
        /// Builds the short note for detail logs, e.g. a successful empty listing through the grant
        /// becomes "ok-empty (grant)", and a failure with HResult 1 and access denied becomes
        /// "0x00000001 denied".
        /// </summary>
        private static string Describe(Opened o)
        {
            var route = o.ThroughGrant ? " (grant)" : o.Direct ? " (direct)" : string.Empty;
            if (o.Ok)
            {
                return (o.Empty ? "ok-empty" : "ok") + route;
            }
            if (o.TimedOut)
            {
                return "timeout" + route;
            }
            return "0x" + o.HResult.ToString("X8", CultureInfo.InvariantCulture) + (o.AccessDenied ? " denied" : string.Empty) + route;
        }

        /// <summary>
        /// Asks Windows' sign-in dialog to remember a sign-in for <paramref name="host"/>, trying each packing of
        /// the prefilled credential in turn (only the typed form when <paramref name="allowPrefill"/> is false).
        /// A refused prefill moves on to the next packing.
        /// </summary>
        private static async Task<SignIn> RememberSignInAsync(string host, string account, string password, string label, bool allowPrefill, List<string> detail)
        {
            // Packing -1 stands for the typed, not prefilled, form; every other packing value is
            // passed to the credential packer.
            foreach (var packing in DeviceShareSignIn.Packings)
            {
                // With prefill disallowed, every packing except -1 is skipped.
                if (packing != -1 && !allowPrefill)
                {
                    continue;
                }
                var previous = packing == -1 ? null : PackCredential(account, password, packing);
                // A packing that cannot be produced is noted and skipped, so the dialog is never
                // shown prefilled with nothing.
                if (packing != -1 && previous == null)
                {
                    detail.Add("pack" + packing.ToString() + " unavailable");
                    continue;
                }
                var problem = await AskAsync(host, label, account, previous, !allowPrefill);
                var route = packing == -1 ? "typed" : "prefilled-pack" + packing.ToString();
                // Only a prefilled attempt can come back as "refused:"; it is logged and the next
                // packing is tried.
                if (problem != null && problem.StartsWith("refused:", StringComparison.Ordinal))
                {
                    detail.Add("signin " + route + " " + problem);
                }
                else
                {
                    detail.Add("signin " + (problem ?? "remembered") + " " + route);
                    // Any other outcome, success or a real problem such as cancel, ends the loop,
                    // so the dialog appears at most once per packing.
                    return new SignIn { Problem = problem, Prefilled = previous != null };
                }
            }
            // Reached when every packing was refused or skipped, for example when only prefilled
            // packings exist and all of them were refused.
            return new SignIn { Problem = "dialog-failed:refused" };
        }

        /// <summary>Shows Windows' sign-in dialog once; null when the sign-in was remembered, else the reason it was not.</summary>
        private static async Task<string> AskAsync(string host, string label, string account, IBuffer previous, bool prefillNotTaken)
        {
            try
            {
                // The dialog saves the credential itself, which is why the result is judged by
                // CredentialSaved rather than stored by this code.
                var options = new CredentialPickerOptions
                {
                    TargetName = host,
                    Caption = label + " share sign-in",
                    Message = "DradeZa reads the " + label + " folder shared by " + host + ". Windows keeps this sign-in for " + host +
                        (previous != null
                            ? ". It is filled in from the connection code: press OK."
                            : (prefillNotTaken ? ". The filled-in sign-in did not open the share. " : ". ") + "Type the user " + account + " and the password the share kit printed, keep Remember ticked, press OK."),
                    AuthenticationProtocol = AuthenticationProtocol.Negotiate,
                    CredentialSaveOption = CredentialSaveOption.Selected,
                    CallerSavesCredential = false,
                    AlwaysDisplayDialog = true
                };
                if (previous != null)
                {
                    options.PreviousCredential = previous;
                }
                var results = await CredentialPicker.PickAsync(options);
                if (results == null)
                {
                    return "cancelled";
                }
                if (results.ErrorCode != 0)
                {
                    var error = "error:0x" + results.ErrorCode.ToString("X8", CultureInfo.InvariantCulture);
                    // Errors on a prefilled dialog become "refused:" so the caller moves on to the
                    // next packing; on a typed dialog they are final.
                    return DeviceShareSignIn.IsCancelled(results.ErrorCode) ? "cancelled" : previous != null ? "refused:" + error : error;
                }
                // A dialog completed with Remember unticked is reported as a problem, because a
                // sign-in that is not kept cannot serve later imports.
                if (results.CredentialSaveOption == CredentialSaveOption.Unselected)
                {
                    return "not-remembered";
                }
                if (!results.CredentialSaved)
                {
                    return "not-saved";
                }
                return null;
            }
            catch (Exception exception)
            {
                var failure = exception.GetType().Name + " 0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture);
                // Exceptions follow the same rule as error codes: prefilled attempts are marked
                // refused so another packing is tried.
                return previous != null ? "refused:" + failure : "dialog-failed:" + failure;
            }
        }

        /// <summary>
        /// Maps the problem strings from AskAsync to sentences; "dialog-failed:…" and typed
        /// "error:…" problems fall to the default case with the raw reason in brackets.
        /// </summary>
        private static string SignInSentence(string signIn, string host, DeviceShareCode code)
        {
            switch (signIn)
            {
                case "cancelled":
                    return "Sign-in cancelled: Windows saved nothing for " + host + ". Press Use code again and press OK in Windows' sign-in prompt (user " + code.Account + ").";
                case "not-remembered":
                    return "The sign-in was not remembered (Remember was unticked), so DradeZa cannot use it later. Press Use code again and leave Remember ticked.";
                case "not-saved":
                    return "Windows did not keep the sign-in for " + host + " on this PC. Press Use code again; if it stays, press Choose... and browse to " + code.UncFor(host) + ", signing in there with Remember ticked.";
                default:
                    return "Windows' sign-in prompt did not work (" + signIn + "). Press Choose... and browse to " + code.UncFor(host) + ", signing in there as " + code.Account + " with Remember ticked.";
            }
        }

        /// <summary>Packs the account and password for the sign-in dialog's prefill; null when it cannot be packed. The packed copy is wiped afterwards.</summary>
        private static IBuffer PackCredential(string account, string password, int packing)
        {
            byte[] packed = null;
            try
            {
                var size = 0;
                // The first call only reports the needed size; its return value is ignored because
                // it is expected to fail for lack of a buffer.
                CredPackAuthenticationBufferW(packing, account, password, null, ref size);
                // A size outside 1 to 65536 bytes is treated as not packable.
                if (size <= 0 || size > 65536)
                {
                    return null;
                }
                packed = new byte[size];
                if (!CredPackAuthenticationBufferW(packing, account, password, packed, ref size))
                {
                    return null;
                }
                return CryptographicBuffer.CreateFromByteArray(packed);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (packed != null)
                {
                    // The managed byte array holding the packed password is cleared in every case,
                    // including failure.
                    Array.Clear(packed, 0, packed.Length);
                }
            }
        }

        /// <summary>Signs in to the share over SMB with the code's password and connects to the share; the result code, or null when the check could not run.</summary>
        private static async Task<int?> SmbCheckAsync(string host, string share, string pc, string user, string password, List<string> detail)
        {
            StreamSocket socket = null;
            using (var cancel = new CancellationTokenSource(SmbCheckTimeout))
            {
                try
                {
                    // A fresh random eight-byte challenge for each check, passed to the probe with
                    // the current time and a new GUID.
                    var challenge = new byte[8];
                    using (var random = RandomNumberGenerator.Create())
                    {
                        random.GetBytes(challenge);
                    }
                    var probe = new SmbSignInProbe(host, share, pc, user, password, challenge, DateTime.UtcNow.ToFileTimeUtc(), Guid.NewGuid());
                    socket = new StreamSocket();
                    socket.Control.NoDelay = true;
                    await socket.ConnectAsync(new HostName(host), SmbPort).AsTask(cancel.Token);
                    var writer = new DataWriter(socket.OutputStream);
                    var reader = new DataReader(socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };

                    // Each step sends one request and hands the response to the probe; the steps
                    // must run in this order on the same connection.
                    if (!probe.ReadNegotiate(await ExchangeAsync(writer, reader, probe.Negotiate(), cancel.Token)))
                    {
                        detail.Add("smb negotiate 0x" + probe.NegotiateStatus.ToString("X8", CultureInfo.InvariantCulture) + " dialect 0x" + probe.Dialect.ToString("X4", CultureInfo.InvariantCulture));
                        // A failed negotiate means the check could not run, so null is returned
                        // and the caller goes on without a verdict.
                        return null;
                    }
                    if (!probe.ReadSessionSetupChallenge(await ExchangeAsync(writer, reader, probe.SessionSetupNegotiate(), cancel.Token)))
                    {
                        detail.Add("smb challenge 0x" + probe.SessionStatus.ToString("X8", CultureInfo.InvariantCulture));
                        // A failed challenge step returns the probe's result code, except for one
                        // specific session status, which is treated as the check not running.
                        return probe.SessionStatus != 0xC000006Du ? probe.ResultHResult() : null;
                    }
                    // The tree connect is sent only after the session setup was accepted, so a
                    // wrong password never reaches the share check.
                    if (probe.ReadSessionSetupResult(await ExchangeAsync(writer, reader, probe.SessionSetupAuthenticate(), cancel.Token)))
                    {
                        probe.ReadTreeConnect(await ExchangeAsync(writer, reader, probe.TreeConnect(), cancel.Token));
                    }
                    detail.Add("smb dialect 0x" + probe.Dialect.ToString("X4", CultureInfo.InvariantCulture) +
                        " session 0x" + probe.SessionStatus.ToString("X8", CultureInfo.InvariantCulture) +
                        (probe.SignedInAsGuest ? " guest" : string.Empty) +
                        " tree 0x" + probe.TreeStatus.ToString("X8", CultureInfo.InvariantCulture));
                    // The probe folds the session and tree results into one code; the callers
                    // treat 0 as the password and share being accepted.
                    return probe.ResultHResult();
                }
                catch (Exception exception)
                {
                    // Any exception, including the token's timeout cancelling a step, means no
                    // verdict: the note is logged and null returned.
                    detail.Add("smb check not run (" + exception.GetType().Name + " 0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture) + ")");
                    return null;
                }
                finally
                {
                    if (socket != null)
                    {
                        try
                        {
                            socket.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>Sends one SMB request and reads the one framed response.</summary>
        private static async Task<byte[]> ExchangeAsync(DataWriter writer, DataReader reader, byte[] request, CancellationToken ct)
        {
            writer.WriteBytes(request);
            await writer.StoreAsync().AsTask(ct);
            // Every response starts with a four-byte header that the probe turns into the frame
            // length.
            var length = SmbSignInProbe.FrameLength(await ReadExactlyAsync(reader, 4, ct));
            // A length outside 1 to 1048576 bytes ends the check with an exception, which
            // SmbCheckAsync turns into no verdict.
            if (length <= 0 || length > 1048576)
            {
                throw new InvalidOperationException("bad SMB frame length " + length.ToString());
            }
            return await ReadExactlyAsync(reader, length, ct);
        }

        private static async Task<byte[]> ReadExactlyAsync(DataReader reader, int count, CancellationToken ct)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                // A load is requested only when the buffer is empty; a load returning 0 bytes
                // means the stream ended before the frame was complete.
                if (reader.UnconsumedBufferLength == 0 && await reader.LoadAsync((uint)(count - read)).AsTask(ct) == 0)
                {
                    throw new InvalidOperationException("the PC closed the connection");
                }
                // Partial reads are allowed, so a frame arriving in several pieces is copied in
                // one chunk at a time until the count is reached.
                var chunk = (int)Math.Min(reader.UnconsumedBufferLength, (uint)(count - read));
                var part = new byte[chunk];
                reader.ReadBytes(part);
                Array.Copy(part, 0, buffer, read, chunk);
                read += chunk;
            }
            return buffer;
        }

        private static void SavePassword(DeviceShareCode code)
        {
            try
            {
                var vault = new PasswordVault();
                // Every stored password for this kind is removed first, so each kind keeps at most
                // one entry, for the most recent PC.
                foreach (var credential in SafeFind(vault, code.Kind))
                {
                    vault.Remove(credential);
                }
                // The user name is "kind|PC" with the PC upper-cased, e.g. kind "x" and PC
                // "lab-pc" give "x|LAB-PC"; any vault failure is swallowed and the password is
                // just not stored.
                vault.Add(new PasswordCredential(VaultResource, code.Kind + "|" + code.Pc.ToUpperInvariant(), code.Password));
            }
            catch
            {
            }
        }

        private static string LoadPassword(string kind, string pc)
        {
            try
            {
                foreach (var credential in SafeFind(new PasswordVault(), kind))
                {
                    // The match ignores case and treats a null PC as empty, so it pairs with the
                    // upper-cased name SavePassword wrote.
                    if (string.Equals(credential.UserName, kind + "|" + (pc ?? string.Empty).ToUpperInvariant(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The password is fetched into the credential only here, after the right
                        // entry has been found.
                        credential.RetrievePassword();
                        return credential.Password;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static IEnumerable<PasswordCredential> SafeFind(PasswordVault vault, string kind)
        {
            try
            {
                // The list is materialised, so SavePassword can remove entries while enumerating
                // it; any vault exception gives an empty list.
                return vault.FindAllByResource(VaultResource)
                    .Where(c => c.UserName.StartsWith(kind + "|", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch
            {
                return Enumerable.Empty<PasswordCredential>();
            }
        }

        private static void SaveFacts(DeviceShareCode code)
        {
            try
            {
                ApplicationData.Current.LocalSettings.Values[FactsSettingPrefix + code.Kind] =
                    code.Pc + "|" + string.Join(",", code.Addresses) + "|" + code.Share + "|" + code.Account;
            }
            catch
            {
            }
        }

        private static string[] LoadFacts(string kind)
        {
            try
            {
                if (ApplicationData.Current.LocalSettings.Values.TryGetValue(FactsSettingPrefix + kind, out var value) && value != null)
                {
                    var facts = value.ToString().Split('|');
                    // Anything other than exactly four fields is ignored, so a value containing an
                    // extra "|" yields no facts at all.
                    return facts.Length == 4 ? facts : null;
                }
            }
            catch
            {
            }
            return null;
        }

        private static void Log(string name, string kind, List<string> detail)
        {
            try
            {
                // The detail notes are joined with "; ", as in Done, and sent with the kind under
                // one event name per entry point.
                App.LogTelemetry(name, null, new Dictionary<string, string> { { "kind", kind ?? string.Empty }, { "detail", string.Join("; ", detail) } }, null);
            }
            catch
            {
                // A logging failure must not turn a working connector into a crash.
            }
        }

        /// <summary>Observes an abandoned task's exception so it is never left unobserved.</summary>
        private static void Observe(Task task)
        {
            // Registers a continuation only for faults; reading the exception marks it observed
            // without doing anything else with it.
            if (task == null) return;
            task.ContinueWith(t => { var ignore = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
