/*
 * Drives the phone app through its call screens against a running server and checks each result
 * from the other side as well. A second user's API client and realtime socket play the remote
 * party, and a MediaPeer exchanges encrypted PCM frames with the phone over the media socket.
 * MediaPeer is built from the app's own socket client and call crypto. The phone's microphone is a
 * temp file of seeded random bytes, and its speaker is a temp file that is read back afterwards.
 * In each call test the remote side's socket opens before the phone acts, and media joins only
 * once the phone shows "Live media ready". The nested Media class tests the call crypto and the
 * jitter buffer directly, without the phone.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Obrilia.Server;
using Obrilia.Services;

namespace Obrilia.Tests;

public sealed class CallsTests(ServerFixture fixture) : AppTest(fixture)
{
    /// <summary>
    /// At 16 kHz one 20 ms frame holds 320 samples, which is why SendAsync advances timestamps by
    /// 320 per frame.
    /// </summary>
    const int FrameBytes = 640; // AndroidCallAudioDevice: 16 kHz mono 16-bit, 20 ms

    [Fact]
    public async Task Calls_directory_lists_contacts_from_chats_filters_selects_and_shows_call_logs()
    {
        var a = await Api.RegisterAsync(Server, NewName("a"));
        var b = await Api.RegisterAsync(Server, NewName("b"));
        var c = await Api.RegisterAsync(Server, NewName("c"));
        await b.SayAsync(await b.DirectRoomWithAsync(a), "hi");
        // A creates the group with B and C, so B shares two rooms with A and C shares one; C's
        // later message in it makes "team" the recent room for both.
        var team = (await a.PostAsync("/chats/", new { name = "team", participants = new[] { b.Nathlink, c.Nathlink }, room_type = "group" })).GetProperty("id").GetInt32();
        var last = await c.SayAsync(team, "later");
        // A calls B and ends the call, then C calls A and A ends it, so A's logs hold one outgoing
        // and one incoming call, C's being the newer.
        await EndedCallAsync(a, a, b);
        await EndedCallAsync(a, c, a);

        StartPhone();
        LogIn(a);
        Run("tap CallsButton");
        // Me left out; B shares the direct room and the group, whose message is the latest.
        Assert.Contains($" #0 {b.Nathlink} | Shared rooms: 2 · Recent: team |", Screen);
        Assert.Contains($" #1 {c.Nathlink} | Shared rooms: 1 · Recent: team |", Screen);
        Assert.Contains("list (2 items)", Screen);

        // A six-character prefix of B's nathlink is enough to narrow the contacts to B alone.
        Run($"type NathlinkEntry {b.Nathlink[..6]}");
        Assert.Contains("list (1 items)", Screen);
        Run("select ContactsCollectionView 0");
        Assert.Contains($"SelectedContactLabel: Selected: {b.Nathlink}", Screen);
        Assert.Contains("SharedRoomsLabel: Shared rooms: 2", Screen);
        Assert.Contains("RecentRoomLabel: Recent room: team", Screen);
        // The label shows the server timestamp in local time to the minute, so the expected text
        // is built the same way.
        var at = last.GetProperty("timestamp").GetDateTime().ToLocalTime();
        Assert.Contains($"LastActiveLabel: Last activity: {at:yyyy-MM-dd HH:mm}", Screen);
        Assert.DoesNotContain("StartCallButton: [Start Call] (disabled)", Screen);

        Run("type NathlinkEntry nobody-like-this");
        Assert.Contains("list (0 items)", Screen);
        Assert.Contains("No contacts found from chat participants yet.", Screen);

        // Newest first; from the tab and by a swipe. A first fetch that failed is made again on the next visit.
        Phone.OnUi(() => Microsoft.Maui.Controls.Application.Current!.Resources["NathcallLogsEndpoint"] = Server.BaseUrl + "/nathcall/nowhere/");
        Run("tap LogsTabButton");
        Assert.Contains("CallLogsCollectionView: list (0 items)", Screen);
        Phone.OnUi(() => Microsoft.Maui.Controls.Application.Current!.Resources.Remove("NathcallLogsEndpoint"));
        Run("tap ContactsTabButton", "tap LogsTabButton");
        // C's call was ended while ringing, so its duration reads 00:00.
        Assert.Matches($@" #0 {c.Nathlink} \(incoming, ended\) \| 00:00 \|.*\n +#1 {b.Nathlink} \(outgoing, ended\)", Screen);
        // Swiping between the tabs keeps the contacts filter typed earlier.
        Run("swipe CallLogsCollectionView right");
        Assert.Contains("NathlinkEntry: [nobody-like-this]", Screen);
        Run("swipe ContactsCollectionView left");
        // Selecting a log entry puts its peer's nathlink into the filter and shows the contacts
        // tab narrowed to that one contact.
        Run("select CallLogsCollectionView 0");
        Assert.Contains($"NathlinkEntry: [{c.Nathlink}]", Screen);
        Assert.Contains($" #0 {c.Nathlink} |", Screen);
        Assert.Contains("list (1 items)", Screen);
    }

    [Fact]
    public async Task Outgoing_call_carries_encrypted_audio_both_ways_and_ends_into_the_call_logs()
    {
        var (a, b) = await TwoUsersWithAChatAsync("b&o"); // a nathlink that must be escaped in the call page's query
        using var ring = await b.ConnectDeviceAsync(Server);
        // 250 frames are 5 seconds of audio, 160000 bytes, far more than the test waits to hear.
        var mic = Pcm(1, 250);
        var speaker = TempFile();
        StartPhone(WriteTemp(mic), speaker);
        LogIn(a);

        Run("tap CallsButton", "select ContactsCollectionView 0", "tap StartCallButton");
        Assert.Contains("=== CallSessionPage", Screen);
        Assert.Contains($"ActiveCallerLabel: {b.Nathlink}", Screen);
        Assert.Contains("ActiveCallInfoLabel: Status: Ringing", Screen);

        // The callee's realtime socket announces the call with the id and key that both sides use
        // for media.
        var (id, key) = await IncomingAsync(ring, a);
        ring.Send(new { type = "call_response", call_id = id, response = "accept" });
        WaitFor("Status: Live media ready");
        // B is the callee, so its crypto context takes the incoming side and mirrors the phone's
        // outgoing one.
        await using var peer = await MediaPeer.JoinAsync(Server, b, id, key, isIncomingCall: true);
        WaitFor("Status: Peer connected");

        // 25 frames make 500 ms of voice for the phone to play.
        var voice = Pcm(2, 25);
        await peer.SendAsync(voice);
        // Both conditions are needed: the peer must have decrypted enough microphone frames, and
        // the phone must have written the whole voice clip to its speaker file.
        await Until(() => peer.Heard.Count >= 25 && Length(speaker) >= voice.Length);
        AssertHeardFrom(mic, peer);
        // The speaker file must hold exactly the peer's frames in order, with nothing added or
        // lost.
        Assert.Equal(voice, Read(speaker));

        Run("tap EndCallButton");
        // Ending on the phone sends a "hangup" control message over the media socket.
        Assert.Equal("hangup", await peer.Control.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("=== CallPage", Screen);

        var log = (await a.GetAsync("/nathcall/calllogs/"))[0];
        Assert.Equal("ended", log.GetProperty("status").GetString());
        // This call was connected before it ended, so unlike the unanswered ones its duration is
        // not 00:00.
        Assert.NotEqual("00:00", log.GetProperty("time").GetString());
        Run("tap LogsTabButton");
        Assert.Contains($" #0 {b.Nathlink} (outgoing, ended) | {log.GetProperty("time").GetString()} |", Screen);
    }

    [Fact]
    public async Task Callee_declining_or_hanging_up_ends_the_call_on_the_phone()
    {
        var (a, b) = await TwoUsersWithAChatAsync();
        using var ring = await b.ConnectDeviceAsync(Server);
        StartPhone();
        LogIn(a);

        Run("tap CallsButton", "select ContactsCollectionView 0", "tap StartCallButton");
        // The first call is declined while ringing, and the phone reports it in an alert.
        var (id, _) = await IncomingAsync(ring, a);
        ring.Send(new { type = "call_response", call_id = id, response = "decline" });
        WaitFor("[alert] Call: Call declined.");
        Run("answer OK");
        Assert.Contains("=== CallPage", Screen);

        // The second call is accepted and then hung up by the peer over the media socket.
        Run("tap StartCallButton");
        var (id2, key) = await IncomingAsync(ring, a);
        ring.Send(new { type = "call_response", call_id = id2, response = "accept" });
        WaitFor("Status: Live media ready");
        await using var peer = await MediaPeer.JoinAsync(Server, b, id2, key, isIncomingCall: true);
        WaitFor("Status: Peer connected");
        await peer.HangUpAsync();
        WaitFor("[alert] Call: The other participant ended the call.");
        Run("answer OK");
        Assert.Contains("=== CallPage", Screen);
        Assert.Equal("ended", (await b.GetAsync($"/nathcall/call/{id2}")).GetProperty("status").GetString());

        // Ended while it rings: the page stops asking, so a later decline shows nothing.
        Run("tap StartCallButton");
        var (id3, _) = await IncomingAsync(ring, a);
        Run("tap EndCallButton");
        ring.Send(new { type = "call_response", call_id = id3, response = "decline" });
        // The decline comes after the phone has ended the call, so the 2.5 s wait must produce no
        // alert at all.
        Assert.DoesNotContain("[alert]", Run("wait 2500"));
        Assert.Contains("=== CallPage", Screen);
    }

    [Fact]
    public async Task Incoming_call_rings_the_phone_which_accepts_into_live_media_or_declines()
    {
        var (a, b) = await TwoUsersWithAChatAsync();
        var mic = Pcm(3, 250);
        StartPhone(WriteTemp(mic));
        LogIn(a);

        // Here B calls A through the API, so the phone shows its incoming-call screen.
        var call = await b.PostAsync("/nathcall/call/", new { recipient_nathlink = a.Nathlink });
        var id = call.GetProperty("id").GetInt32().ToString();
        WaitFor("Incoming Call");
        Assert.Contains($"CallerLabel: {b.Nathlink}", Screen);
        Assert.Contains($"CallInfoLabel: Status: Ringing | Call ID: {id}", Screen);
        Run("tap AcceptButton");
        // Tapping Accept moves the server's call status from ringing to connected.
        Assert.Equal("connected", await StatusAsync(b, id));
        WaitFor("Status: Live media ready");
        // The peer is the caller this time, so its context takes the outgoing side.
        await using var peer = await MediaPeer.JoinAsync(Server, b, id, call.GetProperty("call_key").GetString()!, isIncomingCall: false);
        WaitFor("Status: Peer connected");
        await Until(() => peer.Heard.Count >= 10);
        AssertHeardFrom(mic, peer);
        // During a live call the Decline button hangs up and the phone returns to the chats page.
        Run("tap DeclineButton");
        Assert.Equal("hangup", await peer.Control.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("=== ChatsPage", Screen);

        // The next call is declined before it is answered, which leaves the status "declined"
        // instead of "hangup".
        id = (await b.PostAsync("/nathcall/call/", new { recipient_nathlink = a.Nathlink })).GetProperty("id").GetInt32().ToString();
        WaitFor("Incoming Call");
        Run("tap DeclineButton");
        Assert.Equal("declined", await StatusAsync(b, id));
        Assert.Contains("=== ChatsPage", Screen);
    }

    /// <summary>
    /// Contacts come from chat participants, so the callee needs a direct room with a message to
    /// appear on A's calls page.
    /// </summary>
    async Task<(Api a, Api b)> TwoUsersWithAChatAsync(string callee = "b")
    {
        var a = await Api.RegisterAsync(Server, NewName("a"));
        var b = await Api.RegisterAsync(Server, NewName(callee));
        await b.SayAsync(await b.DirectRoomWithAsync(a), "hi");
        return (a, b);
    }

    /// <summary>
    /// `from` calls `to`, and `me` ends that call with a PATCH carrying its id as a string, before
    /// anyone answers.
    /// </summary>
    static async Task EndedCallAsync(Api me, Api from, Api to)
    {
        var call = await from.PostAsync("/nathcall/call/", new { recipient_nathlink = to.Nathlink });
        await me.SendAsync(HttpMethod.Patch, "/nathcall/call/", new { callId = call.GetProperty("id").GetInt32().ToString() });
    }

    /// <summary>
    /// Reads the next realtime line, checks that it announces a call from `caller`, and returns the
    /// call's id and key.
    /// </summary>
    static async Task<(string id, string key)> IncomingAsync(Realtime ring, Api caller)
    {
        var line = await ring.NextAsync();
        Assert.Equal("incoming_call", line.GetProperty("type").GetString());
        Assert.Equal(caller.Nathlink, line.GetProperty("caller").GetString());
        return (line.GetProperty("call_id").GetString()!, line.GetProperty("call_key").GetString()!);
    }

    static async Task<string?> StatusAsync(Api user, string id)
    {
        string? status = null;
        // The assignment inside the lambda keeps the last status read; after 10 s still ringing,
        // "ringing" is returned and the caller's assert fails on it.
        await Until(async () => (status = (await user.GetAsync($"/nathcall/call/{id}")).GetProperty("status").GetString()) != "ringing");
        return status;
    }

    // What the peer decrypted are frames of the microphone file, in the order of their sequence numbers.
    static void AssertHeardFrom(byte[] mic, MediaPeer peer)
    {
        // A frame that fails to decrypt increments Rejected instead of reaching Heard, so any
        // rejection fails the check.
        Assert.Equal(0, peer.Rejected);
        // Maps each microphone frame's Base64 text to its position; frame 3, for example, is bytes
        // 1920 to 2559.
        var index = Enumerable.Range(0, mic.Length / FrameBytes).ToDictionary(i => Convert.ToBase64String(mic, i * FrameBytes, FrameBytes));
        // Received frames are sorted by sequence number and looked up in the map, with -1 for
        // bytes that match no microphone frame.
        var frames = peer.Heard.ToArray().OrderBy(f => f.Key).Select(f => index.GetValueOrDefault(Convert.ToBase64String(f.Value), -1)).ToList();
        Assert.DoesNotContain(-1, frames);
        // Positions must rise strictly: frames may be skipped, but none may repeat or arrive out
        // of order.
        Assert.All(frames.Zip(frames.Skip(1)), f => Assert.True(f.First < f.Second));
    }

    /// <summary>
    /// Wraps a synchronous condition so it can use the asynchronous polling loop.
    /// </summary>
    static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

    /// <summary>
    /// Polls every 50 ms for at most 10 s and returns without throwing on timeout, leaving the
    /// failure to the assert that follows.
    /// </summary>
    static async Task Until(Func<Task<bool>> done)
    {
        var until = Environment.TickCount64 + 10000;
        while (!await done() && Environment.TickCount64 < until)
            await Task.Delay(50);
    }

    /// <summary>
    /// The same seed always yields the same bytes, and each frame is 640 of them.
    /// </summary>
    static byte[] Pcm(int seed, int frames)
    {
        var pcm = new byte[frames * FrameBytes];
        new Random(seed).NextBytes(pcm);
        return pcm;
    }

    /// <summary>
    /// A GUID in the name keeps each test's files apart in the shared temp folder.
    /// </summary>
    static string TempFile() => Path.Combine(Path.GetTempPath(), "obrilia-pcm-" + Guid.NewGuid().ToString("N"));

    static string WriteTemp(byte[] bytes)
    {
        var path = TempFile();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// The speaker file may not exist before the phone writes audio, so its length counts as 0
    /// until then.
    /// </summary>
    static long Length(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    static byte[] Read(string path)
    {
        // FileShare.ReadWrite allows the read while the phone may still hold the speaker file open
        // for writing.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    // The other participant's media: the app's own socket client and crypto.
    sealed class MediaPeer : IAsyncDisposable
    {
        /// <summary>
        /// Each peer owns its crypto service and socket; the keys are set in JoinAsync before the
        /// socket connects.
        /// </summary>
        readonly CallCryptoService _crypto = new();
        readonly CallMediaWebSocketClient _socket = new();
        CallCryptoContext _keys = null!;
        /// <summary>
        /// Decrypted frames keyed by sequence number; the dictionary is concurrent because the
        /// socket's handler fills it while the test reads it.
        /// </summary>
        public readonly ConcurrentDictionary<uint, byte[]> Heard = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from continuing on the socket's
        /// receive path.
        /// </summary>
        public readonly TaskCompletionSource<string> Control = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Rejected;

        public static async Task<MediaPeer> JoinAsync(RunningServer server, Api user, string callId, string callKey, bool isIncomingCall)
        {
            var peer = new MediaPeer();
            peer._keys = peer._crypto.CreateContext(callKey, callId, isIncomingCall);
            peer._socket.AudioReceived += m =>
            {
                // Sequence, timestamp, duration and codec all take part in decryption, so a frame
                // is accepted only if its header matches what was encrypted.
                try { peer.Heard[m.Seq] = peer._crypto.Decrypt(peer._keys.Receive, m.Seq, m.Ts, m.DurationMs, m.Codec, Convert.FromBase64String(m.Data)); }
                catch (CryptographicException) { Interlocked.Increment(ref peer.Rejected); }
                return Task.CompletedTask;
            };
            // Only the first control message is kept; TrySetResult ignores any later one.
            peer._socket.ControlReceived += e => { peer.Control.TrySetResult(e); return Task.CompletedTask; };
            // The user's access token goes in the query string of the media socket URL.
            await peer._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.HttpPort}/nathcall/ws/calls/{callId}/media/?access_token={user.Access}"), default);
            return peer;
        }

        public async Task SendAsync(byte[] pcm)
        {
            for (var seq = 0u; seq < pcm.Length / FrameBytes; seq++)
            {
                // The timestamp is counted in samples, so sequence 7 gets 2240, and the message
                // must carry the same header values that were encrypted.
                var data = _crypto.Encrypt(_keys.Send, seq, seq * 320, 20, "pcm16", pcm.AsSpan((int)seq * FrameBytes, FrameBytes));
                await _socket.SendAudioAsync(new MediaSocketAudioMessage { Seq = seq, Ts = seq * 320, DurationMs = 20, Codec = "pcm16", Data = Convert.ToBase64String(data) }, default);
            }
        }

        public Task HangUpAsync() => _socket.SendControlAsync("hangup", default);

        public ValueTask DisposeAsync() => _socket.DisposeAsync();
    }

    public sealed class Media
    {
        readonly CallCryptoService _crypto = new();

        [Fact]
        public void Call_crypto_directions_mirror_each_other_and_a_changed_byte_or_sequence_fails()
        {
            // Same key and call id, opposite sides, so each side's Send pairs with the other
            // side's Receive.
            var caller = _crypto.CreateContext("key-1", "42", isIncomingCall: false);
            var callee = _crypto.CreateContext("key-1", "42", isIncomingCall: true);
            var pcm = RandomNumberGenerator.GetBytes(FrameBytes);

            var up = _crypto.Encrypt(caller.Send, 7, 2240, 20, "pcm16", pcm);
            Assert.Equal(pcm, _crypto.Decrypt(callee.Receive, 7, 2240, 20, "pcm16", up));
            var down = _crypto.Encrypt(callee.Send, 7, 2240, 20, "pcm16", pcm);
            Assert.Equal(pcm, _crypto.Decrypt(caller.Receive, 7, 2240, 20, "pcm16", down));
            // The two directions use different keys, so the same frame at the same header encrypts
            // differently.
            Assert.NotEqual(up, down);

            var changed = up.ToArray();
            // Flipping one bit of the ciphertext is enough to fail authentication.
            changed[3] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => _crypto.Decrypt(callee.Receive, 7, 2240, 20, "pcm16", changed));
            // Each of these changes one thing against the good case: the sequence number, the
            // timestamp, the receiving side, and finally the call id.
            Assert.ThrowsAny<CryptographicException>(() => _crypto.Decrypt(callee.Receive, 8, 2240, 20, "pcm16", up));
            Assert.ThrowsAny<CryptographicException>(() => _crypto.Decrypt(callee.Receive, 7, 2560, 20, "pcm16", up));
            Assert.ThrowsAny<CryptographicException>(() => _crypto.Decrypt(caller.Receive, 7, 2240, 20, "pcm16", up));
            var otherCall = _crypto.CreateContext("key-1", "43", isIncomingCall: true);
            Assert.ThrowsAny<CryptographicException>(() => _crypto.Decrypt(otherCall.Receive, 7, 2240, 20, "pcm16", up));
        }

        [Fact]
        public void Jitter_buffer_plays_in_order_drops_late_frames_and_fills_gaps_with_silence_after_the_startup_count()
        {
            // Traced: nothing comes out of an empty buffer, and 5, 7, 6 come back in order; the
            // second 6 is ignored, so its payload is [6] and not [66].
            var buffer = new CallJitterBuffer();
            Assert.False(buffer.TryTakeNext(3, 4, out _));

            buffer.Add(5, [5]);
            buffer.Add(7, [7]);
            buffer.Add(6, [6]);
            buffer.Add(6, [66]);
            Assert.Equal([5, 6, 7], Take(buffer, 3).SelectMany(f => f));

            // After 7 has been played, 4 is late and dropped; with only 10 and 11 held, below the
            // count of 3, nothing comes out.
            buffer.Add(4, [4]);
            buffer.Add(10, [10]);
            buffer.Add(11, [11]);
            Assert.Equal(2, buffer.Count);
            Assert.False(buffer.TryTakeNext(3, 4, out _));

            // Once 12 arrives there are three frames, so the missing 8 and 9 come out as silence
            // of 4 zero bytes each, then 10, 11 and 12.
            buffer.Add(12, [12]);
            Assert.Equal([new byte[4], new byte[4], [10], [11], [12]], Take(buffer, 5));
            Assert.False(buffer.TryTakeNext(3, 4, out _));
        }

        /// <summary>
        /// Takes `count` frames with the same arguments as the test and asserts that every take
        /// succeeds.
        /// </summary>
        static List<byte[]> Take(CallJitterBuffer buffer, int count)
        {
            var frames = new List<byte[]>();
            for (var i = 0; i < count; i++)
            {
                Assert.True(buffer.TryTakeNext(3, 4, out var frame));
                frames.Add(frame);
            }
            return frames;
        }
    }
}
