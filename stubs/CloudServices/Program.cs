// Stand-in for the cloud platform the payroll SDK talks to (local tests only, started by ../cloud-standin.sh).
// Everything it is sent is kept in memory and every answer is computed from that; GET /stand-in/records dumps it.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static J;

var pfx = Environment.GetEnvironmentVariable("STANDIN_PFX");
var pfxPassword = Environment.GetEnvironmentVariable("STANDIN_PFX_PASSWORD") ?? "";
var port = int.TryParse(Environment.GetEnvironmentVariable("STANDIN_PORT"), out var p) ? p : 443;
var pidFile = Environment.GetEnvironmentVariable("STANDIN_PIDFILE");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
builder.WebHost.ConfigureKestrel(k =>
{
    void Tls(Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions l) { if (!string.IsNullOrEmpty(pfx)) l.UseHttps(pfx, pfxPassword); }
    k.Listen(IPAddress.Loopback, port, Tls);
    if (Ipv6LoopbackUsable()) k.Listen(IPAddress.IPv6Loopback, port, Tls);
});

var app = builder.Build();
var log = app.Logger;
var store = new Store();
var gate = new object();
var dumpOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

if (!string.IsNullOrEmpty(pidFile))
    app.Lifetime.ApplicationStarted.Register(() => File.WriteAllText(pidFile, Environment.ProcessId + "\n"));

// Request log.
app.Use(async (ctx, next) =>
{
    await next();
    log.LogInformation("{Method} {Path}{Query} -> {Status}", ctx.Request.Method, ctx.Request.Path, ctx.Request.QueryString, ctx.Response.StatusCode);
});

// Bearer token required everywhere but the token call, the registration check, the probe and the stand-in's own dump.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "/";
    var open = path == "/" || new[] { "/oauth/token", "/serv/jservices.svc/", "/stand-in/" }
        .Any(o => path.StartsWith(o, StringComparison.OrdinalIgnoreCase));
    var auth = ctx.Request.Headers.Authorization.ToString();
    // Any bearer token that is not empty is let through, and it is never compared with the tokens
    // /oauth/token handed out. An OAuth 2.0 resource server, by contrast, rejects a token it did
    // not issue.
    if (!open && (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..].Trim().Length == 0))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "unauthorized", detail = "missing or empty bearer token" });
        return;
    }
    await next();
});

// X-Idempotency-Key: a POST repeated with the same key on the same path gets the first successful answer again.
var replays = new Dictionary<string, (int Status, string? Type, byte[] Body)>();
var replayGate = new SemaphoreSlim(1, 1);
app.Use(async (ctx, next) =>
{
    var key = ctx.Request.Headers["X-Idempotency-Key"].ToString();
    if (!HttpMethods.IsPost(ctx.Request.Method) || key.Length == 0) { await next(); return; }
    var slot = (ctx.Request.Path.Value ?? "").TrimEnd('/').ToLowerInvariant() + "\n" + key;
    await replayGate.WaitAsync();
    try
    {
        if (replays.TryGetValue(slot, out var hit))
        {
            await ctx.Request.Body.CopyToAsync(Stream.Null); // read the unused body, or HTTP/2 resets the stream
            ctx.Response.StatusCode = hit.Status;
            ctx.Response.ContentType = hit.Type;
            ctx.Response.Headers["X-Idempotent-Replay"] = "true";
            await ctx.Response.Body.WriteAsync(hit.Body);
            return;
        }
        var original = ctx.Response.Body;
        using var buffer = new MemoryStream();
        ctx.Response.Body = buffer;
        try { await next(); } finally { ctx.Response.Body = original; }
        var bytes = buffer.ToArray();
        if (ctx.Response.StatusCode is >= 200 and < 300) replays[slot] = (ctx.Response.StatusCode, ctx.Response.ContentType, bytes);
        await original.WriteAsync(bytes);
    }
    finally { replayGate.Release(); }
});

// ---- probe, token, registration check, dump -------------------------------------------------------------

