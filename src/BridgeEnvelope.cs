using System.Text.Json;

namespace CadCore;

/// <summary>Köprü süreciyle satır tabanlı JSON protokolü.</summary>
public static class BridgeEnvelope
{
    /// <summary>Çıkış sentinel'i.</summary>
    public const string ExitSentinel = "__EXIT__";

    /// <summary>
    /// Geçerli request satırı: JSON nesne + boş olmayan string functionName. functionParams varsa ve
    /// null değilse ham metni paramsJson'a alınır; yoksa "{}" kalır.
    /// </summary>
    public static bool TryParseRequest(string? line, out string functionName, out string paramsJson)
    {
        functionName = "";
        paramsJson = "{}";
        // Null, empty or whitespace lines are rejected before parsing.
        if (string.IsNullOrWhiteSpace(line)) return false;

        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (!doc.RootElement.TryGetProperty("functionName", out var n)) return false;
            var name = n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            if (string.IsNullOrEmpty(name)) return false;
            functionName = name;
            // A missing or explicit null functionParams leaves paramsJson as "{}"; other values,
            // even non-objects, pass through raw.
            if (doc.RootElement.TryGetProperty("functionParams", out var p) && p.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                paramsJson = p.GetRawText();
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON returns false instead of throwing, so one bad line does not stop the
            // reader.
            return false;
        }
    }

    /// <summary>
    /// The error payload is serialized twice: content is a JSON string holding an object with an
    /// error field, not a nested object.
    /// </summary>
    public static string Error(string message) => JsonSerializer.Serialize(new { status = 1, content = JsonSerializer.Serialize(new { error = message }) });
}
