// A small working replacement of the messaging service for development and tests.
// Program.cs: the host, request signature and session checks, and the REST endpoints under
// /api2.0/ that the client in src/API talks to, plus /media/<name> standing in for the media host.
//
// Start:   dotnet run --project stubs/MessagingService -- --urls http://127.0.0.1:5080
// In tests: using var svc = MessagingServiceHost.Start("http://127.0.0.1:0"); then svc.ApiBaseUrl.
// Settings (command line --Name value, environment, or the dictionary given to Start):
//   urls            listen address (default http://127.0.0.1:5080; port 0 picks a free port)
//   ClientSecret    the secret requests are signed with (default YOUR_CLIENT_SECRET)
//   PublicBaseUrl   base of the media URLs handed out (default: the listen address, a wildcard
//                   host becoming 127.0.0.1)
//   SipHost         SIP server address reported to clients (default: PublicBaseUrl's host)
//   SipProxy        SIP proxy URI reported to clients (default sip:<SipHost>;lr)
//   PushHost        push server address reported to clients (default: PublicBaseUrl's host)
//   ServiceHosts    comma-separated domains where <username>@<domain> names a user (default the
//                   client's three hosts: messaging-service.example and its dev., staging.)
//   Announcements   seeded announcements: Announcements:0, Announcements:1, ... or one value split
//                   on '|' (default none)
//   PhoneReleaseDays  days that must pass between two number releases (default 15)
// Facebook is a host that is not rebuilt: a Facebook token counts as valid when it is non-empty.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace MessagingService;

public sealed class MessagingServiceHost : IDisposable, IAsyncDisposable
{
    public WebApplication App { get; }
    /// <summary>Where it listens, e.g. http://127.0.0.1:5080.</summary>
    public string Url { get; }
    /// <summary>The client's BaseURL for this service, e.g. http://127.0.0.1:5080/api2.0/.</summary>
    public string ApiBaseUrl => Url + "/api2.0/";
    public Store Store => App.Services.GetRequiredService<Store>();

    MessagingServiceHost(WebApplication app, string url) { App = app; Url = url; }

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds and starts the service in-process on the given URL (port 0 = a free port).</summary>
    public static MessagingServiceHost Start(string url = "http://127.0.0.1:0", IDictionary<string, string?>? settings = null)
    {
        var app = Build(new[] { "--urls", url }, settings);
        app.StartAsync().GetAwaiter().GetResult();
        return new MessagingServiceHost(app, Api.ListenUrl(app.Services));
    }

    public static WebApplication Build(string[] args, IDictionary<string, string?>? settings = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (settings != null) builder.Configuration.AddInMemoryCollection(settings);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var cfg = builder.Configuration;
        var announcements = cfg.GetSection("Announcements").GetChildren().Select(c => c.Value ?? "").ToList();
        if (announcements.Count == 0 && !string.IsNullOrEmpty(cfg["Announcements"])) announcements = cfg["Announcements"]!.Split('|').ToList();
        var hosts = (cfg["ServiceHosts"] ?? "messaging-service.example,dev.messaging-service.example,staging.messaging-service.example").Split(',');
        builder.Services.AddSingleton(new Store(hosts, announcements));
        var app = builder.Build();
        new Api(app).Map();
        return app;
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    public async ValueTask DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }
}

