/*
 * Maps one chat room entry from the API, including its latest message, its message, image and
 * attachment lists, participant names and unread count.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obrilia.Models
{
    public class ApiChatItem
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Message here is the namespace's model whose sender and chat room stay as raw JSON.
        /// </summary>
        [JsonPropertyName("last_message")]
        public Message? LastMessage { get; set; }

        [JsonPropertyName("created_at")]
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// The lists start empty, so a response without these keys leaves empty lists rather than
        /// null.
        /// </summary>
        [JsonPropertyName("messages")]
        public List<Message> Messages { get; set; } = new();

        [JsonPropertyName("images")]
        public List<ApiImageItem> Images { get; set; } = new();

        /// <summary>
        /// The singular JSON key "attachment" fills this list.
        /// </summary>
        [JsonPropertyName("attachment")]
        public List<ApiAttachmentItem> Attachments { get; set; } = new();

        [JsonPropertyName("picture")]
        public string? Picture { get; set; }

        [JsonPropertyName("picture_url")]
        public string? PictureUrl { get; set; }

        [JsonPropertyName("room_type")]
        public string? RoomType { get; set; }

        [JsonPropertyName("room_key")]
        public string? RoomKey { get; set; }

        [JsonPropertyName("participant_count")]
        public int ParticipantCount { get; set; }

        [JsonPropertyName("participants")]
        public List<string> Participants { get; set; } = new();

        [JsonPropertyName("allow_picture_set")]
        public bool AllowPictureSet { get; set; }

        [JsonPropertyName("unread_count")]
        public int UnreadCount { get; set; }
    }
}
