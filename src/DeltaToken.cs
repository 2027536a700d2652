using System.Globalization;

namespace CadCore;

/// <summary>
/// The delta checkpoint token: the exact string <c>"cp:" + docId + ":" + seq</c>.
///
/// <b>Parse convention:</b> split on <c>:</c> expecting exactly 3 parts, the first
/// being <c>"cp"</c>, the doc-id slot non-empty, and <c>seq</c> parsing as an integer. Any other
/// shape is rejected. The doc-id is taken <i>literally</i> from the token and not validated
/// here.
/// </summary>
public static class DeltaToken {

    public static string Format(string docId, long seq) => $"cp:{docId}:{seq}";

    public static bool TryParse(string? token, out string docId, out long seq) {
        docId = "";
        seq = 0;

        if (string.IsNullOrEmpty(token)) {
            return false;
        }

        string[] parts = token.Split(':');
        // A doc-id containing ':' yields more than three parts and is rejected, so Format output
        // only round-trips for colon-free ids.
        if (parts.Length != 3 || parts[0] != "cp" || parts[1].Length == 0) {
            return false;
        }

        // NumberStyles.Integer accepts a leading sign and surrounding whitespace, so "cp:d: -5"
        // parses to seq -5.
        if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out seq)) {
            return false;
        }

        docId = parts[1];
        return true;
    }
}
