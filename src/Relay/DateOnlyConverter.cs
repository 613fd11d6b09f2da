using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TallyConnector.Relay;

/// <summary>Reads and writes dates as <c>yyyy-MM-dd</c> - the format the voucher rules and
/// the Tally import both use, whatever culture the PC running either end has set.</summary>
internal sealed class DateOnlyConverter : JsonConverter<DateOnly>
{
    private const string Format = "yyyy-MM-dd";

    /// <summary>
    /// A missing or null string becomes empty, which ParseExact rejects with a FormatException
    /// rather than a null dereference; the serializer surfaces that as a JsonException.
    /// </summary>
    public override DateOnly Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        DateOnly.ParseExact(reader.GetString() ?? string.Empty, Format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture keeps the digits and separators fixed, so the output is the same on every
    /// PC.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
}
