namespace CadCore;

/// <summary>
/// Decides whether a first-chance managed exception + its formatted stack
/// trace is a KNOWN harmless AutoCAD artifact that must NOT open AutoCAD's
/// "Windows Debugger" dialog and must NOT enter the bug file.
///
/// The offending trace:
///
///     [AutoCAD managed agent] Windows Debugger (first-chance managed):
///         System.NullReferenceException: Object reference not set to an
///     instance of an object.
///             at
///     Autodesk.AutoCAD.Windows.AcMgPaletteSet.ThemeModified(Object cookie)
///             at Autodesk.AutoCAD.Windows.AcMgPaletteSet.OnThemeModified(…)
///
/// i.e. `System.NullReferenceException` whose stack contains a frame in
/// `Autodesk.AutoCAD.Windows.AcMgPaletteSet.ThemeModified` — a palette's
/// theme-refresh handler failing while a palette is up.
///
/// MATCH RULE (exact, no containment creep): exception type is exactly
/// `System.NullReferenceException`, AND the stack trace contains the exact
/// frame substring `Autodesk.AutoCAD.Windows.AcMgPaletteSet.ThemeModified`.
/// Any OTHER first-chance exception shape — different type, or the same type
/// from any other stack — is NOT matched and stays fully visible (dialog +
/// bug-file entry).
/// </summary>
public static class ExceptionDialogFilter
{
    /// <summary>
    /// The frame that MUST appear in the stack for a match,
    /// `Autodesk.AutoCAD.Windows.AcMgPaletteSet.ThemeModified`.
    /// </summary>
    private const string PaletteThemeFrame =
        "Autodesk" + ".AutoCAD" + ".Windows" + ".AcMgPaletteSet" + ".ThemeModified";

    /// <summary>
    /// Pure core — the decision over raw strings, so it is trivially
    /// unit-testable without .NET exception objects.
    /// </summary>
    /// <param name="exceptionTypeName">The exception's full CLR type name
    /// (e.g. "System.NullReferenceException").</param>
    /// <param name="stackTrace">The exception's formatted stack trace
    /// (<c>Exception.StackTrace</c>).</param>
    /// <returns>True iff the type is EXACTLY
    /// <c>System.NullReferenceException</c> AND the stack contains the exact
    /// <c>…AcMgPaletteSet.ThemeModified</c> frame. Every other combination
    /// returns false (stays visible).</returns>
    public static bool IsPaletteThemeCrash(string? exceptionTypeName, string? stackTrace)
    {
        // Exact exception type: NOT a substring / endswith — only "System.NullReferenceException" counts.
        if (string.IsNullOrEmpty(exceptionTypeName) || string.IsNullOrEmpty(stackTrace))
            return false;
        // Ordinal equality, so a type deriving from NullReferenceException (different FullName)
        // does not match.
        if (!string.Equals(exceptionTypeName, "System.NullReferenceException", StringComparison.Ordinal))
            return false;

        // Must carry the exact frame; case-sensitive Ordinal Contains.
        return stackTrace.Contains(PaletteThemeFrame, StringComparison.Ordinal);
    }

    /// <summary>
    /// Convenience overload over a live <c>Exception</c>. Reads
    /// <c>GetType().FullName</c> (the exact CLR type, e.g.
    /// "System.NullReferenceException") and <c>StackTrace</c>.
    /// </summary>
    public static bool ShouldSuppress(System.Exception? e) =>
        e != null && IsPaletteThemeCrash(e.GetType().FullName, e.StackTrace);
}
