namespace GARVIRIO.NET.Web.Services
{
    public class TestProviderDto
    {
        /// <summary>
        /// The saved configuration under test, if any; the API tests it with its stored key when
        /// ApiKey is null.
        /// </summary>
        public int? Id { get; set; }
        /// <summary>
        /// Starts empty rather than null for a freshly built request.
        /// </summary>
        public string ProviderType { get; set; } = string.Empty;
        public string? ApiBaseUrl { get; set; }
        public string? ApiKey { get; set; }
        public bool UseStaging { get; set; }
        public string? AcmeEmail { get; set; }
    }
}
