/*
 * Tests the chat side of the phone app against the running server. Covered are the chats list,
 * starting a chat by nathlink or app link, live room messages, image and file attachments, the
 * groups and unread pages, the footer tabs and billing. Each test registers fresh users through
 * Api, seeds server state through them, then starts the phone, logs in A and drives it with Run
 * commands. It reads the resulting text dump from Screen. Rows splits list items out of that dump,
 * and ActiveTabs reads the live visual tree for tab colours. Several tests override an endpoint in
 * the application's resources to make a fetch fail.
 */
using System.Text.RegularExpressions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Stubs;
using Obrilia.Services;
using Obrilia.Views.Shared;

namespace Obrilia.Tests;

public sealed class ChatsTests(ServerFixture fixture) : AppTest(fixture)
{
    // A is the phone's user, B another user on the API.
    async Task<(Api a, Api b)> UsersAsync() =>
        (await Api.RegisterAsync(Server, NewName("a")), await Api.RegisterAsync(Server, NewName("b")));

    /// <summary>
    /// Builds the attachment upload form: the room id as field "chat_room" and the bytes as field
    /// "file" under the given file name.
    /// </summary>
    static MultipartFormDataContent Upload(int room, string name, byte[] data) =>
        new() { { new StringContent(room.ToString()), "chat_room" }, { new ByteArrayContent(data), "file", name } };

