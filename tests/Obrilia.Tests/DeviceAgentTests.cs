/*
 * Runs the app on a simulated phone against the test server, covering device registration, the
 * agent's hello and ready handshake, incoming calls and routing of live messages. Phone tests
 * share Screen, and Until collects every screen it polls. RealtimeConnectionTests drives
 * TcpClientManager directly, with a loopback TcpListener acting as the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;
using Obrilia.Services;

namespace Obrilia.Tests;

public sealed class DeviceAgentTests(ServerFixture fixture) : AppTest(fixture)
{
    // Everything the phone shows until the text appears (device events show only once).
    string Until(string text, int timeoutMs = 10000)
    {
        // Starts from the current screen so text already shown counts, then appends each 200 ms
        // poll, so a line later replaced on screen is still in the result.
        var seen = new StringBuilder(Screen);
        var until = Environment.TickCount64 + timeoutMs;
        while (!Screen.Contains(text) && Environment.TickCount64 < until)
            seen.Append(Screen = Phone.Run("wait 200"));
        // Checks only the last screen, so the text must still be showing when polling stops; after
        // the default 10000 ms this assertion fails the test.
        Assert.Contains(text, Screen);
        return seen.ToString();
    }

    [Fact]
    public async Task Log_in_registers_the_device_asks_for_background_running_and_opens_the_chats_once_the_agent_is_ready()
    {
        var me = await Api.RegisterAsync(Server, NewName("agent"));
        StartPhone();

        TapLogIn(me);
        var seen = Until("[alert] Allow background running");
        Assert.Contains("=== LoadingPage", seen);
        Assert.Contains("StatusLabel: Registering device...", seen);
        Assert.Contains("permission asked: PostNotifications (granted)", seen);
        // The battery settings activity must not open before the alert is answered; it is checked
        // as launched only after Continue.
        Assert.DoesNotContain("REQUEST_IGNORE_BATTERY_OPTIMIZATIONS", seen);

        Run("answer Continue");
        seen = Until("=== ChatsPage");
        Assert.Contains("activity: android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS package:com.obrilia.app", seen);
        Assert.Contains("[notification] Obrilia realtime active", Screen);

        // The key the server answered is kept, and the agent's hello with it got the ready that opened the chats.
        Assert.False(string.IsNullOrEmpty(Secure("device_api_key")));
        Assert.False(string.IsNullOrEmpty(Secure("device_id")));
        Phone.OnUi(() => Assert.True(App.DeviceRegistrationSucceeded && App.DeviceAgent != null));
    }

    [Fact]
    public async Task Unreachable_registration_offers_retry_which_tries_again_and_cancel_signs_out_to_login()
    {
        var me = await Api.RegisterAsync(Server, NewName("agent"));
        var port = ClosedPort();
        StartPhone();
        Phone.OnUi(() => Microsoft.Maui.Controls.Application.Current!.Resources["DeviceInfoUrl"] = $"http://127.0.0.1:{port}/devices/");

        TapLogIn(me);
        WaitFor("[alert] Device registration failed");
        Assert.Contains("StatusLabel: Registration failed: ", Screen);
        Assert.Contains("[Retry] [Cancel]", Screen);
        // The access token still exists while the failure alert shows, so the sign-out on Cancel
        // is what must clear it and every other stored value.
        Assert.False(string.IsNullOrEmpty(Secure("access_token")));

        // Retry registers again: it fails again and asks again.
        Run("answer Retry");
        WaitFor("[alert] Device registration failed");
        Assert.Contains("=== LoadingPage", Screen);

        Run("answer Cancel");
        WaitFor("=== LoginPage");
        Assert.Contains("EmailEntry: [] (Email)", Screen);
        Assert.Null(Secure("device_api_key"));
        Assert.Null(Secure("device_id"));
        Assert.Null(Secure("access_token"));
        Assert.Null(Secure("refresh_token"));
        Assert.Equal("", Preferences.Get("user", ""));
        Phone.OnUi(() => Assert.Null(App.DeviceAgent));
    }

    [Fact]
    public async Task Starting_again_on_the_same_data_reuses_the_stored_device_key()
    {
        var me = await Api.RegisterAsync(Server, NewName("agent"));
        StartPhone();
        LogIn(me);
        var key = Secure("device_api_key");

        // RestartPhone keeps the same data directory. With no "Registering device" status and no
        // alert, the stored key was used without registering again.
        Assert.Contains("=== LoginPage", RestartPhone());
        TapLogIn(me);
        var seen = Until("=== ChatsPage");
        Assert.DoesNotContain("Registering device", seen);
        Assert.DoesNotContain("[alert]", seen);
        Assert.Equal(key, Secure("device_api_key"));
    }

    [Fact]
    public async Task A_stored_key_the_server_refuses_gets_no_ready_and_the_chats_never_open()
    {
        var me = await Api.RegisterAsync(Server, NewName("agent"));
        StartPhone();
        // Storing a key before login skips registration, so the agent sends its hello with a key
        // the server refuses.
        await SecureStorage.SetAsync("device_api_key", "key-the-server-never-issued");

        TapLogIn(me);
        WaitFor("Allow background running");
        Run("answer Continue");
        WaitFor("StatusLabel: Connecting...");
        // Waits 1.5 s to show the page stays on LoadingPage instead of moving on later.
        Run("wait 1500");
        Assert.Contains("=== LoadingPage", Screen);
        Assert.DoesNotContain("ChatsPage", Screen);
    }

    [Fact]
    public async Task Incoming_call_rings_on_the_device_and_decline_is_signalled_back_through_the_agent()
    {
        var me = await Api.RegisterAsync(Server, NewName("agent"));
        var caller = await Api.RegisterAsync(Server, NewName("caller"));
        StartPhone();
        LogIn(me);

        // The call is created through the API by the caller, so CallSessionPage appearing without
        // any tap shows the ring reached the phone.
        var id = (await caller.PostAsync("/nathcall/call/", new { recipient_nathlink = me.Nathlink })).GetProperty("id").GetInt32();
        WaitFor("=== CallSessionPage");
        Assert.Contains("Incoming Call", Screen);
        Assert.Contains($"CallerLabel: {caller.Nathlink}", Screen);
        Assert.Contains($"CallInfoLabel: Status: Ringing | Call ID: {id}", Screen);
        Assert.Contains("AcceptButton: [Accept]", Screen);
        Assert.DoesNotContain("EndCallButton", Screen);
        Assert.Equal("ringing", (await caller.GetAsync($"/nathcall/call/{id}")).GetProperty("status").GetString());

        Run("tap DeclineButton");
        WaitFor("=== ChatsPage");
        var status = "";
        // The decline reaches the server asynchronously, so status is polled up to 100 times, 100
        // ms apart (about 10 s).
        for (var i = 0; i < 100 && status != "declined"; i++, await Task.Delay(100))
            status = (await caller.GetAsync($"/nathcall/call/{id}")).GetProperty("status").GetString();
        Assert.Equal("declined", status);
    }

    [Fact]
    public async Task A_live_message_is_handed_to_the_open_room_only()
    {
        var me = await Api.RegisterAsync(Server, NewName("agent"));
        var friend = await Api.RegisterAsync(Server, NewName("friend"));
        var other = await Api.RegisterAsync(Server, NewName("other"));
        var room = await friend.DirectRoomWithAsync(me);
        var otherRoom = await other.DirectRoomWithAsync(me);
        await friend.SayAsync(room, "before opening");
        StartPhone();
        LogIn(me);

        WaitFor(friend.Nathlink);
        Run($"tap {friend.Nathlink}");
        WaitFor("before opening");
        Assert.Contains("=== RoomPage", Screen);

        // The other room's message is sent first, and the 300 ms wait after the friend's message
        // gives it time to appear if it were misrouted.
        await other.SayAsync(otherRoom, "for the other room");
        await friend.SayAsync(room, "live to the open room");
        WaitFor("live to the open room");
        Run("wait 300");
        Assert.DoesNotContain("for the other room", Screen);
    }
}

// The realtime line connection under the agent, against a socket playing the server.
public sealed class RealtimeConnectionTests
{
    [Fact]
    public async Task A_dropped_connection_is_reopened_with_the_hello_and_its_own_heartbeat_and_an_unreadable_line_does_not_end_it()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var received = new List<string>();
        using var tcp = new TcpClientManager("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
        tcp.OnMessageReceived += line =>
        {
            // Parse throws on "not json", so only valid lines are recorded. The test also checks
            // that a throwing handler does not end the connection.
            JsonDocument.Parse(line).Dispose();
            lock (received) received.Add(line);
            return Task.CompletedTask;
        };
        const string hello = "{\"type\":\"hello\",\"api_key\":\"k\"}";
        // Sets the private heartbeat interval to 1 s by reflection so pings fit in the test
        // window. This breaks if the field is renamed.
        typeof(TcpClientManager).GetField("_heartbeatInterval", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(tcp, TimeSpan.FromSeconds(1));
        // Not awaited, because the connect and reconnect loop must keep running while the test
        // plays the server.
        _ = tcp.StartAsync(hello);

        using var cts = new CancellationTokenSource(10000);
        using (var first = await server.AcceptTcpClientAsync(cts.Token))
        {
            var reader = new StreamReader(first.GetStream());
            Assert.Equal(hello, await reader.ReadLineAsync(cts.Token));
            // The bad line and ready arrive in one write. Leaving the using block after ready is
            // recorded closes this socket and forces a reconnect.
            await first.GetStream().WriteAsync(Encoding.UTF8.GetBytes("not json\n{\"type\":\"ready\"}\n"), cts.Token);
            while (received.Count == 0)
                await Task.Delay(20, cts.Token);
        }

        using var second = await server.AcceptTcpClientAsync(cts.Token);
        var again = new StreamReader(second.GetStream());
        Assert.Equal(hello, await again.ReadLineAsync(cts.Token));
        // Only ready was recorded: the unreadable line was rejected and nothing from the second
        // connection has been received yet.
        Assert.Equal(["{\"type\":\"ready\"}"], received);

        // A ping a second: at most 4 in 3.5 s, as the dropped connection's heartbeat has stopped.
        var pings = 0;
        using var window = new CancellationTokenSource(3500);
        // Counts consecutive pings until another line arrives or the 3.5 s window cancels the
        // read, which ends the loop normally.
        try { while (await again.ReadLineAsync(window.Token) == "{\"type\":\"ping\"}") pings++; } catch (OperationCanceledException) { }
        // At least 1 ping proves the reopened connection runs its own heartbeat.
        Assert.InRange(pings, 1, 4);
    }

    [Fact]
    public async Task Stopping_before_the_first_connection_ends_the_wait_for_it()
    {
        // The port from ClosedPort means the first connection can only fail and be retried, so the
        // start task is still pending.
        var tcp = new TcpClientManager("127.0.0.1", AppTest.ClosedPort());
        var connected = tcp.StartAsync("{\"type\":\"hello\",\"api_key\":\"k\"}");

        tcp.Dispose();
        // WaitAsync limits the wait to 5 s. A task that never ends gives a TimeoutException, which
        // is not an OperationCanceledException, so the test fails.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connected.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
