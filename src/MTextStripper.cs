using System.Text;

namespace CadCore;

/// <summary>
/// Strips CAD formatting codes from multiline text (MTEXT) to plain, countable human text.
///
/// This is the bridge that makes MTEXT readable by word-counters and analysers built for
/// plain TEXT entities: a DXF MTEXT stores <c>VALUE</c> as the *raw* string, full of inline
/// codes (<c>{\fArial|b0|...;Bold words}</c>, <c>\P</c>, <c>\H2.5x;</c>), so a naive reader
/// counts the nesting braces as real words and sees nothing of the actual sentences.
///
/// <para>Scope is deliberately narrow and lossless: we only erase <i>formatting</i> — we neither
/// repair missing diacritics, nor expand abbreviations, nor interpret numerals/symbols. The
/// author's own characters (diacritics, <c>±</c> <c>°</c> <c>∅</c>…) pass through
/// untouched.</para>
///
/// <para>Recognised DXF MTEXT inline codes:
/// <list type="bullet">
///   <item><c>{ }</c> — grouping braces; stripped (keep their content).</item>
///   <item><c>\P</c> — paragraph break → newline.</item>
///   <item><c>\X</c> — paragraph-break variant inside column text → newline.</item>
///   <item><c>\~</c> — non-breaking space → space.</item>
///   <item><c>\\</c>, <c>\{</c>, <c>\}</c> — literal backslash / brace pass-through.</item>
///   <item><c>\S...;</c> — stacked text (numerator/denominator) → content,
///         with <c>^</c>/<c>#</c> separator flattened to <c>/</c>.</item>
///   <item><c>\K \k \O \o \L \l</c> — strikethrough / overline / underline toggles (no arg) dropped.</item>
///   <item><c>\H \C \F \f \W \Q \T \A \p</c> — value-bearing toggles dropped up to their <c>;</c>.</item>
///   <item><c>%%d %%c %%p %%%</c> — degree, diameter, plus/minus and percent symbols;
///         <c>%%o %%u</c> toggles dropped.</item>
/// </list>
/// </para>
/// </summary>
public static class MTextStripper
{
    /// <summary>Plain-text content of an MTEXT <c>VALUE</c>. Returns an empty string when null or empty.</summary>
    public static string Strip(string? raw)
    {
        // Null becomes an empty string and an empty input is returned as is.
        if (string.IsNullOrEmpty(raw))
            return raw ?? "";

        var sb = new StringBuilder(raw.Length);
        var i = 0;
        while (i < raw.Length)
        {
            var c = raw[i];

            // A lone backslash at the very end fails this test and is kept as a literal character.
            if (c == '\\' && i + 1 < raw.Length)
            {
                var n = raw[i + 1];
                switch (n)
                {
                    case 'P':
                    case 'X':
                        sb.Append('\n');
                        i += 2;
                        continue;
                    case '~':
                        sb.Append(' ');
                        i += 2;
                        continue;
                    case '\\':
                        sb.Append('\\');
                        i += 2;
                        continue;
                    case '{':
                        sb.Append('{');
                        i += 2;
                        continue;
                    case '}':
                        sb.Append('}');
                        i += 2;
                        continue;
                    case 'K': case 'k': case 'O': case 'L': case 'o': case 'l':
                        // Toggle, no argument — drop the 2-char code.
                        i += 2;
                        continue;
                    // The whole stacked run is consumed, and i jumps past its ';' or to the end of
                    // the string.
                    case 'S':
                    {
                        i = AppendStacked(raw, i + 2, sb);
                        continue;
                    }
                    case 'H': case 'C': case 'F': case 'f': case 'W':
                    case 'Q': case 'T': case 'A': case 'p':
                    {
                        // Value-bearing toggle — drop code + argument up to the closing ';'.
                        var semi = raw.IndexOf(';', i + 2);
                        // If no ';' follows, only the backslash is dropped, so the code letter and
                        // its text stay in the output instead of swallowing the rest of the
                        // string.
                        i = semi < 0 ? i + 1 : semi + 1;
                        continue;
                    }
                    // Covers \N and any other code not listed. The letter after the backslash
                    // stays in the output.
                    default:
                        // Unknown/unsupported code: drop just the lead '\' and let the
                        // loop continue with the next char (so any trailing text survives).
                        i++;
                        continue;
                }
            }

            // Escaped braces were handled above, so only unescaped grouping braces get here and
            // are removed.
            if (c == '{' || c == '}')
            {
                // Grouping brace — drop here, keep its enclosed content.
                i++;
                continue;
            }

            // Common AutoCAD %% escapes embedded in MTEXT (e.g. "%%c" = Ø U+00D8).
            if (c == '%' && i + 2 < raw.Length && raw[i + 1] == '%')
            {
                // Matching is case-insensitive, so "%%D" acts like "%%d". Unknown letters fall
                // through and the '%' is copied as is.
                switch (char.ToLowerInvariant(raw[i + 2]))
                {
                    case 'd': sb.Append('°'); i += 3; continue;
                    case 'c': sb.Append('Ø'); i += 3; continue;
                    case 'p': sb.Append('±'); i += 3; continue;
                    case '%': sb.Append('%'); i += 3; continue;
                    case 'o': case 'u': // over/underscore toggles — drop
                        i += 3; continue;
                }
            }

            sb.Append(c);
            i++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Consumes a <c>\S…;</c> stacked-text run starting at <paramref name="start"/> (which sits
    /// just after the <c>\S</c>), appends its content with <c>^</c>/<c>#</c> flattened to
    /// <c>/</c>, and returns the index after the closing <c>;</c>.
    /// </summary>
    private static int AppendStacked(string raw, int start, StringBuilder sb)
    {
        // Only the first ';' ends the run, so a nested code's ';' inside the stack cuts it short.
        var end = raw.IndexOf(';', start);
        var bodyEnd = end < 0 ? raw.Length : end;
        // For example, "1^2" and "1#2" both become "1/2". With no ';', the rest of the string is
        // taken as the body.
        var body = raw.Substring(start, bodyEnd - start).Replace('^', '/').Replace('#', '/');
        // Trimming removes the padding around the stack parts.
        sb.Append(body.Trim());
        return end < 0 ? raw.Length : end + 1;
    }
}
