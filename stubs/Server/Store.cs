// Stand-in for the Obrilia backend (stubs/Server): the in-memory store, its records and the JSON shapes of api.md.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obrilia.Server;

public sealed class User
{
    public int Id; public string Username = "", Email = "", FirstName = "", Forenames = "", LastName = "", Salt = "", PasswordHash = "";
    public DateTime? Dob; public bool Marketing; public int? LicenseId; public long UsedBytes;
    public string? TotpSecret, PendingSecret; public bool TwoFactor, AwaitingCode, Locked; public int FailedCodes;
}
public sealed class Device { public int Id, UserId; public string ApiKey = "", Imei = "", IpAddress = "", AndroidId = "", Name = ""; public int Port; }
public sealed class ChatMessage { public int Id, RoomId, SenderId; public string Content = ""; public DateTime Timestamp; }
public sealed class MediaFile { public int Id, RoomId, SenderId; public bool IsImage; public string FileName = "", ContentType = ""; public byte[] Data = []; public DateTime Timestamp; }
public sealed class Room
{
    public int Id; public string Type = "direct", Name = "", Key = ""; public DateTime CreatedAt; public List<int> Members = [];
    public List<ChatMessage> Messages = []; public List<MediaFile> Files = []; public Dictionary<int, int> LastRead = [];
}
public sealed class Call { public int Id, CallerId, CalleeId; public string Key = "", Status = "calling"; public DateTime CreatedAt; public DateTime? ConnectedAt; public TimeSpan Duration; }
public sealed class Purchase { public int Id, UserId, LicenseId; public string Method = ""; public bool Paid; }

public sealed class Store
{
    internal readonly object Gate = new();
    internal readonly List<User> Users = [];
    internal readonly Dictionary<string, (int UserId, string Refresh, DateTime Expires)> Access = [];
    internal readonly Dictionary<string, int> Refresh = [];
    internal readonly List<Device> Devices = [];
    internal readonly List<Room> Rooms = [];
    internal readonly Dictionary<string, (MediaFile File, DateTime Issued)> MediaUrls = [];
    internal readonly List<Call> Calls = [];
    internal readonly List<Purchase> Purchases = [];
    internal readonly JsonArray Licenses;
    internal readonly int AccessLifetime, UrlDuration;
    internal string BaseUrl = "";
    readonly Dictionary<string, int> _seq = [];

    internal Store(JsonArray licenses, int accessLifetime, int urlDuration) { Licenses = licenses; AccessLifetime = accessLifetime; UrlDuration = urlDuration; }

    /// <summary>The billing stand-in never takes money: a test's own call marks a purchase paid and gives its user the licence.</summary>
    public bool MarkPurchasePaid(int purchaseId)
    {
        lock (Gate)
        {
            var p = Purchases.FirstOrDefault(x => x.Id == purchaseId);
            if (p == null) return false;
            p.Paid = true;
            Users.First(u => u.Id == p.UserId).LicenseId = p.LicenseId;
            return true;
        }
    }

