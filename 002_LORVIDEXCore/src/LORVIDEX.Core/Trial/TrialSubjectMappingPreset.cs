using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Trial
{
    /// <summary>
    /// Template that maps a trial subject code into personal fields.
    /// Templates use <c>{subjectCode}</c> as the token; a display label is rendered as well.
    /// Mapping turns the code the operator keys into the subject's first/last name and EMR ID.
    /// </summary>
    public sealed class TrialSubjectMappingPreset
    {
        public const string SubjectCodeToken = "{subjectCode}";

        /// <summary>Enables template processing for the searched trial subject.</summary>
        public bool IsEnabled { get; set; }
        public string CodePattern { get; set; }
        public string FirstNameTemplate { get; set; }
        public string LastNameTemplate { get; set; }
        public string EmrIdTemplate { get; set; }
        public string DateOfBirthSentinel { get; set; }
        public string CodeExamples { get; set; }
        public string DisplayLabelTemplate { get; set; }

        /// <summary>
        /// Comma-separated device names that trial subject templating applies to (matched tolerantly,
        /// so "NW500" also matches "NW-500" and "NW 500"). An empty filter applies to every device.
        /// </summary>
        public string DeviceFilter { get; set; }

        /// <summary>
        /// When true, codes may be matched against a pattern built flexibly from the examples.
        /// </summary>
        public bool FlexibleExampleMatching { get; set; }

        public static TrialSubjectMappingPreset CreateDefault()
        {
            return new TrialSubjectMappingPreset
            {
                IsEnabled = false,
                CodePattern = "^(?:[A-Z]{2})?[0-9]{6}$",
                CodeExamples = "AB123456, 123456",
                FirstNameTemplate = "Trial",
                LastNameTemplate = SubjectCodeToken,
                EmrIdTemplate = SubjectCodeToken,
                DateOfBirthSentinel = "1900-01-01",
                DisplayLabelTemplate = "Trial Subject {subjectCode}",
                DeviceFilter = "NW500"
            };
        }

        public static string NormalizeCode(string rawCode)
        {
            return (rawCode ?? string.Empty).Trim().ToUpperInvariant();
        }

        public bool MatchesCode(string rawCode)
        {
            if (!IsEnabled)
            {
                return false;
            }

            var code = NormalizeCode(rawCode);
            return PatternMatches(CodePattern, code);
        }

        public bool PatternMatchesCode(string rawCode)
        {
            var code = NormalizeCode(rawCode);
            return PatternMatches(CodePattern, code);
        }

        public TrialSubjectDraft MakeDraft(string rawCode)
        {
            if (!IsEnabled)
            {
                return null;
            }

            var code = NormalizeCode(rawCode);
            if (code.Length == 0 || !PatternMatches(CodePattern, code))
            {
                return null;
            }

            var firstName = RenderTemplate(FirstNameTemplate, code);
            var lastName = RenderTemplate(LastNameTemplate, code);
            var emrId = RenderTemplate(EmrIdTemplate, code);
            var displayLabel = RenderTemplate(DisplayLabelTemplate, code);
            if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName) || string.IsNullOrWhiteSpace(emrId) || string.IsNullOrWhiteSpace(displayLabel))
            {
                return null;
            }

            if (!DateTime.TryParseExact((DateOfBirthSentinel ?? string.Empty).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sentinelDate))
            {
                return null;
            }

            var unixMillis = new DateTimeOffset(new DateTime(sentinelDate.Year, sentinelDate.Month, sentinelDate.Day, 0, 0, 0, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            return new TrialSubjectDraft
            {
                SubjectCode = code,
                FirstName = firstName,
                LastName = lastName,
                EmrId = emrId,
                DateOfBirthMillis = unixMillis,
                DisplayLabel = displayLabel
            };
        }

        /// <summary>
        /// Builds a single-anchored regex from example codes by escaping literals and turning
        /// each letter/digit run into a length-exact class (so <c>AB123456</c> becomes
        /// <c>^[A-Z]{2}[0-9]{6}$</c>). Returns null when the examples yield no usable pattern.
        /// </summary>
        public static string BuildPatternFromExamples(string examples)
        {
            if (string.IsNullOrWhiteSpace(examples))
            {
                return null;
            }

            var patterns = new List<string>();
            foreach (var raw in examples.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var code = NormalizeCode(raw);
                if (code.Length == 0)
                {
                    continue;
                }

                var sb = new StringBuilder();
                var i = 0;
                while (i < code.Length)
                {
                    var ch = code[i];
                    if (char.IsLetter(ch))
                    {
                        var start = i;
                        while (i < code.Length && char.IsLetter(code[i])) i++;
                        sb.Append("[A-Z]{" + (i - start) + "}");
                    }
                    else if (char.IsDigit(ch))
                    {
                        var start = i;
                        while (i < code.Length && char.IsDigit(code[i])) i++;
                        sb.Append("[0-9]{" + (i - start) + "}");
                    }
                    else
                    {
                        sb.Append(Regex.Escape(ch.ToString()));
                        i++;
                    }
                }

                var pattern = sb.ToString();
                if (pattern.Length > 0 && !patterns.Contains(pattern))
                {
                    patterns.Add(pattern);
                }
            }

            if (patterns.Count == 0)
            {
                return null;
            }
            if (patterns.Count == 1)
            {
                return "^" + patterns[0] + "$";
            }
            return "^(?:" + string.Join("|", patterns) + ")$";
        }

        /// <summary>
        /// Builds an anchored regex from example codes where an example made only of letters and digits
        /// matches any code of the same length with the same number of letters, in any order. Examples
        /// with other characters fall back to the exact pattern. Returns null when no pattern results.
        /// </summary>
        public static string BuildFlexiblePatternFromExamples(string examples)
        {
            if (string.IsNullOrWhiteSpace(examples))
            {
                return null;
            }

            var patterns = new List<string>();
            foreach (var raw in examples.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var code = NormalizeCode(raw);
                if (code.Length == 0)
                {
                    continue;
                }

                var onlyLettersAndDigits = true;
                var letterCount = 0;
                foreach (var ch in code)
                {
                    if (char.IsLetter(ch))
                    {
                        letterCount++;
                    }
                    else if (!char.IsDigit(ch))
                    {
                        onlyLettersAndDigits = false;
                        break;
                    }
                }

                string pattern;
                if (!onlyLettersAndDigits)
                {
                    var exactPattern = BuildPatternFromExamples(code);
                    pattern = exactPattern == null ? null : exactPattern.Substring(1, exactPattern.Length - 2);
                }
                else if (letterCount == 0)
                {
                    pattern = "[0-9]{" + code.Length + "}";
                }
                else if (letterCount == code.Length)
                {
                    pattern = "[A-Z]{" + code.Length + "}";
                }
                else
                {
                    pattern = "(?=(?:[0-9]*[A-Z]){" + letterCount + "}[0-9]*$)[A-Z0-9]{" + code.Length + "}";
                }

                if (!string.IsNullOrEmpty(pattern) && !patterns.Contains(pattern))
                {
                    patterns.Add(pattern);
                }
            }

            if (patterns.Count == 0)
            {
                return null;
            }
            if (patterns.Count == 1)
            {
                return "^" + patterns[0] + "$";
            }
            return "^(?:" + string.Join("|", patterns) + ")$";
        }

        /// <summary>
        /// Extracts the first non-empty example code from the comma/semicolon/whitespace-delimited
        /// examples string, so a caller can preview the template with a concrete value.
        /// </summary>
        public string GetFirstExample()
        {
            if (string.IsNullOrWhiteSpace(CodeExamples))
            {
                return null;
            }

            foreach (var raw in CodeExamples.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var normalized = NormalizeCode(raw);
                if (normalized.Length > 0)
                {
                    return normalized;
                }
            }
            return null;
        }

        private static string RenderTemplate(string template, string code)
        {
            if (template == null)
            {
                return null;
            }
            return template.Replace(SubjectCodeToken, code).Trim();
        }

        private static bool PatternMatches(string pattern, string code)
        {
            if (string.IsNullOrWhiteSpace(pattern) || code == null)
            {
                return false;
            }

            try
            {
                return Regex.IsMatch(code, pattern);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    public sealed class TrialSubjectDraft
    {
        public string SubjectCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmrId { get; set; }
        public long DateOfBirthMillis { get; set; }
        public string DisplayLabel { get; set; }
    }
}
