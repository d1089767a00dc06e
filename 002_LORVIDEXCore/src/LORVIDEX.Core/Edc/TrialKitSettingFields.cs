namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// The words the Config > Clinical Trials page uses for each setting key.
    /// </summary>
    public static class TrialKitSettingFields
    {
        public static string FriendlyName(string field)
        {
            switch (field)
            {
                case "email": return "TrialKit email";
                case "password": return "TrialKit password";
                case "accesskey": return "access key";
                case "hostid": return "host number";
                case "studyid": return "study number";
                case "siteid": return "site number";
                case "formid": return "imaging form number";
                case "fieldid": return "photo field number";
                case "intervalid": return "visit number";
                case "idexamples": return "subject ID examples";
                default: return string.IsNullOrEmpty(field) ? "setting" : field;
            }
        }
    }
}
