// The app's entry point, as the XAML compiler would generate it (App.g.i.cs) on Windows.
namespace AlbeRo
{
    public static class Program
    {
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        static void Main(string[] args)
        {
            global::Windows.UI.Xaml.Application.Start((p) => new App());
        }
    }
}
