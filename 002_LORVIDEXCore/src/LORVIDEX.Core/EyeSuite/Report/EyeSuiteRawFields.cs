/*
 * Reads the program abbreviation, pupil size and comment as strings from the first Java-serialized
 * object in an exam's bytes. It looks in the nested "sEye" and "sProg" objects. Any missing
 * object, missing field, null or non-array value leaves that property as an empty string, so the
 * result is never null.
 */
namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The raw exam fields beside the typed reader's port: the program
    /// abbreviation (sProg.examAbb) and the comment / pupil text fields.
    /// </summary>
    internal sealed class EyeSuiteRawFields
    {
        public string ProgramAbbreviation { get; private set; } = string.Empty;
        public string PupilSize { get; private set; } = string.Empty;
        public string Comment { get; private set; } = string.Empty;

        public static EyeSuiteRawFields Read(byte[] exambin)
        {
            var r = new EyeSuiteRawFields();
            // If the first object read is not a JavaObject, an instance with all three fields
            // empty is returned.
            if (!(JavaObjectStream.ReadFirst(exambin) is JavaObject top))
                return r;
            if (top.TryGetField("sEye", out object eye) && eye is JavaObject eo)
            {
                r.PupilSize = Chars(eo, "szPupilSize");
                r.Comment = Chars(eo, "szComment");
            }
            if (top.TryGetField("sProg", out object prog) && prog is JavaObject po)
                r.ProgramAbbreviation = Chars(po, "examAbb");
            return r;
        }

        /// <summary>
        /// Turns a char-array field into a string; anything that does not convert to a char array
        /// yields the empty string.
        /// </summary>
        private static string Chars(JavaObject o, string name)
        {
            if (!o.TryGetField(name, out object v) || v == null)
                return string.Empty;
            var arr = v as JavaArray;
            var chars = arr?.ToCharArray();
            return chars != null ? new string(chars) : string.Empty;
        }
    }
}