    internal int Next(string kind) => _seq[kind] = _seq.GetValueOrDefault(kind) + 1;
    internal static string NewToken(int bytes = 32) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    internal static string Hash(string password, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Convert.FromBase64String(salt), 10_000, HashAlgorithmName.SHA256, 32));
    internal static bool CheckPassword(User u, string password) =>
        CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(u.PasswordHash), Convert.FromBase64String(Hash(password, u.Salt)));

    internal User? ByNathlink(string? nathlink) => Users.FirstOrDefault(u => string.Equals(u.Username, nathlink?.Trim(), StringComparison.OrdinalIgnoreCase));
    internal string Nick(int userId) => Users.First(u => u.Id == userId).Username;
    internal JsonNode? Plan(int? id) => Licenses.FirstOrDefault(p => (int?)p?["id"] == id);

    internal User? UserByAccess(string? token)
    {
        lock (Gate)
            return token != null && Access.TryGetValue(token, out var a) && a.Expires > DateTime.UtcNow && Refresh.ContainsKey(a.Refresh)
                ? Users.First(u => u.Id == a.UserId) : null;
    }

    internal string IssueAccess(int userId, string refresh)
    {
        var access = NewToken();
        Access[access] = (userId, refresh, DateTime.UtcNow.AddSeconds(AccessLifetime));
        return access;
    }

    internal object Session(User u)
    {
        var refresh = NewToken();
        Refresh[refresh] = u.Id;
        return new { access = IssueAccess(u.Id, refresh), refresh, lifetime = AccessLifetime, user = UserJson(u) };
    }

    internal int[] DeviceIdsOf(IEnumerable<int> userIds)
    {
        lock (Gate) return Devices.Where(d => userIds.Contains(d.UserId)).Select(d => d.Id).ToArray();
    }

    internal Device? DeviceByKey(string? key)
    {
        lock (Gate) return Devices.FirstOrDefault(d => d.ApiKey == key);
    }

    internal void RespondToCall(int deviceId, string? callId, string? response)
    {
        lock (Gate)
        {
            var dev = Devices.FirstOrDefault(d => d.Id == deviceId);
            var call = Calls.FirstOrDefault(c => c.Id.ToString() == callId);
            if (dev == null || call == null || call.CalleeId != dev.UserId || call.Status is not ("calling" or "ringing")) return;
            if (response == "accept") { call.Status = "connected"; call.ConnectedAt = DateTime.UtcNow; }
            else if (response == "decline") call.Status = "declined";
        }
    }

    internal object UserJson(User u) => new
    {
        id = u.Id, username = u.Username, nathlink = u.Username, email = u.Email, first_name = u.FirstName, forename = u.Forenames,
        last_name = u.LastName, profile_picture = (string?)null, license = Plan(u.LicenseId), role = "user", user_type = "standard",
        email_verified = false, country_code = (string?)null, telephone_number = (string?)null, is_verified = false, verified_at = (DateTime?)null,
        obrilia_terms_accepted = true, privacy_policy_accepted = true, marketing_consent = u.Marketing, date_of_birth = u.Dob,
        used_memory = (int)Math.Ceiling(u.UsedBytes / 1048576.0), auth_2fa = u.TwoFactor, country_of_residence = (string?)null,
    };

    internal object MessageJson(ChatMessage m)
    {
        var s = Users.First(u => u.Id == m.SenderId);
        var name = string.Join(' ', new[] { s.FirstName, s.LastName }.Where(x => x.Length > 0));
        return new { id = m.Id, chat_room = m.RoomId, sender = s.Username, sender_name = name.Length > 0 ? name : s.Username, content = m.Content, timestamp = m.Timestamp };
    }

    internal Dictionary<string, object?> MediaJson(MediaFile f)
    {
        var token = NewToken();
        MediaUrls[token] = (f, DateTime.UtcNow);
        return new()
        {
            ["id"] = f.Id, ["chat_room"] = f.RoomId, ["sender"] = Nick(f.SenderId), [f.IsImage ? "image_url" : "attachment_url"] = $"{BaseUrl}/media/{token}",
            ["url_duration"] = UrlDuration, ["file_name"] = f.FileName, ["file_size"] = f.Data.LongLength, ["timestamp"] = f.Timestamp,
        };
    }

    internal object RoomJson(Room r, int viewer)
    {
        var messages = r.Messages.Select(MessageJson).ToList();
        return new
        {
            id = r.Id, name = r.Type == "direct" ? Nick(r.Members.FirstOrDefault(m => m != viewer, viewer)) : r.Name, room_type = r.Type, room_key = r.Key,
            created_at = r.CreatedAt, participants = r.Members.Select(Nick).ToList(), participant_count = r.Members.Count,
            unread_count = r.Messages.Count(m => m.SenderId != viewer && m.Id > r.LastRead.GetValueOrDefault(viewer)),
            last_message = messages.LastOrDefault(), messages,
            images = r.Files.Where(f => f.IsImage).Select(MediaJson).ToList(), attachment = r.Files.Where(f => !f.IsImage).Select(MediaJson).ToList(),
        };
    }

    internal object CallJson(Call c)
    {
        var d = c.Status == "connected" && c.ConnectedAt is { } at ? DateTime.UtcNow - at : c.Duration;
        return new
        {
            id = c.Id, caller = Nick(c.CallerId), participants = new[] { Nick(c.CallerId), Nick(c.CalleeId) }, status = c.Status,
            created_at = c.CreatedAt, time = $"{(int)d.TotalMinutes:00}:{d.Seconds:00}",
        };
    }

    internal static JsonArray LoadLicenses(string path) =>
        JsonNode.Parse(File.ReadAllText(path), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }) as JsonArray ?? [];
}
