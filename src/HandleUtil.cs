using System.Globalization;

namespace CadCore;

/// <summary>
/// Handles are hex strings (e.g. "2A7F"); this helper converts them to longs.
/// </summary>
public static class HandleUtil
{
    public static long Parse(string handle)
    {
        // Throws on empty, non-hex or overflowing input; hex parsing accepts no "0x" prefix or
        // sign.
        return long.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    public static bool TryParse(string handle, out long value)
    {
        value = 0;
        // Blank input fails early, leaving value at 0.
        if (string.IsNullOrWhiteSpace(handle)) return false;
        return long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }
}
