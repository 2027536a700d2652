using System.Text.Json;
using System.Text.Json.Serialization;

namespace CadCore;

// A single named assignment; `Value` may be null (attribute addressed by
// name but deliberately unset).
public sealed record DynamicPropAssignment(string Name, object? Value);