app.MapGet("/", () => Results.Text("cloud platform stand-in\n"));

app.MapPost("/oauth/token", async (HttpRequest req) =>
{
    JsonNode? body = req.HasFormContentType
        ? new JsonObject((await req.ReadFormAsync()).Select(f => KeyValuePair.Create(f.Key, (JsonNode?)JsonValue.Create(f.Value.ToString()))))
        : await ReadJson(req);
    // Any client id and secret that are not empty get a token, because the pair is never checked.
    // Under the OAuth 2.0 client-credentials grant, the server authenticates the client before it
    // issues a token.
    var ok = Str(G(body, "grant_type")) == "client_credentials"
        && !string.IsNullOrEmpty(Str(G(body, "client_id"))) && !string.IsNullOrEmpty(Str(G(body, "client_secret")));
    if (!ok) return Results.Json(new { error = "access_denied" }, statusCode: 401);
    lock (gate) store.TokensIssued++;
    // The token is random and is not stored. It never expires here, whatever expires_in says.
    return Results.Json(new { access_token = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray()), token_type = "Bearer", expires_in = 3600 });
});

// The connected-services licence server always refuses registration.
app.MapGet("/serv/jservices.svc/GetRegSerial2/{**rest}", () =>
    Results.Text("{\"SerialNo\":null,\"AuthCode\":\"0\",\"Message\":\"Registration refused (cloud platform stand-in)\"}", "application/json"));

app.MapGet("/stand-in/records", () =>
{
    string json;
    lock (gate) json = JsonSerializer.Serialize(store, dumpOptions);
    return Results.Text(json, "application/json");
});

// ---- organisation / bridge ------------------------------------------------------------------------------

app.MapPost("/organisation/v3/provision/account", async (HttpRequest req) => await ReadJson(req) is { } b ? Provision(b) : BadBody());
app.MapPost("/bridge/v4/provision/account", async (HttpRequest req) => await ReadJson(req) is { } b ? Provision(b) : BadBody());

app.MapPatch("/bridge/v1/businesses/{businessId}", async (HttpRequest req, string businessId) => await ReadJson(req) is { } b ? PatchBusiness(businessId, b) : BadBody());
app.MapPatch("/organisation/v1/businesses/{businessId}", async (HttpRequest req, string businessId) => await ReadJson(req) is { } b ? PatchBusiness(businessId, b) : BadBody());

app.MapGet("/organisation/v1/businesses/{businessId}/addresses", (string businessId) =>
{
    lock (gate)
    {
        var bus = FindBusiness(businessId);
        return bus == null ? NotFound("business", businessId) : Results.Json(bus.Addresses.Select(Copy).ToList());
    }
});

app.MapPatch("/organisation/v1/businesses/{businessId}/addresses/{addressId}", async (HttpRequest req, string businessId, string addressId) =>
{
    if (await ReadJson(req) is not { } body) return BadBody();
    lock (gate)
    {
        var bus = FindBusiness(businessId);
        if (bus == null) return NotFound("business", businessId);
        var addr = bus.Addresses.FirstOrDefault(a => a.Id.ToString() == Norm(addressId));
        if (addr == null) return NotFound("address", addressId);
        Merge(addr, body);
        return Results.NoContent();
    }
});

app.MapGet("/organisation/v1/accounts/owner-email/{email}", (string email) =>
{
    lock (gate)
    {
        var acc = store.Accounts.FirstOrDefault(a => Eq(a.Owner?.Email, email));
        return acc == null ? NotFound("account with owner e-mail", email) : Results.Json(new { id = acc.Id, externalId = acc.ExternalId });
    }
});

