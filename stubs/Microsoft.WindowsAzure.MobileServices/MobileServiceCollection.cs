// Stand-in for the Azure Mobile Services SDK's MobileServiceCollection<TTable, TCol> (not served here): the observable
// list the app binds to. Filling it from a table query is not stood in for: no caller loads one; they Add and Clear.
using System.Collections.ObjectModel;

namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceCollection<TTable, TCol> : ObservableCollection<TCol>
    {
    }
}
