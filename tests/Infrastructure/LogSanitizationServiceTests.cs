using GARVIRIO.NET.Core.Services;

namespace GARVIRIO.NET.Tests.Infrastructure;

/// <summary>
/// The redaction rules applied to external logs before they are stored or forwarded.
/// </summary>
public class LogSanitizationServiceTests
{
    [Theory]
    [InlineData("login failed password=hunter2 for bob", "login failed password=[REDACTED] for bob")]
    [InlineData("{\"api_key\": \"abc123\", \"user\": \"bob\"}", "{\"api_key\": \"[REDACTED]\", \"user\": \"bob\"}")]
    [InlineData("Authorization: Bearer abc.def-123", "Authorization: Bearer [REDACTED]")]
    [InlineData("connect postgres://app:s3cret@db:5432/x", "connect postgres://app:[REDACTED]@db:5432/x")]
    [InlineData("jwt eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.sig_part end", "jwt [REDACTED JWT] end")]
    [InlineData("key -----BEGIN RSA PRIVATE KEY-----\nMIIE\n-----END RSA PRIVATE KEY----- done", "key [REDACTED PRIVATE KEY] done")]
    [InlineData("Basic configuration reloaded from 10.0.0.5", "Basic configuration reloaded from 10.0.0.5")]
    public void Sanitize_RedactsSecrets_AndLeavesPlainTextAlone(string raw, string expected)
    {
        Assert.Equal(expected, new LogSanitizationService().Sanitize(raw));
    }

    [Fact]
    public void AnonymizeIPs_ZeroesLastOctet_AndStatsReportTheChange()
    {
        var service = new LogSanitizationService(anonymizeIPs: true);
        var raw = "blocked 192.168.1.50";

        var sanitized = service.Sanitize(raw);
        var stats = service.GetStats(raw, sanitized);

        Assert.Equal("blocked 192.168.1.0", sanitized);
        Assert.True(stats.ContainedSensitiveData);
        Assert.True(stats.WasSanitized);
        Assert.False(new LogSanitizationService().GetStats(raw, raw).ContainedSensitiveData);
    }
}
