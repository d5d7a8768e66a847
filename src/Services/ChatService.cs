/*
 * Wraps the chat REST API: listing chats, loading one room, posting a text message, uploading an
 * image or attachment into a room, and creating a direct room by nathlink. Endpoints come from app
 * resources through AccountPage.GetResourceEndpoint, each with a fixed fallback. Most calls go
 * through SendAsync, which builds a request with a bearer token from AuthService. It returns the
 * deserialised body, or null for any non-success status. FetchChatsAsync instead uses the token
 * its caller passes in, and CreateDirectRoomAsync also returns the server's error text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Obrilia.Models;
using Obrilia.Views;

namespace Obrilia.Services
{
    /// <summary>
    /// Chat rooms, messages and uploads
    /// </summary>
    public class ChatService
    {
        private readonly HttpClient _http;
        private readonly AuthService _auth;

        public ChatService(HttpClient http, AuthService auth)
        {
            _http = http;
            _auth = auth;
        }

        /// <summary>
        /// The caller's token is used as is, with no refresh; a non-success status gives null,
        /// while a network error or bad JSON throws to the caller.
        /// </summary>
        public async Task<ChatListResponse?> FetchChatsAsync(string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ChatsEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadFromJsonAsync<ChatListResponse>();
        }

        /// <summary>
        /// Get one room; the server marks it read
        /// </summary>
        public Task<ApiChatItem?> GetRoomAsync(string roomId)
        {
            // The room id goes into the path between the chats endpoint and a trailing slash, e.g.
            // room 42 gives "<chats endpoint>42/".
            return SendAsync<ApiChatItem>(HttpMethod.Get, $"{ChatsEndpoint}{roomId}/", null);
        }

        public Task<Message?> SendMessageAsync(string roomId, string content)
        {
            var endpoint = AccountPage.GetResourceEndpoint("MessagesEndpoint", "https://api-routes.example/messages/");
            // int.Parse throws FormatException for a non-numeric roomId before any request is
            // sent; the body is JSON with chat_room and content.
            return SendAsync<Message>(HttpMethod.Post, endpoint, JsonContent.Create(new { chat_room = int.Parse(roomId), content }));
        }

        public Task<ApiImageItem?> UploadImageAsync(string roomId, FileResult file)
        {
            var endpoint = AccountPage.GetResourceEndpoint("ImagesEndpoint", "https://api-routes.example/images/");
            return UploadAsync<ApiImageItem>(endpoint, roomId, file);
        }

        public Task<ApiAttachmentItem?> UploadAttachmentAsync(string roomId, FileResult file)
        {
            var endpoint = AccountPage.GetResourceEndpoint("AttachmentsEndpoint", "https://api-routes.example/attachments/");
            return UploadAsync<ApiAttachmentItem>(endpoint, roomId, file);
        }

        /// <summary>
        /// Create (or find) the direct room with a nathlink; error is the server's detail/error
        /// </summary>
        public async Task<(ApiChatItem? room, string? error)> CreateDirectRoomAsync(string nathlink)
        {
            using var request = await CreateRequestAsync(HttpMethod.Post, ChatsEndpoint);
            request.Content = JsonContent.Create(new { recipient_nathlink = nathlink });

            using var response = await _http.SendAsync(request);
            // Success gives the room and a null error. Otherwise the error is what
            // AuthService.ReadError finds in the body, or else the status code and reason, e.g.
            // "404 Not Found".
            if (response.IsSuccessStatusCode)
                return (await response.Content.ReadFromJsonAsync<ApiChatItem>(), null);

            return (null, AuthService.ReadError(await response.Content.ReadAsStringAsync()) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
        }

        private async Task<T?> UploadAsync<T>(string endpoint, string roomId, FileResult file) where T : class
        {
            // The file stream stays open until the awaited send finishes, because the form's
            // StreamContent reads from it during the request.
            using var stream = await file.OpenReadAsync();
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(roomId), "chat_room");
            // The server receives the room id in the "chat_room" field and the file in the "file"
            // field under its original name.
            form.Add(new StreamContent(stream), "file", file.FileName);

            return await SendAsync<T>(HttpMethod.Post, endpoint, form);
        }

        private async Task<T?> SendAsync<T>(HttpMethod method, string url, HttpContent? content) where T : class
        {
            using var request = await CreateRequestAsync(method, url);
            // Disposing the request at the end of this method also disposes this content, so
            // callers must not reuse it.
            request.Content = content;

            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadFromJsonAsync<T>();
        }

        private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            var token = await _auth.GetOrRefreshAccessTokenAsync();
            // Without a token the request still goes out unauthenticated, and a rejection surfaces
            // as null from SendAsync.
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            return request;
        }

        /// <summary>
        /// Looked up on every use, so a changed resource value applies to the next request.
        /// </summary>
        private static string ChatsEndpoint => AccountPage.GetResourceEndpoint("ChatsEndpoint", "https://api-routes.example/chats/");
    }
}
