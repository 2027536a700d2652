using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CadCore;

/// <summary>
/// Self-update staging helpers (desktop auto-update) — the pure,
/// unit-testable seams of the desktop updater: https-only URL validation, the
/// installer file name, the install-scope flag, and the SHA-256 checksum
/// helpers. ASCII-only on purpose — this string is embedded into the module
/// payload at compile time.
/// </summary>
public static class UpdateStaging
{
    public static bool IsValidInstallerUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Installer file name for a release — sanitized so a hostile version
    /// string can't escape the staging directory. "1.11.4" -> "Ixlatia-Setup-1.11.4.exe".
    /// </summary>
    public static string InstallerFileName(string version)
    {
        // Null becomes empty, and each run of characters other than word characters, dots and
        // hyphens, path separators included, becomes one underscore: "1.2/../x" gives "1.2_.._x".
        string safe = Regex.Replace(version ?? "", @"[^\w.-]+", "_");
        // Runs of two or more dots then collapse, so the example ends as "1.2___x", and dots left
        // at either end are trimmed.
        safe = Regex.Replace(safe, @"\.{2,}", "_").Trim('.');
        // A version with only separators left, such as null or "///", is named "unknown".
        if (safe.Trim('_', '-', '.').Length == 0) safe = "unknown";
        return "Ixlatia-Setup-" + safe + ".exe";
    }

    /// <summary>
    /// Scope flag from the module location: all-users installs live
    /// under CommonApplicationData, which needs /ALLUSERS to update in place.
    /// Everything else (per-user installs, null path) is /CURRENTUSER.
    /// </summary>
    public static string InstallScopeFlag(string assemblyLocation, string commonAppDataDir)
    {
        // The empty check matters because every string starts with an empty prefix; without it any
        // location would get /ALLUSERS.
        if (!string.IsNullOrEmpty(commonAppDataDir)
            && assemblyLocation != null
            && assemblyLocation.StartsWith(commonAppDataDir, StringComparison.OrdinalIgnoreCase))
            return "/ALLUSERS";
        return "/CURRENTUSER";
    }

    /// <summary>
    /// The PowerShell watchdog's -Command body: poll until AutoCAD exits
    /// (dies with AutoCAD if AutoCAD never exits), then launch the installer
    /// silently. Single quotes in the path are doubled for PowerShell string
    /// literals so a hostile %APPDATA% path can't break out.
    /// </summary>
    public static string BuildWatchdogCommand(string installerPath, string scopeFlag)
    {
        // Throws on a null path. The escaped path feeds both single-quoted literals, including the
        // /LOG argument.
        string p = installerPath.Replace("'", "''");
        // Doubled braces in the interpolated segment emit single literal braces; the final closing
        // brace sits in a plain string.
        return "while (Get-Process acad -ErrorAction SilentlyContinue) { Start-Sleep -Seconds 3 }; "
            + $"if (Test-Path '{p}') {{ Start-Process -FilePath '{p}' "
            + "-ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART','"
            + scopeFlag + "','/LOG=" + p + ".install.log' }";
    }

    /// <summary>
    /// Full argument string for launching the detached watchdog under powershell:
    /// hidden window, no profile, and only the final -Command is quoted — so the
    /// -Command body (the Start-Process arguments) never inherits extra quote-char
    /// parsing. Kept ASCII-only on purpose (embedded into the module payload).
    /// </summary>
    public static string BuildWatchdogArguments(string installerPath, string scopeFlag) =>
        "-NoProfile -WindowStyle Hidden -Command \""
        + BuildWatchdogCommand(installerPath, scopeFlag) + "\"";

    /// <summary>
    /// Lowercase hex SHA-256 of the file bytes — the checksum format published
    /// in the GitHub release notes. Computed over raw bytes, not text.
    /// </summary>
    public static string ComputeSha256Hex(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Integrity check for a staged installer: true when no expected checksum
    /// was provided (the release predates sha256 in the manifest — unchanged
    /// behavior), otherwise a case-insensitive compare against the hash of the
    /// downloaded bytes. The caller deletes the staged file when this is false.
    /// </summary>
    public static bool ChecksumOkay(string expectedHex, byte[] bytes)
    {
        // Null, empty or whitespace-only input skips hashing.
        if (string.IsNullOrWhiteSpace(expectedHex)) return true;
        // The computed hash is always 64 lowercase hex characters, so a trimmed expected value of
        // any other length fails.
        return string.Equals(ComputeSha256Hex(bytes), expectedHex.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }
}
