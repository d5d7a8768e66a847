// Stand-in for the Obrilia backend (stubs/Server): the HTTP rows of api.md.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using OtpNet;
using QRCoder;

namespace Obrilia.Server;

internal static class HttpEndpoints
{
    static readonly JsonSerializerOptions Json = new();
    static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    static IResult R(int status, object? body) => Results.Json(body, Json, statusCode: status);
    static IResult Detail(int status, string text) => R(status, new { detail = text });
    static IResult Error(int status, string text) => R(status, new { error = text });

    static async Task<JsonObject> Body(HttpContext c)
    {
        try { return JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync(), NodeOptions) as JsonObject ?? new(NodeOptions); }
        catch (JsonException) { return new(NodeOptions); }
    }

    static string? Str(JsonObject o, string key) => o[key] is JsonValue v
        ? v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString() : null;
    static int Int(JsonObject o, string key) => int.TryParse(Str(o, key), out var n) ? n : 0;

    static bool CodeMatches(string secret, string? code) =>
        code != null && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    public static void Map(WebApplication app, Store s, Realtime rt)
    {
        Task<IResult> Authed(HttpContext c, Func<User, Task<IResult>> f)
        {
            var h = c.Request.Headers.Authorization.ToString();
            var me = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? s.UserByAccess(h[7..].Trim()) : null;
            return me == null ? Task.FromResult(Detail(401, "Authentication credentials were not provided or have expired.")) : f(me);
        }
        void Get(string path, Func<HttpContext, User, Task<IResult>> f) => app.MapGet(path, (Delegate)((HttpContext c) => Authed(c, me => f(c, me))));
        void Post(string path, Func<HttpContext, User, Task<IResult>> f) => app.MapPost(path, (Delegate)((HttpContext c) => Authed(c, me => f(c, me))));

        app.MapPost("/register/", async (HttpContext c) =>
        {
            var b = await Body(c);
            string username = Str(b, "Username")?.Trim() ?? "", email = Str(b, "Email")?.Trim() ?? "", password = Str(b, "Password") ?? "";
            if (username == "" || email == "" || password == "") return Detail(400, "Username, Email and Password are required.");
            if (Str(b, "ConfirmPassword") != password) return Detail(400, "Passwords do not match.");
            lock (s.Gate)
            {
                if (s.Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))) return Detail(400, "This email is already registered.");
                if (s.ByNathlink(username) != null) return Detail(400, "This username is already taken.");
                var salt = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                var user = new User
                {
                    Id = s.Next("user"), Username = username, Email = email, FirstName = Str(b, "Firstname")?.Trim() ?? "", Forenames = Str(b, "Forenames")?.Trim() ?? "",
                    LastName = Str(b, "Lastname")?.Trim() ?? "", Salt = salt, PasswordHash = Store.Hash(password, salt), Marketing = Str(b, "Marketing") == "true",
                    Dob = DateTime.TryParse(Str(b, "DOB"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dob) ? dob : null,
                };
                s.Users.Add(user);
                return R(201, s.UserJson(user));
            }
        });

        app.MapPost("/login/", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                var u = s.Users.FirstOrDefault(x => string.Equals(x.Email, Str(b, "email")?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (u == null || !Store.CheckPassword(u, Str(b, "password") ?? "")) return Detail(401, "Invalid email or password.");
                if (!u.TwoFactor) return R(200, s.Session(u));
                u.AwaitingCode = true;
                return R(200, new { requires_2fa = true, user_id = u.Id });
            }
        });

        app.MapPost("/token/refresh/", async (HttpContext c) =>
        {
            var refresh = Str(await Body(c), "refresh") ?? "";
            lock (s.Gate)
                return s.Refresh.TryGetValue(refresh, out var uid)
                    ? R(200, new { access = s.IssueAccess(uid, refresh), lifetime = s.AccessLifetime })
                    : Detail(401, "Token is invalid or expired.");
        });

        Get("/user/", (c, me) => { lock (s.Gate) return Task.FromResult(R(200, s.UserJson(me))); });

        app.MapPost("/2fa/verify/", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                var u = s.Users.FirstOrDefault(x => x.Id == Int(b, "user_id"));
                if (u == null || !u.TwoFactor) return Error(400, "No sign-in is waiting for a code.");
                if (u.Locked) return Error(423, "Account locked after 5 failed codes.");
                if (!u.AwaitingCode) return Error(400, "No sign-in is waiting for a code.");
                if (!CodeMatches(u.TotpSecret!, Str(b, "token")))
                {
                    u.Locked = ++u.FailedCodes >= 5;
                    return u.Locked ? Error(423, "Account locked after 5 failed codes.") : R(400, new { error = "Invalid code.", attempts_left = 5 - u.FailedCodes });
                }
                u.FailedCodes = 0;
                u.AwaitingCode = false;
                return R(200, s.Session(u));
            }
        });

        Get("/2fa/setup/", (c, me) =>
        {
            var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            lock (s.Gate) me.PendingSecret = secret;
            var uri = new OtpUri(OtpType.Totp, secret, me.Email, "Obrilia").ToString();
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q);
            return Task.FromResult(R(200, new { qr_code = Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(10)), secret }));
        });

        Post("/2fa/enable/", async (c, me) =>
        {
            var b = await Body(c);
            var secret = Str(b, "secret");
            lock (s.Gate)
            {
                if (secret == null || secret != me.PendingSecret) return Error(400, "Unknown secret: open the two-factor setup again.");
                if (!CodeMatches(secret, Str(b, "code"))) return Error(400, "Invalid code.");
                (me.TotpSecret, me.PendingSecret, me.TwoFactor, me.FailedCodes, me.Locked) = (secret, null, true, 0, false);
                return R(200, new { message = "Two-factor authentication enabled." });
            }
        });

        Post("/sign-out/", async (c, me) =>
        {
            var token = Str(await Body(c), "token") ?? "";
            lock (s.Gate)
            {
                if (!s.Refresh.TryGetValue(token, out var uid) || uid != me.Id) return Detail(400, "Invalid refresh token.");
                s.Refresh.Remove(token);
                foreach (var a in s.Access.Where(a => a.Value.Refresh == token).ToList()) s.Access.Remove(a.Key);
                return R(200, new { message = "Logged out successfully" });
            }
        });

        Post("/devices/", async (c, me) =>
        {
            var b = await Body(c);
            string? id = Str(b, "device_id"), key = Str(b, "device_key");
            Device? dev;
            lock (s.Gate)
            {
                if (id != null || key != null)
                {
                    dev = s.Devices.FirstOrDefault(d => d.UserId == me.Id && (id != null ? d.AndroidId == id || d.Id.ToString() == id : d.ApiKey == key));
                    if (dev == null) return Error(404, "Device not found.");
                    s.Devices.Remove(dev);
                }
                else
                {
                    var androidId = Str(b, "device_id_android") ?? "";
                    s.Devices.RemoveAll(d => d.UserId == me.Id && androidId != "" && d.AndroidId == androidId);
                    dev = new Device
                    {
                        Id = s.Next("device"), UserId = me.Id, ApiKey = Store.NewToken(), Imei = Str(b, "imei") ?? "", IpAddress = Str(b, "ip_address") ?? "",
                        AndroidId = androidId, Name = Str(b, "DeviceName") ?? "", Port = Int(b, "Port"),
                    };
                    s.Devices.Add(dev);
                    return R(201, new { API_Key = dev.ApiKey });
                }
            }
            rt.Drop(dev.Id);
            return R(200, new { message = "Device deregistered." });
        });

        Get("/chats/", (c, me) =>
        {
            lock (s.Gate)
            {
                var rooms = s.Rooms.Where(r => r.Members.Contains(me.Id))
                    .OrderByDescending(r => r.Messages.Count > 0 ? r.Messages[^1].Timestamp : r.CreatedAt).Select(r => s.RoomJson(r, me.Id)).ToList();
                return Task.FromResult(R(200, new { count = rooms.Count, results = rooms }));
            }
        });

        Post("/chats/", async (c, me) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                Room? room;
                if (Str(b, "recipient_nathlink") is { } nathlink)
                {
                    var other = s.ByNathlink(nathlink);
                    if (other == null) return Detail(404, $"No user with the nathlink {nathlink}.");
                    if (other.Id == me.Id) return Detail(400, "You cannot start a chat with yourself.");
                    room = s.Rooms.FirstOrDefault(r => r.Type == "direct" && r.Members.Contains(me.Id) && r.Members.Contains(other.Id));
                    if (room == null) s.Rooms.Add(room = new Room { Id = s.Next("room"), Key = Store.NewToken(16), CreatedAt = DateTime.UtcNow, Members = [me.Id, other.Id] });
                }
                else if (Str(b, "room_type") == "group" && b["participants"] is JsonArray names)
                {
                    var members = names.Select(n => s.ByNathlink(n?.ToString())).ToList();
                    if (members.Contains(null)) return Detail(404, "A participant's nathlink is unknown.");
                    room = new Room { Id = s.Next("room"), Type = "group", Name = Str(b, "name") ?? "", Key = Store.NewToken(16), CreatedAt = DateTime.UtcNow,
                        Members = members.Select(u => u!.Id).Prepend(me.Id).Distinct().ToList() };
                    s.Rooms.Add(room);
                }
                else return Detail(400, "Give recipient_nathlink, or name, participants and room_type \"group\".");
                return R(201, s.RoomJson(room, me.Id));
            }
        });

        Get("/chats/{id:int}/", (c, me) =>
        {
            lock (s.Gate)
            {
                var room = s.Rooms.FirstOrDefault(r => r.Id.ToString() == (string?)c.Request.RouteValues["id"] && r.Members.Contains(me.Id));
                if (room == null) return Task.FromResult(Detail(404, "Room not found."));
                if (room.Messages.Count > 0) room.LastRead[me.Id] = room.Messages[^1].Id;
                return Task.FromResult(R(200, s.RoomJson(room, me.Id)));
            }
        });

        Post("/messages/", async (c, me) =>
        {
            var b = await Body(c);
            var content = Str(b, "content") ?? "";
            object json;
            int[] others;
            int roomId = Int(b, "chat_room");
            lock (s.Gate)
            {
                var room = s.Rooms.FirstOrDefault(r => r.Id == roomId && r.Members.Contains(me.Id));
                if (room == null) return Detail(404, "Room not found.");
                if (content.Trim() == "") return Detail(400, "content is required.");
                var m = new ChatMessage { Id = s.Next("message"), RoomId = room.Id, SenderId = me.Id, Content = content, Timestamp = DateTime.UtcNow };
                room.Messages.Add(m);
                room.LastRead[me.Id] = m.Id;
                json = s.MessageJson(m);
                others = room.Members.Where(x => x != me.Id).ToArray();
            }
            await rt.SendToUsers(others, new { type = "message", chat_room = roomId, message = json });
            return R(201, json);
        });

        foreach (var isImage in new[] { true, false })
        {
            var path = isImage ? "/images/" : "/attachments/";
            Post(path, async (c, me) =>
            {
                if (!c.Request.HasFormContentType) return Detail(400, "Send multipart form data with chat_room and file.");
                var form = await c.Request.ReadFormAsync();
                var file = form.Files["file"] ?? form.Files.FirstOrDefault();
                if (file == null) return Detail(400, "file is required.");
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                lock (s.Gate)
                {
                    var room = s.Rooms.FirstOrDefault(r => r.Id.ToString() == form["chat_room"].ToString().Trim() && r.Members.Contains(me.Id));
                    if (room == null) return Detail(404, "Room not found.");
                    var f = new MediaFile { Id = s.Next(path), RoomId = room.Id, SenderId = me.Id, IsImage = isImage, FileName = Path.GetFileName(file.FileName),
                        ContentType = file.ContentType ?? "application/octet-stream", Data = buffer.ToArray(), Timestamp = DateTime.UtcNow };
                    room.Files.Add(f);
                    me.UsedBytes += f.Data.LongLength;
                    return R(201, s.MediaJson(f));
                }
            });
            Get(path, (c, me) =>
            {
                lock (s.Gate)
                {
                    var f = s.Rooms.Where(r => r.Members.Contains(me.Id)).SelectMany(r => r.Files)
                        .FirstOrDefault(f => f.IsImage == isImage && f.Id.ToString() == c.Request.Query["id"].ToString());
                    return Task.FromResult(f == null ? Detail(404, "Not found.") : R(200, s.MediaJson(f)));
                }
            });
        }

        app.MapGet("/media/{token}", (string token) =>
        {
            lock (s.Gate)
            {
                if (!s.MediaUrls.TryGetValue(token, out var m)) return Detail(404, "Not found.");
                if (DateTime.UtcNow - m.Issued > TimeSpan.FromSeconds(s.UrlDuration)) return Detail(403, "This URL has expired.");
                return Results.Bytes(m.File.Data, m.File.ContentType);
            }
        });

        Get("/licenses/", (c, me) => Task.FromResult(R(200, s.Licenses)));

        Post("/licenses/", async (c, me) =>
        {
            var b = await Body(c);
            var method = Str(b, "payment_method");
            lock (s.Gate)
            {
                if (s.Plan(Int(b, "license_id")) == null) return Detail(404, "Licence not found.");
                if (method is not ("card" or "paypal")) return Detail(400, "payment_method must be card or paypal.");
                var p = new Purchase { Id = s.Next("purchase"), UserId = me.Id, LicenseId = Int(b, "license_id"), Method = method };
                s.Purchases.Add(p);
                return method == "card"
                    ? R(402, new { detail = "Payment declined", purchase_id = p.Id })
                    : R(201, new { approval_url = $"{s.BaseUrl}/billing/paypal/approve/{p.Id}", purchase_id = p.Id, status = "unpaid" });
            }
        });

        Post("/nathcall/call/", async (c, me) =>
        {
            var nathlink = Str(await Body(c), "recipient_nathlink");
            Call call;
            lock (s.Gate)
            {
                var callee = s.ByNathlink(nathlink);
                if (callee == null) return Detail(404, $"No user with the nathlink {nathlink}.");
                if (callee.Id == me.Id) return Detail(400, "You cannot call yourself.");
                s.Calls.Add(call = new Call { Id = s.Next("call"), CallerId = me.Id, CalleeId = callee.Id, Key = Store.NewToken(16), CreatedAt = DateTime.UtcNow });
            }
            var rang = await rt.SendToUsers([call.CalleeId], new
            {
                type = "incoming_call", call_id = call.Id.ToString(), call_key = call.Key, caller = me.Username, avatar = "", status = "ringing",
            });
            lock (s.Gate) if (rang > 0 && call.Status == "calling") call.Status = "ringing";
            return R(201, new { id = call.Id, call_key = call.Key, status = "calling", avatar = "" });
        });

        Get("/nathcall/call/{id:int}", (c, me) =>
        {
            lock (s.Gate)
            {
                var call = s.Calls.FirstOrDefault(x => x.Id.ToString() == (string?)c.Request.RouteValues["id"] && (x.CallerId == me.Id || x.CalleeId == me.Id));
                return Task.FromResult(call == null ? Detail(404, "Call not found.") : R(200, s.CallJson(call)));
            }
        });

        app.MapMethods("/nathcall/call/", ["PATCH"], (Delegate)((HttpContext c) => Authed(c, async me =>
        {
            var id = Str(await Body(c), "callId");
            lock (s.Gate)
            {
                var call = s.Calls.FirstOrDefault(x => x.Id.ToString() == id && (x.CallerId == me.Id || x.CalleeId == me.Id));
                if (call == null) return Detail(404, "Call not found.");
                if (call.Status is "calling" or "ringing" or "connected")
                {
                    if (call.ConnectedAt is { } at) call.Duration = DateTime.UtcNow - at;
                    call.Status = "ended";
                }
                return R(200, s.CallJson(call));
            }
        })));

        Get("/nathcall/calllogs/", (c, me) =>
        {
            lock (s.Gate)
                return Task.FromResult(R(200, s.Calls.Where(x => x.CallerId == me.Id || x.CalleeId == me.Id).OrderByDescending(x => x.CreatedAt).Select(s.CallJson).ToList()));
        });
    }
}
