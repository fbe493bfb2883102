/*
 * Holds the shared serializer options (camelCase names, nesting capped at 16) and a shape check
 * that callers run on a parsed JSON root before they read any property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixdano.Licensing;

internal static class JsonRules
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 16,
    };

    public static void RequireProperties(JsonElement root, params string[] required)
    {
        if (root.ValueKind != JsonValueKind.Object) throw LicenseException.InvalidReceipt();
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Any repeated name fails, so a later lookup can never land on one of two conflicting
        // values.
        foreach (var property in root.EnumerateObject()) if (!names.Add(property.Name)) throw LicenseException.InvalidReceipt();
        if (required.Any(name => !names.Contains(name))) throw LicenseException.InvalidReceipt();
    }
}
