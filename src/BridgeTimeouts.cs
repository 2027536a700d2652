namespace CadCore;

/// <summary>
/// Araç başına timeout: kullanıcı etkileşimli araçlar geniş pencere alır, diğerleri varsayılanı.
/// </summary>
public static class BridgeTimeouts
{
    public const int DefaultMs = 30_000;
    /// <summary>
    /// Interactive tools get 300 s, ten times the 30 s default, because they wait on the user.
    /// </summary>
    public const int InteractiveMs = 300_000;

    /// <summary>
    /// Matching is case-sensitive, unlike the editor guard.
    /// </summary>
    private static readonly HashSet<string> Interactive = new(StringComparer.Ordinal)
    {
        "PromptForObjectSelection",
        "RequestUserApproval",
    };

    public static bool IsInteractive(string? functionName) => functionName != null && Interactive.Contains(functionName);

    public static int ForCommand(string? functionName) => IsInteractive(functionName) ? InteractiveMs : DefaultMs;
}
