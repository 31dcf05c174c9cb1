// Stand-in for the WELTALIO service, which cannot be had here. It answers the HTTPS endpoints the
// program calls, from its own data file (accounts, nodes, notices, offered version), with its state
// (registrations, tickets, TCP sessions) in memory. No VPN node runs here.
// Usage: ApiServer DATA.json CERT-DIR   (CERT-DIR holds ca.pem, server.pem and server.key)
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

// Serves JSON endpoints over HTTPS on the loopback address, port 443, with the certificate and key
// from the given folder. It answers from a data file of nodes, accounts and notices, and keeps
// registrations, tickets and active sessions in the State object for the life of the process.
// RequireHost ties each route to one host name, so the same path under another host finds no
// match. Post handlers read the body as a JSON object: an empty or non-object body becomes an
// empty object, and a missing or mistyped field reads as null or 0. They then lock state before
// any account check, so every route sees one set of registrations and sessions. Login registers a
// new device until the limit is met. Allocation answers wait while the account holds an active
// session. tcp-connect only records a ticket, so no route here ever makes a session active.
var data = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
string certs = args[1];
string caPem = File.ReadAllText(Path.Combine(certs, "ca.pem")).Replace("\r", "");
var state = new State(data);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.pem"), Path.Combine(certs, "server.key")))));
var app = builder.Build();

IResult Json(object body, int status = 200) => Results.Json(body, statusCode: status);
async Task<JsonObject> Body(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject();
string Text(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue(out string text) ? text : null;
long Number(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue(out long number) ? number : 0;

app.MapGet("/", () => Results.Content("<!doctype html><title>WELTALIO</title>", "text/html")).RequireHost("api.vpnservice.example");

app.MapGet("/downloads/app-update.json", () => Json(new { schema = 1, enabled = true, pc = (string)data["appVersion"] }))
    .RequireHost("vpn-service.example");

app.MapPost("/login", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = state.Account(Text(body, "username"), Text(body, "password"));
        string device = Text(body, "deviceId");
        if (account == null || string.IsNullOrEmpty(device)) return Json(new { code = "LOGIN_FAILED" }, 401);
        var own = account.Registrations.FirstOrDefault(r => r.DeviceId == device);
        if (own == null)
        {
            // Other devices fill the limit: the client is shown them to choose from.
            if (account.Registrations.Count >= account.DeviceLimit)
                return Json(new
                {
                    code = "DEVICE_LIMIT",
                    devices = account.Registrations.Select(r => new { registrationId = r.Id, platform = r.Platform, lastSeen = r.LastSeen, current = false })
                }, 409);
            own = state.Register(account, device, "windows");
        }
        own.LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        var online = state.Nodes.Where(n => n.Online).ToArray();
        return Json(new
        {
            registrationId = own.Id,
            vpnConfig = "",
            transportPolicy = "tcp",
            tcpFallbackEnabled = true,
            tcpServers = online.Select(n => n.Id),
            selectedServerId = online.FirstOrDefault()?.Id,
            servers = online.Select(n => new { id = n.Id, name = n.Name, country = "KR", endpoint = n.Host + ":" + n.Port })
        });
    }
}).RequireHost("api.vpnservice.example");

app.MapGet("/notices", (int? offset) =>
{
    var all = data["notices"].AsArray();
    int start = Math.Max(0, offset ?? 0);
    var page = all.Skip(start).Take(20).Select(n => new { id = (string)n["id"], title = (string)n["title"], date = (string)n["date"], content = (string)n["content"] });
    return Json(new { items = page, hasMore = start + 20 < all.Count });
}).RequireHost("api.vpnservice.example");

app.MapPost("/account-profile", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = state.Account(Text(body, "account"), Text(body, "secret"));
        if (account == null) return Json(new { code = "LOGIN_FAILED" }, 401);
        return Json(new { remainingDays = (account.Expires - DateTime.Today).Days, expiresAt = account.Expires.ToString("yyyy-MM-dd") });
    }
}).RequireHost("api.vpn-service.example");

