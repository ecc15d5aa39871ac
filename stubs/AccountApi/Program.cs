// Stand-in for the account web API that BeltaLio/src/ValriVia/RalmevikAPIServiceClient.cs calls.
// Serves the client's paths at the root of http://127.0.0.1:PORT/ and answers every call from the
// state file DIR/state.json (started from --data when missing), re-read before each request and
// written after each change. Certificates are signed by a CA made at first start (DIR/ca.pfx);
// problem reports are written to DIR/reports/.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

string port = "8765", dataFile = null, dir = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = args[i + 1]; break;
        case "--data": dataFile = args[i + 1]; break;
        case "--state": dir = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
if (dataFile == null || dir == null)
{
    Console.Error.WriteLine("usage: AccountApi --port PORT --data DATA.json --state DIR");
    return 2;
}

Directory.CreateDirectory(Path.Combine(dir, "reports"));
string statePath = Path.Combine(dir, "state.json"), caPath = Path.Combine(dir, "ca.pfx");
if (!File.Exists(statePath)) File.Copy(dataFile, statePath);
if (!File.Exists(caPath))
{
    using var caKey = RSA.Create(2048);
    var caReq = new CertificateRequest("CN=Account API stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
    using var made = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    File.WriteAllBytes(caPath, made.Export(X509ContentType.Pfx));
}
var ca = X509CertificateLoader.LoadPkcs12FromFile(caPath, null);

var jsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var stateOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
var gate = new object();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Clear();
app.Urls.Add($"http://127.0.0.1:{port}");

app.Run(async ctx =>
{
    var req = ctx.Request;
    var form = new Dictionary<string, string>();
    if (req.HasFormContentType)
    {
        ctx.Features.Set<IFormFeature>(new FormFeature(req, new FormOptions { ValueLengthLimit = int.MaxValue }));
        foreach (var kv in await req.ReadFormAsync()) form[kv.Key] = kv.Value.ToString();
    }
    string path = req.Path.Value.Trim('/'), who = "-";
    (int Status, JsonNode Body) reply;
    try
    {
        lock (gate)
        {
            var state = JsonNode.Parse(File.ReadAllText(statePath)).AsObject();
            bool changed = false;
            reply = Handle(state, req.Method, path, form, req.Headers.Authorization.ToString(),
                           req.Headers["X-Ralmevik-API-Version"].ToString(), ref changed, ref who);
            if (changed)
            {
                File.WriteAllText(statePath + ".tmp", state.ToJsonString(stateOut));
                File.Move(statePath + ".tmp", statePath, true);
            }
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.Message}");
        reply = (500, null);
    }
    Console.WriteLine($"{req.Method} /{path}/ device={who} -> {reply.Status}");
    ctx.Response.StatusCode = reply.Status;
    if (reply.Body != null)
    {
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(reply.Body.ToJsonString(jsonOut));
    }
});

await app.StartAsync();
Console.WriteLine($"listening on http://127.0.0.1:{port}/");
await app.WaitForShutdownAsync();
return 0;

(int, JsonNode) Handle(JsonObject state, string method, string path, Dictionary<string, string> form, string authorization,
                       string apiVersion, ref bool changed, ref string who)
{
    var accounts = state["accounts"].AsArray();
    var devices = (state["devices"] ??= new JsonArray()).AsArray();
    string F(string key) => form.TryGetValue(key, out var v) ? v : null;

    if (method == "POST" && path == "api/client/devices")
    {
        if (string.IsNullOrEmpty(F("email"))) return Error("email", "required", "An email is required.");
        var acc = accounts.FirstOrDefault(a => string.Equals((string)a["email"], F("email"), StringComparison.OrdinalIgnoreCase));
        if (acc == null) return Error("email", "invalid", "No account has this email.");
        if ((string)acc["password"] != F("password")) return Error("password", "invalid", "The password is wrong.");
        var dev = new JsonObject
        {
            ["device_id"] = Guid.NewGuid().ToString("N"),
            ["auth_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant(),
            ["account_id"] = (string)acc["account_id"],
            ["api_version"] = apiVersion,
            ["stable_id"] = F("stable_id"),
            ["certs"] = new JsonObject()
        };
        foreach (var k in new[] { "name", "platform", "os_version", "client_version", "lang" }) dev[k] = F(k);
        devices.Add(dev);
        changed = true;
        who = (string)dev["device_id"];
        return (200, new JsonObject
        {
            ["device_id"] = (string)dev["device_id"],
            ["auth_token"] = (string)dev["auth_token"],
            ["device"] = DeviceOut(dev, acc),
            ["account"] = AccountOut(acc),
            ["prefs"] = PrefsOut(acc)
        });
    }

    var known = new[] { "api/client/device", "api/client/device/cert", "api/client/account", "api/client/account/prefs",
                        "api/client/support/topics", "api/client/support/reports" };
    if (!known.Contains(path)) return (404, null);

    // HTTP Basic device_id:auth_token
    JsonObject device = null;
    if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())); }
        catch (FormatException) { pair = ""; }
        int colon = pair.IndexOf(':');
        if (colon > 0)
            device = devices.OfType<JsonObject>().FirstOrDefault(d => (string)d["device_id"] == pair.Substring(0, colon)
                                                                   && (string)d["auth_token"] == pair.Substring(colon + 1));
    }
    var account = device == null ? null : accounts.OfType<JsonObject>().FirstOrDefault(a => (string)a["account_id"] == (string)device["account_id"]);
    if (account == null) return (401, null);
    who = (string)device["device_id"];

    switch (method + " " + path)
    {
        case "GET api/client/device":
            return (200, DeviceOut(device, account));

        case "POST api/client/device":
            foreach (var k in new[] { "name", "platform", "os_version", "client_version", "lang" })
                if (F(k) != null) device[k] = F(k);
            if (apiVersion != "") device["api_version"] = apiVersion;
            changed = true;
            return (200, DeviceOut(device, account));

        case "DELETE api/client/device":
            devices.Remove(device);
            changed = true;
            return (200, new JsonObject { ["device_id"] = who, ["deleted"] = true });

        case "GET api/client/account":
            return (200, AccountOut(account));

        case "POST api/client/account":
        {
            string email = F("email"), password = F("password"), current = F("current_password");
            if (email != null || password != null)
            {
                if (string.IsNullOrEmpty(current)) return Error("current_password", "required", "The current password is required.");
                if (current != (string)account["password"]) return Error("current_password", "invalid", "The current password is wrong.");
            }
            if (password != null && password.Length < 8) return Error("password", "invalid", "The password needs at least 8 characters.");
            if (email != null)
            {
                if (!email.Contains('@')) return Error("email", "invalid", "This is not an email address.");
                if (accounts.Any(a => a != account && string.Equals((string)a["email"], email, StringComparison.OrdinalIgnoreCase)))
                    return Error("email", "exists", "Another account has this email.");
                account["email"] = email;
            }
            if (password != null) account["password"] = password;
            if (bool.TryParse(F("email_opt_in"), out var optIn)) account["email_opt_in"] = optIn;
            changed = true;
            return (200, AccountOut(account));
        }

        case "GET api/client/account/prefs":
            return (200, PrefsOut(account));

        case "POST api/client/account/prefs":
        {
            var ops = JsonNode.Parse(F("operations") ?? "[]").AsArray();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // operation times are moved by the device's clock offset (device_time against ours)
            long skew = long.TryParse(F("device_time"), out var deviceTime) ? now - deviceTime : 0;
            var prefs = (account["prefs"] ??= new JsonObject()).AsObject();
            var results = new JsonArray();
            foreach (var op in ops)
            {
                var pref = prefs[(string)op?["identifier"] ?? ""] as JsonObject;
                var value = op?["value"]?.DeepClone();
                long time = ((long?)op?["time"] ?? 0) + skew;
                string result = "invalid";
                if (pref == null) { }
                else if (((long?)pref["time"] ?? 0) > time) result = "superceded";
                else if ((string)op["op"] == "set" && pref["value"] is not JsonArray && Kind(value) == Kind(pref["value"]))
                {
                    pref["value"] = value;
                    result = "ok";
                }
                else if ((string)op["op"] is "add" or "del" && pref["value"] is JsonArray list && value is JsonValue)
                {
                    var found = list.FirstOrDefault(x => JsonNode.DeepEquals(x, value));
                    if ((string)op["op"] == "add" && found == null) list.Add(value);
                    if ((string)op["op"] == "del" && found != null) list.Remove(found);
                    result = "ok";
                }
                if (result == "ok") pref["time"] = time;
                results.Add(result);
            }
            changed = true;
            return (200, new JsonObject { ["results"] = results, ["server_time"] = now, ["prefs"] = PrefsOut(account) });
        }

        case "POST api/client/device/cert":
        {
            var network = account["networks"]?.AsArray().FirstOrDefault(n => (string)n["network_id"] == F("network"));
            if (network == null || (bool?)network["is_authorized"] == false)
                return Error("network", "invalid", "This account has no such network.");
            CertificateRequest csr;
            try
            {
                csr = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(F("csr") ?? ""), HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1);
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                return Error("__all__", "invalid", "The certificate request cannot be read.");
            }
            csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
            csr.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            using var entity = csr.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(365), serial);
            var issued = CertOut(entity);
            device["certs"] ??= new JsonObject();
            device["certs"][F("network")] = new JsonObject { ["serial"] = entity.SerialNumber, ["expires_at"] = issued["expires_at"].DeepClone() };
            changed = true;
            return (200, new JsonObject
            {
                ["network"] = F("network"),
                ["entity"] = issued,
                ["intermediates"] = new JsonArray(),
                ["extras"] = new JsonArray(),
                ["anchors"] = new JsonArray(CertOut(ca)),
                ["crls"] = new JsonArray()
            });
        }

        case "GET api/client/support/topics":
            return (200, new JsonObject { ["topics"] = (state["support_topics"] ?? new JsonArray()).DeepClone() });

        case "POST api/client/support/reports":
        {
            if (!(state["support_topics"]?.AsArray() ?? new JsonArray()).Any(t => (string)t["code"] == F("topic")))
                return Error("__all__", "invalid", "There is no such topic.");
            var report = new JsonObject
            {
                ["device_id"] = who, ["account_id"] = (string)account["account_id"], ["received"] = DateTimeOffset.UtcNow.ToString("o"),
                ["topic"] = F("topic"), ["notes"] = F("notes"), ["diagnostics"] = F("diagnostics")
            };
            File.WriteAllText(Path.Combine(dir, "reports", $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{who}.json"), report.ToJsonString(stateOut));
            return (200, new JsonObject());
        }
    }
    return (405, null);
}