app.MapPut("/organisation/v1/tenants/{tenantId}/products/{productCode}/licensetype/{licenseType}/feature/{feature}",
    async (HttpRequest req, string tenantId, string productCode, string licenseType, string feature) =>
{
    if (await ReadJson(req) is not { } body) return BadBody();
    if (!bool.TryParse(Str(G(body, "Enabled")), out var enabled)) return Results.Json(new { error = "bad_request", detail = "Enabled must be true or false" }, statusCode: 400);
    lock (gate)
    {
        var tenant = FindTenant(tenantId);
        if (tenant == null) return NotFound("tenant", tenantId);
        var flag = tenant.Features.FirstOrDefault(f => Eq(f.ProductCode, productCode) && Eq(f.LicenseType, licenseType) && Eq(f.Feature, feature));
        if (flag == null) tenant.Features.Add(flag = new FeatureFlag { ProductCode = productCode, LicenseType = licenseType, Feature = feature });
        flag.Enabled = enabled;
        return Results.NoContent();
    }
});

app.MapPut("/bridge/v1/accounts/{accountId}/product-subscriptions/{subscriptionId}", async (HttpRequest req, string accountId, string subscriptionId) => await ReadJson(req) is { } b ? PutLicences(accountId, subscriptionId, b) : BadBody());
app.MapPut("/organisation/v1/accounts/{accountId}/product-subscriptions/{subscriptionId}", async (HttpRequest req, string accountId, string subscriptionId) => await ReadJson(req) is { } b ? PutLicences(accountId, subscriptionId, b) : BadBody());

// ---- employee records (ERM) -----------------------------------------------------------------------------

app.MapPost("/erm/v2/tenant/{tenantId}/employees", async (HttpRequest req, string tenantId) =>
{
    if (await ReadJson(req) is not JsonObject body) return BadBody();
    lock (gate)
    {
        var tenant = FindTenant(tenantId);
        if (tenant == null) return NotFound("tenant", tenantId);
        var ext = Str(G(G(body, "External"), "Id"));
        if (!string.IsNullOrEmpty(ext) && tenant.Employees.Any(e => Eq(e.ExternalId, ext)))
            return Results.Json(new { error = "conflict", detail = $"tenant already holds an employee with external id {ext}" }, statusCode: 409);
        var emp = new Employee { Id = Guid.NewGuid(), Body = body };
        tenant.Employees.Add(emp);
        return Results.Json(new { id = emp.Id }, statusCode: 201);
    }
});

