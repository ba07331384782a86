using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraTix.Core;

/// <summary>
/// One serializer for every contract the UIs share with the relay. Both sides speak
/// camelCase; inbound property names match case-insensitively and enums travel as strings.
/// </summary>
public static class Json
{
    /// <summary>
    /// One shared options instance is used for every contract. System.Text.Json locks options after
    /// first use, so settings must be fixed here before anything serializes. Enums travel as
    /// camelCase strings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
