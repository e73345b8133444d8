namespace GARVIRIO.NET.Core.Data;

/// <summary>
/// The stored form of string-array columns (User.Roles, DomainNames): one TEXT value with the
/// items joined by commas, as the schema updater writes Roles ('admin', 'user').
/// </summary>
public static class DelimitedStrings
{
    /// <summary>
    /// Joins the items with commas.
    /// </summary>
    public static string Join(string[]? values) => values == null ? string.Empty : string.Join(',', values);

    /// <summary>
    /// Splits a stored value back into trimmed, non-empty items.
    /// </summary>
    public static string[] Split(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
