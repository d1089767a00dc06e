#pragma warning disable 1591

namespace AlbeRo {
    
    
    /// <summary>
    /// SelectPatientPage
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("AlbeRo", "1.0.0.0")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification="Generated code.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1812", Justification="Generated code.")]
    public sealed partial class SelectPatientPage : global::Windows.UI.Xaml.Controls.Page, global::Windows.UI.Xaml.Markup.IComponentConnector, global::Windows.UI.Xaml.Markup.IComponentConnector2 {
    }
}

#pragma warning restore 1591
