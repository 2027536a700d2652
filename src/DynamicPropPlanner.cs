/*
 * Checks requested values against a block's dynamic properties and sends each requested key either
 * to a dynamic property or to a block attribute. Plan matches each key to a property without
 * regard to case. It rejects unknown keys, read-only properties and values outside a property's
 * choices, and it gathers errors instead of throwing, so every bad key is reported in one pass.
 * Route tries dynamic properties first and then attributes, keyed by the block's own spelling.
 * Both methods share the Names and Text helpers, and SameValue compares numbers by value, so 20
 * and "20.0" match.
 */
using System.Globalization;

namespace CadCore;

public static class DynamicPropPlanner
{
    public static DynamicPropPlan Plan(
        IReadOnlyList<DynamicProp> available,
        IReadOnlyDictionary<string, object> requested)
    {
        List<DynamicPropAssignment> apply = [];
        List<string> errors = [];

        // A null or empty request returns an empty plan with no errors.
        if (requested is null || requested.Count <= 0)
            return new(apply, errors);

        IReadOnlyList<DynamicProp> have = available ?? Array.Empty<DynamicProp>();
        // A block with no dynamic properties gets one error per requested key, and nothing is
        // applied.
        if (have.Count == 0)
        {
            foreach (string key in requested.Keys)
                errors.Add($"'{key}': bu blok dinamik parametre taşımıyor (statik blok).");
            return new(apply, errors);
        }

        foreach (KeyValuePair<string, object> entry in requested)
        {
            (string key, object? value) = entry;
            // If two property names differ only by case, the first one wins. The assignment uses
            // prop.Name, not the caller's spelling.
            DynamicProp? prop = have.FirstOrDefault(
                p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
            if (prop is null)
            {
                errors.Add($"'{key}': böyle bir dinamik parametre yok. Mevcut olanlar: {Names(have)}.");
                continue;
            }

            if (prop.ReadOnly)
            {
                errors.Add($"'{prop.Name}': salt-okunur parametre, değeri değiştirilemez.");
                continue;
            }

            IReadOnlyList<object>? choices = prop.Choices;
            // Null or empty choices accept any value. For example, with choices [10, 20], a value
            // of "20" parses to 20.0 and is accepted.
            if (choices is { Count: > 0 } && !choices.Any(c => SameValue(c, value)))
            {
                errors.Add($"'{prop.Name}': '{Text(value)}' kabul edilen bir değer değil. " +
                           $"Seçenekler: {string.Join(", ", choices.Select(Text))}.");
                continue;
            }

            // The value is stored as the caller gave it, not converted to the type of the matching
            // choice.
            apply.Add(new(prop.Name, value));
        }

        return new(apply, errors);
    }

    private static string Names(IReadOnlyList<DynamicProp> have) =>
        string.Join(", ", have.Select(p => $"'{p.Name}'"));

    public static BlockPropRouting Route(
        IReadOnlyList<DynamicProp> dynamicProps,
        IReadOnlyDictionary<string, string> attributes,
        IReadOnlyDictionary<string, object> requested)
    {
        // These dictionaries are keyed by the block's spelling, so requested keys that differ only
        // by case land in the same entry, and the later key overwrites the earlier one.
        Dictionary<string, object> dynamic = new(StringComparer.Ordinal);
        Dictionary<string, string> inAttr = new(StringComparer.Ordinal);
        Dictionary<string, string> resolved = new(StringComparer.Ordinal);
        List<string> errors = [];

        if (requested is null || requested.Count <= 0)
            return new(dynamic, inAttr, resolved, errors);

        IReadOnlyList<DynamicProp> props = dynamicProps ?? Array.Empty<DynamicProp>();
        foreach (KeyValuePair<string, object> entry in requested)
        {
            (string key, object value) = entry;
            DynamicProp? prop = props.FirstOrDefault(
                p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
            // A dynamic property wins over an attribute with the same name.
            if (prop is not null)
            {
                dynamic[prop.Name] = value;
                resolved[prop.Name] = "dynamic";
                continue;
            }

            string? attrName = attributes?.Keys.FirstOrDefault(
                t => string.Equals(t, key, StringComparison.OrdinalIgnoreCase));
            if (attrName is not null)
            {
                // Attribute values become text through Text, so 2.5 is stored as "2.5" in any
                // current culture.
                inAttr[attrName] = Text(value);
                resolved[attrName] = "attribute";
                continue;
            }

            // The error lists what the block does offer, so the caller can correct the key.
            List<string> have = [];
            if (props.Count > 0) have.Add("parametreler: " + Names(props));
            if (attributes is { Count: > 0 })
                have.Add("attribute'lar: " + string.Join(", ", attributes.Keys.Select(t => $"'{t}'")));
            errors.Add(have.Count == 0
                ? $"'{key}': bu blokta ne dinamik parametre ne attribute var."
                : $"'{key}': ne dinamik parametre ne attribute ({string.Join("; ", have)}).");
        }

        return new(dynamic, inAttr, resolved, errors);
    }

    private static bool SameValue(object? allowed, object? requested)
    {
        // Null matches only null.
        if (allowed is null || requested is null)
            return allowed is null && requested is null;

        // The numeric comparison runs only when both sides parse as numbers. If either side does
        // not parse, the values are compared as text without regard to case.
        if (TryNumber(allowed, out double a) && TryNumber(requested, out double b))
            return Math.Abs(a - b) < 1e-9;

        return string.Equals(Text(allowed), Text(requested), StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryNumber(object v, out double result)
    {
        switch (v)
        {
            case double d:
                result = d;
                return true;
            case float f:
                result = f;
                return true;
            case int i:
                result = i;
                return true;
            case long l:
                result = l;
                return true;
            case short s:
                result = s;
                return true;
            case decimal m:
                result = (double)m;
                return true;
            case string text:
                // Parsing uses the invariant culture after trimming, so " 1.5 " parses, while
                // "1,5" fails because Float style does not allow thousands separators.
                return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            default:
                result = 0d;
                return false;
        }
    }

    /// <summary>
    /// Invariant formatting keeps display and text comparison the same in every culture. Float and
    /// decimal values are widened to double first.
    /// </summary>
    private static string Text(object? v) => v switch
    {
        null => "",
        double d => d.ToString(CultureInfo.InvariantCulture),
        float f => ((double)f).ToString(CultureInfo.InvariantCulture),
        decimal m => ((double)m).ToString(CultureInfo.InvariantCulture),
        _ => v.ToString()?.Trim() ?? ""
    };
}

/// <summary>
/// Resolved maps each routed name to "dynamic" or "attribute".
/// </summary>
public sealed record BlockPropRouting(
    IReadOnlyDictionary<string, object>? Dynamic,
    IReadOnlyDictionary<string, string>? Attributes,
    IReadOnlyDictionary<string, string>? Resolved,
    IReadOnlyList<string> Errors);

public sealed record DynamicPropPlan(
    IReadOnlyList<DynamicPropAssignment> Apply,
    IReadOnlyList<string> Errors);

public sealed record DynamicPropPayload(
    Dictionary<string, object>? Values,
    Dictionary<string, object>? Choices,
    List<string>? ReadOnly,
    Dictionary<string, object>? Descriptions = null);
