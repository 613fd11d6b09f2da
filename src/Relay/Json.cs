/*
 * Holds two shared serializer settings, both camel-case: one adds a date converter, the other
 * leaves null properties out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TallyConnector.Relay;

internal static class Json
{
    public static readonly JsonSerializerOptions Snapshot =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Converters = { new DateOnlyConverter() } };

    public static readonly JsonSerializerOptions Reply =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}
