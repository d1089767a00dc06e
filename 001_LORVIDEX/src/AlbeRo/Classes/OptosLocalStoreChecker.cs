using System;
using System.IO;
using System.Linq;

namespace AlbeRo.Classes
{
    /// <summary>The Optos store's database, as the settings page names it.</summary>
    internal static class OptosLocalStoreReader
    {
        /// <summary>The standard name of the Optos store's database.</summary>
        public const string DatabaseFileName = "OptosImaging.mdb";
    }

    /// <summary>What a look at an Optos store folder found.</summary>
    internal sealed class OptosLocalStoreCheckResult
    {
        public bool Ok { get; set; }
        /// <summary>One sentence for the Optos card.</summary>
        public string Headline { get; set; }
    }

    /// <summary>Looks at a folder given as the Optos store: it must be there and hold the store's database.</summary>
    internal sealed class OptosLocalStoreChecker
    {
        public OptosLocalStoreCheckResult Check(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return new OptosLocalStoreCheckResult { Headline = "No Optos folder has been chosen yet." };
            }
            try
            {
                if (!Directory.Exists(path))
                {
                    return new OptosLocalStoreCheckResult { Headline = "DradeZa cannot open " + path + ". Check that the Optos PC is on, then try again." };
                }
                string[] databases = Directory.GetFiles(path, "*.mdb", SearchOption.TopDirectoryOnly);
                if (databases.Length == 0)
                {
                    return new OptosLocalStoreCheckResult { Headline = "That folder holds no Optos database. Pick the folder that holds " + OptosLocalStoreReader.DatabaseFileName + "." };
                }
                bool standard = databases.Any(file => string.Equals(Path.GetFileName(file), OptosLocalStoreReader.DatabaseFileName, StringComparison.OrdinalIgnoreCase));
                return new OptosLocalStoreCheckResult
                {
                    Ok = true,
                    Headline = standard
                        ? "DradeZa can read the Optos store (" + OptosLocalStoreReader.DatabaseFileName + ")."
                        : "DradeZa can read the Optos store (" + databases.Length.ToString() + " database files)."
                };
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                return new OptosLocalStoreCheckResult { Headline = "DradeZa is not allowed to read " + path + " (" + ex.GetType().Name + ")." };
            }
        }
    }
}
