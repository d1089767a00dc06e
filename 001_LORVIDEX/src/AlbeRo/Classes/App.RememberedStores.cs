using System.Globalization;
using Windows.UI.Xaml;

namespace AlbeRo
{
    public sealed partial class App : Application
    {
        /// <summary>
        /// The store the settings pages remember typed values for: the signed-in tenant ("tenant42"), or "local"
        /// before anyone has signed in on this PC.
        /// </summary>
        public static string appStoreIdentifier
        {
            get { return aTenantId.HasValue ? "tenant" + aTenantId.Value.ToString(CultureInfo.InvariantCulture) : "local"; }
        }
    }
}
