using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Tests.Api;

namespace GARVIRIO.NET.Tests.Dns;

/// <summary>
/// The Technitium DNS stand-in (stubs/TechnitiumDns, built with the tests) on a free loopback port,
/// with token "good-token" and the zone example.test.
/// </summary>
public sealed class TechnitiumStandIn() : StandIn("TechnitiumDns", "--Token good-token --Zones example.test")
{
    /// <summary>
    /// The "type value" strings of the records the stand-in holds for a name.
    /// </summary>
    public async Task<string[]> RecordsAsync(string domain)
    {
        using var http = new HttpClient();
        var json = await http.GetFromJsonAsync<JsonElement>($"{Url}/api/zones/records/get?token=good-token&zone=example.test&domain={domain}");
        return json.GetProperty("response").GetProperty("records").EnumerateArray()
            .Select(r => $"{r.GetProperty("type")} {r.GetProperty("rData").EnumerateObject().First().Value}").ToArray();
    }
}

public sealed class DnsTests : IClassFixture<ApiFixture>, IClassFixture<TechnitiumStandIn>
{
    private readonly ApiFixture api;
    private readonly TechnitiumStandIn dns;

    public DnsTests(ApiFixture api, TechnitiumStandIn dns)
    {
        this.api = api;
        this.dns = dns;
    }

    private CreateDnsProviderDto Provider(string name, bool active) =>
        new(name, "technitium", dns.Url, "good-token", "example.test", TargetIpAddress: "10.0.0.1", IsActive: active);

    [Fact]
    public async Task Provider_is_created_edited_activated_lists_zones_and_is_deleted()
    {
        var client = await api.SignInAsync("dns@example.test");
        // The provider is created inactive so that the activate endpoint below has something to
        // switch on.
        var created = await (await client.PostAsJsonAsync("/api/dns/providers", Provider("tech", false))).Content.ReadFromJsonAsync<DnsProviderDto>();

        // The anonymous object sends only a description, so this PUT acts as a partial edit of one
        // field.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/dns/providers/{created!.Id}", new { description = "edited" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"/api/dns/providers/{created.Id}/activate", null)).StatusCode);
        var stored = await client.GetFromJsonAsync<DnsProviderDto>($"/api/dns/providers/{created.Id}");
        Assert.True(stored!.IsActive);
        Assert.Equal("edited", stored.Description);
        Assert.Equal(["example.test"], (await client.GetFromJsonAsync<DnsZoneListDto>("/api/dns/zones"))!.Zones);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/dns/providers/{created.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/dns/providers/{created.Id}")).StatusCode);
    }

    [Fact]
    public async Task Connection_test_succeeds_with_the_right_token_and_fails_with_a_wrong_one()
    {
        var client = await api.SignInAsync("dns@example.test");
        async Task<JsonElement> Test(string token) => await (await client.PostAsJsonAsync("/api/dns/providers/test",
            new TestDnsProviderConnectionDto("technitium", dns.Url, token))).Content.ReadFromJsonAsync<JsonElement>();

        // The test endpoint answers a JSON object with a success flag and a message, not a DTO, so
        // it is read as a JsonElement.
        Assert.True((await Test("good-token")).GetProperty("success").GetBoolean());
        // Posting connection details to /api/dns/zones lists the zones without any provider being
        // stored.
        var zones = await client.PostAsJsonAsync("/api/dns/zones", new TestDnsProviderConnectionDto("technitium", dns.Url, "good-token"));
        Assert.Equal(["example.test"], (await zones.Content.ReadFromJsonAsync<DnsZoneListDto>())!.Zones);
        var wrong = await Test("wrong-token");
        Assert.False(wrong.GetProperty("success").GetBoolean());
        // A refused token still yields a success:false answer with a message, rather than an error
        // status the helper would have to handle.
        Assert.Contains("Invalid token", wrong.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Auto_managed_host_gets_its_record_which_sync_updates_and_delete_removes()
    {
        var client = await api.SignInAsync("dns@example.test");
        // The provider is created active, so the proxy host created next with AutoManageDns gets
        // its record through it.
        var provider = await (await client.PostAsJsonAsync("/api/dns/providers", Provider("auto", true))).Content.ReadFromJsonAsync<DnsProviderDto>();
        var response = await client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("app.example.test") with { AutoManageDns = true });
        var host = (await response.Content.ReadFromJsonAsync<ProxyHostDto>())!;
        // The record already exists when the create call returns, so the DNS write happens within
        // that request.
        Assert.Equal(["A 10.0.0.1"], await dns.RecordsAsync("app.example.test"));
        var record = Assert.Single(await client.GetFromJsonAsync<DnsRecordDto[]>($"/api/dns/records?proxyHostId={host.Id}") ?? []);
        Assert.Equal(("A", "Synced"), (record.RecordType, record.SyncStatus));
        var status = await client.GetFromJsonAsync<DnsIntegrationStatusDto>("/api/dns/status");
        // The status reports this provider as the active one and counts exactly one synced record.
        Assert.Equal((provider!.Id, 1), (status!.ActiveProviderId, status.SyncedRecords));

        // Only the target address changes here; the sync call for the host is what the next
        // assertion relies on to push 10.0.0.2.
        await client.PutAsJsonAsync($"/api/dns/providers/{provider.Id}", new { targetIpAddress = "10.0.0.2" });
        await client.PostAsync($"/api/dns/sync/{host.Id}", null);
        Assert.Equal(["A 10.0.0.2"], await dns.RecordsAsync("app.example.test"));
        // Still a single tracked record after the sync, so syncing updated the existing one
        // instead of adding a second.
        Assert.Single(await client.GetFromJsonAsync<DnsRecordDto[]>($"/api/dns/records?proxyHostId={host.Id}") ?? []);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/proxyhosts/{host.Id}")).StatusCode);
        Assert.Empty(await dns.RecordsAsync("app.example.test"));
        Assert.Empty((await client.GetFromJsonAsync<DnsRecordDto[]>("/api/dns/records"))!);
    }
}
