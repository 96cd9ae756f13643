/*
 * Reads nullable DateTime values from JSON strings in several layouts and writes them back in one
 * fixed layout. Read tries each pattern in _formats in order with TryParseExact. If none matches,
 * it falls back to a culture-dependent DateTime.TryParse. It throws JsonException when every
 * attempt fails or the token is neither a string nor null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 自定义DateTime JSON转换器，支持多种日期格式
    /// </summary>
    public class CustomDateTimeConverter : JsonConverter<DateTime?>
    {
        /// <summary>
        /// The trailing Z in the last two patterns is matched as a literal character, so such
        /// values come back with Kind Unspecified rather than UTC.
        /// </summary>
        private readonly string[] _formats = new[]
        {
            "yyyy-MM-dd HH:mm:ss",        // 标准格式
            "yyyy-MM-ddTHH:mm:ss",        // ISO格式（无时区）
            "yyyy-MM-ddTHH:mm:ss.fff",    // ISO格式（有毫秒）
            "yyyy-MM-ddTHH:mm:ss.fffZ",   // ISO格式（UTC）
            "yyyy-MM-ddTHH:mm:ssZ"        // ISO格式（UTC，无毫秒）
        };

        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;

            if (reader.TokenType == JsonTokenType.String)
            {
                var dateString = reader.GetString();
                if (string.IsNullOrEmpty(dateString))
                    return null;

                // 尝试各种格式
                foreach (var format in _formats)
                {
                    // A value with three fractional digits and no Z fails the first two patterns
                    // and matches the third.
                    if (DateTime.TryParseExact(dateString, format, null, System.Globalization.DateTimeStyles.None, out var result))
                        return result;
                }

                // 如果自定义格式都失败，尝试标准解析
                if (DateTime.TryParse(dateString, out var standardResult))
                    return standardResult;
            }

            // Also reached for tokens that are not strings; for those, reader.GetString itself
            // throws InvalidOperationException before the JsonException is built.
            throw new JsonException($"Unable to convert \"{reader.GetString()}\" to DateTime.");
        }

        /// <summary>
        /// Writes the first pattern of _formats, with no fraction or offset, so a written value
        /// reads back through the first TryParseExact without its milliseconds or Kind.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            else
                writer.WriteNullValue();
        }
    }
}