app.MapPost("/device-session", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = state.Account(Text(body, "account"), Text(body, "secret"));
        if (account == null) return Json(new { code = "LOGIN_FAILED" }, 401);
        var own = account.Registrations.FirstOrDefault(r => r.Id == Number(body, "registrationId") && r.DeviceId == Text(body, "deviceId"));
        if (own == null) return Json(new { code = "DEVICE_REVOKED" }, 403);
        own.LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        return Json(new { ok = true });
    }
}).RequireHost("api.service.example");

app.MapPost("/device-revoke-selected", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = state.Account(Text(body, "account"), Text(body, "secret"));
        if (account == null) return Json(new { code = "LOGIN_FAILED" }, 401);
        if (body["confirm"]?.GetValue<bool>() != true) return Json(new { code = "CONFIRM_REQUIRED" }, 400);
        int removed = account.Registrations.RemoveAll(r => r.Id == Number(body, "registrationId"));
        if (removed == 0) return Json(new { code = "UNKNOWN_DEVICE" }, 404);
        return Json(new { revoked = true });
    }
}).RequireHost("api.service.example");

app.MapPost("/server-directory", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = state.Account(Text(body, "username"), Text(body, "password"));
        if (account == null) return Json(new { code = "LOGIN_FAILED" }, 401);
        if (!state.Registered(account, Number(body, "registration"), Text(body, "deviceId"))) return Json(new { code = "DEVICE_REVOKED" }, 403);
        // One revision per data file: a repeat of the same revision repeats the body exactly.
        return Json(new
        {
            schemaVersion = 1,
            revision = 1,
            generatedAt = state.GeneratedAt,
            refreshAfterSeconds = 30,
            maxCacheAgeSeconds = 300,
            servers = state.Nodes.Select(n => new
            {
                id = n.Id,
                name = n.Name,
                country = "KR",
                transports = new { openvpn = new { host = n.Host, port = n.Port, tlsName = n.TlsName } },
                online = n.Online
            })
        });
    }
}).RequireHost("api.nodes.example");

app.MapPost("/server-allocate", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = state.Account(Text(body, "username"), Text(body, "password"));
        if (account == null || !state.Registered(account, Number(body, "registrationId"), Text(body, "deviceId")))
            return Json(new { code = "LOGIN_FAILED" }, 401);
        string requestId = Text(body, "requestId");
        var attempted = (body["attempted"] as JsonArray ?? new JsonArray()).Select(a => (string)a).ToHashSet();
        // The servers the client sees; a request without the list leaves every node eligible.
        var eligible = (body["eligible"] as JsonArray)?.Select(e => (string)e).ToHashSet();
        // The previous TCP session must end on its node before another is handed out.
        if (account.ActiveSession != null)
            return Json(new { requestId, candidates = Array.Empty<string>(), wait = true, reason = "PREVIOUS_CONNECTION_PENDING", retryAfterSeconds = 3 });
        if (!state.Nodes.Any(n => n.Online)) return Json(new { code = "ALLOCATION_UNAVAILABLE" }, 503);
        var candidates = state.Nodes.Where(n => n.Online && n.Capacity > 0 && !attempted.Contains(n.Id) && (eligible == null || eligible.Contains(n.Id)))
            .Take(Math.Max(0, 5 - attempted.Count)).Select(n => n.Id).ToArray();
        return Json(new { requestId, candidates, wait = candidates.Length == 0 });
    }
}).RequireHost("api.allocation.example");

app.MapPost("/tcp-connect", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = state.Account(Text(body, "username"), Text(body, "password"));
        if (account == null) return Json(new { code = "LOGIN_FAILED" }, 401);
        var device = account.Registrations.FirstOrDefault(r => r.DeviceId == Text(body, "deviceId"));
        var node = state.Nodes.FirstOrDefault(n => n.Id == Text(body, "serverId") && n.Online);
        if (device == null || node == null) return Json(new { code = "NOT_ALLOWED" }, 403);
        if (!account.Admit(DateTime.UtcNow)) return Json(new { code = "TOO_MANY_REQUESTS" }, 429);
        if (node.Capacity <= 0) return Json(new { code = "SERVER_CAPACITY_FULL" }, 409);
        string ticket = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string sessionName = "f1tcp-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(ticket)))[..32];
        // A ticket becomes an active session only when a VPN node accepts it, and none runs here.
        state.Tickets[sessionName] = (account.User, node.Id);
        string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256), Base64FormattingOptions.InsertLineBreaks).Replace("\r", "");
        return Json(new
        {
            serverId = node.Id,
            transport = "openvpn-tcp",
            validForSeconds = 60,
            ticket,
            sessionName,
            connection = new
            {
                serverId = node.Id,
                transport = "openvpn-tcp",
                host = node.Host,
                port = node.Port,
                tlsServerName = node.TlsName,
                ca = caPem,
                tlsCryptV2 = "-----BEGIN OpenVPN tls-crypt-v2 client key-----\n" + key + "\n-----END OpenVPN tls-crypt-v2 client key-----\n"
            }
        });
    }
}).RequireHost("api.vpn-service.example");

