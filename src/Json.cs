/*
 * Serializes and deserializes wire objects with one shared option set. On write, null properties
 * are dropped. Property names are matched exactly as declared in C#, and numbers may arrive as
 * strings. DateTime travels as fractional epoch seconds and Guid as an uppercase hyphenated
 * string. Both Decode overloads turn any deserialization failure, including one thrown by a
 * converter, into null, so callers check for null instead of catching.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenroria;

/// The wire dialect's JSON: no nulls, epoch-seconds dates, upper GUIDs.
public static class Json
{
    public static readonly JsonSerializerOptions Wire = Make();
    private static JsonSerializerOptions Make() => new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new SecondsDateConverter(), new UpperGuidConverter() },
    };

    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Wire);
    public static string EncodeString<T>(T value) => JsonSerializer.Serialize(value, Wire);
    public static T? Decode<T>(ReadOnlySpan<byte> data) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(data, Wire); } catch { return null; }
    }
    public static T? Decode<T>(string text) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(text, Wire); } catch { return null; }
    }

    private sealed class SecondsDateConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// Seconds are scaled to 100 ns ticks and rounded, so 1.5 becomes 15,000,000 ticks past the
        /// epoch, and the result carries Utc kind.
        /// </summary>
        public override DateTime Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
            DateTime.UnixEpoch.AddTicks((long)Math.Round(r.GetDouble() * 1e7));
        public override void Write(Utf8JsonWriter w, DateTime v, JsonSerializerOptions o) =>
            w.WriteNumberValue(Time.Seconds(v));
    }
    private sealed class UpperGuidConverter : JsonConverter<Guid>
    {
        public override Guid Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
            Guid.Parse(r.GetString()!);
        public override void Write(Utf8JsonWriter w, Guid v, JsonSerializerOptions o) =>
            w.WriteStringValue(v.ToString("D").ToUpperInvariant());
    }
}
