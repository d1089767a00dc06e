using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Hosting
{
    /// <summary>
    /// The bridge between the app and the elevated agent for setting up automatic sign-in: the
    /// request and response documents, the checks on the downloaded setup scripts and their
    /// signature, the setup's command line and the reading of its result. Pure, no I/O.
    /// </summary>
    public static class AutoSignInSetupAgentChannel
    {
        public const string Capability = "auto-signin-setup";

        /// <summary>The two channel files the app and the agent exchange.</summary>
        public const string RequestFileName = "auto-signin-setup-request.json";
        public const string ResponseFileName = "auto-signin-setup-response.json";

        /// <summary>The folder, relative to Program Files, where the setup writes its result for the agent.</summary>
        public const string ToolsResultsRelativeToProgramFiles = @"DradeZa\AutoSignIn\results";

        public const string SetupFolderName = "auto-signin-setup";

        /// <summary>The setup script the agent downloads and verifies.</summary>
        public const string ScriptFileName = "Enable-AutoSignIn.ps1";

        /// <summary>The double-click launcher that runs the setup script beside it.</summary>
        public const string LauncherFileName = "ENABLE-AutoSignIn.cmd";

        /// <summary>The integrity manifest the feed publishes beside the two scripts: one
        /// `{"files":[{"name","bytes","sha256"}]}` document listing both. When present the
        /// downloads are verified against it and the Content-MD5s are ignored.</summary>
        public const string ManifestFileName = "auto-signin-scripts.json";

        /// <summary>The setup folder relative to the box's system drive.</summary>
        public const string SetupFolderRelativeToSystemDrive = @"fensaria\setup";

        /// <summary>The support-script folder, a sibling of the update feed's folder.</summary>
        public const string AgentSupportFolderName = "support";

        /// <summary>The default feed folder of the support scripts.</summary>
        public const string DefaultSupportFolderUrl = "https://updates.example/lorvidex/pilot/latest/support/";

        /// <summary>Response outcome vocabulary — fixed strings the app reports verbatim.</summary>
        public const string OutcomeFetching = "fetching";
        public const string OutcomePromptShown = "prompt-shown";
        public const string OutcomeStarted = "started";
        public const string OutcomeFinished = "finished";
        public const string OutcomeCancelled = "cancelled";
        public const string OutcomeFailed = "failed";
        public const string OutcomeStale = "stale";
        public const string OutcomeUnreadable = "unreadable";
        public const string OutcomeScriptsMissing = "scripts-missing";
        public const string OutcomeAgentElevated = "agent-elevated";

        /// <summary>Another setup run is already starting (the shooter clicked twice) — politely
        /// declined.</summary>
        public const string OutcomeBusy = "busy";

        /// <summary>The size bounds a downloaded launcher and script must fall within.</summary>
        public const int MinLauncherBytes = 200;
        public const int MaxLauncherBytes = 16384;
        public const int MinScriptBytes = 20480;
        public const int MaxScriptBytes = 2097152;

        public const string SignatureBlockStart = "# SIG # Begin signature block";

        /// <summary>How old a request may be, by its own time or the file's, before it is
        /// refused as stale.</summary>
        public static readonly TimeSpan MaxRequestAge = TimeSpan.FromMinutes(2);

        private static readonly Regex RequestIdPattern = new Regex(@"\A[A-Za-z0-9-]{1,64}\z", RegexOptions.CultureInvariant);

        // An account part is interpolated into the argument line between quotes and into a prompt
        // label, so characters that could rejoin the command line are refused.
        private static readonly Regex SafeAccountPart = new Regex(@"^[^""%\r\n\t`$;|&<>^]{1,256}\z", RegexOptions.CultureInvariant);

        private static readonly Regex Sha256HexPattern = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        /// <summary>The thumbprints of the certificates whose signature on the setup script the
        /// agent accepts.</summary>
        public static readonly IReadOnlyList<string> TrustedScriptSignerThumbprints = new[]
        {
            "DCF4ECCAE6D47ECCB38FBCB60F44B95854C9C97D",
        };

        // WinVerifyTrust's results for the script's signature.
        public const int WinVerifyTrustOk = 0;
        public const int TrustENoSignature = unchecked((int)0x800B0100);
        public const int TrustEBadDigest = unchecked((int)0x80096010);

        /// <summary>The SHA-256s, over the text with LF endings, of the launchers the agent accepts.</summary>
        public static readonly IReadOnlyList<string> TrustedLauncherSha256s = new[]
        {
            "04c151c18d1ae3f8ac5f2bd5c83c2a06b601ca1017ab24f5fffab9cd9e0e4ade",
        };

        private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
        private const int ChangeRights = 0x500D0116; // FILE_ADD_FILE|FILE_ADD_SUBDIRECTORY|FILE_WRITE_EA|FILE_WRITE_ATTRIBUTES|DELETE|WRITE_DAC|WRITE_OWNER|GENERIC_ALL|GENERIC_WRITE

        /// <summary>The request the app writes after its nonce checks: what it asks to be set up with.</summary>
        public static string BuildRequest(string requestId, DateTimeOffset createdAtUtc)
        {
            var o = new JObject
            {
                ["RequestId"] = requestId ?? string.Empty,
                ["CreatedAtUtc"] = createdAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            };
            return o.ToString(Formatting.Indented);
        }

        /// <summary>The response the agent writes back: an outcome, a short detail line, and — once the
        /// scripts are on the box — the folder they live in.</summary>
        public static string BuildResponse(string requestId, string outcome, string detail, DateTimeOffset atUtc, string scriptsFolder = null)
        {
            var o = new JObject
            {
                ["RequestId"] = requestId ?? string.Empty,
                ["Outcome"] = outcome ?? string.Empty,
                ["Detail"] = detail ?? string.Empty,
                ["AtUtc"] = atUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            };
            if (!string.IsNullOrWhiteSpace(scriptsFolder)) o["ScriptsFolder"] = scriptsFolder;
            return o.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Whether one announced setup request should be run: its id must be one the app writes and
        /// its time recent, checked against the file's own timestamp as well.
        /// </summary>
        public static AutoSignInSetupDecision Decide(string requestJson, DateTimeOffset fileWrittenUtc, DateTimeOffset nowUtc)
        {
            var o = TryParse(requestJson);
            if (o == null) return new AutoSignInSetupDecision(false, string.Empty, OutcomeUnreadable, "the request file could not be read");
            var id = StringOrNull(o, "RequestId") ?? string.Empty;
            if (!RequestIdPattern.IsMatch(id)) return new AutoSignInSetupDecision(false, string.Empty, OutcomeUnreadable, "the request id is not one the app writes");
            if (!DateTimeOffset.TryParse(StringOrNull(o, "CreatedAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var createdAt)) return new AutoSignInSetupDecision(false, id, OutcomeUnreadable, "the request has no time");

            var earlier = createdAt < fileWrittenUtc ? createdAt : fileWrittenUtc;
            var later = createdAt > fileWrittenUtc ? createdAt : fileWrittenUtc;
            if (nowUtc - earlier > MaxRequestAge || later - nowUtc > TimeSpan.FromMinutes(1)) return new AutoSignInSetupDecision(false, id, OutcomeStale, "the request is from " + createdAt.ToString("O", CultureInfo.InvariantCulture) + "; Set up automatic sign-in must be pressed again");
            return new AutoSignInSetupDecision(true, id, OutcomeStarted, string.Empty);
        }

        /// <summary>The app's reading of the agent's answer: the named request's response, or null
        /// when none is waiting.</summary>
        public static AutoSignInSetupAgentResponse? ParseResponse(string? json, string requestId)
        {
            var o = TryParse(json);
            if (o == null || !string.Equals(StringOrNull(o, "RequestId"), requestId, StringComparison.Ordinal)) return null;
            return new AutoSignInSetupAgentResponse(StringOrNull(o, "Outcome") ?? string.Empty, StringOrNull(o, "Detail") ?? string.Empty, StringOrNull(o, "ScriptsFolder"));
        }

        /// <summary>Whether an agent-status document says this agent can set automatic sign-in up.</summary>
        public static bool AgentAdvertises(string? agentStatusJson)
        {
            var o = TryParse(agentStatusJson);
            var caps = o?["Capabilities"] as JArray;
            if (caps == null) return false;
            foreach (var t in caps)
                if (t.Type == JTokenType.String && string.Equals((string)t!, Capability, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The result file's name for one request.</summary>
        public static string ResultFileName(string? requestId) => "result-" + (requestId ?? string.Empty) + ".json";

        /// <summary>Whether the text is a request id the app writes.</summary>
        public static bool IsRequestId(string? requestId) => requestId != null && RequestIdPattern.IsMatch(requestId);

        /// <summary>The full path of the result the setup writes for one request.</summary>
        public static string ToolsResultPath(string programFilesFolder, string requestId)
        {
            if (string.IsNullOrWhiteSpace(programFilesFolder) || !IsRequestId(requestId)) throw new ArgumentException("A Program Files folder and a request id the app writes are needed.");
            return Path.Combine(programFilesFolder, ToolsResultsRelativeToProgramFiles, ResultFileName(requestId));
        }

        /// <summary>Whether a downloaded setup script takes -RequestId.</summary>
        public static bool ScriptTakesRequestId(byte[]? scriptBytes)
        {
            var text = scriptBytes == null ? null : TextOrNull(scriptBytes);
            return text != null && text.IndexOf("[string]$RequestId", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The domain part of the account login the setup acts on: whatever Windows resolved for the
        /// shooter (USERDOMAIN), or the machine name when there is no domain.
        /// </summary>
        public static string AccountDomain(string? userDomain, string? machineName)
        {
            var domain = (userDomain ?? string.Empty).Trim();
            // An empty or WORKGROUP domain means a local account, headed by the machine name.
            if (domain.Length == 0 || string.Equals(domain, "WORKGROUP", StringComparison.OrdinalIgnoreCase)) return (machineName ?? string.Empty).Trim();
            return domain;
        }

        /// <summary>
        /// What the setup is started with: the script path, the account shown on every prompt and
        /// the request id for the setup's result. The account parts are quoted and checked against
        /// characters that could break out of the command line.
        /// </summary>
        public static string BuildScriptArguments(string scriptPath, string? userDomain, string? userName, string? requestId)
        {
            if (string.IsNullOrWhiteSpace(scriptPath) || scriptPath.IndexOf('"') >= 0) throw new ArgumentException("The script path must be a plain path.", nameof(scriptPath));
            if (!IsRequestId(requestId)) throw new ArgumentException("The request id is not one the app writes.", nameof(requestId));
            if (!SafeAccountPart.IsMatch(userName ?? string.Empty) || !SafeAccountPart.IsMatch(userDomain ?? string.Empty)) throw new ArgumentException("The account name holds a character the setup refuses.", nameof(userName));
            var sb = new StringBuilder();
            sb.Append("-NoProfile -ExecutionPolicy Bypass -File \"").Append(scriptPath).Append('"');
            sb.Append(" -Elevated");
            sb.Append(" -UserName \"").Append(userName).Append('\"');
            sb.Append(" -UserDomain \"").Append(userDomain).Append('\"');
            sb.Append(" -RequestId ").Append(requestId);
            return sb.ToString();
        }

        /// <summary>
        /// Where the agent downloads the setup scripts from: the explicitly configured source first,
        /// otherwise the support folder beside the update feed's folder, whether the feed is an
        /// http(s) URL, a UNC path or a local folder.
        /// </summary>
        public static string? ResolveSupportSource(string? updateFeedUrl, string? supportScriptsUrl)
        {
            var explicitSource = (supportScriptsUrl ?? string.Empty).Trim();
            if (explicitSource.Length > 0) return IsHttp(explicitSource) ? WithTrailingSlash(explicitSource) : explicitSource;

            var feed = (updateFeedUrl ?? string.Empty).Trim();
            if (feed.Length == 0) return null;
            if (IsHttp(feed))
            {
                try
                {
                    // The support folder is a sibling of the feed's folder.
                    return new Uri(new Uri(feed), "../support/").ToString();
                }
                catch { return null; }
            }

            // Local and UNC feed locations: let .NET split the path rather than doing string
            // arithmetic on it.
            var folder = feed.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(feed)
                : feed.TrimEnd('\\', '/');
            var appFolder = string.IsNullOrEmpty(folder) ? null : Path.GetDirectoryName(folder);
            return string.IsNullOrEmpty(appFolder) ? null : Path.Combine(appFolder, AgentSupportFolderName);
        }

        /// <summary>Whether a configured or feed-derived script source is an acceptable HTTPS source.</summary>
        public static bool IsAcceptableHttpSource(string? source) =>
            source != null && source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        public static bool IsHttp(string? value) =>
            value != null && (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        private static string WithTrailingSlash(string url)
            => url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";

        /// <summary>
        /// Whether the downloaded scripts are plausibly the real files, by manifest when the feed has
        /// one, otherwise by the Content-MD5 headers. The reason says how they were verified, or why not.
        /// </summary>
        public static ScriptDownloadCheck VerifyDownloadedScripts(
            byte[]? launcherBytes,
            byte[]? scriptBytes,
            string? manifestJson,
            byte[]? launcherContentMd5,
            byte[]? scriptContentMd5)
        {
            var shapeProblem = CheckScriptShapes(launcherBytes, scriptBytes);
            if (shapeProblem != null) return ScriptDownloadCheck.Refused(shapeProblem);

            var launcherHash = Sha256Hex(launcherBytes!);
            var scriptHash = Sha256Hex(scriptBytes!);

            if (!string.IsNullOrWhiteSpace(manifestJson))
            {
                var problem = CheckAgainstManifest(manifestJson!, LauncherFileName, launcherBytes!.Length, launcherHash)
                              ?? CheckAgainstManifest(manifestJson!, ScriptFileName, scriptBytes!.Length, scriptHash);
                return problem == null
                    ? ScriptDownloadCheck.Verified("manifest", launcherHash, scriptHash)
                    : ScriptDownloadCheck.Refused(problem);
            }

            if (launcherContentMd5 == null || scriptContentMd5 == null)
                return ScriptDownloadCheck.Refused("the feed published no manifest and no Content-MD5 for the files, so the download cannot be verified");
            if (!Md5Matches(launcherBytes!, launcherContentMd5))
                return ScriptDownloadCheck.Refused("ENABLE-AutoSignIn.cmd does not match the Content-MD5 the feed sent (incomplete or altered download)");
            if (!Md5Matches(scriptBytes!, scriptContentMd5))
                return ScriptDownloadCheck.Refused("Enable-AutoSignIn.ps1 does not match the Content-MD5 the feed sent (incomplete or altered download)");
            return ScriptDownloadCheck.Verified("content-md5", launcherHash, scriptHash);
        }

        /// <summary>The SHA256 of the launcher's bytes with LF line endings; a "\r" is removed only
        /// as part of a CRLF pair.</summary>
        public static string LauncherSha256(byte[]? launcherBytes)
        {
            if (launcherBytes == null) return string.Empty;
            var kept = new List<byte>(launcherBytes.Length);
            for (var i = 0; i < launcherBytes.Length; i++)
            {
                if (launcherBytes[i] == (byte)'\r' && i + 1 < launcherBytes.Length && launcherBytes[i + 1] == (byte)'\n') continue;
                kept.Add(launcherBytes[i]);
            }
            return Sha256Hex(kept.ToArray());
        }

        /// <summary>Whether those bytes are a vetted launcher (the line-ending-normalised hash is on the trusted list).</summary>
        public static bool IsTrustedLauncher(byte[]? launcherBytes)
        {
            var sha = LauncherSha256(launcherBytes);
            foreach (var trusted in TrustedLauncherSha256s)
                if (string.Equals(trusted, sha, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The folders of a support folder's path chain worth a link check: the folder itself plus
        /// each ancestor up to — excluding — the profile folder when it lies under one, otherwise
        /// at most three folders.
        /// </summary>
        public static IReadOnlyList<string> FoldersToCheckForLinks(string? supportFolder, string? profileFolder)
        {
            var result = new List<string>();
            var start = (supportFolder ?? string.Empty).TrimEnd('\\', '/');
            if (start.Length == 0) return result;
            var boundary = (profileFolder ?? string.Empty).TrimEnd('\\', '/');
            var underProfile = boundary.Length > 0 && start.StartsWith(boundary + "\\", StringComparison.OrdinalIgnoreCase);
            for (var current = start; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if (underProfile ? string.Equals(current, boundary, StringComparison.OrdinalIgnoreCase) : result.Count == 3) break;
                result.Add(current);
            }
            return result;
        }

        /// <summary>
        /// Whether the setup's result was written for exactly the expected account.
        /// </summary>
        public static bool ResultIsAccounts(AutoSignInSetupResult? result, string? userDomain, string? machineName, string? userName)
        {
            if (result == null || string.IsNullOrWhiteSpace(userName)) return false;
            var expected = AccountDomain(userDomain, machineName) + "\\" + userName!.Trim();
            return string.Equals((result.Account ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasSignatureBlock(byte[]? scriptBytes)
        {
            var text = scriptBytes == null ? null : TextOrNull(scriptBytes);
            // Only at a line start.
            return text != null && text.IndexOf("\n# SIG # Begin signature block", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Decides a downloaded setup script's signature from the facts WinVerifyTrust reported — the
        /// testable half of the check (the Win32 plumbing lives in the agent). Only a script that
        /// verifies and is signed by a trusted certificate is accepted.
        /// </summary>
        public static ScriptSignatureCheck JudgeScriptSignature(int winVerifyTrustResult, string? signerThumbprint, string? signerSubject, bool signatureBlockInText)
        {
            var hex = "0x" + winVerifyTrustResult.ToString("X8", CultureInfo.InvariantCulture);
            if (winVerifyTrustResult == TrustENoSignature && !signatureBlockInText)
                return ScriptSignatureCheck.Refused("Enable-AutoSignIn.ps1 is not signed; this agent runs only a copy signed with DradeZa's certificate");
            if (winVerifyTrustResult == TrustEBadDigest)
                return ScriptSignatureCheck.Refused("Enable-AutoSignIn.ps1 was changed after it was signed (Windows: the signature does not match the file, " + hex + ")");
            if (winVerifyTrustResult != WinVerifyTrustOk)
                return ScriptSignatureCheck.Refused("Enable-AutoSignIn.ps1's signature did not verify (Windows answered " + hex + ")");
            var thumbprint = (signerThumbprint ?? string.Empty).Trim();
            foreach (var trusted in TrustedScriptSignerThumbprints)
                if (string.Equals(trusted, thumbprint, StringComparison.OrdinalIgnoreCase))
                    return ScriptSignatureCheck.Signed(thumbprint);
            return ScriptSignatureCheck.Refused("Enable-AutoSignIn.ps1 is signed by " + (string.IsNullOrWhiteSpace(signerSubject) ? "an unknown signer" : signerSubject) + " (" + (thumbprint.Length == 0 ? "no thumbprint" : thumbprint) + "), not DradeZa's signing certificate");
        }

        /// <summary>
        /// The integrity manifest the feed publishes beside the two scripts.
        /// </summary>
        public static string BuildManifest(IEnumerable<KeyValuePair<string, byte[]>> files, DateTimeOffset publishedAtUtc)
        {
            var arr = new JArray();
            foreach (var f in files)
                arr.Add(new JObject { ["name"] = f.Key, ["bytes"] = f.Value.Length, ["sha256"] = Sha256Hex(f.Value) });
            return new JObject { ["schemaVersion"] = 1, ["publishedAtUtc"] = publishedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), ["files"] = arr }.ToString(Formatting.Indented);
        }

        /// <summary>
        /// First reason a downloaded (launcher, script) pair is not the real files, or null if it looks
        /// genuine: right size range and the texts each file must contain.
        /// </summary>
        public static string? CheckScriptShapes(byte[]? launcherBytes, byte[]? scriptBytes)
            => CheckLauncherShape(launcherBytes) ?? CheckScriptShape(scriptBytes);

        private static string? CheckAgainstManifest(string manifestJson, string name, int length, string sha256)
        {
            var o = TryParse(manifestJson);
            var files = o?["files"] as JArray;
            if (files == null) return "the feed's manifest could not be read";
            foreach (var token in files)
            {
                var entry = token as JObject;
                if (entry == null || !string.Equals(StringOrNull(entry, "name"), name, StringComparison.OrdinalIgnoreCase)) continue;
                var expectedHash = (StringOrNull(entry, "sha256") ?? string.Empty).Trim();
                var lengthToken = entry["bytes"];
                if (lengthToken != null && lengthToken.Type != JTokenType.Null && lengthToken.Type != JTokenType.Integer) return "the feed's manifest has no usable length for " + name;
                var expectedBytes = IntegerOrNull(entry, "bytes");
                if (!Sha256HexPattern.IsMatch(expectedHash)) return "the feed's manifest has no sha256 for " + name;
                if (expectedBytes.HasValue && expectedBytes.Value != length) return name + " is " + length.ToString(CultureInfo.InvariantCulture) + " bytes, the feed's manifest says " + expectedBytes.Value.ToString(CultureInfo.InvariantCulture);
                if (!string.Equals(expectedHash, sha256, StringComparison.OrdinalIgnoreCase)) return name + " does not match the sha256 in the feed's manifest";
                return null;
            }
            return "the feed's manifest does not list " + name;
        }

        private static string? CheckLauncherShape(byte[]? bytes)
        {
            if (bytes == null || bytes.Length < MinLauncherBytes || bytes.Length > MaxLauncherBytes)
                return "ENABLE-AutoSignIn.cmd is " + (bytes == null ? 0 : bytes.Length).ToString(CultureInfo.InvariantCulture) + " bytes (expected " + MinLauncherBytes + " to " + MaxLauncherBytes + ")";
            var text = TextOrNull(bytes);
            if (text == null) return "ENABLE-AutoSignIn.cmd is not a text file";
            if (!text.TrimStart().StartsWith("@echo off", StringComparison.OrdinalIgnoreCase)) return "ENABLE-AutoSignIn.cmd does not start with @echo off";
            if (text.IndexOf("%~dp0Enable-AutoSignIn.ps1", StringComparison.OrdinalIgnoreCase) < 0 || text.IndexOf(@"\WindowsPowerShell\v1.0\powershell.exe", StringComparison.OrdinalIgnoreCase) < 0)
                return "ENABLE-AutoSignIn.cmd does not run Enable-AutoSignIn.ps1 beside it with Windows PowerShell";
            return null;
        }

        private static string? CheckScriptShape(byte[]? bytes)
        {
            if (bytes == null || bytes.Length < MinScriptBytes || bytes.Length > MaxScriptBytes)
                return "Enable-AutoSignIn.ps1 is " + (bytes == null ? 0 : bytes.Length).ToString(CultureInfo.InvariantCulture) + " bytes (expected " + MinScriptBytes + " to " + MaxScriptBytes + ")";
            var text = TextOrNull(bytes);
            if (text == null) return "Enable-AutoSignIn.ps1 is not a text file";
            if (!text.TrimStart().StartsWith("# Enable-AutoSignIn.ps1", StringComparison.Ordinal)) return "Enable-AutoSignIn.ps1 does not start with its own header line";
            if (text.IndexOf("param(", StringComparison.Ordinal) < 0 || text.IndexOf("$ResultPath", StringComparison.Ordinal) < 0 || text.IndexOf("$Elevated", StringComparison.Ordinal) < 0)
                return "Enable-AutoSignIn.ps1 does not take the parameters the agent passes (-Elevated, -ResultPath)";
            return null;
        }

        /// <summary>The bytes as strict UTF-8 text, leading whitespace trimmed, or null when they cannot be one.</summary>
        private static string? TextOrNull(byte[] bytes)
        {
            // The two scripts are text; a NUL byte or a markup document means the wrong body came
            // down (an HTML error page is UTF-8 and might otherwise sail through), so neither is text.
            foreach (var b in bytes) if (b == 0) return null;
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { return null; }
            var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            return trimmed.StartsWith("<", StringComparison.Ordinal) ? null : trimmed;
        }

        private static bool Md5Matches(byte[] bytes, byte[] expected)
        {
            if (expected == null || expected.Length != 16) return false;
            using (var md5 = MD5.Create())
            {
                var actual = md5.ComputeHash(bytes);
                for (var i = 0; i < 16; i++) if (actual[i] != expected[i]) return false;
                return true;
            }
        }

        public static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 hasher = SHA256.Create())
            {
                var hash = hasher.ComputeHash(bytes ?? Array.Empty<byte>());
                var hex = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>
        /// The setup's own result record as the agent reads it, plus where each failed step ended.
        /// Null when the document carries no failure count.
        /// </summary>
        public static AutoSignInSetupResult? ParseResult(string? json)
        {
            var o = TryParse(json);
            if (o == null || !IntegerOrNull(o, "Failures").HasValue) return null;
            var result = new AutoSignInSetupResult
            {
                Account = StringOrNull(o, "Account") ?? string.Empty,
                Failures = (int)IntegerOrNull(o, "Failures")!.Value,
                Warnings = (int)(IntegerOrNull(o, "Warnings") ?? 0),
                DryRun = BoolOrNull(o, "DryRun") ?? false,
                AutoSignIn = BoolOrNull(o, "AutoSignIn") ?? false,
                LockAtSignIn = BoolOrNull(o, "LockAtSignIn") ?? false,
                Guard = BoolOrNull(o, "Guard") ?? false,
            };
            if (DateTimeOffset.TryParse(StringOrNull(o, "GeneratedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var generated)) result.GeneratedAt = generated;
            var failedSteps = new List<string>();
            var steps = o["Steps"] as JArray;
            if (steps != null)
                foreach (var token in steps)
                {
                    var step = token as JObject;
                    if (step == null || !string.Equals(StringOrNull(step, "Status"), OutcomeFailed, StringComparison.OrdinalIgnoreCase)) continue;
                    var name = StringOrNull(step, "Step") ?? "step";
                    var detail = StringOrNull(step, "Detail");
                    failedSteps.Add(string.IsNullOrWhiteSpace(detail) ? name : name + ": " + detail);
                }
            result.FailedSteps = failedSteps;
            return result;
        }

        /// <summary>One plain line the app shows under the setup button.</summary>
        public static string DescribeResult(AutoSignInSetupResult? result)
        {
            if (result == null) return "The setup window closed without a result; press Refresh agent in a minute to see where it stands.";
            if (result.Failures == 0 && result.AutoSignIn)
                return "Done: after any restart Windows signs in as " + result.Account + ", DradeZa starts and the screen locks." + (result.Warnings > 0 ? " Read the WARN lines in the setup window." : string.Empty) + " The setup window offers a test restart for 60 s, then press Enter to close it.";
            var why = result.FailedSteps.Count == 0 ? "see the setup window" : string.Join("; ", result.FailedSteps);
            return "Not done: " + why + ". Fix that and press Set up automatic sign-in again.";
        }

        /// <summary>Whether a SID names an account only administrators can be (BUILTIN\Administrators,
        /// SYSTEM, TrustedInstaller).</summary>
        private static bool IsAdministrativeSid(string? sid) => sid == "S-1-5-32-544" || sid == "S-1-5-18" || sid == TrustedInstallerSid;

        /// <summary>
        /// Whether a copy of the setup can only be changed by administrators: an administrative
        /// owner, inheritance cut, and no allow entry granting change rights to anyone else.
        /// </summary>
        public static bool IsAdminOnlyCopy(string? ownerSid, bool inheritanceCut, IEnumerable<FileAccessEntry?>? entries)
        {
            if (!IsAdministrativeSid(ownerSid ?? string.Empty) || !inheritanceCut || entries == null) return false;
            foreach (var entry in entries)
            {
                if (entry == null) return false;
                if (entry.Allow && (entry.Rights & ChangeRights) != 0 && !IsAdministrativeSid(entry.Sid ?? string.Empty)) return false;
            }
            return true;
        }

        private static string? StringOrNull(JObject? o, string name)
        {
            var token = o?[name];
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        private static long? IntegerOrNull(JObject? o, string name)
        {
            var token = o?[name];
            return token != null && token.Type == JTokenType.Integer ? (long?)token : null;
        }

        private static bool? BoolOrNull(JObject? o, string name)
        {
            var token = o?[name];
            return token != null && token.Type == JTokenType.Boolean ? (bool?)token : null;
        }

        private static JObject? TryParse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json!.Trim().TrimStart('\uFEFF'))))
                {
                    reader.DateParseHandling = DateParseHandling.None; // every field is matched by type anyway; keep timestamps as the strings the agent sends
                    return JToken.Load(reader) as JObject;
                }
            }
            catch { return null; }
        }
    }

    public sealed class AutoSignInSetupDecision
    {
        public AutoSignInSetupDecision(bool start, string requestId, string outcome, string detail) { Start = start; RequestId = requestId; Outcome = outcome; Detail = detail; }
        public bool Start { get; }
        public string RequestId { get; }
        public string Outcome { get; }
        public string Detail { get; }
    }

    /// <summary>What the agent reported back for one request.</summary>
    public sealed class AutoSignInSetupAgentResponse
    {
        public AutoSignInSetupAgentResponse(string outcome, string detail, string? scriptsFolder = null) { Outcome = outcome; Detail = detail; ScriptsFolder = string.IsNullOrWhiteSpace(scriptsFolder) ? null : scriptsFolder; }
        public string Outcome { get; }
        public string Detail { get; }
        /// <summary>The setup-scripts folder on the box. Null for outcomes that carry no folder.</summary>
        public string? ScriptsFolder { get; }
    }

    /// <summary>The verdict on a downloaded pair of setup scripts.</summary>
    public sealed class ScriptDownloadCheck
    {
        private ScriptDownloadCheck() { }
        public bool Ok { get; private set; }
        public string? Reason { get; private set; }
        public string? LauncherSha256 { get; private set; }
        public string? ScriptSha256 { get; private set; }
        internal static ScriptDownloadCheck Verified(string how, string launcherSha256, string scriptSha256) => new ScriptDownloadCheck { Ok = true, Reason = how, LauncherSha256 = launcherSha256, ScriptSha256 = scriptSha256 };
        internal static ScriptDownloadCheck Refused(string reason) => new ScriptDownloadCheck { Ok = false, Reason = reason };
    }
}