app.MapGet("/erm/v2/tenant/{tenantId}/employees", (HttpRequest req, string tenantId) =>
{
    string? code = null;
    var filter = req.Query["$filter"].ToString();
    if (filter.Length > 0)
    {
        var m = Regex.Match(filter, @"^\s*EmployeeCode\s+eq\s+'(.*)'\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (!m.Success) return Results.Json(new { error = "bad_request", detail = "only $filter=EmployeeCode eq '...' is understood" }, statusCode: 400);
        code = m.Groups[1].Value.Replace("''", "'");
    }
    lock (gate)
    {
        var tenant = FindTenant(tenantId);
        if (tenant == null) return NotFound("tenant", tenantId);
        return Results.Json(tenant.Employees.Where(e => code == null || Eq(e.EmployeeCode, code))
            .Select(e => new { id = e.Id, employeeCode = e.EmployeeCode, external = new { id = e.ExternalId, source = e.ExternalSource } }).ToList());
    }
});

app.MapPut("/erm/v3/tenant/{tenantId}/employees/{employeeId}", async (HttpRequest req, string tenantId, string employeeId) =>
{
    if (await ReadJson(req) is not JsonObject body) return BadBody();
    lock (gate)
    {
        var (emp, missing) = FindEmployee(tenantId, employeeId);
        if (emp == null) return missing!;
        emp.Body = body;
        return Results.NoContent();
    }
});

// ---- payslips (documents) -------------------------------------------------------------------------------

app.MapPost("/documents/v1/za/tenant/{tenantId}/employees/{employeeId}/ev-payrolls", async (HttpRequest req, string tenantId, string employeeId) =>
{
    if (await ReadJson(req) is not JsonObject body) return BadBody();
    lock (gate)
    {
        var (emp, missing) = FindEmployee(tenantId, employeeId);
        if (emp == null) return missing!;
        var sentId = Str(G(body, "Id"));
        if (!string.IsNullOrEmpty(sentId) && emp.Payslips.Any(s => Eq(s.PayslipId, sentId)))
            return Results.Json(new { error = "conflict", detail = $"employee already holds payslip {sentId}" }, statusCode: 409);
        var slip = new Payslip { Id = Guid.NewGuid(), Body = body };
        emp.Payslips.Add(slip);
        return Results.Json(new { id = slip.Id }, statusCode: 201);
    }
});

app.MapPut("/documents/v1/za/tenant/{tenantId}/employees/{employeeId}/ev-payrolls/{payrollId}", async (HttpRequest req, string tenantId, string employeeId, string payrollId) =>
{
    if (await ReadJson(req) is not JsonObject body) return BadBody();
    lock (gate)
    {
        var (emp, missing) = FindEmployee(tenantId, employeeId);
        if (emp == null) return missing!;
        var slip = emp.Payslips.FirstOrDefault(s => s.Id.ToString() == Norm(payrollId));
        if (slip == null) return NotFound("payslip", payrollId);
        slip.Body = body;
        return Results.NoContent();
    }
});

app.Run();

// ---- handlers shared by several routes ----------------------------------------------------------------

IResult Provision(JsonNode body)
{
    lock (gate)
    {
        var accountJson = G(body, "Account");
        var givenId = Str(G(accountJson, "Id"));
        Account? account;
        if (!string.IsNullOrWhiteSpace(givenId) && Guid.TryParse(givenId, out var g) && g == Guid.Empty) givenId = null;
        if (!string.IsNullOrWhiteSpace(givenId))
        {
            account = FindAccount(givenId);
            if (account == null) return NotFound("account", givenId);
        }
        else
        {
            account = Merge(new Account { Id = Guid.NewGuid() }, accountJson);
            if (G(body, "User") is JsonObject userJson) account.Owner = Merge(new User { Id = Guid.NewGuid() }, userJson);
            store.Accounts.Add(account);
        }

        var businessJson = G(body, "Business");
        var business = Merge(new Business { Id = Guid.NewGuid(), AccountId = account.Id }, businessJson);
        foreach (var a in Items(G(businessJson, "BusinessAddresses")).Append(G(businessJson, "BusinessAddress")).OfType<JsonObject>())
            business.Addresses.Add(Merge(new Address { Id = Guid.NewGuid() }, a));
        store.Businesses.Add(business);

        var subscriptionJson = G(body, "ProductSubscription");
        var subscription = Merge(new Subscription { Id = Guid.NewGuid(), AccountId = account.Id }, subscriptionJson);
        foreach (var l in Items(G(subscriptionJson, "ProductLicenses")).Concat(Items(G(body, "ProductLicences"))).Concat(Items(G(body, "ProductLicenses"))).OfType<JsonObject>())
            subscription.Licences.Add(new Licence
            {
                ProductCode = Str(G(l, "ProductCode")) ?? Str(G(l, "Product")),
                ProductLicenseType = Str(G(l, "ProductLicenseType")) ?? Str(G(l, "ProductLicenceType")),
                Expires = Str(G(l, "Expires")),
            });
        subscription.BridgeLicence = G(body, "Licence")?.DeepClone();
        store.Subscriptions.Add(subscription);

        var tenant = new Tenant { Id = Guid.NewGuid(), AccountId = account.Id, BusinessId = business.Id, ProductSubscriptionId = subscription.Id };
        tenant.ProductInstances.Add(new ProductInstance { Id = Guid.NewGuid(), TenantId = tenant.Id });
        store.Tenants.Add(tenant);

        return Results.Json(new
        {
            accountId = account.Id,
            businessId = business.Id,
            productSubscriptionId = subscription.Id,
            tenantId = tenant.Id,
            userId = account.Owner?.Id,
            productInstances = tenant.ProductInstances.Select(i => new { id = i.Id, tenantId = i.TenantId }).ToList(),
            businessAddressIds = business.Addresses.Select(a => a.Id).ToList(),
        }, statusCode: 201);
    }
}

IResult PatchBusiness(string businessId, JsonNode body)
{
    lock (gate)
    {
        var business = FindBusiness(businessId);
        if (business == null) return NotFound("business", businessId);
        Merge(business, body);
        if (G(body, "BusinessAddress") is JsonObject a)
        {
            // The address to update: same ExternalId, else same Type, else the first; a business without one gets it added.
            var ext = Str(G(a, "ExternalId"));
            var type = Str(G(a, "Type"));
            var address = business.Addresses.FirstOrDefault(x => !string.IsNullOrEmpty(ext) && Eq(x.ExternalId, ext))
                ?? business.Addresses.FirstOrDefault(x => type != null && Eq(x.Type, type))
                ?? business.Addresses.FirstOrDefault();
            if (address == null) business.Addresses.Add(address = new Address { Id = Guid.NewGuid() });
            Merge(address, a);
        }
        return Results.NoContent();
    }
}

IResult PutLicences(string accountId, string subscriptionId, JsonNode body)
{
    if (body is not JsonArray items) return BadBody();
    lock (gate)
    {
        var account = FindAccount(accountId);
        if (account == null) return NotFound("account", accountId);
        var subscription = store.Subscriptions.FirstOrDefault(s => s.AccountId == account.Id && s.Id.ToString() == Norm(subscriptionId));
        if (subscription == null) return NotFound("product subscription", subscriptionId);
        foreach (var item in items.OfType<JsonObject>())
        {
            var code = Str(G(item, "ProductCode")) ?? Str(G(item, "Product"));
            var type = Str(G(item, "ProductLicenseType")) ?? Str(G(item, "ProductLicenceType"));
            var licence = subscription.Licences.FirstOrDefault(l => Eq(l.ProductCode, code) && Eq(l.ProductLicenseType, type));
            if (licence == null) subscription.Licences.Add(licence = new Licence { ProductCode = code, ProductLicenseType = type });
            licence.Expires = Str(G(item, "Expires"));
        }
        return Results.NoContent();
    }
}

Account? FindAccount(string id) => store.Accounts.FirstOrDefault(a => a.Id.ToString() == Norm(id));
Business? FindBusiness(string id) => store.Businesses.FirstOrDefault(b => b.Id.ToString() == Norm(id));
Tenant? FindTenant(string id) => store.Tenants.FirstOrDefault(t => t.Id.ToString() == Norm(id));
(Employee? Emp, IResult? Missing) FindEmployee(string tenantId, string employeeId)
{
    var tenant = FindTenant(tenantId);
    if (tenant == null) return (null, NotFound("tenant", tenantId));
    var emp = tenant.Employees.FirstOrDefault(e => e.Id.ToString() == Norm(employeeId));
    return emp == null ? (null, NotFound("employee", employeeId)) : (emp, null);
}

// ---- small helpers ---------------------------------------------------------------------------------------

static string Norm(string id) => Guid.TryParse(id, out var g) ? g.ToString() : "";
static bool Eq(string? a, string? b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
static IResult NotFound(string what, string id) => Results.Json(new { error = "not_found", detail = $"{what} {id} is not held" }, statusCode: 404);
static IResult BadBody() => Results.Json(new { error = "bad_request", detail = "missing or malformed JSON body" }, statusCode: 400);

static async Task<JsonNode?> ReadJson(HttpRequest req)
{
    try { return await JsonNode.ParseAsync(req.Body); } catch (JsonException) { return null; }
}

// Copies every string property of the target that the JSON object names (ids are Guids and never copied).
static T Merge<T>(T target, JsonNode? source) where T : class
{
    if (source is JsonObject o)
        foreach (var (key, value) in o)
        {
            var prop = typeof(T).GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is { CanWrite: true } && prop.PropertyType == typeof(string)) prop.SetValue(target, Str(value));
        }
    return target;
}

static Address Copy(Address a) => (Address)a.Clone();

static bool Ipv6LoopbackUsable()
{
    try
    {
        using var s = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 0));
        return true;
    }
    catch (Exception) { return false; }
}