    // The list items on screen ("#N a | b | c"), as their parts.
    string[][] Rows() => Regex.Matches(Screen, @"^\s*[ *]#\d+ (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value.Split(" | ")).ToArray();

    /// <summary>
    /// Depth-first walk over the visual tree that yields each element before its children.
    /// </summary>
    static IEnumerable<Element> Tree(Element e) =>
        ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().SelectMany(Tree).Prepend(e);

    // The footer tabs shown in the active colour.
    string ActiveTabs()
    {
        var tabs = "";
        var gold = Color.FromArgb("#D4AF37");
        // Collects the text of every footer button drawn in the gold colour, joined by commas, so
        // exactly one active tab yields just its name.
        Phone.OnUi(() => tabs = string.Join(",", Tree(DeviceHost.CurrentPage!).OfType<FooterView>().SelectMany(Tree)
            .OfType<Button>().Where(b => gold.Equals(b.TextColor)).Select(b => b.Text)));
        return tabs;
    }

    [Fact]
    public async Task Chats_list_shows_no_chats_yet_then_the_room_with_its_last_message_at_local_time()
    {
        var (a, b) = await UsersAsync();
        StartPhone();
        Assert.Contains("EmptyLabel: No chats yet", LogIn(a));
        Assert.Contains("=== StartChatPage", Run("tap +"));

        var room = await b.DirectRoomWithAsync(a);
        var said = await b.SayAsync(room, "how are you");
        // The TZ value is restored in the finally block so later tests see the original zone.
        var zone = Environment.GetEnvironmentVariable("TZ");
        try
        {
            // A zone away from UTC, so that the time shown must be converted.
            Environment.SetEnvironmentVariable("TZ", "Asia/Kathmandu");
            // Clearing the cache makes TimeZoneInfo.Local pick up the changed TZ value.
            TimeZoneInfo.ClearCachedData();
            var local = said.GetProperty("timestamp").GetDateTime().ToLocalTime().ToString("HH:mm");
            Run("back");
            WaitFor("how are you");
            Assert.DoesNotContain("No chats yet", Screen);
            // Kathmandu is UTC+05:45, so a time left in UTC would differ from the expected one,
            // even in its minutes.
            Assert.Equal([b.Nathlink, local, $"First{b.Nathlink} Last: how are you"], Assert.Single(Rows())[1..]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }

        Run($"tap {b.Nathlink}");
        Assert.Contains($"RoomNameLabel: {b.Nathlink}", Screen);
        WaitFor("| how are you");
    }

    [Fact]
    public async Task Chats_list_orders_rooms_by_latest_activity_and_keeps_the_cached_list_when_the_fetch_fails()
    {
        var (a, b) = await UsersAsync();
        var c = await Api.RegisterAsync(Server, NewName("c"));
        var d = await Api.RegisterAsync(Server, NewName("d"));
        var roomB = await b.DirectRoomWithAsync(a);
        await b.SayAsync(roomB, "older");
        await c.SayAsync(await c.DirectRoomWithAsync(a), "newer");
        await d.DirectRoomWithAsync(a); // no messages: its creation counts
        StartPhone();
        LogIn(a);
        WaitFor(b.Nathlink);
        // D's room is newest by creation, C's message follows, and B's older message comes last.
        Assert.Equal([d.Nathlink, c.Nathlink, b.Nathlink], Rows().Select(r => r[1]));

        // A fresh message in B's room moves it to the top when the list is fetched again.
        await b.SayAsync(roomB, "newest");
        Run("tap ChatsButton");
        WaitFor("newest");
        Assert.Equal([b.Nathlink, d.Nathlink, c.Nathlink], Rows().Select(r => r[1]));
        Assert.Equal($"First{b.Nathlink} Last: newest", Rows()[0][3]);

        // This endpoint fails, so the error is shown and the list already on screen stays in the
        // same order.
        Phone.OnUi(() => Application.Current!.Resources["ChatsEndpoint"] = Server.BaseUrl + "/missing/");
        Run("tap ChatsButton");
        WaitFor("[alert] Error: Could not fetch chats from server.");
        Assert.Equal([b.Nathlink, d.Nathlink, c.Nathlink], Rows().Select(r => r[1]));
    }

    [Fact]
    public async Task Start_chat_shows_the_servers_error_for_an_unknown_nathlink_and_opens_the_room_also_from_an_app_link()
    {
        var (a, b) = await UsersAsync();
        StartPhone();
        LogIn(a);
        Run("tap +", "tap Start Chat");
        // The empty-entry error is checked without waiting, since no request is needed for it.
        Assert.Contains("ErrorLabel: Nathlink required.", Screen);
        var nobody = NewName("nobody");
        Run($"type NathlinkEntry {nobody}", "tap Start Chat");
        // For an unknown nathlink the page shows the server's own error text.
        WaitFor($"ErrorLabel: No user with the nathlink {nobody}.");
        Run($"type NathlinkEntry {b.Nathlink}", "tap Start Chat");
        WaitFor("=== RoomPage");
        Assert.Contains($"RoomNameLabel: {b.Nathlink}", Screen);

        // An app link opens the start-chat page with the nathlink already filled in.
        Run($"link obrilia://app/find/{b.Nathlink}");
        Assert.Contains("=== StartChatPage", Screen);
        Assert.Contains($"NathlinkEntry: [{b.Nathlink}]", Screen);
        Run("tap Start Chat");
        WaitFor($"RoomNameLabel: {b.Nathlink}");
        Assert.Equal(1, (await b.GetAsync("/chats/")).GetProperty("count").GetInt32()); // the same room found again
    }

    [Fact]
    public async Task Room_sends_text_to_the_other_user_and_shows_their_messages_live()
    {
        var (a, b) = await UsersAsync();
        var room = await b.DirectRoomWithAsync(a);
        using var bDevice = await b.ConnectDeviceAsync(Server);
        StartPhone();
        LogIn(a);
        WaitFor(b.Nathlink);
        // The first message goes by the send button and the second by completing the entry, which
        // also clears it.
        Run($"tap {b.Nathlink}", "type MessageEntry hello", "tap SendButton", "type MessageEntry second", "complete MessageEntry");
        WaitFor("| second");
        Assert.Contains("MessageEntry: [] (Message)", Screen);
        Assert.Equal([$"First{a.Nathlink} Last: hello", $"First{a.Nathlink} Last: second"], Rows().Select(r => $"{r[0]}: {r[2]}"));

        foreach (var text in new[] { "hello", "second" })
        {
            // B's device receives both messages in the order they were sent, each tagged with the
            // room id.
            var line = await bDevice.NextAsync();
            Assert.Equal(room, line.GetProperty("chat_room").GetInt32());
            Assert.Equal(text, line.GetProperty("message").GetProperty("content").GetString());
        }

        // B's message sent through the API appears in A's open room without A doing anything.
        await b.SayAsync(room, "hi A");
        WaitFor("| hi A");
        Assert.Equal($"First{b.Nathlink} Last: hi A", Rows().Select(r => $"{r[0]}: {r[2]}").Last());
    }

    [Fact]
    public async Task Attaching_an_image_previews_its_name_and_size_and_uploads_only_on_send()
    {
        var (a, b) = await UsersAsync();
        var room = await b.DirectRoomWithAsync(a);
        var image = Path.Combine(Path.GetTempPath(), NewName("pic") + ".png");
        File.WriteAllBytes(image, new byte[3000]);
        StartPhone();
        LogIn(a);
        WaitFor(b.Nathlink);
        Run($"tap {b.Nathlink}", "tap Image");
        Assert.Contains("[file picker] Select an image", Screen);
        Run($"file {image}");
        Assert.Contains("=== MediaPreviewPage", Screen);
        Assert.Contains($"FileNameFooter: {Path.GetFileName(image)}", Screen);
        // 3000 bytes divided by 1024 is about 2.93, shown as "2.9 KB".
        Assert.Contains("FileMetaFooter: 2.9 KB", Screen);

        Run("tap Cancel");
        Assert.Contains("=== RoomPage", Screen);
        Assert.Contains("No messages yet", Screen);
        // Cancelling the preview uploads nothing, so the room has no images on the server.
        Assert.Empty((await b.GetAsync($"/chats/{room}/")).GetProperty("images").EnumerateArray());

        Run("tap Image", $"file {image}", "tap Send");
        WaitFor($"| [image] {Path.GetFileName(image)}");
        var sent = Assert.Single((await b.GetAsync($"/chats/{room}/")).GetProperty("images").EnumerateArray());
        // Only Send uploads, and the server stores the full 3000 bytes.
        Assert.Equal(3000, sent.GetProperty("file_size").GetInt64());
    }

    [Fact]
    public async Task Opening_a_received_file_downloads_and_opens_it_renewing_an_expired_url_or_reporting_the_refusal()
    {
        var (a, b) = await UsersAsync();
        var room = await b.DirectRoomWithAsync(a);
        var data = "minutes of the meeting"u8.ToArray();
        await b.PostAsync("/attachments/", Upload(room, "notes.txt", data));
        StartPhone();
        LogIn(a);
        WaitFor(b.Nathlink);
        Run($"tap {b.Nathlink}");
        WaitFor("[file] notes.txt");
        Run("tap [file] notes.txt");
        WaitFor("[device] file opened:");
        var opened = Regex.Match(Screen, @"\[device\] file opened: (.*notes\.txt)");
        Assert.True(opened.Success, Screen);
        // The opened file holds exactly the uploaded bytes, and the download service reports the
        // same local path for it.
        Assert.Equal(data, File.ReadAllBytes(opened.Groups[1].Value));
        var media = new MediaDownloadService();
        Assert.True(media.FileExists("notes.txt", isImage: false));
        Assert.Equal(opened.Groups[1].Value, media.GetLocalFilePath("notes.txt", isImage: false));

        // A URL lives 2 s: the page asks for a fresh one, and says what the server answered when it gets none
        Run("wait 2100", "tap [file] notes.txt");
        WaitFor("[device] file opened:");
        Assert.Matches(@"\[device\] file opened: .*notes\.txt", Screen);
        Assert.DoesNotContain("[alert]", Screen);
        // With this endpoint no fresh URL can be had, so the alert carries the server's status.
        Phone.OnUi(() => Application.Current!.Resources["AttachmentsEndpoint"] = Server.BaseUrl + "/missing/");
        Run("wait 2100", "tap [file] notes.txt");
        WaitFor("[alert] Error: Could not open notes.txt. Server returned Forbidden");
    }

    [Fact]
    public async Task Groups_page_shows_only_the_group_rooms_and_opens_one()
    {
        var (a, b) = await UsersAsync();
        await b.DirectRoomWithAsync(a);
        var team = NewName("Team");
        await b.PostAsync("/chats/", new { name = team, participants = new[] { a.Nathlink }, room_type = "group" });
        StartPhone();
        LogIn(a);
        // A closed port makes the groups fetch fail with an alert; removing the override lets the
        // next visit succeed.
        Phone.OnUi(() => Application.Current!.Resources["ChatsEndpoint"] = $"http://127.0.0.1:{ClosedPort()}/chats/");
        Run("tap GroupsButton");
        WaitFor("[alert] Error: Could not fetch groups: ");
        Phone.OnUi(() => Application.Current!.Resources.Remove("ChatsEndpoint"));
        Run("answer OK", "tap GroupsButton");
        WaitFor(team);
        Assert.Contains("=== GroupsPage", Screen);
        // Only the group room appears, though A also has a direct room with B.
        Assert.Equal([team], Rows().Select(r => r[1]));
        Run($"tap {team}");
        Assert.Contains($"RoomNameLabel: {team}", Screen);
    }

    [Fact]
    public async Task Unread_page_lists_only_the_rooms_with_unread_messages()
    {
        var (a, b) = await UsersAsync();
        var c = await Api.RegisterAsync(Server, NewName("c"));
        await b.SayAsync(await b.DirectRoomWithAsync(a), "ping");
        await c.SayAsync(await c.DirectRoomWithAsync(a), "read me");
        StartPhone();
        LogIn(a);
        WaitFor(c.Nathlink);
        Run($"tap {c.Nathlink}");
        WaitFor("| read me"); // opening c's room reads it
        // C's room was read by opening it, so only B's room remains, with one unread message.
        Run("back", "tap UnreadButton");
        WaitFor(b.Nathlink);
        Assert.Contains("=== UnreadPage", Screen);
        var row = Assert.Single(Rows());
        Assert.Equal([b.Nathlink, $"First{b.Nathlink} Last: ping", "1"], new[] { row[1], row[3], row[4] });
    }

    [Fact]
    public async Task Footer_tabs_open_their_pages_and_mark_the_active_one_and_settings_lead_to_account()
    {
        var (a, _) = await UsersAsync();
        StartPhone();
        LogIn(a);
        // Right after login only the Chats tab is marked.
        Assert.Equal("Chats", ActiveTabs());
        foreach (var (tab, page) in new[] { ("Calls", "CallPage"), ("Unread", "UnreadPage"), ("Groups", "GroupsPage"), ("Chats", "ChatsPage"), ("Settings", "SettingsPage") })
        {
            // Each tab must open its page and be the only one marked.
            Run($"tap {tab}Button");
            Assert.Contains($"=== {page}", Screen);
            Assert.Equal(tab, ActiveTabs());
        }

        Run("tap AccountButton");
        Assert.Contains("=== AccountPage", Screen);
    }

    [Fact]
    public async Task Billing_lists_the_licences_and_a_purchase_is_declined_by_card_and_opens_paypal()
    {
        var (a, _) = await UsersAsync();
        // The billing page must list the licences in the server's order.
        var licences = (await a.GetAsync("/licenses/")).EnumerateArray().Select(l => l.GetProperty("name").GetString()!).ToList();
        StartPhone();
        LogIn(a);
        Run("tap SettingsButton", "tap AccountButton", "tap BillingButton");
        WaitFor("No active license. Upgrade to unlock features.");
        Assert.Contains("=== BillingPage", Screen);
        Assert.Equal(licences, Rows().Select(r => r[0]));

        Run("tap Purchase License");
        Assert.Contains("=== LicensePurchasePage", Screen);
        Assert.Contains($"LicenseNameLabel: {licences[0]}", Screen);
        // Twelve digits fail the length check before any request is sent.
        Run("check CardCheckBox", "type CardNumberEntry 411111111111", "tap Complete Purchase");
        Assert.Contains("ErrorLabel: Invalid card number (minimum 13 digits).", Screen);
        // Thirteen digits with a valid expiry, CVV and type pass the checks and reach the server,
        // which refuses the payment.
        Run("type CardNumberEntry 4111111111111", "type ExpireMonthEntry 12", $"type ExpireYearEntry {DateTime.Now.Year}",
            "type CVVEntry 123", "pick CardTypePickerControl Visa", "tap Complete Purchase");
        WaitFor("ErrorLabel: Payment failed: PaymentRequired");

        // Choosing PayPal opens the server's approval URL on the device.
        Run("check PayPalCheckBox", "tap Complete Purchase");
        WaitFor("[device] opened:");
        Assert.Matches($@"\[device\] opened: {Regex.Escape(Server.BaseUrl)}/billing/paypal/approve/\d+", Screen);
    }

    [Fact]
    public async Task Card_purchase_checks_the_expiry_cvv_and_card_type_before_paying()
    {
        var (a, _) = await UsersAsync();
        StartPhone();
        LogIn(a);
        Run("tap SettingsButton", "tap AccountButton", "tap BillingButton");
        WaitFor("No active license");
        // The year starts in the past; each row below clears the error shown before it and exposes
        // the next check.
        Run("tap Purchase License", "check CardCheckBox", "type CardNumberEntry 4111111111111", $"type ExpireYearEntry {DateTime.Now.Year - 1}");
        foreach (var (entry, value, error) in new[]
        {
            ("ExpireMonthEntry", "13", "Invalid expiration month (01-12)."), ("ExpireMonthEntry", "01", "Invalid expiration year."),
            ("ExpireYearEntry", $"{DateTime.Now.Year}", "Invalid CVV (3-4 digits)."), ("CVVEntry", "1234", "Please select a card type."),
        })
        {
            Run($"type {entry} {value}", "tap Complete Purchase");
            Assert.Contains($"ErrorLabel: {error}", Screen);
        }
    }
}
