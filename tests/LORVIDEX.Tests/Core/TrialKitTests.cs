using System;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.TrialKit;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class TrialKitTests
    {
        // The subject lookup and the visit pick as the service joins them: the subject record is found by the
        // record number, its sub_id read, and of two visits offering the form the open one is chosen.
        [Fact]
        public void ResponsesResolveSubjectAndPickTheOpenVisit()
        {
            var parser = new TrialKitResponseParser();
            var subjects = parser.InterpretBody(
                "{\"data\":[{\"sub_id\":\"5500\",\"profile_id\":\"MRN-41\"},{\"sub_id\":\"5501\",\"profile_id\":\"mrn-42\"}]}");
            var visits = parser.InterpretBody(
                "{\"visits\":[" +
                "{\"int_id\":\"10\",\"int_name\":\"Baseline\",\"start\":\"01/05/2026\",\"end\":\"01/20/2026\"," +
                "\"form_list\":[{\"form_id\":\"F9\",\"form_status\":\"1\"}]}," +
                "{\"int_id\":\"11\",\"int_name\":\"Week 4\",\"start\":\"2026-02-01\",\"end\":\"2026-02-15\"," +
                "\"form_list\":[{\"form_id\":\"F9\",\"form_status\":\"-1\"},{\"form_id\":\"F2\"}]}]}");

            var subject = parser.FindSubjectRecord(subjects.Token, " MRN-42 ");
            var forms = parser.ExtractScheduledForms(visits.Token);
            var pick = TrialKitSchedule.PickIntervalForForm(forms, "f9");

            Assert.Equal(TrialKitResponseBodyKind.Json, subjects.Kind);
            Assert.Equal("5501", parser.FindFirstStringValue(subject, "sub_id"));
            Assert.Equal(3, forms.Count);
            Assert.Equal(new DateTime(2026, 2, 1), forms[1].WindowStart);
            Assert.True(pick.Found);
            Assert.Equal("11", pick.IntervalId);
            Assert.Equal("Week 4", pick.IntervalName);
        }

        // What a failed call looks like: an empty body, a gateway's HTML page, and the vendor's error envelope.
        [Theory]
        [InlineData("  ", TrialKitResponseBodyKind.EmptyBody, null)]
        [InlineData("<html>502 Bad Gateway</html>", TrialKitResponseBodyKind.NonJsonText, null)]
        [InlineData("{\"error\":\"invalid api key\",\"data\":[]}", TrialKitResponseBodyKind.VendorError, "invalid api key")]
        public void InterpretBodyClassifiesFailedResponses(string body, TrialKitResponseBodyKind kind, string vendorError)
        {
            var envelope = new TrialKitResponseParser().InterpretBody(body);
            Assert.Equal(kind, envelope.Kind);
            Assert.Equal(vendorError, envelope.VendorErrorText);
        }

        // A scanned birth date stamped with a site's positive UTC offset keeps the day it names.
        [Fact]
        public void BarcodeBirthDateKeepsTheDayOfItsOwnOffset()
        {
            var parsed = LORVIDEX.Core.Trial.PatientBarcodeParser.Parse("mrn:42\ndob:1980-05-01T00:00:00+02:00", null);

            Assert.Equal(new DateTime(1980, 5, 1), parsed.DateOfBirth);
        }
    }
}