// the wire shapes of CloakAPIDataTypes (datatypes.cs), built from the stored state
(int, JsonNode) Error(string key, string code, string message) =>
    (400, new JsonObject { ["errors"] = new JsonObject { [key] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = message }) } });

JsonObject AccountOut(JsonNode acc)
{
    var o = new JsonObject();
    foreach (var k in new[] { "email", "account_id", "is_verified", "is_disabled", "email_opt_in", "passes", "content" })
        o[k] = acc[k]?.DeepClone();
    o["passes"] ??= new JsonArray();
    return o;
}

JsonObject PrefsOut(JsonNode acc)
{
    var o = new JsonObject();
    foreach (var kv in acc["prefs"]?.AsObject() ?? new JsonObject())
        o[kv.Key] = new JsonObject { ["value"] = kv.Value?["value"]?.DeepClone() };
    return o;
}

JsonObject DeviceOut(JsonNode dev, JsonNode acc)
{
    var o = new JsonObject();
    foreach (var k in new[] { "device_id", "api_version", "name", "platform", "os_version", "client_version", "lang" })
        o[k] = dev[k]?.DeepClone();
    var networks = new JsonArray();
    foreach (var n in acc["networks"]?.AsArray() ?? new JsonArray())
    {
        var cert = dev["certs"]?[(string)n["network_id"]];
        networks.Add(new JsonObject
        {
            ["network_id"] = (string)n["network_id"],
            ["name"] = (string)n["name"],
            ["is_authorized"] = (bool?)n["is_authorized"] ?? true,
            ["certificate"] = cert == null ? null : new JsonObject
            {
                ["serial"] = (string)cert["serial"],
                ["expires_at"] = (double)cert["expires_at"],
                ["renew"] = (double)cert["expires_at"] < DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds()
            },
            ["targets"] = n["targets"]?.DeepClone() ?? new JsonArray()
        });
    }
    o["networks"] = networks;
    return o;
}

JsonObject CertOut(X509Certificate2 c) => new JsonObject
{
    ["is_public"] = false,
    ["serial"] = c.SerialNumber,
    ["data"] = Convert.ToBase64String(c.RawData),
    ["expires_at"] = (double)new DateTimeOffset(c.NotAfter.ToUniversalTime()).ToUnixTimeSeconds()
};

string Kind(JsonNode n) => n is JsonValue v ? (v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? "bool" : v.GetValueKind().ToString()) : n?.GetType().Name;
