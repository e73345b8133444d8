/*
 * Connection test result. A missing TestedAt reads as DateTime.MinValue, the default for DateTime.
 */
namespace GARVIRIO.NET.Web.Services
{
    public class TestConnectionResultDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? ErrorMessage { get; set; }
        public DateTime TestedAt { get; set; }
    }
}
