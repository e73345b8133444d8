// Stand-in for the Technitium DNS server HTTP API, for the calls that
// 005 TechnitiumDnsProvider makes: api/zones/list, api/zones/records/get, api/zones/records/add and
// api/zones/records/delete, each with token= checked. Answers are {status, errorMessage, response}
// as Technitium sends them (HTTP 200 also for errors). Zones and records live in memory.
// Start: dotnet run --project stubs/TechnitiumDns -- --urls http://127.0.0.1:5380 --Token <token> --Zones example.com,quatadex.local
using System.Net;
using System.Net.Sockets;

var builder = WebApplication.CreateBuilder(args);
var token = builder.Configuration["Token"] ?? throw new InvalidOperationException("Start with --Token <token>");
var zones = (builder.Configuration["Zones"] ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .ToDictionary(z => z.TrimEnd('.').ToLowerInvariant(), _ => new List<DnsRecord>());
var app = builder.Build();

// Runs one API call under the token check and a lock on the zone store; a thrown message becomes status "error".
IResult Api(HttpRequest http, Func<Func<string, string?>, object?> action)
{
    string? Arg(string name) => http.Query[name].FirstOrDefault();
    if (Arg("token") != token)
    {
        return Results.Json(new { status = "invalid-token", errorMessage = "Invalid token or session expired." });
    }
    try
    {
        lock (zones)
        {
            return Results.Json(new { status = "ok", response = action(Arg) ?? new { } });
        }
    }
    catch (InvalidOperationException ex)
    {
        return Results.Json(new { status = "error", errorMessage = ex.Message });
    }
}

// The zone named by zone=, which the domain must fall in.
string ZoneOf(string domain, Func<string, string?> arg)
{
    var zone = Required(arg, "zone");
    if (!zones.ContainsKey(zone)) throw new InvalidOperationException($"No such zone was found: {zone}");
    if (domain != zone && !domain.EndsWith("." + zone)) throw new InvalidOperationException($"The domain name '{domain}' does not belong to the zone '{zone}'.");
    return zone;
}

string Required(Func<string, string?> arg, string name) =>
    arg(name)?.Trim().TrimEnd('.').ToLowerInvariant() is { Length: > 0 } value ? value : throw new InvalidOperationException($"Parameter '{name}' missing.");

// The record data (ipAddress or cname) that type= needs, checked.
Dictionary<string, string> RData(Func<string, string?> arg, string type)
{
    switch (type)
    {
        case "A" or "AAAA":
            var family = type == "A" ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
            if (!IPAddress.TryParse(arg("ipAddress") ?? "", out var ip) || ip.AddressFamily != family)
                throw new InvalidOperationException($"Invalid IP address for {type} record: '{arg("ipAddress")}'");
            return new() { ["ipAddress"] = ip.ToString() };
        case "CNAME":
            return new() { ["cname"] = Required(arg, "cname") };
        default:
            throw new InvalidOperationException($"Record type '{type}' is not supported.");
    }
}

app.MapGet("/api/zones/list", (HttpRequest http) => Api(http, _ => new
{
    zones = zones.Keys.Order().Select(z => new { name = z, type = "Primary" }),
}));

app.MapGet("/api/zones/records/get", (HttpRequest http) => Api(http, arg =>
{
    var domain = Required(arg, "domain");
    return new { records = zones[ZoneOf(domain, arg)].Where(r => r.Name == domain).Select(r => r.ToJson()) };
}));

app.MapGet("/api/zones/records/add", (HttpRequest http) => Api(http, arg =>
{
    var domain = Required(arg, "domain");
    var records = zones[ZoneOf(domain, arg)];
    var type = Required(arg, "type").ToUpperInvariant();
    var rdata = RData(arg, type);
    var ttl = int.TryParse(arg("ttl"), out var t) && t > 0 ? t : 3600;
    var atName = records.Where(r => r.Name == domain).ToList();
    if (atName.Any(r => (r.Type == "CNAME") != (type == "CNAME")) || (type == "CNAME" && atName.Count > 0 && !atName[0].Same(rdata)))
    {
        throw new InvalidOperationException($"Cannot add {type} record: a CNAME record cannot exist together with other records for '{domain}'.");
    }
    if (!atName.Any(r => r.Type == type && r.Same(rdata)))
    {
        records.Add(new DnsRecord(domain, type, ttl, rdata));
    }
    app.Logger.LogInformation("Added {Type} {Domain} -> {Data} (TTL {Ttl})", type, domain, string.Join(",", rdata.Values), ttl);
    return null;
}));

app.MapGet("/api/zones/records/delete", (HttpRequest http) => Api(http, arg =>
{
    var domain = Required(arg, "domain");
    var records = zones[ZoneOf(domain, arg)];
    var type = Required(arg, "type").ToUpperInvariant();
    var rdata = RData(arg, type);
    if (records.RemoveAll(r => r.Name == domain && r.Type == type && r.Same(rdata)) == 0)
    {
        throw new InvalidOperationException($"Cannot delete record: no such {type} record exists for '{domain}'.");
    }
    app.Logger.LogInformation("Deleted {Type} {Domain} -> {Data}", type, domain, string.Join(",", rdata.Values));
    return null;
}));

app.Run();

/// <summary>One resource record of a zone.</summary>
record DnsRecord(string Name, string Type, int Ttl, Dictionary<string, string> RData)
{
    public bool Same(Dictionary<string, string> rdata) => rdata.All(kv => RData.GetValueOrDefault(kv.Key) == kv.Value);

    public object ToJson() => new { name = Name, type = Type, ttl = Ttl, disabled = false, rData = RData };
}
