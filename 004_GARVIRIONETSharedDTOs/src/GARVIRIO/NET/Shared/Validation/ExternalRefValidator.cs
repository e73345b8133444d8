/*
 * Checks external reference strings by length and a fixed ordinal prefix only, with a stricter
 * certificate variant and a helper that maps empty input to null.
 */
namespace GARVIRIO.NET.Shared.Validation;

/// <summary>
/// Validates externalRef strings against the canonical sd:&lt;identifier&gt; wire format.
/// </summary>
public static class ExternalRefValidator
{
    public const int MaxLength = 64;
    private const string Prefix = "sd:";
    private const string CertKindPrefix = "sd:cert:";

    public static bool IsValid(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        // Length counts UTF-16 chars, so a 64-char value passes and a 65-char value fails.
        if (value.Length > MaxLength)
            return false;
        // Ordinal comparison makes the prefix case-sensitive, so "SD:x" fails; the text after
        // "sd:" is not checked, so "sd:" alone passes.
        return value.StartsWith(Prefix, StringComparison.Ordinal);
    }

    public static bool IsValidOrEmpty(string value)
    {
        return string.IsNullOrEmpty(value) || IsValid(value);
    }

    public static bool IsValidCertRef(string value)
    {
        return IsValid(value) && value.StartsWith(CertKindPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Null and "" both become null; any other string, valid or not, is returned unchanged.
    /// </summary>
    public static string? NormalizeForCreate(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        return value;
    }
}