app.MapPost("/tcp-disconnect", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = state.Account(Text(body, "username"), Text(body, "password"));
        if (account == null) return Json(new { code = "LOGIN_FAILED" }, 401);
        if (!state.Registered(account, Number(body, "registration"), Text(body, "deviceId"))) return Json(new { code = "NOT_ALLOWED" }, 403);
        string sessionName = Text(body, "sessionName");
        if (account.ActiveSession == sessionName) account.ActiveSession = null;
        state.Tickets.Remove(sessionName ?? "");
        return Json(new { ended = true });
    }
}).RequireHost("api.vpn-service.example");

app.Run();

sealed class Registration
{
    public long Id; public string DeviceId, Platform, LastSeen;
}

sealed class Account
{
    public string User, Password, ActiveSession;
    public DateTime Expires;
    public int DeviceLimit;
    public readonly List<Registration> Registrations = new();
    private readonly Queue<DateTime> recent = new();

    /// <summary>At most 20 tcp-connect requests a minute for one account.</summary>
    public bool Admit(DateTime now)
    {
        while (recent.Count > 0 && now - recent.Peek() > TimeSpan.FromMinutes(1)) recent.Dequeue();
        if (recent.Count >= 20) return false;
        recent.Enqueue(now);
        return true;
    }
}

sealed class Node
{
    public string Id, Name, Host, TlsName;
    public int Port, Capacity;
    public bool Online;
}

sealed class State
{
    public readonly List<Account> Accounts = new();
    public readonly List<Node> Nodes = new();
    public readonly Dictionary<string, (string User, string Node)> Tickets = new();
    public readonly long GeneratedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private long nextRegistration = 1000;

    public State(JsonObject data)
    {
        foreach (var node in data["nodes"].AsArray())
            Nodes.Add(new Node
            {
                Id = (string)node["id"], Name = (string)node["name"], Host = (string)node["host"], Port = (int)node["port"],
                TlsName = (string)node["tlsName"], Online = (bool)node["online"], Capacity = (int)node["capacity"]
            });
        foreach (var item in data["accounts"].AsArray())
        {
            // The expiry is a date, or a whole number of days from today for tries that need one
            // close to the start.
            var expires = item["expires"].AsValue();
            var account = new Account
            {
                User = (string)item["user"], Password = (string)item["password"], DeviceLimit = (int)item["deviceLimit"],
                Expires = expires.TryGetValue(out int days) ? DateTime.Today.AddDays(days) : DateTime.Parse((string)expires),
                ActiveSession = (string)item["activeTcpSession"]
            };
            foreach (var device in item["devices"]?.AsArray() ?? new JsonArray())
                Register(account, (string)device["deviceId"], (string)device["platform"]).LastSeen = (string)device["lastSeen"];
            Accounts.Add(account);
        }
    }

    public Account Account(string user, string password) =>
        Accounts.FirstOrDefault(a => a.User == user && a.Password == password && !string.IsNullOrEmpty(password));

    public bool Registered(Account account, long registration, string deviceId) =>
        account.Registrations.Any(r => r.Id == registration && r.DeviceId == deviceId);

    public Registration Register(Account account, string deviceId, string platform)
    {
        var registration = new Registration { Id = nextRegistration++, DeviceId = deviceId, Platform = platform };
        account.Registrations.Add(registration);
        return registration;
    }
}
