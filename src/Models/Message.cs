/*
 * Models one chat message from the API, keeping chat room, sender, audio and attachment as raw
 * JSON elements so their shape can vary. Derived properties read an id or display string from
 * those elements, and a private helper accepts a string, a number, or an object holding a named
 * key, returning null for anything else.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrilia.Models
{
    public class Message
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("chat_room")]
        public JsonElement ChatRoom { get; set; }

        /// <summary>
        /// A chat room sent as 4, "4" or {"id": 4} gives "4".
        /// </summary>
        [JsonIgnore]
        public string? ChatRoomId => GetElementString(ChatRoom, "id");

        [JsonPropertyName("sender")]
        public JsonElement Sender { get; set; }

        [JsonIgnore]
        public int? SenderId
        {
            // Only a bare number or numeric string is read; an object sender gives null here even
            // when it contains an id.
            get
            {
                try
                {
                    if (Sender.ValueKind == JsonValueKind.Number && Sender.TryGetInt32(out var value)) return value;
                    if (Sender.ValueKind == JsonValueKind.String && int.TryParse(Sender.GetString(), out var parsed)) return parsed;
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Nested keys are tried in the order nathlink, username, email; a bare string or number
        /// sender is returned by the first call.
        /// </summary>
        [JsonIgnore]
        public string? SenderString => GetElementString(Sender, "nathlink") ?? GetElementString(Sender, "username") ?? GetElementString(Sender, "email") ?? GetElementString(Sender);

        [JsonPropertyName("sender_name")]
        public string? SenderName { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("timestamp")]
        public System.DateTime? Timestamp { get; set; }

        [JsonPropertyName("read")]
        public bool Read { get; set; }

        [JsonPropertyName("received")]
        public bool Received { get; set; }

        [JsonPropertyName("audio")]
        public JsonElement Audio { get; set; }

        [JsonPropertyName("attachment")]
        public JsonElement Attachment { get; set; }

        [JsonPropertyName("audio_url")]
        public string? AudioUrl { get; set; }

        [JsonPropertyName("attachment_url")]
        public string? AttachmentUrl { get; set; }

        [JsonPropertyName("read_by_count")]
        public int ReadByCount { get; set; }

        /// <summary>
        /// When the key is absent this stays false.
        /// </summary>
        [JsonPropertyName("is_read")]
        public bool IsRead { get; set; }

        private static string? GetElementString(JsonElement element, string? nestedProperty = null)
        {
            try
            {
                if (element.ValueKind == JsonValueKind.String) return element.GetString();
                if (element.ValueKind == JsonValueKind.Number) return element.ToString();
                if (!string.IsNullOrWhiteSpace(nestedProperty) && element.ValueKind == JsonValueKind.Object && element.TryGetProperty(nestedProperty, out var nested))
                {
                    if (nested.ValueKind == JsonValueKind.String) return nested.GetString();
                    if (nested.ValueKind == JsonValueKind.Number) return nested.ToString();
                }
            }
            catch { }
            // Any swallowed exception ends here too.
            return null;
        }
    }
}
