using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using GARVIRIO.NET.Tests.Api;
using ModelContextProtocol.Protocol;

namespace GARVIRIO.NET.Tests.Mcp;

/// <summary>
/// One call per MCP tool class through the API's real /mcp endpoint, as an MCP client makes it.
/// </summary>
public sealed class McpToolTests : IClassFixture<ApiFixture>
{
    private readonly ApiFixture api;

    public McpToolTests(ApiFixture api)
    {
        this.api = api;
    }

    private async Task<JsonElement> CallAsync(string tool, Dictionary<string, object?>? args = null)
    {
        await using var mcp = await api.ConnectMcpAsync();
        var result = await mcp.CallToolAsync(tool, args);
        return JsonDocument.Parse(((TextContentBlock)result.Content[0]).Text).RootElement;
    }

    private string Conf(string folder, string file) => File.ReadAllText(Path.Combine(api.Dir, folder, file));

    [Fact]
    public async Task Proxy_host_is_created_and_its_config_written()
    {
        var host = await CallAsync("create_proxy_host", new() { ["domainNames"] = new[] { "mcp-proxy.example.test" }, ["forwardScheme"] = "http", ["forwardHost"] = "127.0.0.1", ["forwardPort"] = 8080 });
        Assert.Contains("server_name mcp-proxy.example.test;", Conf("conf.d", $"proxy-host-{host.GetProperty("id")}.conf"));
    }

    [Fact]
    public async Task Access_list_is_created_with_its_htpasswd()
    {
        var list = await CallAsync("create_access_list", new() { ["name"] = "mcp", ["authorizations"] = "[{\"username\":\"alice\",\"password\":\"pw\"}]" });
        Assert.StartsWith("alice:", Conf("access-lists", $"access-list-{list.GetProperty("accessListId")}.htpasswd"));
    }

    [Fact]
    public async Task Dead_host_is_created_and_its_config_written()
    {
        var host = await CallAsync("create_dead_host", new() { ["domainNames"] = new[] { "mcp-dead.example.test" } });
        Assert.Contains("return 404;", Conf("conf.d", $"dead-host-{host.GetProperty("id")}.conf"));
    }

    [Fact]
    public async Task Redirection_host_is_created_and_its_config_written()
    {
        var host = await CallAsync("create_redirection_host", new() { ["domainNames"] = new[] { "mcp-old.example.test" }, ["forwardScheme"] = "https", ["forwardDomainName"] = "mcp-new.example.test" });
        Assert.Contains("return 301 https://mcp-new.example.test$request_uri;", Conf("conf.d", $"redirection-host-{host.GetProperty("id")}.conf"));
    }

    [Fact]
    public async Task Stream_is_created_and_its_config_written()
    {
        var stream = await CallAsync("create_stream", new() { ["incomingPort"] = 25880, ["forwardingHost"] = "127.0.0.1", ["forwardingPort"] = 25881 });
        Assert.Contains("server 127.0.0.1:25881;", Conf("conf.d", $"stream-{stream.GetProperty("id")}.conf"));
    }

    [Fact]
    public async Task Client_ca_certificate_is_uploaded_and_saved()
    {
        await api.SignInAsync("mcp@example.test");
        using var key = ECDsa.Create();
        using var ca = new CertificateRequest("CN=mcp test ca", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));

        var saved = await CallAsync("upload_client_ca_certificate", new() { ["name"] = "mcp ca", ["pem"] = ca.ExportCertificatePem() });
        Assert.Equal("CN=mcp test ca", saved.GetProperty("subject").GetString());
        Assert.Equal(ca.ExportCertificatePem(), Conf("certs/cacerts", $"ca-{saved.GetProperty("id")}.pem"));
    }

    [Fact]
    public async Task Nginx_settings_are_updated_and_read_back()
    {
        await CallAsync("update_nginx_settings", new() { ["defaultReadTimeoutSeconds"] = 42 });
        Assert.Equal(42, (await CallAsync("get_nginx_settings")).GetProperty("defaultReadTimeoutSeconds").GetInt32());
    }

    [Fact]
    public async Task Nginx_is_tested_and_reloaded()
    {
        Assert.True((await CallAsync("reload_nginx")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Certificate_is_requested_from_the_acme_server()
    {
        ApiFixture.StartPebble();
        var cert = await CallAsync("request_certificate", new() { ["name"] = "mcp", ["domainNames"] = new[] { "mcp-cert.example.test" }, ["acmeEmail"] = "mcp@example.test" });
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", Conf("certs", $"garvirio-{cert.GetProperty("id")}/fullchain.pem"));
    }

    [Fact]
    public async Task A_tool_whose_work_throws_answers_its_error()
    {
        var answer = await CallAsync("create_access_list", new() { ["name"] = "bad", ["clients"] = "not json" });
        Assert.StartsWith("create_access_list failed:", answer.GetProperty("error").GetString());
        Assert.DoesNotContain("\"bad\"", (await CallAsync("list_access_lists")).GetRawText());
    }
}
