using System;
using System.IO;

namespace AlbeRo.Classes
{
    /// <summary>Whether DradeZa can leave its working files in a folder (write and remove a small file there).</summary>
    internal static class ImportLeaseService
    {
        public static bool CanWriteFolder(string path, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                message = "No folder was given.";
                return false;
            }
            string probe = Path.Combine(path.Trim(), ".dradeza-lease-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is NotSupportedException || ex is ArgumentException)
            {
                message = "DradeZa cannot write in " + path.Trim() + " (" + ex.GetType().Name + ").";
                return false;
            }
        }
    }
}
