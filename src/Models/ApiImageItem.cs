/*
 * Describes one shared image from the chat API, keeping the sender, image and chat room as raw
 * JSON so the server may send them as strings, numbers or objects. Typed views read from those
 * elements through two private helpers that swallow exceptions and return null for shapes they do
 * not handle.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrilia.Models
{
    public class ApiImageItem
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("sender")]
        public JsonElement Sender { get; set; }

        /// <summary>
        /// Sender 12, "12" or {"id": 12} all give 12; a sender with no usable id gives null.
        /// </summary>
        [JsonIgnore]
        public int? SenderId => GetElementInt(Sender, "id");

        /// <summary>
        /// Nested keys are tried in the order nathlink, username, email; a plain string or number
        /// sender comes back from the first attempt, because the helper checks the element's own
        /// kind first.
        /// </summary>
        [JsonIgnore]
        public string? SenderString => GetElementString(Sender, "nathlink") ?? GetElementString(Sender, "username") ?? GetElementString(Sender, "email") ?? GetElementString(Sender);

        [JsonPropertyName("image")]
        public JsonElement Image { get; set; }

        [JsonPropertyName("image_url")]
        public string? ImageUrl { get; set; }

        [JsonPropertyName("timestamp")]
        public DateTime? Timestamp { get; set; }

        [JsonPropertyName("chat_room")]
        public JsonElement ChatRoom { get; set; }

        /// <summary>
        /// Non-string chat rooms give their JSON text, so 9 becomes "9".
        /// </summary>
        [JsonIgnore]
        public string? ChatRoomId => ChatRoom.ValueKind == JsonValueKind.String ? ChatRoom.GetString() : ChatRoom.ToString();

        [JsonPropertyName("url_duration")]
        public int? UrlDurationSeconds { get; set; }

        [JsonPropertyName("file_name")]
        public string? FileName { get; set; }

        [JsonPropertyName("file_size")]
        public long? FileSize { get; set; }

        [JsonPropertyName("received_by_count")]
        public int ReceivedByCount { get; set; }

        private static string? GetElementString(JsonElement element, string? nestedProperty = null)
        {
            try
            {
                if (element.ValueKind == JsonValueKind.String) return element.GetString();
                if (element.ValueKind == JsonValueKind.Number) return element.ToString();
                // The nested key is read only one level deep and only when it holds a string or a
                // number.
                if (!string.IsNullOrWhiteSpace(nestedProperty) && element.ValueKind == JsonValueKind.Object && element.TryGetProperty(nestedProperty, out var nested))
                {
                    if (nested.ValueKind == JsonValueKind.String) return nested.GetString();
                    if (nested.ValueKind == JsonValueKind.Number) return nested.ToString();
                }
            }
            catch { }
            return null;
        }

        private static int? GetElementInt(JsonElement element, string? nestedProperty = null)
        {
            try
            {
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value)) return value;
                if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var parsed)) return parsed;
                if (!string.IsNullOrWhiteSpace(nestedProperty) && element.ValueKind == JsonValueKind.Object && element.TryGetProperty(nestedProperty, out var nested))
                {
                    if (nested.ValueKind == JsonValueKind.Number && nested.TryGetInt32(out var nestedValue)) return nestedValue;
                    if (nested.ValueKind == JsonValueKind.String && int.TryParse(nested.GetString(), out var nestedParsed)) return nestedParsed;
                }
            }
            catch { }
            // Reached for every unhandled shape and after any swallowed exception.
            return null;
        }
    }
}