static class J
{
    // Property of a JSON object by name, ignoring case (request bodies are PascalCase, but be lenient).
    public static JsonNode? G(JsonNode? node, string name) =>
        node is JsonObject o ? o.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null;

    public static IEnumerable<JsonNode?> Items(JsonNode? node) => node as JsonArray ?? Enumerable.Empty<JsonNode?>();

    // A JSON scalar as text: strings as they are, numbers and booleans in their JSON spelling.
    public static string? Str(JsonNode? node) => node switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => node.ToJsonString(),
    };
}

// ---- what the stand-in holds (serialized as-is by GET /stand-in/records) ----------------------------------

class Store
{
    public int TokensIssued { get; set; }
    public List<Account> Accounts { get; } = new();
    public List<Business> Businesses { get; } = new();
    public List<Subscription> Subscriptions { get; } = new();
    public List<Tenant> Tenants { get; } = new();
}

class User
{
    public Guid Id { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Initials { get; set; }
    public string? Locale { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalSource { get; set; }
}

class Account
{
    public Guid Id { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalSource { get; set; }
    public User? Owner { get; set; }
}

class Business
{
    public Guid Id { get; set; }
    public Guid AccountId { get; set; }
    public string? CompanyId { get; set; }
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalSource { get; set; }
    public string? RegisteredCountry { get; set; }
    public string? RegisteredLocation { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? TaxNumber { get; set; }
    public string? Telephone { get; set; }
    public string? Mobile { get; set; }
    public string? Website { get; set; }
    public string? CountryCode { get; set; }
    public List<Address> Addresses { get; } = new();
}

class Address : ICloneable
{
    public Guid Id { get; set; }
    public string? ExternalId { get; set; }
    public string? Type { get; set; }
    public string? Line1 { get; set; }
    public string? Line2 { get; set; }
    public string? County { get; set; }
    public string? City { get; set; }
    public string? PostCode { get; set; }
    public string? State { get; set; }
    public string? Country { get; set; }
    public object Clone() => MemberwiseClone();
}

class Subscription
{
    public Guid Id { get; set; }
    public Guid AccountId { get; set; }
    public string? BackOfficeId { get; set; }
    public string? BackOfficeSource { get; set; }
    public string? ManagingAccountId { get; set; }
    public string? SubscriptionId { get; set; }
    public string? Origin { get; set; }
    public List<Licence> Licences { get; } = new();
    public JsonNode? BridgeLicence { get; set; }
}

class Licence
{
    public string? ProductCode { get; set; }
    public string? ProductLicenseType { get; set; }
    public string? Expires { get; set; }
}

class Tenant
{
    public Guid Id { get; set; }
    public Guid AccountId { get; set; }
    public Guid BusinessId { get; set; }
    public Guid ProductSubscriptionId { get; set; }
    public List<ProductInstance> ProductInstances { get; } = new();
    public List<FeatureFlag> Features { get; } = new();
    public List<Employee> Employees { get; } = new();
}

class ProductInstance
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
}

class FeatureFlag
{
    public string ProductCode { get; set; } = "";
    public string LicenseType { get; set; } = "";
    public string Feature { get; set; } = "";
    public bool Enabled { get; set; }
}

class Employee
{
    public Guid Id { get; set; }
    public string? ExternalId => Str(G(G(Body, "External"), "Id"));
    public string? ExternalSource => Str(G(G(Body, "External"), "Source"));
    public string? EmployeeCode => Str(G(Body, "EmployeeCode"));
    public JsonNode Body { get; set; } = new JsonObject();
    public List<Payslip> Payslips { get; } = new();
}

class Payslip
{
    public Guid Id { get; set; }
    public string? PayslipId => Str(G(Body, "Id"));
    public JsonNode Body { get; set; } = new JsonObject();
}
