namespace LORVIDEX.Core.Patients
{
    /// <summary>
    /// Whether a patient edit (PUT Patient/{id}) was taken by the API. The app's response check lets a 409 Conflict
    /// through without throwing, so the status itself says whether the edit landed: only a 2xx answer is an accepted edit.
    /// </summary>
    public static class PatientEditEchoRules
    {
        public static bool IsPutAccepted(int statusCode)
        {
            return statusCode >= 200 && statusCode <= 299;
        }
    }
}