sealed class Api
{
    const string Prefix = "/api2.0/";
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = null };
    readonly WebApplication app;
    readonly Store s;
    readonly IConfiguration cfg;

    public Api(WebApplication app) { this.app = app; s = app.Services.GetRequiredService<Store>(); cfg = app.Configuration; }

    string Secret => cfg["ClientSecret"] ?? "YOUR_CLIENT_SECRET";
    string PublicBase => (cfg["PublicBaseUrl"] ?? ListenUrl(app.Services)).TrimEnd('/');
    string SipHost => cfg["SipHost"] ?? new Uri(PublicBase).Host;
    string SipProxy => cfg["SipProxy"] ?? "sip:" + SipHost + ";lr";
    string PushHost => cfg["PushHost"] ?? new Uri(PublicBase).Host;
    int ReleaseDays => int.TryParse(cfg["PhoneReleaseDays"], out var d) ? d : 15;

    public static string ListenUrl(IServiceProvider sp)
    {
        var addr = sp.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "http://127.0.0.1:5080";
        foreach (var w in new[] { "://0.0.0.0", "://[::]", "://+", "://*" }) addr = addr.Replace(w, "://127.0.0.1");
        return addr.TrimEnd('/');
    }

    // ---- helpers ----
    static IResult J(object? o, int status = 200) => Results.Json(o ?? new Dictionary<string, object>(), JsonOpts, statusCode: status);
    static IResult Err(int status, string code) => J(new Dictionary<string, string> { ["error_code"] = code }, status);
    static string Q(HttpContext c, string k) => c.Request.Query[k].ToString();
    static User Me(HttpContext c) => (User)c.Items["user"]!;
    static byte[] RawBody(HttpContext c) => (byte[])c.Items["body"]!;
    static JsonObject Body(HttpContext c)
    {
        try { return JsonNode.Parse(RawBody(c)) as JsonObject ?? new JsonObject(); } catch (JsonException) { return new JsonObject(); }
    }
    static string? Str(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<string>(out var x) ? x : v.ToJsonString()) : null;
    static int Int(JsonNode? n, int dflt = 0) => n is JsonValue v && (v.TryGetValue<int>(out var i) || (v.TryGetValue<string>(out var t) && int.TryParse(t, out i))) ? i : dflt;
    static long Long(string v) => long.TryParse(v, out var l) ? l : 0;
    static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    static string Md5Hex(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    static Dictionary<string, object?> MsgJson(Msg m) => new()
    {
        ["id"] = m.Id, ["message_direction"] = m.Direction, ["message_type"] = m.Type, ["message"] = m.Text,
        ["read"] = m.Read, ["date"] = Iso(m.Date), ["contact_value"] = m.ContactValue,
        ["contact_type"] = m.ContactType, ["contact_name"] = m.ContactName,
    };
    static object MembersJson(Group g) => g.Members.Select(m => new Dictionary<string, object> { ["contact_value"] = m.Value, ["contact_type"] = m.Type }).ToList();
    static IEnumerable<Member> MembersFrom(JsonNode? n) => (n as JsonArray ?? new JsonArray()).OfType<JsonObject>()
        .Select(o => new Member { Value = Str(o["contact_value"]) ?? "", Type = Int(o["contact_type"], 1) });

    static async Task<Dictionary<string, byte[]>> ParseMultipart(string contentType, byte[] body)
    {
        var parts = new Dictionary<string, byte[]>();
        var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(contentType).Boundary).Value;
        if (string.IsNullOrEmpty(boundary)) return parts;
        var reader = new MultipartReader(boundary, new MemoryStream(body));
        for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
        {
            if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var cd)) continue;
            using var ms = new MemoryStream();
            await section.Body.CopyToAsync(ms);
            parts[HeaderUtilities.RemoveQuotes(cd.Name).Value ?? ""] = ms.ToArray();
        }
        return parts;
    }

    /// <summary>Checks the signature on every /api2.0/ request (403 when wrong or missing) and, for
    /// users/{username}/... paths, that client_id is a session of that user (401 otherwise).</summary>
    async Task Guard(HttpContext c, Func<Task> next)
    {
        var raw = c.Features.Get<IHttpRequestFeature>()!.RawTarget;
        if (!raw.StartsWith(Prefix)) { await next(); return; }
        int qi = raw.IndexOf('?');
        var resource = (qi < 0 ? raw : raw[..qi])[Prefix.Length..];
        var query = qi < 0 ? "" : raw[qi..];

        using (var ms = new MemoryStream()) { await c.Request.Body.CopyToAsync(ms); c.Items["body"] = ms.ToArray(); }
        var contentType = c.Request.ContentType ?? "";
        var signedBody = "";   // raw byte bodies (image upload) are signed as ""
        if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
        {
            Dictionary<string, byte[]> parts;
            try { parts = await ParseMultipart(contentType, RawBody(c)); } catch (Exception) { parts = new(); }
            c.Items["parts"] = parts;
            signedBody = parts.TryGetValue("json", out var j) ? Encoding.UTF8.GetString(j) : "";
        }
        else if (contentType.Contains("json", StringComparison.OrdinalIgnoreCase)) signedBody = Encoding.UTF8.GetString(RawBody(c));

        int si = query.LastIndexOf("&signature=", StringComparison.Ordinal);
        if (si < 0 || !string.Equals(Md5Hex(Secret + c.Request.Method + resource + query[..si] + signedBody), query[(si + 11)..], StringComparison.OrdinalIgnoreCase))
        {
            await Err(403, "INVALID_SIGNATURE").ExecuteAsync(c);
            return;
        }

        var segs = resource.Split('/');
        bool open = segs.Length == 2 && (c.Request.Method == "PUT" || (c.Request.Method == "POST" && segs[1] == "suggestions"));   // sign-up, suggestions
        if (segs[0].Equals("users", StringComparison.OrdinalIgnoreCase) && segs.Length >= 2 && !open)
        {
            var name = Uri.UnescapeDataString(segs[1]);
            User? user = null;
            lock (s.Gate)
                if (s.Sessions.TryGetValue(Q(c, "client_id"), out var owner) && owner.Equals(name, StringComparison.OrdinalIgnoreCase))
                    user = s.Users[owner];
            if (user == null) { await Err(401, "AUTHENTICATION_FAILED").ExecuteAsync(c); return; }
            c.Items["user"] = user;
        }
        await next();
    }

    public void Map()
    {
        app.Use((c, next) => Guard(c, () => next(c)));
        var api = app.MapGroup("/api2.0");

        // ---- sessions ----
        api.MapPost("/sessions", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                if (!s.Users.TryGetValue(Q(c, "username"), out var u)) return Err(404, "USER_NOT_FOUND");
                if (u.Password == null || u.Password != Q(c, "password")) return Err(401, "INVALID_PASSWORD");
                return J(new { id = s.NewSession(u), username = u.Username });
            }
        });
        api.MapPost("/sessions/facebook", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var id = Q(c, "facebook_id");
                var u = s.Users.Values.FirstOrDefault(x => id != "" && x.FacebookId == id);
                if (u == null) return Err(404, "USER_NOT_FOUND");
                if (Q(c, "facebook_token") == "") return Err(401, "FACEBOOK_VERIFY_FAILED");
                return J(new { id = s.NewSession(u), username = u.Username });
            }
        });
        api.MapDelete("/sessions", (HttpContext c) =>
        {
            lock (s.Gate) return s.Sessions.Remove(Q(c, "client_id")) ? J(null) : Err(400, "SESSION_NOT_FOUND");
        });

        // ---- sign-up, suggestions, forgotten password ----
        api.MapPut("/users/{u}", (HttpContext c, string u) =>
        {
            lock (s.Gate)
            {
                var email = Q(c, "email").Trim();
                bool facebook = c.Request.Query.ContainsKey("facebook_id");
                if (!s.NameAvailable(u)) return Err(400, "NAME_NOT_AVAILABLE");
                if (!email.Contains('@')) return Err(400, "INVALID_EMAIL_ADDRESS");
                if (s.Users.Values.Any(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return Err(400, "EMAIL_ADDRESS_IN_USE");
                if (facebook)
                {
                    if (Q(c, "facebook_token") == "" || Q(c, "facebook_id") == "") return Err(400, "FACEBOOK_VERIFY_FAILED");
                    if (s.Users.Values.Any(x => x.FacebookId == Q(c, "facebook_id"))) return Err(400, "FACEBOOK_ID_IN_USE");
                }
                else if (Q(c, "password") == "") return Err(400, "INVALID_PASSWORD");
                var user = new User
                {
                    Username = u, Email = email, FirstName = Q(c, "first_name"), LastName = Q(c, "last_name"),
                    Password = facebook ? null : Q(c, "password"), FacebookId = facebook ? Q(c, "facebook_id") : null,
                    Dob = c.Request.Query.ContainsKey("dob") ? Q(c, "dob") : null, Gender = c.Request.Query.ContainsKey("gender") ? Q(c, "gender") : null,
                };
                s.Users[u] = user;
                return J(new { id = s.NewSession(user), username = user.Username });
            }
        });
        api.MapPost("/users/suggestions", (HttpContext c) =>
        {
            var first = (Body(c)["base_names"] as JsonArray)?.Select(Str).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            var name = new string((first ?? "").ToLowerInvariant().Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '.' or '_' or '-').ToArray());
            if (name == "") return Err(404, "NO_SUGGESTION");
            if (name.All(ch => char.IsAsciiDigit(ch) || ch is '.' or '-')) name = "user" + name;
            lock (s.Gate)
            {
                var candidate = name;
                for (int i = 1; !s.NameAvailable(candidate); i++) candidate = name + i;
                return J(new { username = candidate });
            }
        });
        api.MapPost("/password_forgot", (HttpContext c) =>
        {
            var email = (Str(Body(c)["email"]) ?? "").Trim();
            lock (s.Gate)   // the reset e-mail itself is a host's job: the request is only marked
            {
                var u = s.Users.Values.FirstOrDefault(x => email != "" && x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                if (u == null) return Err(404, "USER_NOT_FOUND");
                u.PasswordResetAsked = true;
                return J(null);
            }
        });

        // ---- phone number ----
        api.MapPut("/users/{u}/phone", (HttpContext c) =>
        {
            var area = Q(c, "area_code").Trim();
            if (area.Length != 3 || !area.All(char.IsAsciiDigit)) return Err(400, "INVALID_AREA_CODE");
            lock (s.Gate)
            {
                var me = Me(c);
                if (me.Phone == null)
                {
                    me.Phone = s.NewNumber(area);
                    me.SipUsername = me.Phone;
                    me.SipPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                }
                return J(me.Phone);
            }
        });
        api.MapDelete("/users/{u}/phone", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var me = Me(c);
                if (me.Phone == null) return Err(400, "NO_PHONE_NUMBER");
                if (me.LastPhoneRelease is { } last && DateTime.UtcNow - last < TimeSpan.FromDays(ReleaseDays))
                    return Err(400, "PHONE_NUMBER_UNREGISTRATION_THRESHOLD_EXCEEDED");
                me.Phone = me.SipUsername = me.SipPassword = null;
                me.LastPhoneRelease = DateTime.UtcNow;
                return J(null);
            }
        });

        // ---- constants ----
        api.MapGet("/users/{u}", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var me = Me(c);
                var o = new Dictionary<string, object?>
                {
                    ["username"] = me.Username, ["email"] = me.Email, ["credits"] = me.Credits, ["voicemail"] = me.Voicemail.ToString(),
                    ["first_name"] = me.FirstName, ["last_name"] = me.LastName, ["signature"] = me.Signature,
                    ["phone_number"] = me.Phone, ["push_host"] = PushHost, ["sip"] = null,
                };
                if (me.Phone != null)
                {
                    o["sip_IP"] = SipHost;
                    o["sip"] = new Dictionary<string, object?> { ["proxy"] = SipProxy, ["username"] = me.SipUsername, ["host"] = SipHost };
                    o["sip_username"] = me.SipUsername;
                    o["sip_password"] = me.SipPassword;
                }
                return J(o);
            }
        });
        api.MapPatch("/users/{u}", (HttpContext c) =>
        {
            var b = Body(c);
            lock (s.Gate)
            {
                var me = Me(c);
                if (b.ContainsKey("password") || b.ContainsKey("old_password"))
                {
                    var pw = Str(b["password"]) ?? "";
                    if (me.Password == null || Str(b["old_password"]) != me.Password) return Err(400, "INVALID_PASSWORD");
                    if (pw == "") return Err(400, "INVALID_NEW_PASSWORD");
                    me.Password = pw;
                    return J(null);
                }
                var email = Str(b["email"])?.Trim();
                if (!string.IsNullOrEmpty(email))
                {
                    if (!email.Contains('@')) return Err(400, "INVALID_EMAIL_ADDRESS");
                    if (s.Users.Values.Any(x => x != me && x.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return Err(400, "EMAIL_ADDRESS_IN_USE");
                    me.Email = email;
                }
                if (b.ContainsKey("first_name")) me.FirstName = Str(b["first_name"]) ?? "";
                if (b.ContainsKey("last_name")) me.LastName = Str(b["last_name"]) ?? "";
                if (b.ContainsKey("signature")) me.Signature = Str(b["signature"]) ?? "";
                return J(null);
            }
        });

        // ---- voicemail ----
        const string voicemail = "/users/{u}/phone/voice/voicemail";
        api.MapDelete(voicemail, (HttpContext c) => { lock (s.Gate) Me(c).Voicemail = 0; return J(null); });
        api.MapPut(voicemail, (HttpContext c) =>
        {
            var parts = c.Items["parts"] as Dictionary<string, byte[]>;
            JsonObject b;
            try { b = parts == null ? Body(c) : JsonNode.Parse(parts.GetValueOrDefault("json") ?? "{}"u8.ToArray()) as JsonObject ?? new(); }
            catch (JsonException) { return Err(400, "INVALID_PARAMETERS"); }
            var type = Int(b["voicemail_type"], -1);
            var upload = parts?.GetValueOrDefault("upload");
            if (type is not (1 or 2)) return Err(400, "INVALID_VOICEMAIL_TYPE");
            if (type == 2 && (upload == null || upload.Length == 0)) return Err(400, "VOICEMAIL_UPLOAD_MISSING");
            lock (s.Gate)
            {
                var me = Me(c);
                me.Voicemail = type;
                if (type == 2) me.Greeting = upload;
            }
            return J(null);
        });

        // ---- contacts and groups ----
        api.MapGet("/users/{u}/contacts", (HttpContext c) =>
        {
            lock (s.Gate)
                return J(Me(c).Contacts.Select(x => new Dictionary<string, object> { ["contact_value"] = x.Value, ["contact_type"] = x.Type, ["name"] = x.Name }).ToList());
        });
        api.MapPatch("/users/{u}/contacts/{cv}", (HttpContext c, string cv) =>
        {
            var b = Body(c);
            lock (s.Gate)
            {
                var value = s.Normalize(cv);
                if (value == "") return Err(400, "INVALID_CONTACT");
                s.AddContact(Me(c), value, Int(b["contact_type"]), b.ContainsKey("name") ? Str(b["name"]) ?? "" : null);
                return J(null);
            }
        });
        api.MapGet("/contacts/{cv}", (string cv) =>
        {
            lock (s.Gate) return J(new { network_type = s.FindUser(cv) != null ? 1 : 2 });
        });
        api.MapGet("/users/{u}/groups", (HttpContext c) =>
        {
            lock (s.Gate)
                return J(s.Groups.Values.Where(g => s.IsMember(g, Me(c)))
                    .Select(g => new Dictionary<string, object> { ["contact_value"] = g.Id, ["title"] = g.Title, ["members"] = MembersJson(g) }).ToList());
        });
        api.MapPost("/users/{u}/groups", (HttpContext c) =>
        {
            var b = Body(c);
            lock (s.Gate) return J(new { contact_value = s.CreateGroup(Me(c), Str(b["title"]) ?? "", MembersFrom(b["members"])).Id });
        });
        api.MapGet("/users/{u}/groups/{id}", (HttpContext c, string id) =>
        {
            lock (s.Gate)
                return s.Groups.TryGetValue(id, out var g) && s.IsMember(g, Me(c)) ? J(new Dictionary<string, object> { ["title"] = g.Title, ["members"] = MembersJson(g) }) : Err(404, "GROUP_NOT_FOUND");
        });
        api.MapPatch("/users/{u}/groups/{id}", (HttpContext c, string id) =>
        {
            var b = Body(c);
            lock (s.Gate)
            {
                if (!s.Groups.TryGetValue(id, out var g) || !s.IsMember(g, Me(c))) return Err(404, "GROUP_NOT_FOUND");
                if (b.ContainsKey("title")) g.Title = Str(b["title"]) ?? "";
                return J(null);
            }
        });
        api.MapPatch("/users/{u}/groups/{id}/members", (HttpContext c, string id) =>
        {
            var member = MembersFrom(new JsonArray(Body(c)["member"]?.DeepClone())).FirstOrDefault();
            lock (s.Gate)
            {
                if (!s.Groups.TryGetValue(id, out var g) || !s.IsMember(g, Me(c))) return Err(404, "GROUP_NOT_FOUND");
                if (member == null || s.Normalize(member.Value) == "") return Err(400, "INVALID_MEMBER");
                return s.AddMember(g, member) ? J(null) : Err(400, "GROUP_MEMBER_EXISTS");
            }
        });
        api.MapDelete("/users/{u}/groups/{id}", (HttpContext c, string id) =>
        {
            lock (s.Gate)
            {
                var me = Me(c);
                if (!s.Groups.TryGetValue(id, out var g) || !s.IsMember(g, me)) return Err(404, "GROUP_NOT_FOUND");
                g.Members.RemoveAll(m => s.FindUser(m.Value) == me);
                if (g.Members.Count == 0) s.Groups.Remove(g.Id);
                return J(null);
            }
        });

        // ---- messages ----
        api.MapGet("/users/{u}/messages", (HttpContext c) =>
        {
            var start = Long(Q(c, "start_message_id"));
            lock (s.Gate)
                return J(s.Messages.Where(m => m.Owner == Me(c).Username && m.Id > start).OrderBy(m => m.Id).Select(MsgJson).ToList());
        });
        api.MapGet("/users/{u}/announcements", (HttpContext c) =>
        {
            var start = Long(Q(c, "start_announcement_id"));
            lock (s.Gate)
                return J(s.Announcements.Where(a => a.Id > start).Select(a => new Dictionary<string, object>
                {
                    ["announcement_id"] = a.Id, ["message_type"] = 9, ["message"] = a.Text, ["date"] = Iso(a.Date),
                    ["contact_value"] = "announcements", ["contact_type"] = 6, ["message_direction"] = 1, ["read"] = false,
                }).ToList());
        });
        api.MapGet("/users/{u}/conversations/{cv}/messages", (HttpContext c, string cv) =>
        {
            var limit = int.TryParse(Q(c, "limit"), out var l) && l > 0 ? l : 20;
            var start = c.Request.Query.ContainsKey("start_message_id") ? Long(Q(c, "start_message_id")) : long.MaxValue;
            lock (s.Gate)
            {
                var value = s.Normalize(cv);
                return J(s.Messages.Where(m => m.Owner == Me(c).Username && m.ContactValue == value && m.Id < start)
                    .OrderByDescending(m => m.Id).Take(limit).Select(MsgJson).ToList());
            }
        });
        api.MapPost("/users/{u}/messages", (HttpContext c) =>
        {
            string cv, text; int ct, type;
            if ((c.Request.ContentType ?? "").Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                var b = Body(c);
                cv = Str(b["contact_value"]) ?? ""; ct = Int(b["contact_type"], 1); type = Int(b["message_type"], 1); text = Str(b["message"]) ?? "";
            }
            else
            {   // raw image bytes; the parameters travel in the query string
                var data = RawBody(c);
                if (data.Length == 0) return Err(400, "EMPTY_UPLOAD");
                cv = Q(c, "contact_value"); ct = int.TryParse(Q(c, "contact_type"), out var t) ? t : 1;
                type = int.TryParse(Q(c, "message_type"), out var mt) ? mt : 2;
                var (ext, mime) = data is [0x89, 0x50, 0x4E, 0x47, ..] ? ("png", "image/png") : data is [0xFF, 0xD8, ..] ? ("jpg", "image/jpeg")
                    : data is [0x47, 0x49, 0x46, ..] ? ("gif", "image/gif") : data is [0x42, 0x4D, ..] ? ("bmp", "image/bmp") : ("bin", "application/octet-stream");
                var name = Guid.NewGuid().ToString("N") + "." + ext;
                lock (s.Gate) s.Media[name] = (data, mime);
                text = PublicBase + "/media/" + name;
            }
            if (string.IsNullOrWhiteSpace(cv)) return Err(400, "INVALID_CONTACT");
            lock (s.Gate)
                return s.Send(Me(c), cv, ct, type, text) is long id ? J(new { id }) : Err(404, "GROUP_NOT_FOUND");
        });
        api.MapPatch("/users/{u}/conversations/{cv}", (HttpContext c, string cv) =>
        {
            var read = Body(c)["read"] is JsonValue v && v.TryGetValue<bool>(out var r) ? r : true;
            lock (s.Gate)
            {
                var value = s.Normalize(cv);
                foreach (var m in s.Messages.Where(m => m.Owner == Me(c).Username && m.ContactValue == value && m.Direction == 1)) m.Read = read;
                return J(null);
            }
        });
        api.MapDelete("/users/{u}/messages/{id}", (HttpContext c, string id) =>
        {
            lock (s.Gate)
                return s.Messages.RemoveAll(m => m.Owner == Me(c).Username && m.Id.ToString() == id) > 0 ? J(null) : Err(404, "MESSAGE_NOT_FOUND");
        });
        api.MapDelete("/users/{u}/conversations/{cv}", (HttpContext c, string cv) =>
        {
            lock (s.Gate)
            {
                var value = s.Normalize(cv);
                s.Messages.RemoveAll(m => m.Owner == Me(c).Username && m.ContactValue == value);
                return J(null);
            }
        });

        // ---- the media host: stored images, no signature ----
        app.MapGet("/media/{name}", (string name) =>
        {
            lock (s.Gate) return s.Media.TryGetValue(name, out var f) ? Results.Bytes(f.Data, f.Type) : Results.NotFound();
        });
    }
}
