/*
 * Provider type entry whose strings default to empty and whose pattern array defaults to an empty
 * array.
 */
namespace GARVIRIO.NET.Web.Services
{
    public class ProviderTypeDto
    {
        public string ProviderType { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string[] SupportedDomainPatterns { get; set; } = Array.Empty<string>();
    }
}
