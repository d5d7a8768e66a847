/*
 * Reads call-page data out of loosely shaped JSON and defines the rows the page binds. Lookups
 * take several candidate property names and return the first usable value, so differently named
 * keys all work; blank strings count as missing and numbers come back as their text. Handles
 * arrive as strings or user objects and are trimmed, and the page's _myHandles set decides which
 * side of a call is the current user. ContactAccumulator gathers room data per handle and turns
 * into a CallContact.
 */
using Obrilia.Services;
using System.Globalization;
using System.Text.Json;

namespace Obrilia.Views;

public partial class CallPage
{
    static string NormalizeHandle(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    static JsonElement SelectUserRoot(JsonElement root) => AccountPage.SelectUserRoot(root);

    /// <summary>
    /// Unwraps a paged object such as {"results":[...]} or {"data":[...]}; a bare array, or an
    /// object with neither list, comes back unchanged.
    /// </summary>
    static JsonElement SelectCallLogsRoot(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in new[] { "results", "data" })
            {
                if (root.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array)
                    return list;
            }
        }

        return root;
    }

    /// <summary>
    /// The first name that yields a value wins: names ("nathlink","username") on {"username":"u1"}
    /// give "u1".
    /// </summary>
    static string? GetString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            var value = GetElementString(root, name);
            if (value is not null)
                return value;
        }

        return null;
    }

    static string? GetElementString(JsonElement element, string name)
    {
        // Anything that isn't an object gives null instead of throwing.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        // Numbers return their raw JSON text, so 42 gives "42" and 1.50 gives "1.50".
        if (value.ValueKind == JsonValueKind.Number)
            return value.ToString();

        return null;
    }

    static DateTime? GetElementDateTime(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var text = GetElementString(element, name);
            // Text with no offset is read as UTC; text with an offset such as +02:00 is shifted to
            // UTC. Unparsable text moves on to the next name.
            if (text is not null &&
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value))
                return value;
        }

        return null;
    }

    // A handle is either a plain string or a user object carrying one
    static string GetHandle(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
            return NormalizeHandle(value.GetString());

        if (value.ValueKind == JsonValueKind.Object)
            return NormalizeHandle(GetString(value, "nathlink", "navlink", "username", "email"));

        return string.Empty;
    }

    static string GetHandleValue(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            // A name whose value holds no usable handle falls through to the next name.
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
            {
                var handle = GetHandle(value);
                if (!string.IsNullOrWhiteSpace(handle))
                    return handle;
            }
        }

        return string.Empty;
    }

    static List<string> GetHandleList(JsonElement element, string name)
    {
        var handles = new List<string>();
        // A missing or non-array property gives an empty list; blank handles are skipped.
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var list) &&
            list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                var handle = GetHandle(item);
                if (!string.IsNullOrWhiteSpace(handle))
                    handles.Add(handle);
            }
        }

        return handles;
    }

    // The other side of the call: the participant that isn't me, else the caller
    string ResolveCounterparty(string caller, List<string> participants)
    {
        // First participant in list order who isn't me; when only my own handles are listed, the
        // caller is used.
        var other = participants.FirstOrDefault(p => !_myHandles.Contains(p));
        return string.IsNullOrWhiteSpace(other) ? caller : other;
    }

    string ResolveCallDirection(string caller, string? status)
    {
        // Outgoing exactly when the caller is one of my handles.
        return _myHandles.Contains(caller) ? "outgoing" : "incoming";
    }

    internal static string FormatRelativeTime(DateTime? timestamp)
    {
        if (!timestamp.HasValue)
            return string.Empty;

        var local = TimezoneService.ConvertUtcToLocal(timestamp.Value);
        // Elapsed time is measured against local now after converting the UTC timestamp.
        var elapsed = DateTime.Now - local;

        // 90 seconds gives "1m ago", 90 minutes "1h ago", 3 days "3d ago", 8 days a date; a future
        // time has negative elapsed and shows "just now".
        if (elapsed.TotalMinutes < 1)
            return "just now";
        if (elapsed.TotalHours < 1)
            return $"{(int)elapsed.TotalMinutes}m ago";
        if (elapsed.TotalDays < 1)
            return $"{(int)elapsed.TotalHours}h ago";
        if (elapsed.TotalDays < 7)
            return $"{(int)elapsed.TotalDays}d ago";

        return local.ToString("yyyy-MM-dd");
    }
}

public class CallContact
{
    public string Nathlink { get; set; } = string.Empty;
    public List<string>? RoomNames { get; set; }
    public int SharedRooms { get; set; }
    public string RecentRoomText { get; set; } = "None";
    public DateTime? LastActivity { get; set; }
    public string? AvatarSource { get; set; }

    public string LastActiveText => LastActivity.HasValue
        ? TimezoneService.FormatUtcToLocal(LastActivity, "yyyy-MM-dd HH:mm")
        : "Unknown";

    public string Title => Nathlink;
    /// <summary>
    /// For example "Shared rooms: 2 · Recent: lobby".
    /// </summary>
    public string Subtitle => $"Shared rooms: {SharedRooms} · Recent: {RecentRoomText}";
    public string RelativeTime => CallPage.FormatRelativeTime(LastActivity);
    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarSource);
}

public class CallLogEntry
{
    public string Counterparty { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string? Status { get; set; }
    public DateTime? Timestamp { get; set; }
    public string? Duration { get; set; }

    /// <summary>
    /// For example "u1 (incoming, missed)", or "u1 (incoming)" without a status.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Status)
        ? $"{Counterparty} ({Direction})"
        : $"{Counterparty} ({Direction}, {Status})";

    public string RelativeTime => CallPage.FormatRelativeTime(Timestamp);
}

public class ContactAccumulator
{
    readonly string _handle;

    public ContactAccumulator(string handle)
    {
        _handle = handle;
    }

    public int SharedRooms { get; set; }
    /// <summary>
    /// Room names differing only in case count once.
    /// </summary>
    public HashSet<string> RoomNames { get; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime? LastActivity { get; set; }
    public string? RecentRoom { get; set; }

    public CallContact ToContact()
    {
        // Without a recent room, falls back to some room in the set, whose order is not defined,
        // then to "None".
        return new CallContact
        {
            Nathlink = _handle,
            RoomNames = RoomNames.ToList(),
            SharedRooms = SharedRooms,
            RecentRoomText = string.IsNullOrWhiteSpace(RecentRoom) ? RoomNames.FirstOrDefault() ?? "None" : RecentRoom,
            LastActivity = LastActivity
        };
    }
}
