using Windows.UI.Xaml;

namespace AlbeRo
{
    public sealed partial class App : Application
    {
        /// <summary>The key the CIRRUS numbers audit hashes patient identities with (empty: an unkeyed hash).</summary>
        public static string aCIPHparms { get { return GetString("ciphparms", string.Empty); } set { SetSetting("ciphparms", value); } }
    }
}
