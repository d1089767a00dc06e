using System;

namespace LORVIDEX.Core.Connectors {

    /// <summary>The one settings save rule for a focus-change path across the typed-but-unsaved setting boxes (the Heyex
    ///        study-directory path, the ImageNet 5 database folder). A click on a neighbouring gear card moved the page's
    ///        keyboard focus and orphaned exactly what a text box holds between keystrokes — the text — logging OnGotFocus
    ///        but never OnLostFocus. The burned connection could not then be cured by bringing the OCT medium up and
    ///        pressing Test (that proof exists, recorded correctly): the path was never saved, so nothing had changed. This is
    ///        also the path the owner's hands actually took, so the keyboard-only Save button carried the same failure.
    ///        Decided by value rather than by whichever event model raises the check, because the WinForms pin (.NET 2.0)
    ///        sits between the two: it cannot raise WPF's FrameworkElement.Unloaded and has no UserControl.BindingContext to
    ///        listen on, so a Load/Unloaded-based net-anchor cannot cross the pin. Kept net-free and Windows-free so the two
    ///        Windows gear cards and the two unit tests decide by the same rule — an untested path that leaves a box holding
    ///        typed text reproduces the bug untested, which is exactly how this one shipped.
    /// </summary>
    public static class TypedSettingBox {

        /// <summary>What a leave of one box should do. The box is trimmed first, so pasted trailing whitespace cannot keep
        ///        a box dirty of its own accord and cause an exit to keep prompting.</summary>
        public static TypedSettingBoxLeave OnLeave(string boxText, string savedValue) {
            string typed = (boxText ?? string.Empty).Trim();
            if (typed.Length == 0) { return TypedSettingBoxLeave.ShowSaved; }
            return string.Equals(typed, (savedValue ?? string.Empty).Trim(), StringComparison.Ordinal)
                ? TypedSettingBoxLeave.Keep
                : TypedSettingBoxLeave.Save;
        }
    }
}
