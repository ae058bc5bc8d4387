/*
 * Newtonsoft.Json calls ReadJson for int properties that carry this converter and WriteJson when
 * saving, so a value read as true is saved back as 1.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace CalbeTra.Core
{
    /// <summary>
    /// Reads legacy/manual settings.json values as int (0/1).
    /// Accepts JSON booleans, integers, and strings ("true"/"false"/"1"/"0").
    /// Unknown or invalid values map to 0 so settings load does not fail.
    /// </summary>
    public sealed class Flag01JsonConverter : JsonConverter<int>
    {
        public override int ReadJson(JsonReader reader, Type objectType, int existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Boolean:
                    return Convert.ToBoolean(reader.Value) ? 1 : 0;
                case JsonToken.Integer:
                    // Only 1 is set; 2, -5 or a value beyond the int range map to 0.
                    return Convert.ToString(reader.Value, CultureInfo.InvariantCulture) == "1" ? 1 : 0;
                case JsonToken.String:
                {
                    var text = (reader.Value as string)?.Trim();
                    if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        return 1;
                    }

                    if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
                    {
                        return 0;
                    }

                    // Other numeric strings parse as plain integers, so " 1 " becomes 1 after
                    // trimming, while " 7 " or text such as yes becomes 0.
                    if (!int.TryParse(text, out var parsed))
                    {
                        return 0;
                    }

                    return parsed == 1 ? 1 : 0;
                }
                case JsonToken.Null:
                    return 0;
                default:
                    return 0;
            }
        }

        public override void WriteJson(JsonWriter writer, int value, JsonSerializer serializer)
        {
            writer.WriteValue(value);
        }
    }
}
