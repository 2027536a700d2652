namespace CadCore;

/// <summary>Dinamik blok özelliği: ad, değer, salt-okunurluk, izinli değerler ve açıklama.</summary>
public sealed record DynamicProp(string Name, object? Value, bool ReadOnly = false, IReadOnlyList<object>? Choices = null, string? Description = null);
