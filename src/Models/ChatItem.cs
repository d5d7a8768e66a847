/*
 * Models a chat room as shown in a chat list, with its own nested message, image and attachment
 * types whose sender and chat room are plain strings and numbers. Computed properties derive what
 * a list row shows: a preview built from the last message's sender and text, and a display time
 * taken from the last message or, without one, from the room's creation time, formatted through
 * the timezone service.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obrilia.Models;

public class ChatItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Being required, Name must be set in any object initializer, and System.Text.Json rejects
    /// input that lacks the "name" key.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>
    /// Inside this class Message means the nested ChatItem.Message type below, not the namespace's
    /// model of the same name.
    /// </summary>
    [JsonPropertyName("last_message")]
    public Message? LastMessage { get; set; }

    [JsonIgnore]
    public string? LastMessagePreview
    {
        get
        {
            // Sender "A" with content "hi" gives "A: hi", a blank content gives just "A", and a
            // blank sender gives just "hi"; with no last message both parts are empty and an empty
            // string comes back, never null.
            var content = LastMessage?.Content ?? string.Empty;
            var senderName = LastMessage?.SenderDisplay ?? string.Empty;

            if (string.IsNullOrWhiteSpace(content))
                return senderName;

            if (!string.IsNullOrWhiteSpace(senderName))
                return senderName + ": " + content;

            return content;
        }
    }

    [JsonPropertyName("created_at")]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// A last message supplies its timestamp even when that value is the default, since only a
    /// missing message falls back to the room's created_at.
    /// </summary>
    [JsonIgnore]
    public DateTime DisplayTimestamp => LastMessage?.Timestamp ?? Timestamp;

    /// <summary>
    /// Recomputed on each read by passing DisplayTimestamp to the timezone service's formatter.
    /// </summary>
    [JsonIgnore]
    public string DisplayTime => Obrilia.Services.TimezoneService.FormatUtcToLocalTime(DisplayTimestamp);
    [JsonPropertyName("picture")]
    public string? AvatarUrl { get; set; }

    [JsonPropertyName("room_type")]
    public string? RoomType { get; set; }

    [JsonPropertyName("participant_count")]
    public int ParticipantCount { get; set; }

    [JsonPropertyName("allow_picture_set")]
    public bool AllowPictureSet { get; set; }

    [JsonPropertyName("participants")]
    public List<string>? Participants { get; set; }

    [JsonPropertyName("unread_count")]
    public int UnreadCount { get; set; }

    [JsonPropertyName("messages")]
    public List<Message>? Messages { get; set; }

    [JsonPropertyName("images")]
    public List<Image>? Images { get; set; }

    [JsonPropertyName("attachment")]
    public List<Attachment>? Attachments { get; set; }

    public class Message
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("sender")]
        public string? Sender { get; set; }

        [JsonPropertyName("sender_name")]
        public string? SenderName { get; set; }

        [JsonPropertyName("sender_id")]
        public int? SenderId { get; set; }

        /// <summary>
        /// A blank sender_name falls back to sender, and a missing sender to an empty string.
        /// </summary>
        [JsonIgnore]
        public string SenderDisplay => !string.IsNullOrWhiteSpace(SenderName) ? SenderName! : (Sender ?? string.Empty);

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonPropertyName("chat_room")]
        public int ChatRoom { get; set; }

        [JsonPropertyName("read")]
        public bool Read { get; set; }

        [JsonPropertyName("received")]
        public bool Received { get; set; }

        /// <summary>
        /// Typed as object, these fields take whatever JSON arrives; System.Text.Json stores such
        /// values as boxed JsonElement.
        /// </summary>
        [JsonPropertyName("audio")]
        public object? Audio { get; set; }

        [JsonPropertyName("attachment")]
        public object? Attachment { get; set; }

        [JsonPropertyName("audio_url")]
        public string? AudioUrl { get; set; }

        [JsonPropertyName("attachment_url")]
        public string? AttachmentUrl { get; set; }

        [JsonPropertyName("read_by_count")]
        public int ReadByCount { get; set; }

        [JsonPropertyName("is_read")]
        public bool? IsRead { get; set; }
    }

    public class Image
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("sender")]
        public string? Sender { get; set; }

        [JsonPropertyName("image")]
        public object? ImageContent { get; set; }

        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonPropertyName("chat_room")]
        public int ChatRoom { get; set; }

        [JsonPropertyName("image_url")]
        public string? ImageUrl { get; set; }

        [JsonPropertyName("received_by_count")]
        public int ReceivedByCount { get; set; }
    }

    public class Attachment
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("sender")]
        public string? Sender { get; set; }

        [JsonPropertyName("attachment")]
        public string? AttachmentContent { get; set; }

        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonPropertyName("chat_room")]
        public int ChatRoom { get; set; }

        [JsonPropertyName("attachment_url")]
        public string? AttachmentUrl { get; set; }

        [JsonPropertyName("received_by_count")]
        public int ReceivedByCount { get; set; }

        [JsonPropertyName("file_size")]
        public int FileSize { get; set; }

        [JsonPropertyName("file_name")]
        public string? FileName { get; set; }
    }
}
