using System.Text.RegularExpressions;

namespace GARVIRIO.NET.Core.Services;

/// <summary>
/// Removes secrets from externally submitted log messages before they are stored or forwarded:
/// password/token/key assignments, bearer and basic credentials, credentials in URLs, JWTs and PEM
/// private keys. Optionally anonymizes IPv4 addresses by zeroing the last octet.
/// </summary>
public class LogSanitizationService
{
    private const string Redacted = "[REDACTED]";

    private static readonly (Regex Pattern, string Replacement)[] SecretRules =
    {
        // PEM private key blocks, whole
        (new Regex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----.*?-----END [A-Z ]*PRIVATE KEY-----", RegexOptions.Singleline), "[REDACTED PRIVATE KEY]"),
        // password=..., "api_key": "...", token: ..., secret=...
        (new Regex(@"(\b[\w-]*(?:password|passwd|pwd|secret|token|api[_-]?key|access[_-]?key|private[_-]?key)[\w-]*""?\s*[:=]\s*""?)(?!\[REDACTED)[^\s"",;&]+", RegexOptions.IgnoreCase), "$1" + Redacted),
        // scheme://user:password@host
        (new Regex(@"(\b[a-z][a-z0-9+.-]*://[^\s:/@]+:)[^\s@/]+@", RegexOptions.IgnoreCase), "$1" + Redacted + "@"),
        // Bearer/Basic credentials: 8+ token characters with at least one digit or symbol, so
        // that prose such as "Basic configuration" is left alone
        (new Regex(@"\b(Bearer|Basic)\s+(?=[A-Za-z._~+/=-]*[0-9._~+/=-])[A-Za-z0-9._~+/=-]{8,}"), "$1 " + Redacted),
        // JSON Web Tokens (three base64url parts, header starting with {")
        (new Regex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+"), "[REDACTED JWT]"),
    };

    private static readonly Regex Ipv4 = new(@"\b(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.\d{1,3}\b");

    private readonly bool anonymizeIPs;

    public LogSanitizationService(bool anonymizeIPs = false)
    {
        this.anonymizeIPs = anonymizeIPs;
    }

    /// <summary>
    /// Returns the message with every rule applied.
    /// </summary>
    public string Sanitize(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message;
        }

        foreach (var (pattern, replacement) in SecretRules)
        {
            message = pattern.Replace(message, replacement);
        }

        return this.anonymizeIPs ? Ipv4.Replace(message, "$1.$2.$3.0") : message;
    }

    /// <summary>
    /// Compares a raw message with its sanitized form. ContainedSensitiveData is true when any
    /// rule (the IP rule only when anonymizing) matched the raw message.
    /// </summary>
    public LogSanitizationStats GetStats(string raw, string sanitized)
    {
        raw ??= string.Empty;
        var contained = SecretRules.Any(r => r.Pattern.IsMatch(raw)) || (this.anonymizeIPs && Ipv4.IsMatch(raw));
        return new LogSanitizationStats(contained, !string.Equals(raw, sanitized, StringComparison.Ordinal));
    }
}

/// <summary>
/// What sanitizing one message found and changed.
/// </summary>
public record LogSanitizationStats(bool ContainedSensitiveData, bool WasSanitized);
