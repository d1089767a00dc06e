/*
 * Turns an uploaded export zip into either a ready package (patient, eye, exam date, map picture)
 * or a short reason string saying why it was refused. ReadZip caps the upload and indexes its
 * top-level members, then reads PatientExport.xml and passes it to Read with a lookup that
 * inflates a member only when asked. Read checks the XML step by step and asks for the map bytes
 * last, so a refused export never inflates a picture. MapFileNameOf reruns Read with a lookup that
 * only records the name. Find, KeyOf and WorkingNameOf then tie an accepted package to a local
 * exam, its ledger key and its stored file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// Keratograph's EXPORT route: an uploaded .zip whose PatientExport.xml says who the patient is
    /// and which map picture belongs to the exam.
    /// </summary>
    public static class KeratographExports
    {
        public const string Lane = "export";

        /// <summary>The export route's ledger keys.</summary>
        public const string LedgerPrefix = "keratograph-map|";

        /// <summary>The one member the export's patient data lives in.</summary>
        public const string PatientExportFileName = "PatientExport.xml";

        /// <summary>Caps on what we are willing to inflate from an upload we did not ask for.</summary>
        public const long MaxZipBytes = 64L << 20;
        /// <summary>
        /// 32L &lt;&lt; 20 is 33,554,432 bytes (32 MiB) and the zip cap above is 64 MiB. ReadEntry
        /// and Read hold the XML, each member and the bitmap to this one limit.
        /// </summary>
        public const long MaxEntryBytes = 32L << 20;

        /// <summary>
        /// "EXP_20260619133142_1.0.zip", the name every export arrives under. Anything else (a
        /// stray drop, another uploader's file) is not this route's business.
        /// </summary>
        public static bool IsExportZipName(string fileName)
        {
            // Case is ignored, so "exp_a.ZIP" passes. Null, empty, or any name holding a slash or
            // backslash ("in/EXP_a.zip") fails.
            return !string.IsNullOrEmpty(fileName)
                && fileName.StartsWith("EXP_", StringComparison.OrdinalIgnoreCase)
                && fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                && fileName.IndexOfAny(new char[] { '\\', '/' }) < 0;
        }

        /// <summary>
        /// Opens an export zip and decides what it is. Pure apart from the file reads: it opens the
        /// XML first and asks for the map only once the XML has qualified the export. An unreadable
        /// or foreign zip is answered without a single read of a picture.
        /// </summary>
        public static KeratographExportRead ReadZip(byte[] zipBytes)
        {
            // Empty input and oversized input are answered before any zip structure is parsed.
            if (zipBytes == null || zipBytes.Length == 0)
                return new KeratographExportRead(null, "incomplete");
            if (zipBytes.Length > MaxZipBytes)
                return new KeratographExportRead(null, "too-big");
            try
            {
                using (MemoryStream stream = new MemoryStream(zipBytes, false))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // First wins when a zip names a member twice.
                    Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                    // Walking Entries reads the central directory; a corrupt one throws
                    // InvalidDataException, which lands in the "incomplete" catch below.
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Only root-level members can be looked up, so a map stored as
                        // "maps/a.png" reads as missing even when the XML names "a.png".
                        if (entry.FullName.IndexOfAny(new char[] { '/', '\\' }) >= 0) continue; // a nested path is never ours
                        // Directory entries have an empty Name. Because the dictionary ignores
                        // case, "A.png" after "a.png" is dropped and the first one stays.
                        if (string.IsNullOrEmpty(entry.Name) || entries.ContainsKey(entry.Name)) continue;
                        entries[entry.Name] = entry;
                    }
                    ZipArchiveEntry xml;
                    if (!entries.TryGetValue(PatientExportFileName, out xml))
                        return new KeratographExportRead(null, "no-patient-export");
                    // ReadEntry gives null only when the member passes the cap.
                    byte[] xmlBytes = ReadEntry(xml);
                    if (xmlBytes == null)
                        return new KeratographExportRead(null, "too-big");
                    // The lookup runs inside the using blocks, while the archive is still open. A
                    // missing member returns null, which Read reports as "map-missing". An
                    // oversized one throws instead, because null would be mistaken for missing;
                    // the throw unwinds out of Read to the catch below.
                    return Read(xmlBytes, delegate (string name)
                    {
                        ZipArchiveEntry entry;
                        if (!entries.TryGetValue(name, out entry)) return null;
                        byte[] bytes = ReadEntry(entry);
                        if (bytes == null) throw new EntryTooBigException();
                        return bytes;
                    });
                }
            }
            catch (EntryTooBigException)
            {
                return new KeratographExportRead(null, "too-big");
            }
            catch (InvalidDataException)
            {
                return new KeratographExportRead(null, "incomplete");
            }
            catch (IOException)
            {
                return new KeratographExportRead(null, "incomplete");
            }
            catch (Exception exception) when (exception is NotSupportedException || exception is ArgumentException
                    || exception is InvalidOperationException || exception is UnauthorizedAccessException
                    || exception is OverflowException)
            {
                // Exceptions of other types are not caught here and reach the caller.
                return new KeratographExportRead(null, "zip-unreadable");
            }
        }

        /// <summary>One zip member, capped as it is INFLATED, not as it is declared.</summary>
        private static byte[] ReadEntry(ZipArchiveEntry entry)
        {
            // Length is the declared uncompressed size, so a member that admits to being too big
            // is refused before any inflation.
            if (entry.Length > MaxEntryBytes) return null; // the declared size goes too
            using (Stream source = entry.Open())
            using (MemoryStream bytes = new MemoryStream((int)Math.Min(Math.Max(0L, entry.Length), MaxEntryBytes)))
            {
                // The initial capacity above is clamped to the cap, so a declared size cannot
                // force a huge allocation, and the int cast cannot overflow.
                byte[] buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // The running total is checked before writing, so the stream never holds more
                    // than the cap. A member that declares 1 KB but inflates to 40 MiB stops once
                    // it passes 33,554,432 bytes.
                    if (total > MaxEntryBytes) return null; // the declared size may lie; the bytes do not
                    bytes.Write(buffer, 0, read);
                }
                return bytes.ToArray();
            }
        }

        /// <summary>The decision, file names in and bytes out.</summary>
        public static KeratographExportRead Read(byte[] patientExportXml, Func<string, byte[]> fileByName)
        {
            // An empty document gets the same reason as a zip with no PatientExport.xml at all.
            if (patientExportXml == null || patientExportXml.Length == 0)
                return new KeratographExportRead(null, "no-patient-export");
            if (patientExportXml.Length > MaxEntryBytes)
                return new KeratographExportRead(null, "too-big");

            XDocument document;
            try
            {
                // With DTDs prohibited, a document carrying a DOCTYPE throws XmlException and is
                // reported as "xml-unreadable". With no resolver, nothing outside the bytes is
                // fetched.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true
                };
                using (MemoryStream memory = new MemoryStream(patientExportXml, false))
                using (XmlReader reader = XmlReader.Create(memory, settings))
                {
                    document = XDocument.Load(reader);
                }
            }
            catch (XmlException)
            {
                return new KeratographExportRead(null, "xml-unreadable");
            }

            // The root's own name is not checked; only its first child whose local name is Patient
            // counts, in any namespace and any case.
            XElement patient = document.Root == null ? null : Child(document.Root, "Patient");
            if (patient == null)
                return new KeratographExportRead(null, "xml-unreadable");

            List<XElement> exams = patient.Elements().Where(e => Is(e, "Exam")).ToList();
            List<XElement> topographies = exams
                .Where(e => string.Equals(((string)e.Attribute("type") ?? string.Empty).Trim(), "Topography", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // No Exam elements at all means the XML is not understood, while exams of another type
            // mean "not-topography". Two Topography exams (one per eye, say) are refused rather
            // than one being picked.
            if (topographies.Count == 0)
                return new KeratographExportRead(null, exams.Count == 0
                    ? "xml-unreadable" : "not-topography");
            if (topographies.Count > 1)
                return new KeratographExportRead(null, "several-exams");
            XElement exam = topographies[0];

            string lastName = Text(patient, "LastName"), firstName = Text(patient, "FirstName");
            // One of the two names may be missing; only both blank is refused.
            if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName))
                return new KeratographExportRead(null, "no-name");
            string eye = EyeOf(Text(exam, "Eye"));
            if (eye == null) return new KeratographExportRead(null, "no-eye");
            DateTime examDate;
            if (!TryReadExact(Text(exam, "Date"), ExamDateFormats, out examDate))
                return new KeratographExportRead(null, "no-exam-date");
            DateTime dateOfBirth;
            // The birthdate is optional. An unparsable or implausible one becomes null instead of
            // refusing the export, and any time part is dropped.
            DateTime? birthDate = TryReadExact(Text(patient, "BirthDate"), BirthDateFormats, out dateOfBirth)
                && KeratographIdentity.IsPlausibleBirthDate(dateOfBirth.Date, examDate)
                    ? dateOfBirth.Date : null;

            XElement image = Child(exam, "TopographyImage");
            string fileName = image == null ? null : Text(image, "Path");
            if (string.IsNullOrWhiteSpace(fileName))
                return new KeratographExportRead(null, "no-map");
            fileName = fileName.Trim();
            // The picture route's plainness rule: no path portion, no ..
            if (!KeratographIdentity.IsPlainFileName(fileName) || fileName.Contains(".."))
                return new KeratographExportRead(null, "no-map");

            // image cannot be null here, since a blank path already returned. A checksum that is
            // empty or not typed SHA-1 is refused before the bitmap is requested.
            XElement checksum = Child(image, "Checksum");
            string declared = checksum == null ? null : ((string)checksum ?? string.Empty).Trim();
            string declaredType = checksum == null ? null : ((string)checksum.Attribute("type") ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(declared) || !string.Equals(declaredType, "SHA-1", StringComparison.OrdinalIgnoreCase))
                return new KeratographExportRead(null, "map-checksum");

            // This is the first and only request for picture bytes; every XML check above must
            // pass first. A null lookup behaves like a missing member.
            byte[] bitmap = fileByName == null ? null : fileByName(fileName);
            if (bitmap == null) return new KeratographExportRead(null, "map-missing");
            if (bitmap.Length > MaxEntryBytes) return new KeratographExportRead(null, "too-big");
            // Sha1Hex writes uppercase hex, so a lowercase declared digest still matches; only
            // outer whitespace was trimmed from it.
            if (!string.Equals(Sha1Hex(bitmap), declared, StringComparison.OrdinalIgnoreCase))
                return new KeratographExportRead(null, "map-checksum");
            if (!IsPng(bitmap)) return new KeratographExportRead(null, "not-a-png");

            // The type keeps its original casing, even though it was matched ignoring case. The
            // package carries the trimmed names and the original XML bytes.
            string type = ((string)exam.Attribute("type") ?? string.Empty).Trim();
            return new KeratographExportRead(new KeratographExportPackage(
                lastName == null ? null : lastName.Trim(), firstName == null ? null : firstName.Trim(),
                birthDate, type, examDate, eye, fileName, bitmap, patientExportXml), "read");
        }

        /// <summary>
        /// The map's file name, exactly as the document writes it. Null unless the document
        /// qualifies up to the point where the map itself would be read.
        /// </summary>
        public static string MapFileNameOf(byte[] patientExportXml)
        {
            string name = null;
            // The lookup records the name and returns null, so a document that passes every check
            // ends in "map-missing". Any earlier refusal, such as an MD5 checksum, yields null
            // here.
            if (Read(patientExportXml, delegate (string wanted) { name = wanted; return null; })
                    .Reason != "map-missing")
                return null;
            return name;
        }

        /// <summary>
        /// Which local exam a drop names. Name + eye + the date to one second, and the birthdate
        /// only where both sides carry one. Copies of one exam fold into one.
        /// </summary>
        public static KeratographExportMatch Find(KeratographExportPackage package, IEnumerable<KeratographExam> exams)
        {
            if (package == null) throw new ArgumentNullException("package");
            // Normalize makes "  van  der Berg" and "VAN DER BERG" compare equal.
            string last = Normalize(package.LastName), first = Normalize(package.FirstName);
            // The time test is inclusive: against a package at 13:39:41, an exam at 13:39:42
            // matches and one at 13:39:43 does not. Birthdates are compared only when both sides
            // have one, and copies sharing an ExamId count once.
            List<KeratographExam> matches = (exams ?? Enumerable.Empty<KeratographExam>())
                .Where(exam => exam != null && exam.IsKeratograph && exam.PatientFound
                    && string.Equals(exam.Eye, package.Eye, StringComparison.Ordinal)
                    && (exam.ExamDate - package.ExamDate).Duration() <= ExamTimeTolerance
                    && Normalize(exam.LastName) == last && Normalize(exam.FirstName) == first
                    && (!package.BirthDate.HasValue || !exam.DateOfBirth.HasValue
                        || exam.DateOfBirth.Value.Date == package.BirthDate.Value))
                .GroupBy(exam => exam.ExamId)
                .Select(group => group.First())
                .ToList();
            // Two or more distinct ExamIds make the result Ambiguous, with their count and no
            // exam.
            return matches.Count == 1
                ? new KeratographExportMatch(KeratographExportMatchKind.Matched, matches[0], 1)
                : new KeratographExportMatch(matches.Count == 0
                    ? KeratographExportMatchKind.NoExam : KeratographExportMatchKind.Ambiguous, null, matches.Count);
        }

        /// <summary>An exam's export-ledger key.</summary>
        public static string KeyOf(KeratographExam exam)
        {
            // The export key is this route's prefix followed by whatever tail the transfer key
            // yields, so both keys share one tail.
            return LedgerPrefix + KeratographLedger.TailOf(KeratographTransferItem.KeyOf(exam));
        }

        /// <summary>The file name a map picture is filed under.</summary>
        public static string WorkingNameOf(KeratographExam exam, string sha256, string marker)
        {
            if (exam == null) throw new ArgumentNullException("exam");
            // Only the first eight characters of the digest are checked and used. For exam 42, eye
            // OS, digest "ABCDEF12…" and a null marker, the name ends "_42_OS_abcdef12.png"; a
            // null eye is written as "NA".
            if (sha256 == null || sha256.Length < 8 || !sha256.Substring(0, 8).All(Uri.IsHexDigit))
                throw new ArgumentException("A map picture needs its SHA-256 (hex).", "sha256");
            return "keratograph-map_"
                + exam.ExamDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_"
                + exam.ExamId.ToString(CultureInfo.InvariantCulture) + "_"
                + (exam.Eye ?? "NA") + "_" + sha256.Substring(0, 8).ToLowerInvariant() + (marker ?? string.Empty) + ".png";
        }

        public static bool IsPng(byte[] bytes)
        {
            // At least 20 bytes (the eight-byte signature plus 12) are needed, but only the
            // signature bytes are compared.
            if (bytes == null || bytes.Length < PngSignature.Length + 12) return false;
            for (int i = 0; i < PngSignature.Length; i++) if (bytes[i] != PngSignature[i]) return false;
            return true;
        }

        public static string Sha1Hex(byte[] bytes)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                // Each byte is written as two uppercase hex digits, giving 40 characters in all.
                return string.Concat(sha1.ComputeHash(bytes).Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            }
        }

        private static string EyeOf(string text)
        {
            string value = (text ?? string.Empty).Trim();
            if (string.Equals(value, "OD", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "Right", StringComparison.OrdinalIgnoreCase)) return "OD";
            if (string.Equals(value, "OS", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "Left", StringComparison.OrdinalIgnoreCase)) return "OS";
            return null;
        }

        // Read exactly as written and keep the wall clock, with its kind left Unspecified.
        private static bool TryReadExact(string text, string[] formats, out DateTime value)
        {
            value = default(DateTime);
            DateTime parsed;
            // Blank text fails before parsing. DateTimeStyles.None with an exact format accepts no
            // offset or extra text, and FFFFFFF lets the fraction be absent or up to seven digits.
            if (string.IsNullOrWhiteSpace(text)
                || !DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return false;
            // Setting the kind to Unspecified means later comparisons, such as in Find, apply no
            // time-zone shift.
            value = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
            return true;
        }

        private static XElement Child(XElement parent, string localName)
        {
            // Only the first match counts. Names are compared by local name, ignoring namespace
            // and case.
            return parent.Elements().FirstOrDefault(e => Is(e, localName));
        }

        private static bool Is(XElement element, string localName)
        {
            return string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(XElement parent, string localName)
        {
            XElement child = Child(parent, localName);
            // The string cast concatenates all descendant text, untrimmed.
            return child == null ? null : (string)child;
        }

        private static string Normalize(string value)
        {
            // Trims, collapses each whitespace run to one space and upper-cases invariantly, so
            // null becomes the empty string.
            return Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ").ToUpperInvariant();
        }

        /// <summary>Four hours.</summary>
        public static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(4);

        /// <summary>Exam times agree "to the second".</summary>
        public static readonly TimeSpan ExamTimeTolerance = TimeSpan.FromSeconds(1);

        private static readonly byte[] PngSignature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

        // What Keratograph writes: "2026-06-04T13:39:41", with or without a fraction of a second.
        private static readonly string[] ExamDateFormats = new[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF" };
        private static readonly string[] BirthDateFormats = new[] { "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss" };

        /// <summary>
        /// This type is used only to carry an oversized member out of the lookup delegate to
        /// ReadZip's catch.
        /// </summary>
        private sealed class EntryTooBigException : Exception
        {
        }
    }
}
