using System.Text;
using System.Text.Json;

namespace POS.Shared.Services
{
    /// <summary>
    /// Canonical JSON of a request for hashing: object properties sorted by ordinal name at every
    /// level, array order kept, no whitespace. Equal requests give equal text whatever the property
    /// order they were built or received with.
    /// </summary>
    public static class BillingRequestFingerprint
    {
        public static string CanonicalJson(object? value)
        {
            var element = JsonSerializer.SerializeToElement(value);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                Write(writer, element);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private static void Write(Utf8JsonWriter writer, JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    foreach (var property in element.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal))
                    {
                        writer.WritePropertyName(property.Name);
                        Write(writer, property.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (var item in element.EnumerateArray())
                    {
                        Write(writer, item);
                    }
                    writer.WriteEndArray();
                    break;
                default:
                    element.WriteTo(writer);
                    break;
            }
        }
    }
}
