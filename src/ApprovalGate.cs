using System.Security.Cryptography;
using System.Text;

namespace CadCore;

/// <summary>
/// Session-scoped approval tokens for write operations. Mirrors the TS side
/// (headless-executor.ts) — when AutoCAD lands, the Add-in will
/// need to validate the same token shape so the user-consent gate is
/// identical.
///
/// Token format: "{nonce}.{hexmac}"
///   nonce  — base64url of 16 random bytes (unique per op)
///   hexmac — HMAC-SHA256(session_key, nonce) in lower-case hex
///
/// Dev tool: the key is a well-known string, so tokens are not a security
/// boundary against a malicious caller. Rejecting them exists to catch
/// accidentally-missing approvals during development.
/// </summary>
public sealed class ApprovalGate
{
    private readonly byte[] _key;
    private readonly HashSet<string> _usedNonces = new();

    public ApprovalGate(string sessionKey)
    {
        // An empty key is refused at construction, so every gate signs with a non-empty key.
        if (string.IsNullOrEmpty(sessionKey)) throw new ArgumentException("sessionKey required");
        _key = Encoding.UTF8.GetBytes(sessionKey);
    }

    /// <summary>
    /// Markers beginning with <c>ign_</c> are lint-override tokens, not
    /// plain write approvals (BiriktirilmisWriteTool.md). The render with
    /// lint ignored is still seq-bound and still needs an authorizing
    /// token — just a distinct kind with a bigger reward. Because they are
    /// separate markers there is no mechanical upgrade path from the mixed
    /// token.
    /// </summary>
    public const string LintOverridePrefix = "ign_";

    /// <summary>
    /// True when a token carries the lint-override marker. The HMAC check
    /// itself is marker-agnostic (the prefix is part of the nonce and is
    /// covered by it), so this is a pure classification helper.
    /// </summary>
    public static bool IsLintOverride(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        var dot = token.IndexOf('.');
        // This uses the same first-dot split as Validate; with no nonce, the token is never
        // classed as an override.
        if (dot <= 0) return false;
        return token[..dot].StartsWith(LintOverridePrefix, StringComparison.Ordinal);
    }

    public Result Validate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return new Result(false, "Missing approval token.");
        // The first dot splits the token, so the nonce may not contain a dot while the MAC part
        // may.
        var dot = token.IndexOf('.');
        // A dot at position 0 means an empty nonce, and a trailing dot means an empty MAC; both
        // are rejected before any HMAC work.
        if (dot <= 0 || dot == token.Length - 1)
            return new Result(false, "Malformed approval token.");
        var nonce = token[..dot];
        var macHex = token[(dot + 1)..];
        var expected = ComputeHmacHex(_key, nonce);
        if (!FixedTimeEquals(macHex, expected))
            return new Result(false, "Invalid approval token signature.");
        // Runs only after the signature check, so a forged token never consumes a nonce.
        // HashSet.Add returns false on a repeat, which makes each token single-use for this gate
        // instance.
        if (!_usedNonces.Add(nonce))
            return new Result(false, "Approval token already used.");
        return new Result(true, null);
    }

    /// <summary>Exposed as a static so tests / helper tools can mint a token
    /// without constructing a session gate instance.</summary>
    public static string Mint(string sessionKey, string nonce)
    {
        var macHex = ComputeHmacHex(Encoding.UTF8.GetBytes(sessionKey), nonce);
        return $"{nonce}.{macHex}";
    }

    private static string ComputeHmacHex(byte[] key, string message)
    {
        using var h = new HMACSHA256(key);
        var data = Encoding.UTF8.GetBytes(message);
        var hash = h.ComputeHash(data);
        var sb = new StringBuilder(hash.Length * 2);
        // Lower-case "x2" matches the documented hexmac form; an upper-case MAC fails the byte
        // comparison.
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        var ba = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // Length is compared first because CryptographicOperations.FixedTimeEquals returns false
        // on unequal lengths; only the byte comparison itself runs in constant time.
        return ba.Length == bb.Length
            && CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    public sealed record Result(bool Ok, string? Reason);
}
