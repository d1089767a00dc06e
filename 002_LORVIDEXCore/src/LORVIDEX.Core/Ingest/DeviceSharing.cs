using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Ingest
{
	/// <summary>
	/// Pure helpers for sharing device project folders directly from the inbox folder.
	///
	/// DradeZa's real work is done by the bundled PowerShell script Share-Inbox.ps1 (so site IT
	/// can read and review exactly what runs). The .cmd "Set up sharing" launcher needs Windows
	/// administrator approval to share folders, so this class builds and understands:
	/// - the exact .cmd text (plain ASCII CRLF, like the device-software launcher)
	/// - the handover file for the setup script (mode, password, device account)
	/// - the result.json that Devices shows on each device card
	/// - the share path of each device folder and the one-line device-computer setup text
	///
	/// Nothing here touches the network, a service, or Windows sharing; all of that stays in the
	/// PowerShell script and the operator's review.
	/// </summary>
	public static class DeviceSharing
	{
		/// <summary>Folder under the inbox that holds the sharing scripts, launcher, handover and results.</summary>
		public const string SetupFolderName = "share-setup";
		/// <summary>The runnable script text DradeZa writes beside the launcher.</summary>
		public const string ScriptFileName = "Share-Inbox.ps1";
		public const string LauncherFileName = "Set-Up-Sharing.cmd";
		/// <summary>The handover file: the mode, the password and the device account.</summary>
		public const string HandoverFileName = "handover.txt";
		/// <summary>The script's machine-readable result for each device card.</summary>
		public const string ResultFileName = "result.json";
		/// <summary>The file the script writes the sign-in password to.</summary>
		public const string SecretFileName = "secret.txt";
		/// <summary>Prefix of the test file the one-line setup writes to the share from a device computer.</summary>
		public const string HandshakePrefix = "ia-setup-check-";
		public const string HandshakeExtension = ".txt";
		public const string VaultResource = "DradeZa device share sign-in";

		/// <summary>Handover modes written by DradeZa.</summary>
		public const string HandoverKindNew = "new";
		public const string HandoverKindKnown = "known";
		/// <summary>Longest SMB share name the app will offer (Windows allows 80).</summary>
		public const int MaxShareNameLength = 80;

		private const string ScriptResource = "LORVIDEX.Core.Ingest.Share-Inbox.ps1";
		private const string Crlf = "\r\n";

		/// <summary>The embedded, runnable script body with CRLF line endings for direct script use.</summary>
		public static string ScriptText
		{
			get { return ReadResource(ScriptResource); }
		}

		/// <summary>
		/// Generates the device account's sign-in password: three words and four digits joined by dashes,
		/// drawn at random, so the operator never has to invent one.
		/// </summary>
		public static string GeneratePassword()
		{
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				return GeneratePassword(delegate(int max) { return UniformInt(rng, max); });
			}
		}

		/// <summary>Testable form: draws from the injected random source instead of the real one.</summary>
		public static string GeneratePassword(Func<int, int> next)
		{
			if (next == null)
				throw new ArgumentNullException("next");
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < 3; i++)
				sb.Append(Words[next(Words.Length)]).Append('-');
			sb.Append(next(10000).ToString("D4", CultureInfo.InvariantCulture));
			return sb.ToString();
		}

		/// <summary>The number of words the password is drawn from.</summary>
		public static int WordCount { get { return Words.Length; } }

		/// <summary>Unbiased uniform int in [0, max) by rejection sampling over a 32-bit draw.</summary>
		private static int UniformInt(RandomNumberGenerator rng, int max)
		{
			byte[] bytes = new byte[4];
			uint limit = uint.MaxValue - (uint.MaxValue % (uint)max);
			uint value;
			do
			{
				rng.GetBytes(bytes);
				value = BitConverter.ToUInt32(bytes, 0);
			} while (value >= limit);
			return (int)(value % (uint)max);
		}

		/// <summary>
		/// Folder names directly under the inbox root, taken from where devices say they save. Entries that
		/// are not directly under the inbox, or are not a plain share name, are left out. Sorted without
		/// regard for case so the launcher text does not depend on the order of the list.
		/// </summary>
		public static IReadOnlyList<string> FoldersToShare(string inboxRoot, IEnumerable<string> importFolderPaths)
		{
			string root = NormalizeFolder(inboxRoot);
			List<string> names = new List<string>();
			if (root == null || importFolderPaths == null)
				return names;
			foreach (string path in importFolderPaths)
			{
				string name = FolderNameUnderInbox(root, path);
				if (name != null && IsShareableFolderName(name) && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
					names.Add(name);
			}
			names.Sort(StringComparer.OrdinalIgnoreCase);
			return names;
		}

		/// <summary>
		/// The direct subfolder name of folderPath under inboxRoot, or null. Anything deeper, the root
		/// itself and a neighbour of the root is not under the inbox.
		/// </summary>
		public static string FolderNameUnderInbox(string inboxRoot, string folderPath)
		{
			string root = NormalizeFolder(inboxRoot);
			string folder = NormalizeFolder(folderPath);
			if (root == null || folder == null)
				return null;
			int cut = folder.LastIndexOf('\\');
			if (cut <= 0)
				return null;
			string parent = folder.Substring(0, cut);
			string name = folder.Substring(cut + 1);
			if (!string.Equals(parent, root, StringComparison.OrdinalIgnoreCase) || name.Length == 0)
				return null;
			return name;
		}

		/// <summary>
		/// A folder name Windows will create as an SMB share: letters, digits and spaces, dots, dashes,
		/// underscores or brackets, starting with a letter or digit and no longer than 80 characters.
		/// Trailing spaces/dots are rejected, and so is any name the inbox share naming would change.
		/// </summary>
		public static bool IsShareableFolderName(string name)
		{
			return !String.IsNullOrEmpty(name)
				&& name.Length <= MaxShareNameLength
				&& SafeFolderName.IsMatch(name)
				&& !name.EndsWith(" ", StringComparison.Ordinal)
				&& !name.EndsWith(".", StringComparison.Ordinal)
				&& String.Equals(InboxSharePath.ShareName(name), name, StringComparison.Ordinal);
		}

		private static string NormalizeFolder(string path)
		{
			if (String.IsNullOrWhiteSpace(path))
				return null;
			string p = path.Trim().Replace('/', '\\');
			while (p.Length > 3 && p.EndsWith("\\", StringComparison.Ordinal))
				p = p.Substring(0, p.Length - 1);
			return p;
		}

		/// <summary>
		/// The runnable .cmd, plain ASCII, CRLF. Every value is embedded as a quoted literal, the script is
		/// called with explicit switches and -ExecutionPolicy Bypass. A second run produces the same bytes.
		/// </summary>
		public static string BuildLauncher(string inboxRoot, IEnumerable<string> folders, string runId)
		{
			if (String.IsNullOrEmpty(runId) || !RunIdPattern.IsMatch(runId))
				throw new ArgumentException("The run id must be letters, digits and '-' only.", "runId");
			string root = NormalizeFolder(inboxRoot);
			if (root == null || root.Length <= 3 || !SafeRootPath.IsMatch(root))
				throw new ArgumentException("The inbox folder must be a plain local path such as C:\\unified_imaging\\inbox.", "inboxRoot");
			List<string> names = (folders ?? Enumerable.Empty<string>()).ToList();
			foreach (string name in names)
			{
				if (!IsShareableFolderName(name))
					throw new ArgumentException("Not a folder name the setup can share: " + name, "folders");
			}
			string joined = String.Join("|", names);
			if (joined.Length > 6000)
				throw new ArgumentException("Too many device folders for one run (" + names.Count + ").", "folders");

			StringBuilder sb = new StringBuilder();
			sb.Append("@echo off").Append(Crlf);
			sb.Append("rem Written by DradeZa (Config > Devices > Set up sharing). Safe to run again.").Append(Crlf);
			sb.Append("rem Shares this PC's device folders for its one device account, checks each one, and").Append(Crlf);
			sb.Append("rem writes result.json for the Devices cards. Windows asks for admin approval once.").Append(Crlf);
			sb.Append("title DradeZa - set up sharing on %COMPUTERNAME%").Append(Crlf);
			sb.Append("powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"%~dp0").Append(ScriptFileName).Append("\"");
			sb.Append(" -InboxRoot \"").Append(root).Append("\"");
			sb.Append(" -DeviceFolders \"").Append(joined).Append("\"");
			sb.Append(" -AppHandover \"%~dp0").Append(HandoverFileName).Append("\"");
			sb.Append(" -ResultPath \"%~dp0").Append(ResultFileName).Append("\"");
			sb.Append(" -SecretOutPath \"%~dp0").Append(SecretFileName).Append("\"");
			sb.Append(" -RunId \"").Append(runId).Append("\"");
			sb.Append(" -PauseOnlyOnFailure").Append(Crlf);
			return sb.ToString();
		}

		/// <summary>True for text that has the exact shape BuildLauncher produces.</summary>
		public static bool IsLauncherText(string text)
		{
			return text != null && LauncherShape.IsMatch(text);
		}

		/// <summary>The handover file text: the mode, the password and the account, one per line.</summary>
		public static string BuildHandover(bool forNewAccount, string password, string account)
		{
			if (String.IsNullOrEmpty(password) || password.IndexOf('\r') >= 0 || password.IndexOf('\n') >= 0)
				throw new ArgumentException("The password must be one line.", "password");
			string acc = (account ?? String.Empty).Trim();
			if (acc.IndexOf('\r') >= 0 || acc.IndexOf('\n') >= 0)
				throw new ArgumentException("The account must be one line.", "account");
			return (forNewAccount ? HandoverKindNew : HandoverKindKnown) + Crlf + password + Crlf + acc + Crlf;
		}

		/// <summary>
		/// The one PowerShell line a user can run on a device computer: the share, a sign-in that has rights
		/// there, the password and the drive letter wanted.
		/// </summary>
		/// <remarks>
		/// The line refuses when the device computer already keeps or uses another sign-in for this PC.
		/// It reuses a drive letter already mapped to the share, or picks a free one, writes a test file
		/// to the share, and saves the sign-in with cmdkey only after that test passes.
		/// </remarks>
		public static string BuildOneLineSetup(string sharePath, string signInUser, string password, string wantedLetter)
		{
			string server = DeviceShareSetupScript.ServerOf(sharePath);
			if (server == null || !ComputerNamePattern.IsMatch(server))
				throw new ArgumentException("The network share path must look like \\\\computer\\folder.", "sharePath");
			string share = sharePath.Substring(2 + server.Length).TrimStart('\\');
			if (!IsShareableFolderName(share))
				throw new ArgumentException("The share name cannot go into a one-line setup: " + share, "sharePath");
			string letter = DeviceShareSetupScript.NormalizeDriveLetter(wantedLetter) ?? "U";
			string user = (signInUser ?? String.Empty).Trim();
			if (user.Length == 0 || user.IndexOf('\'') >= 0 || user.IndexOf('"') >= 0)
				throw new ArgumentException("The sign-in must be a name such as PC\\unified.", "signInUser");
			if (!IsOneLinePassword(password))
				throw new ArgumentException(
					"This password has characters a one-line setup cannot pass safely (a space, a quote, '*', a trailing '\\', a leading '/', or a non-English letter). Use Save setup script: it asks for the password on the device computer.",
					"password");
			string path = "\\\\" + server + "\\" + share;
			string fallbacks = letter + String.Join(String.Empty, DeviceShareSetupScript.FallbackDriveLetters(letter));
			StringBuilder sb = new StringBuilder();
			sb.Append("$s=").Append(Quote(path)).Append(";").Append("$u=").Append(Quote(user)).Append(";");
			sb.Append("$p=").Append(Quote(password)).Append(";").Append("$c=$env:COMPUTERNAME;");
			// A second stored sign-in for the same PC is refused rather than added.
			sb.Append("$k=(cmdkey ").Append(Quote("/list:" + server)).Append(" | Out-String);");
			sb.Append("if (([regex]::Matches($k, '(?<![A-Za-z0-9])' + [regex]::Escape(").Append(Quote(server))
				.Append(") + '(?![A-Za-z0-9])', 'IgnoreCase')).Count -ge 2 -and $k -notmatch ('(?m)\\s' + [regex]::Escape($u) + '\\s*$')) ")
				.Append("{ 'FAIL: ' + $c + ' already keeps another sign-in for ").Append(server)
				.Append(" (Credential Manager); remove it there or use Save setup script' } else { ");
			// Connections to the same server under another sign-in are refused too.
			sb.Append("$o=@();$n=$null;try { $n=@(Get-CimInstance Win32_NetworkConnection -ErrorAction Stop) } catch { $n=@(Get-WmiObject Win32_NetworkConnection -ErrorAction SilentlyContinue) };");
			sb.Append("$o=@($n | Where-Object { $_ -and $_.RemoteName -like ").Append(Quote("\\\\" + server + "\\*"))
				.Append(" -and $_.UserName -and $_.UserName -ne $u });");
			sb.Append("if ($o.Count -gt 0) { 'FAIL: ' + $c + ' already connects to ").Append(server)
				.Append(" with another sign-in (' + (($o | ForEach-Object { $_.LocalName + ' ' + $_.RemoteName + ' as ' + $_.UserName }) -join '; ') + '). Set those up with this sign-in too (their own one-line setup), or ask site IT' } else { ");
			sb.Append("$l=$null;net use 2>$null | ForEach-Object { if ($_ -match ('\\s([A-Z]):\\s+' + [regex]::Escape($s) + '(\\s{2,}|\\s*$)')) { $l = $matches[1] } };");
			sb.Append("$g=[Environment]::GetLogicalDrives();");
			sb.Append("if (-not $l) { foreach ($d in ").Append(Quote(fallbacks)).Append(".ToCharArray()) { if (-not ($g -contains ([string]$d + ':\\')) -and -not (net use ([string]$d + ':') 2>$null)) { $l = [string]$d; break } } };");
			sb.Append("if (-not $l) { 'FAIL: every drive letter it could use is taken on ' + $c } else { ");
			sb.Append("if (-not (net use ($l + ':') 2>$null)) { net use ($l + ':') $s \"/user:$u\" $p /persistent:yes | Out-Null }; ");
			sb.Append("try { Set-Content -Path ($l + ':\\").Append(HandshakePrefix).Append("' + $c + '").Append(HandshakeExtension)
				.Append("') -Value ($c + ' ' + $u + ' ' + (Get-Date -Format s)) -ErrorAction Stop; ");
			sb.Append("cmdkey ").Append(Quote("/add:" + server)).Append(" \"/user:$u\" \"/pass:$p\" | Out-Null; ");
			sb.Append("if ((cmdkey ").Append(Quote("/list:" + server)).Append(" | Out-String) -notmatch ('(?m)\\s' + [regex]::Escape($u) + '\\s*$')) ")
				.Append("{ 'FAIL: ' + $l + ': works now, but ' + $c + ' could not keep the sign-in for ").Append(server)
				.Append(" (a Windows policy may block stored passwords), so it will not come back after a restart. Ask site IT to allow it, or type the sign-in into the device software' } else { ");
			sb.Append("'PASS: ' + $l + ': is ' + $s + ' on ' + $c + '. In the device software, save to ' + $l + ':\\' } } ");
			sb.Append("catch { 'FAIL: ' + $c + ' could not write to ' + $s + ' as ' + $u + ': ' + $_.Exception.Message } } } }");
			return sb.ToString();
		}

		private static string Quote(string value)
		{
			StringBuilder sb = new StringBuilder("'");
			string text = value ?? String.Empty;
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				sb.Append(ch);
				// PowerShell treats curly single quotes as delimiters too.
				switch (ch)
				{
					case '\'':
					case '\u2018':
					case '\u2019':
					case '\u201A':
					case '\u201B':
						sb.Append(ch);
						break;
				}
			}
			return sb.Append('\'').ToString();
		}

		/// <summary>
		/// A password a one-line setup can carry: non-empty, printable ASCII, no space, double quote or '*',
		/// no leading '/' and no trailing '\'.
		/// </summary>
		public static bool IsOneLinePassword(string password)
		{
			if (String.IsNullOrEmpty(password) || password.StartsWith("/", StringComparison.Ordinal) || password.EndsWith("\\", StringComparison.Ordinal))
				return false;
			foreach (char ch in password)
			{
				if (ch < 0x21 || ch > 0x7E || ch == '"' || ch == '*')
					return false;
			}
			return true;
		}

		/// <summary>The file name the sign-in handshake writes, given a device computer's reported name.</summary>
		public static string HandshakeFileName(string computerName)
		{
			return HandshakePrefix + (computerName ?? String.Empty).Trim() + HandshakeExtension;
		}

		/// <summary>Reads the device computer name back out of a handshake file name, if the name fits.</summary>
		public static bool TryParseHandshakeFileName(string fileName, out string computerName)
		{
			computerName = null;
			if (String.IsNullOrWhiteSpace(fileName))
				return false;
			string name = Path.GetFileName(fileName.Trim());
			if (!name.StartsWith(HandshakePrefix, StringComparison.OrdinalIgnoreCase)
				|| !name.EndsWith(HandshakeExtension, StringComparison.OrdinalIgnoreCase))
				return false;
			string middle = name.Substring(HandshakePrefix.Length, name.Length - HandshakePrefix.Length - HandshakeExtension.Length);
			if (!ComputerNamePattern.IsMatch(middle))
				return false;
			computerName = middle.ToUpperInvariant();
			return true;
		}

		/// <summary>
		/// Reads the script's result.json. Unknown or missing fields are ignored so an older install and a
		/// newer script can meet in the middle. Returns null when the text is not a recognised result.
		/// </summary>
		public static ShareSetupResult ParseResult(string json)
		{
			if (String.IsNullOrWhiteSpace(json))
				return null;
			JObject o;
			try
			{
				using (JsonTextReader reader = new JsonTextReader(new StringReader(json.Trim().TrimStart('\uFEFF'))) { DateParseHandling = DateParseHandling.None })
					o = JObject.Load(reader);
			}
			catch
			{
				return null;
			}
			if (o["ShareOutcome"] == null && o["DeviceUser"] == null)
				return null;
			ShareSetupResult r = new ShareSetupResult();
			r.GeneratedAt = ReadTime(o, "GeneratedAt");
			r.DryRun = ReadBool(o, "DryRun").GetValueOrDefault();
			r.Failures = ReadInt(o, "Failures");
			r.ComputerName = ReadString(o, "ComputerName");
			r.InboxRoot = ReadString(o, "InboxRoot");
			r.RunId = ReadString(o, "RunId");
			r.AccountCreatedWith = ReadString(o, "AccountCreatedWith");
			r.AppPasswordCheck = ReadString(o, "AppPasswordCheck");
			r.OtherShares = ReadStrings(o, "OtherShares");
			r.Addresses = ReadStrings(o, "Addresses");
			r.IPv4Addresses = ReadStrings(o, "IPv4Addresses");
			r.InboxShareName = ReadString(o, "ShareName");
			r.InboxShareOutcome = ReadString(o, "ShareOutcome");
			r.DeviceUser = ReadString(o, "DeviceUser");
			r.DeviceAccount = ReadString(o, "DeviceAccount");
			r.DeviceUserCreated = ReadBool(o, "DeviceUserCreated").GetValueOrDefault();
			r.PasswordCheck = ReadString(o, "PasswordCheck");
			r.HandoverRead = ReadString(o, "HandoverRead");
			r.EndToEndTest = ReadString(o, "EndToEndTest");
			r.ApprovedBy = ReadString(o, "ApprovedBy");
			r.Firewall = ReadString(o, "Firewall");
			r.SigningRequired = ReadBool(o, "SigningRequired");
			if (String.IsNullOrEmpty(r.DeviceAccount) && !String.IsNullOrEmpty(r.DeviceUser) && !String.IsNullOrEmpty(r.ComputerName))
				r.DeviceAccount = r.ComputerName + "\\" + r.DeviceUser;

			JArray shares = o["DeviceShares"] as JArray;
			if (shares == null && o["DeviceShares"] is JObject)
				shares = new JArray(o["DeviceShares"]);
			if (shares != null)
			{
				foreach (JObject item in shares.OfType<JObject>())
				{
					r.DeviceShares.Add(new DeviceShareResult
					{
						Folder = ReadString(item, "Folder"),
						ShareName = ReadString(item, "ShareName"),
						Outcome = ReadString(item, "Outcome"),
						Problem = ReadString(item, "Problem"),
						Test = ReadString(item, "Test"),
						OpenToEveryone = ReadBool(item, "OpenToEveryone").GetValueOrDefault()
					});
				}
			}
			return r;
		}

		private static string ReadString(JObject o, string name)
		{
			JToken t = o[name];
			if (t == null || t.Type == JTokenType.Null)
				return String.Empty;
			if (t.Type == JTokenType.String)
				return (string)t;
			return t.ToString(Formatting.None);
		}

		private static List<string> ReadStrings(JObject o, string name)
		{
			JToken t = o[name];
			List<string> list = new List<string>();
			if (t is JArray)
				list.AddRange(((JArray)t).Select(delegate(JToken x) { return x.Type == JTokenType.String ? (string)x : x.ToString(); }).Where(delegate(string s) { return !String.IsNullOrWhiteSpace(s); }));
			else if (t != null && t.Type == JTokenType.String && !String.IsNullOrWhiteSpace((string)t))
				list.Add((string)t);
			return list;
		}

		private static bool? ReadBool(JObject o, string name)
		{
			JToken t = o[name];
			if (t == null || t.Type == JTokenType.Null)
				return null;
			if (t.Type == JTokenType.Boolean)
				return (bool)t;
			bool value;
			return Boolean.TryParse(t.ToString(), out value) ? value : null;
		}

		private static int ReadInt(JObject o, string name)
		{
			JToken t = o[name];
			int value;
			return t != null && Int32.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
		}

		private static DateTimeOffset? ReadTime(JObject o, string name)
		{
			JToken t = o[name];
			if (t == null || t.Type == JTokenType.Null)
				return null;
			if (t.Type == JTokenType.Date)
			{
				object raw = ((JValue)t).Value;
				if (raw is DateTimeOffset)
					return (DateTimeOffset)raw;
				if (raw is DateTime)
					return new DateTimeOffset((DateTime)raw);
			}
			DateTimeOffset value;
			return DateTimeOffset.TryParse(t.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value) ? value : null;
		}

		/// <summary>
		/// What Devices should show for one device's folder: shared/tested as who, or why not.
		/// A result is only used when it was written for the same inbox folder; a missing InboxRoot
		/// never counts as a match.
		/// </summary>
		public static DeviceShareLine DescribeDeviceShare(ShareSetupResult result, string inboxRoot, string folderName, string checkedAtText)
		{
			if (String.IsNullOrEmpty(folderName))
				return new DeviceShareLine(DeviceShareState.NoFolder, "Not shared: this device saves to the inbox root (the 'inbox' share)");
			if (!IsShareableFolderName(folderName))
				return new DeviceShareLine(DeviceShareState.Problem, "Not shared: the folder name '" + folderName + "' cannot be a share name");
			if (result == null)
				return new DeviceShareLine(DeviceShareState.Unknown, "Sharing not checked yet");
			if (!IsForInbox(result, inboxRoot))
				return new DeviceShareLine(DeviceShareState.Unknown, "Sharing not checked for this inbox yet (the last Set up sharing was for " + result.InboxRoot + ")");
			DeviceShareResult share = FindShare(result, folderName);
			if (share == null)
				return new DeviceShareLine(DeviceShareState.Unknown, "Not shared yet (added after the last Set up sharing)");

			string when = String.IsNullOrEmpty(checkedAtText) ? String.Empty : " · " + checkedAtText;
			string everyone = share.OpenToEveryone ? " · also open to Everyone" : String.Empty;
			string account = String.IsNullOrEmpty(result.DeviceAccount) ? result.DeviceUser : result.DeviceAccount;
			if (!IsSharedOutcome(share.Outcome))
			{
				string cause = String.IsNullOrEmpty(share.Problem) ? share.Outcome : share.Problem;
				return new DeviceShareLine(DeviceShareState.Problem, "Not shared: " + cause + when);
			}
			if (share.Test == "failed")
			{
				string why = String.IsNullOrEmpty(share.Problem) ? "see the setup window" : share.Problem;
				return new DeviceShareLine(DeviceShareState.Problem, "Shared · write test FAILED as " + account + ": " + why + when);
			}
			if (!String.IsNullOrEmpty(share.Problem))
				return new DeviceShareLine(DeviceShareState.Problem, "Shared, with a problem: " + share.Problem + when);
			if (share.Test == "passed")
				return new DeviceShareLine(DeviceShareState.Shared, "Shared · write test passed as " + account + everyone + when);
			if (IsAccountBlocker(result.PasswordCheck))
				return new DeviceShareLine(DeviceShareState.Problem, "Shared, but no device can sign in: " + DescribePasswordCheck(result.PasswordCheck, account) + when);
			return new DeviceShareLine(DeviceShareState.SharedUntested, "Shared · not write-tested: " + DescribePasswordCheck(result.PasswordCheck, account) + everyone + when);
		}

		/// <summary>
		/// Given a device's ImportFolderPath, the share state that applies to it. NoFolder when the device
		/// saves to the inbox root itself.
		/// </summary>
		public static DeviceShareLine DescribeDevice(ShareSetupResult result, string inboxRoot, string importFolderPath, string checkedAtText)
		{
			string folder = FolderNameUnderInbox(inboxRoot, importFolderPath);
			if (folder == null)
			{
				string root = NormalizeFolder(inboxRoot);
				string path = NormalizeFolder(importFolderPath);
				if (path != null && root != null && !string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
					return new DeviceShareLine(DeviceShareState.Problem, "Not shared: its folder " + path + " is not directly in the inbox " + root);
			}
			return DescribeDeviceShare(result, inboxRoot, folder, checkedAtText);
		}

		/// <summary>True for a password check result that stops the device account signing in at all.</summary>
		public static bool IsAccountBlocker(string check)
		{
			switch (check)
			{
				case "locked":
				case "disabled":
				case "expired":
				case "must-change":
				case "account-expired":
				case "not-allowed-now":
				case "network-sign-in-denied":
				case "not-allowed-on-this-pc":
				case "restricted":
					return true;
				default:
					return false;
			}
		}

		/// <summary>The network path of a shared device folder on host, or null when the folder is not shared.</summary>
		public static string SharePathFor(ShareSetupResult result, string inboxRoot, string folderName, string host)
		{
			DeviceShareLine line = DescribeDeviceShare(result, inboxRoot, folderName, null);
			if (line.State != DeviceShareState.Shared && line.State != DeviceShareState.SharedUntested)
				return null;
			DeviceShareResult share = FindShare(result, folderName);
			if (share != null)
				return InboxSharePath.Build(host, share.ShareName);
			return null;
		}

		/// <summary>
		/// Answers set up sharing by giving exactly what this device must be told: where its saves go, OR why
		/// nothing correct can be said (SavePath null). Failure messages here are the ones a user sees last,
		/// so each one names the thing to do.
		/// </summary>
		/// <remarks>
		/// When this PC also shares folders with other programs, a device computer may already sign in to it
		/// under another account, and Windows allows one sign-in per server. So that case gets this PC's IP
		/// address instead, which Windows treats as a separate server, and the setup line warns that site IT
		/// must keep that address for this PC.
		/// </remarks>
		public static DeviceSetupTarget DeviceSetupTargetFor(ShareSetupResult result, string inboxRoot, string folderName, string host)
		{
			return DeviceSetupTargetFor(result, inboxRoot, folderName, host, null);
		}

		/// <summary>
		/// Testable form that also takes this PC's current IPv4 addresses: when the address recorded at the
		/// last Set up sharing is no longer one of them, the answer is a failure naming the fix instead of
		/// a path that no longer reaches the PC.
		/// </summary>
		public static DeviceSetupTarget DeviceSetupTargetFor(ShareSetupResult result, string inboxRoot, string folderName, string host, IEnumerable<string> currentAddresses)
		{
			string hostPath = SharePathFor(result, inboxRoot, folderName, host);
			if (hostPath == null)
				return null;
			if (result.OtherShares == null || result.OtherShares.Count == 0)
				return new DeviceSetupTarget(hostPath, null, null);

			string others = OtherSharesPhrase(result);
			string address = LanAddressOf(result);
			if (address == null)
				return new DeviceSetupTarget(null, null, others + ", and Windows lets a computer reach one PC under one sign-in only, so a sign-in stored for " + host + " could stop a device computer's saves there. This PC's network address is not known for a separate connection: ask site IT how device computers sign in to this PC");
			if (AddressNoLongerHere(result, currentAddresses) != null)
				return new DeviceSetupTarget(null, null, "This PC's address was " + address + " at the last Set up sharing and is not any more: press Set up sharing first, then set the device computer up again");

			string sharePath = "\\\\" + address + "\\" + FindShare(result, folderName).ShareName;
			return new DeviceSetupTarget(
				sharePath,
				"It uses " + sharePath + " (this PC's address) because " + LowerFirst(others) + ": Windows treats the address as a separate server, so the device computer keeps its own sign-in for " + host + ". Ask site IT to reserve this address for this PC; if it ever changes, these devices stop saving until they are set up again.",
				null);
		}

		/// <summary>
		/// The separate-connection address recorded at the last Set up sharing when it is no longer one of
		/// this PC's current IPv4 addresses, otherwise null. Only applies when the PC also shares other
		/// folders and the current addresses are known. A last run with no recorded address does not count
		/// as moved.
		/// </summary>
		public static string AddressNoLongerHere(ShareSetupResult result, IEnumerable<string> currentAddresses)
		{
			if (result == null || result.OtherShares == null || result.OtherShares.Count == 0 || currentAddresses == null)
				return null;
			string address = LanAddressOf(result);
			if (address == null || currentAddresses.Any(delegate(string a) { return string.Equals((a ?? string.Empty).Trim(), address, StringComparison.OrdinalIgnoreCase); }))
				return null;
			return address;
		}

		/// <summary>
		/// The "setup needed again" reason for a device computer setup that was handed out for an older
		/// folder: handedOutPath is the path recorded for that computer when the setup was generated;
		/// current is what a fresh DeviceSetupTargetFor says today. Returns null when nothing was handed
		/// out, there is no current path, or the handed-out path still matches.
		/// </summary>
		public static string DescribeStaleSetup(string handedOutPath, DeviceSetupTarget current)
		{
			if (string.IsNullOrWhiteSpace(handedOutPath) || current == null || string.IsNullOrEmpty(current.SharePath))
				return null;
			if (string.Equals(handedOutPath.Trim(), current.SharePath, StringComparison.OrdinalIgnoreCase))
				return null;
			return "this PC last gave the device computer a setup for " + handedOutPath.Trim() + ", and this folder is now " + current.SharePath + ": set that computer up again";
		}

		private static string OtherSharesPhrase(ShareSetupResult result)
		{
			if (result.OtherShares.Count == 1 && result.OtherShares[0].StartsWith("(", StringComparison.Ordinal))
				return "This PC's list of shares could not be read (it may share other folders)";
			return "This PC also shares " + String.Join(", ", result.OtherShares) + " with other programs";
		}

		private static string LowerFirst(string text)
		{
			return String.IsNullOrEmpty(text) ? text : Char.ToLowerInvariant(text[0]) + text.Substring(1);
		}

		/// <summary>
		/// This PC's usable private IPv4 address recorded by the last Set up sharing, for the separate
		/// connection above. Prefers an address in IPv4Addresses; otherwise reads the host out of an
		/// Addresses entry such as \\192.168.1.20\inbox. Only private LAN ranges are used: loopback,
		/// link-local and public addresses are never handed out.
		/// </summary>
		public static string LanAddressOf(ShareSetupResult result)
		{
			if (result == null)
				return null;
			List<string> candidates = new List<string>();
			if (result.IPv4Addresses != null)
				candidates.AddRange(result.IPv4Addresses);
			if (result.Addresses != null)
				candidates.AddRange(result.Addresses.Select(DeviceShareSetupScript.ServerOf));
			foreach (string candidate in candidates)
			{
				IPAddress ip;
				if (candidate != null && IPAddress.TryParse(candidate, out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
				{
					byte[] octets = ip.GetAddressBytes();
					bool privateLan = octets[0] == 10
						|| (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
						|| (octets[0] == 192 && octets[1] == 168);
					if (privateLan)
						return ip.ToString();
				}
			}
			return null;
		}

		public static bool IsSharedOutcome(string outcome)
		{
			return outcome == "created" || outcome == "reused" || outcome == "reused-access-added";
		}

		private static DeviceShareResult FindShare(ShareSetupResult result, string folderName)
		{
			return result == null ? null : result.DeviceShares.FirstOrDefault(delegate(DeviceShareResult s) { return string.Equals(s.Folder, folderName, StringComparison.OrdinalIgnoreCase); });
		}

		private static bool IsForInbox(ShareSetupResult result, string inboxRoot)
		{
			string recorded = NormalizeFolder(result.InboxRoot);
			string wanted = NormalizeFolder(inboxRoot);
			return recorded != null && wanted != null && string.Equals(recorded, wanted, StringComparison.OrdinalIgnoreCase);
		}

		private static string DescribePasswordCheck(string check, string account)
		{
			switch (check)
			{
				case "wrong": return "the password did not sign in to " + account;
				case "locked": return account + " is locked (too many wrong passwords)";
				case "disabled": return account + " is turned off";
				case "expired":
				case "must-change": return "the password of " + account + " has expired";
				case "account-expired": return account + " has expired";
				case "network-sign-in-denied": return "a Windows security policy stops " + account + " signing in over the network";
				case "restricted": return account + " cannot sign in over the network (for example an empty password)";
				case "not-allowed-now": return account + " may not sign in at this time of day";
				case "not-allowed-on-this-pc": return account + " may not sign in to this PC";
				case "skipped-lockout-risk": return "not tried: one more wrong password could lock " + account;
				case "could-not-check": return "the password for " + account + " could not be checked";
				default: return "no password for " + account + " was given";
			}
		}

		private static string ReadResource(string resourceName)
		{
			using (Stream stream = typeof(DeviceSharing).GetTypeInfo().Assembly.GetManifestResourceStream(resourceName))
			{
				if (stream == null)
					throw new InvalidOperationException("Embedded script missing: " + resourceName);
				using (StreamReader reader = new StreamReader(stream))
					return reader.ReadToEnd().Replace(Crlf, "\n").Replace("\n", Crlf);
			}
		}

		// One share name: starts with a letter or digit, then letters, digits, spaces, dots, dashes,
		// underscores or brackets.
		private static readonly Regex SafeFolderName = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 ._()-]*$", RegexOptions.CultureInvariant);
		// An absolute local folder: drive letter, backslash-separated parts of the same safe characters.
		private static readonly Regex SafeRootPath = new Regex(@"^[A-Za-z]:\\[A-Za-z0-9 ._()\\-]*$", RegexOptions.CultureInvariant);
		private static readonly Regex RunIdPattern = new Regex(@"^[A-Za-z0-9-]{1,64}$", RegexOptions.CultureInvariant);
		private static readonly Regex ComputerNamePattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,62}$", RegexOptions.CultureInvariant);
		private static readonly string[] Words = {
			"Amber", "Anchor", "Apple", "Arrow", "Aspen", "Badge", "Bamboo", "Basin", "Beacon", "Birch",
			"Bison", "Bloom", "Bonus", "Breeze", "Brick", "Bridge", "Brook", "Bucket", "Butter", "Cabin",
			"Cactus", "Camel", "Candle", "Canoe", "Canyon", "Carbon", "Cargo", "Castle", "Cedar", "Cello",
			"Chalk", "Cherry", "Cider", "Circle", "Citrus", "Clover", "Cobalt", "Comet", "Copper", "Coral",
			"Cotton", "Crane", "Crayon", "Cricket", "Crystal", "Daisy", "Delta", "Desert", "Dolphin", "Dragon",
			"Eagle", "Echo", "Ember", "Falcon", "Feather", "Fern", "Fiddle", "Finch", "Flint", "Forest",
			"Fossil", "Fountain", "Galaxy", "Garden", "Garnet", "Gecko", "Ginger", "Glacier", "Granite", "Grape",
			"Gravel", "Harbor", "Harvest", "Hazel", "Heron", "Hickory", "Honey", "Horizon", "Iceberg", "Indigo",
			"Island", "Ivory", "Jasper", "Jigsaw", "Juniper", "Kayak", "Kettle", "Kiwi", "Lagoon", "Lantern",
			"Lemon", "Lilac", "Linen", "Lizard", "Lobster", "Locket", "Lotus", "Magnet", "Mango", "Maple",
			"Marble", "Meadow", "Melon", "Meteor", "Mint", "Mirror", "Mosaic", "Moss", "Mountain", "Mustard",
			"Nectar", "Nickel", "Nutmeg", "Oasis", "Ocean", "Olive", "Onyx", "Orbit", "Orchid", "Otter",
			"Paddle", "Panda", "Paper", "Parrot", "Pebble", "Pelican", "Pepper", "Pigeon", "Pillow", "Pine",
			"Planet", "Plum", "Pocket", "Pond", "Poppy", "Prairie", "Pretzel", "Puffin", "Pumpkin", "Quartz",
			"Quilt", "Rabbit", "Radar", "Raven", "Reef", "Ribbon", "River", "Robin", "Rocket", "Saddle",
			"Saffron", "Salmon", "Sandal", "Sapphire", "Scarf", "Shadow", "Shell", "Silver", "Sketch", "Sparrow",
			"Spruce", "Squash", "Stone", "Summit", "Sunset", "Swan", "Tango", "Teapot", "Thistle", "Thunder",
			"Tiger", "Timber", "Topaz", "Tulip", "Tundra", "Turtle", "Velvet", "Violet", "Walnut", "Walrus",
			"Willow", "Window", "Winter", "Wizard", "Yarrow", "Zebra", "Zephyr", "Zinnia"
		};
		private static readonly Regex LauncherShape = new Regex(
			@"^@echo off\r\n" +
			@"rem Written by DradeZa \(Config > Devices > Set up sharing\)\. Safe to run again\.\r\n" +
			@"rem Shares this PC's device folders for its one device account, checks each one, and\r\n" +
			@"rem writes result\.json for the Devices cards\. Windows asks for admin approval once\.\r\n" +
			@"title DradeZa - set up sharing on %COMPUTERNAME%\r\n" +
			@"powershell\.exe -NoProfile -ExecutionPolicy Bypass -File ""%~dp0Share-Inbox\.ps1"" -InboxRoot ""[A-Za-z]:\\(?:[A-Za-z0-9 ._()-]+\\)*[A-Za-z0-9 ._()-]+"" -DeviceFolders ""[A-Za-z0-9 ._()|-]*"" -AppHandover ""%~dp0handover\.txt"" -ResultPath ""%~dp0result\.json"" -SecretOutPath ""%~dp0secret\.txt"" -RunId ""[A-Za-z0-9-]{1,64}"" -PauseOnlyOnFailure\r\n$",
			RegexOptions.CultureInvariant);
	}
}
