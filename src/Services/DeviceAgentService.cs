/*
 * Keeps the device's realtime line to the server. StartAsync reads the stored API key and creates
 * a TcpClientManager for a host and port from app resources. It starts that manager with a hello
 * line carrying the key, then starts background execution. Each received line is JSON dispatched
 * on its "type": "ready" raises OnDeviceReady, and "incoming_call" sends the Shell to the ringing
 * call page. "message" raises MessageReceived, but only for the room that is open. StopAsync
 * detaches and disposes the connection, then stops background execution. RegisterDeviceAsync
 * stores the key that later StartAsync calls send.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Obrilia.Services
{
    /// <summary>
    /// The device's realtime agent: one TCP line per event (ready, incoming calls, messages)
    /// </summary>
    public class DeviceAgentService
    {
        /// <summary>
        /// Name of the SecureStorage entry holding the API key.
        /// </summary>
        private const string ApiKeyKey = "device_api_key";

        private readonly LocalStorageService _localStorage;
        /// <summary>
        /// Null before StartAsync and after StopAsync; callers copy it to a local before using it.
        /// </summary>
        private TcpClientManager _tcp;

        public event Func<Task>? OnDeviceReady;

        /// <summary>
        /// (roomId, message) for the room that is open, raised on the main thread
        /// </summary>
        public event Action<string, Obrilia.Models.Message>? MessageReceived;

        public DeviceAgentService(IDeviceInfoProvider deviceProvider, LocalStorageService localStorage, string httpBase)
        {
            _localStorage = localStorage;
        }

        public Task RegisterDeviceAsync(string apiKey)
        {
            return SecureStorage.SetAsync(ApiKeyKey, apiKey);
        }

        public async Task StartAsync()
        {
            // Null when no key has been registered; the hello then carries api_key as JSON null.
            var apiKey = await SecureStorage.GetAsync(ApiKeyKey);
            var hello = JsonSerializer.Serialize(new { type = "hello", api_key = apiKey });

            // int.Parse throws if a configured TcpPort is not a number; without configuration the
            // port is 5081.
            _tcp = new TcpClientManager(GetResourceValue("TcpHost", "api-routes.example"), int.Parse(GetResourceValue("TcpPort", "5081")));
            _tcp.OnMessageReceived += OnLineReceivedAsync;
            // Not awaited: the connection runs on its own while StartAsync goes on to start
            // background execution.
            _ = _tcp.StartAsync(hello);

            await BackgroundExecutionService.StartAsync();
        }

        public async Task StopAsync()
        {
            // Clearing the field before disposing makes later SignalCallResponseAsync calls return
            // false instead of using a disposed connection.
            var tcp = _tcp;
            _tcp = null;
            if (tcp != null)
            {
                tcp.OnMessageReceived -= OnLineReceivedAsync;
                // Dispose waits for the read loop; keep that off the UI thread.
                await Task.Run(tcp.Dispose);
            }

            await BackgroundExecutionService.StopAsync();
        }

        public async Task<bool> SignalCallResponseAsync(string callId, string response)
        {
            var tcp = _tcp;
            if (tcp == null)
                return false;

            try
            {
                // Any send failure becomes false, so callers learn only whether the line went out.
                await tcp.SendAsync(JsonSerializer.Serialize(new { type = "call_response", call_id = callId, response }));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Task ClearLocalStorageAsync()
        {
            return _localStorage.ClearAsync();
        }

        private async Task OnLineReceivedAsync(string line)
        {
            // A line that is not valid JSON throws out of this handler.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            switch (GetString(root, "type"))
            {
                case "ready":
                    if (OnDeviceReady != null)
                        await OnDeviceReady();
                    break;

                case "incoming_call":
                    // Each value is URI-escaped and a missing one becomes empty, e.g. caller "a b"
                    // gives caller=a%20b.
                    var route = "callsession" +
                                $"?callId={Uri.EscapeDataString(GetString(root, "call_id") ?? string.Empty)}" +
                                $"&callKey={Uri.EscapeDataString(GetString(root, "call_key") ?? string.Empty)}" +
                                $"&caller={Uri.EscapeDataString(GetString(root, "caller") ?? string.Empty)}" +
                                $"&avatar={Uri.EscapeDataString(GetString(root, "avatar") ?? string.Empty)}" +
                                "&status=ringing&isIncoming=true";
                    // Navigation is done on the main thread, and its errors are swallowed so a
                    // failed route does not throw from the callback.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        try { await Shell.Current.GoToAsync(route); } catch { }
                    });
                    break;

                case "message":
                    // ToString turns a numeric chat_room into its digits, so it compares with the
                    // page's string room id; GetProperty throws if either property is missing.
                    var roomId = root.GetProperty("chat_room").ToString();
                    var message = root.GetProperty("message").Deserialize<Obrilia.Models.Message>();
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // The check runs on the main thread, where RoomPage sets and clears
                        // App.CurrentOpenRoomId, so a room closed in the meantime gets no event.
                        if (roomId == App.CurrentOpenRoomId)
                            MessageReceived?.Invoke(roomId, message);
                    });
                    break;
            }
        }

        private static string? GetString(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var value) ? value.ToString() : null;
        }

        internal static string GetResourceValue(string key, string fallback)
        {
            try
            {
                // Only a non-blank string resource replaces the fallback; an exception while
                // reading resources also gives the fallback.
                if (Application.Current?.Resources?.TryGetValue(key, out var value) == true &&
                    value is string configured &&
                    !string.IsNullOrWhiteSpace(configured))
                {
                    return configured;
                }
            }
            catch
            {
            }

            return fallback;
        }
    }
}
