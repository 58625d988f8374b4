// Stand-in for System.DateOnly, which net48 lacks: a date without time, with only the members the
// licensing client calls, written to and read from JSON as ISO "yyyy-MM-dd" text.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorlaTra.Licensing;

[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly
{
    private const string Format = "yyyy-MM-dd";
    private readonly DateTime _date;

    private DateOnly(DateTime date)
    {
        _date = date.Date;
    }

    public static DateOnly ParseExact(string text)
    {
        return new DateOnly(DateTime.ParseExact(text, Format, CultureInfo.InvariantCulture));
    }

    public override string ToString()
    {
        return _date.ToString(Format, CultureInfo.InvariantCulture);
    }

    private sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return ParseExact(reader.GetString() ?? string.Empty);
        }

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
