/*
 * Wraps a chat list reply: a count reported by the server and the chat room entries returned.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace Obrilia.Models
{
    public class ChatListResponse
    {
        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("results")]
        public List<ApiChatItem> Results { get; set; } = new();
    }
}
