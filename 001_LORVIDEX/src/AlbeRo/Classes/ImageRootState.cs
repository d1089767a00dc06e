namespace AlbeRo.Classes
{
    /// <summary>Where the connectors look for device pictures: the folders given on the settings page.</summary>
    internal static class ImageRootState
    {
        /// <summary>Records the EyeSuite photos folder, as the page and the connector read it back.</summary>
        public static void SetEyeSuiteImagesPath(string path)
        {
            ConfigService.SetEyeSuiteImagesGrantPath(path);
        }

        /// <summary>Grants the EyeSuite photos folder at the path.</summary>
        public static void SetEyeSuiteImagesGrantToken(string path)
        {
            ConfigService.SetEyeSuiteImagesGrantFromPath(path);
        }
    }
}
