/*
 * Test scaffolding: one in-process server shared by every "app" test, a base class that starts and
 * drives a phone, and two server-side clients. ServerFixture starts the server on ports the OS
 * picks, and test parallelization is off, so tests run one after another against it. AppTest
 * starts each Phone on its own data folder and rewrites the app's settings to this server's ports.
 * It sends text commands and keeps the last screen in Screen, which WaitFor polls for text. Api is
 * a second user on the HTTP API, and Realtime is a device speaking the line-per-JSON TCP protocol.
 * Dispose clears the App state that a test set and kills the phone.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Stubs;
using Obrilia.Device;
using Obrilia.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrilia.Tests;

// One server in the test process for the whole run, on free loopback ports.
public sealed class ServerFixture : IAsyncLifetime
{
    public RunningServer Server { get; private set; } = null!;

    /// <summary>
    /// Port 0 lets the OS choose free HTTP and TCP ports, and media links are given a two-second
    /// lifetime.
    /// </summary>
    public async Task InitializeAsync() =>
        Server = await ObriliaServer.StartAsync(new ServerOptions { HttpPort = 0, TcpPort = 0, UrlDurationSeconds = 2 });

    public Task DisposeAsync() => Server.StopAsync();
}

/// <summary>
/// Every test class in the "app" collection shares this single ServerFixture.
/// </summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<ServerFixture> { }

// A test drives a freshly started phone (own data folder) through the device's commands, as a user would.
[Collection("app")]
public abstract class AppTest : IDisposable
{
    protected readonly RunningServer Server;
    protected Phone Phone = null!;
    protected string Screen = string.Empty;

    protected AppTest(ServerFixture fixture) => Server = fixture.Server;

    /// <summary>
    /// A prefix plus the first 8 hex digits of a Guid, such as "reg3f2a9c1b", gives each test its
    /// own usernames and emails on the shared server.
    /// </summary>
    protected static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    // A loopback port nothing listens on.
    public static int ClosedPort()
    {
        // Port 0 makes the OS pick a free port, and stopping the listener leaves nothing on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected string StartPhone(string? mic = null, string? speaker = null, string? data = null)
    {
        // A new temporary folder unless a caller passes one, which RestartPhone does to keep the
        // stored data.
        data ??= Path.Combine(Path.GetTempPath(), "obrilia-test-" + Guid.NewGuid().ToString("N"));
        Phone = new Phone(data, mic, speaker);
        Screen = Phone.Start();
        // The settings point at 127.0.0.1:5080/5081; this run's server listens on other ports.
        Phone.OnUi(() =>
        {
            foreach (var dictionary in Microsoft.Maui.Controls.Application.Current!.Resources.MergedDictionaries)
                foreach (var key in dictionary.Keys.ToList())
                    if (dictionary[key] is string value)
                        dictionary[key] = key == "TcpPort" ? Server.TcpPort.ToString() : value.Replace(":5080", $":{Server.HttpPort}");
        });
        return WaitFor("=== LoginPage");
    }

    // Leaving the app (its process dies) and starting it again on the same data folder.
    protected string RestartPhone()
    {
        // The data folder is read before Dispose kills the phone, and the restarted phone reuses
        // it with its stored tokens.
        var data = DeviceHost.DataDirectory;
        Dispose();
        return StartPhone(data: data);
    }

    protected string Run(params string[] commands)
    {
        // Each command returns the screen after it, and only the screen after the last one is
        // kept.
        foreach (var command in commands)
            Screen = Phone.Run(command);
        return Screen;
    }

    // Waits until the screen shows the text (the app works on its own: network, realtime lines).
    protected string WaitFor(string text, int timeoutMs = 10000)
    {
        // Polls with "wait 200" commands until the text shows or the time is up, about 50 polls at
        // the default. The assert then fails with the last screen.
        var until = Environment.TickCount64 + timeoutMs;
        while (!Screen.Contains(text) && Environment.TickCount64 < until)
            Screen = Phone.Run("wait 200");
        Assert.Contains(text, Screen);
        return Screen;
    }

    /// <summary>
    /// Only taps Login and waits for nothing, unlike LogIn below.
    /// </summary>
    protected string TapLogIn(Api user) => Run($"type EmailEntry {user.Email}", $"type PasswordEntry {user.Password}", "tap LoginButton");

    /// <summary>
    /// Blocks on the result, and gives null for a key that is not stored.
    /// </summary>
    protected static string? Secure(string key) => SecureStorage.GetAsync(key).Result;

    // Logs the user in on the phone and waits for the chats (device registered, agent ready).
    protected string LogIn(Api user)
    {
        TapLogIn(user);
        WaitFor("Allow background running");
        // Accepts the background-running prompt that follows a login.
        Run("answer Continue");
        return WaitFor("=== ChatsPage");
    }

    public void Dispose()
    {
        // Runs on the UI thread so the next test's phone finds no device agent, open room or deep
        // link left from this one.
        Phone.OnUi(() =>
        {
            App.DeviceAgent?.StopAsync();
            App.DeviceAgent = null;
            App.CurrentOpenRoomId = null;
            App.DeepLinkNathlink = null;
        });
        Phone.Kill();
    }
}

// Another user, straight on the server's API (and, when asked, on its realtime port).
public sealed class Api
{
    readonly HttpClient _http;
    public string Email { get; }
    public string Nathlink { get; }
    public string Password { get; } = "secret1";
    /// <summary>
    /// Access stays empty until LogInAsync, and SendAsync adds a bearer token only when it is set.
    /// </summary>
    public string Access { get; private set; } = string.Empty;
    public string Refresh { get; private set; } = string.Empty;

    Api(RunningServer server, string nathlink)
    {
        _http = new HttpClient { BaseAddress = new Uri(server.BaseUrl) };
        Nathlink = nathlink;
        Email = nathlink + "@example.com";
    }

    public static async Task<Api> RegisterAsync(RunningServer server, string nathlink, bool logIn = true)
    {
        var api = new Api(server, nathlink);
        // The registration posts the same password twice and a fixed date of birth.
        // EnsureSuccessStatusCode throws if the server refuses.
        var response = await api._http.PostAsJsonAsync("/register/", new
        {
            Username = nathlink, Email = api.Email, Firstname = "First" + nathlink, Forenames = "", Lastname = "Last",
            Password = api.Password, ConfirmPassword = api.Password, DOB = "1990-01-01", Marketing = false,
        });
        response.EnsureSuccessStatusCode();
        if (logIn)
            await api.LogInAsync();
        return api;
    }

    public async Task LogInAsync()
    {
        var login = await PostAsync("/login/", new { email = Email, password = Password });
        Access = login.GetProperty("access").GetString()!;
        Refresh = login.GetProperty("refresh").GetString()!;
    }

    public async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null)
    {
        // An HttpContent body is sent unchanged, and any other object is sent as JSON.
        using var request = new HttpRequestMessage(method, path) { Content = body as HttpContent ?? (body is null ? null : JsonContent.Create(body)) };
        if (Access.Length > 0)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Access);
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // A failed request fails the test with the method, path, status and response body.
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        // An empty body gives a default JsonElement. Clone returns an element that does not depend
        // on the parsed document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public Task<JsonElement> PostAsync(string path, object body) => SendAsync(HttpMethod.Post, path, body);
    public Task<JsonElement> GetAsync(string path) => SendAsync(HttpMethod.Get, path);

    public async Task<int> DirectRoomWithAsync(Api other) =>
        (await PostAsync("/chats/", new { recipient_nathlink = other.Nathlink })).GetProperty("id").GetInt32();

    public Task<JsonElement> SayAsync(int room, string text) => PostAsync("/messages/", new { chat_room = room, content = text });

    // A device of this user on the realtime port, after the hello.
    public async Task<Realtime> ConnectDeviceAsync(RunningServer server)
    {
        // A random Android id makes each registration a new device. The API key returned for it is
        // used for the hello.
        var device = await PostAsync("/devices/", new { imei = "", ip_address = "127.0.0.1", device_id_android = Guid.NewGuid().ToString(), DeviceName = "test", Port = server.TcpPort });
        var realtime = new Realtime(server.TcpPort, device.GetProperty("API_Key").GetString()!);
        // The first line after the hello must be "ready", or the device is not usable.
        Assert.Equal("ready", (await realtime.NextAsync()).GetProperty("type").GetString());
        return realtime;
    }
}

public sealed class Realtime : IDisposable
{
    readonly TcpClient _client = new();
    readonly StreamReader _reader;
    readonly Stream _stream;

    public Realtime(int port, string apiKey)
    {
        // Connecting and sending the hello happen in the constructor, so the first line read is
        // the server's answer to the hello.
        _client.Connect("127.0.0.1", port);
        _stream = _client.GetStream();
        _reader = new StreamReader(_stream, Encoding.UTF8);
        Send(new { type = "hello", api_key = apiKey });
    }

    public void Send(object line)
    {
        // One JSON object per line, ending in "\n", because the server reads line by line.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(line) + "\n");
        _stream.Write(bytes);
    }

    public async Task<JsonElement> NextAsync(int timeoutMs = 10000)
    {
        // Reading is cancelled after the timeout, which makes NextAsync throw instead of hanging.
        using var cts = new CancellationTokenSource(timeoutMs);
        var line = await _reader.ReadLineAsync(cts.Token);
        // If the server closes the connection, the line is null and parsing throws.
        return JsonDocument.Parse(line!).RootElement.Clone();
    }

    public void Dispose() => _client.Dispose();
}
