using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class IngestTests
    {
        sealed class Host : IFilenameParserHost
        {
            public readonly List<string> Failures = new List<string>();
            public bool IsDebugLoggingEnabled { get { return false; } }
            public Task<string> TryReadImageTitleAsync() { return Task.FromResult<string>(null); }
            public Task<DateTimeOffset> TryReadImageDateTakenAsync() { return Task.FromResult(default(DateTimeOffset)); }
            public FilenameParserDeviceMatch TryMatchConfiguredDeviceTag(string fileNameLower) { return null; }
            public Task WriteErrorLogAsync(string category, string message, string details) { return Task.CompletedTask; }
            public void LogParseFailure(string message, Exception exception) { Failures.Add(message); }
        }

        // One inbox sweep: files still owed a retry and files the caller skips are passed over, the batch stops at
        // its size, and a failed file comes back once its one-minute wait is over.
        [Fact]
        public async Task InboxBatchSkipsWaitingFilesUntilTheirRetryIsDue()
        {
            var listing = new[] { "a", "b", "c", "d", "e", "f" };
            Func<uint, uint, Task<IReadOnlyList<string>>> fetch =
                (start, count) => Task.FromResult<IReadOnlyList<string>>(listing.Skip((int)start).Take((int)count).ToList());
            var book = new InboxRetryBook();
            var now = new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
            book.NoteFailure("b", InboxFileOutcome.AccessDenied, now);

            var batch = await InboxBatchRules.SelectBatchAsync(fetch, p => p, book, now.AddSeconds(30), 3, p => p == "d");
            var later = await InboxBatchRules.SelectBatchAsync(fetch, p => p, book, now.AddMinutes(1), 3, p => p == "d");

            Assert.Equal(new[] { "a", "c", "e" }, batch);
            Assert.Equal(new[] { "a", "b", "c" }, later);
        }

        // The agent's staging: a file from a device subfolder gets the folder's device tag, and the parser reads
        // device, names, record number, eye and birth date from the tagged name.
        [Fact]
        public async Task AgentTaggedNameParsesIntoPatientMetadata()
        {
            string baseName = "DOE_JOHN_19700102_OD_12345";
            Assert.True(IngestFileCatalog.IsSupportedExtension("JPG"));
            Assert.Null(IngestFileCatalog.TryGetDeviceTag(baseName));
            baseName += IngestFileCatalog.BuildDeviceTag(" hfa3 ");

            var parsed = await FilenameMetadataParser.ParseAsync(baseName, ".jpg", new Host());

            Assert.Equal("HFA3", IngestFileCatalog.TryGetDeviceTag(baseName));
            Assert.Equal("HFA", parsed["device"]);
            Assert.Equal("DOE", parsed["lastname"]);
            Assert.Equal("JOHN", parsed["firstname"]);
            Assert.Equal("12345", parsed["emrid"]);
            Assert.Equal("OD", parsed["eye"]);
            Assert.Equal("86400000", parsed["dob"]);
        }

        // A reviewed template's compact birth date that reads as two dates (day and month both 12 or lower) is dropped,
        // not taken month-first; one that reads as only one date is kept.
        [Fact]
        public void TemplateDropsBirthDateThatReadsBothWays()
        {
            var profile = new DeviceInterpretationProfile { FilenameTemplate = new DeviceFilenameTemplate { Delimiter = "_",
                PositionToField = new Dictionary<int, string> { { 0, "lastname" }, { 1, "firstname" }, { 2, "dob" } } } };

            Assert.True(DeviceInterpretationProfileRules.TryParseFilenameTemplate("DOE_JANE_05121980", profile, out var ambiguous));
            Assert.True(DeviceInterpretationProfileRules.TryParseFilenameTemplate("DOE_JANE_20050315", profile, out var plain));

            Assert.False(ambiguous.ContainsKey("dob"));
            Assert.True(plain.ContainsKey("dob"));
        }

        // Names the parser cannot use: a bad birth date and an untagged unknown shape give no metadata (the agent
        // then counts the file unrecognised); a tagged name cut short is reported to the host, not thrown.
        [Theory]
        [InlineData("DOE_JOHN_19701302_OD_12345_-HFA3-_", false, false)]
        [InlineData("holiday photo 2", false, false)]
        [InlineData("DOE_-EXTRACTED-_", true, true)]
        public async Task ParserRefusesUnusableNames(string name, bool hasResult, bool failureLogged)
        {
            var host = new Host();
            var parsed = await FilenameMetadataParser.ParseAsync(name, ".pdf", host);

            Assert.Equal(hasResult, parsed != null);
            Assert.Equal(failureLogged, host.Failures.Count == 1);
            Assert.False(parsed != null && parsed.ContainsKey("emrid"));
        }
    }
}
