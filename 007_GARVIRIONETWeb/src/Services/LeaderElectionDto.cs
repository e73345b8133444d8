/*
 * Response shapes for leader queries and election results. The nullable strings and ElectedAt stay
 * null when the server omits them, while the flags fall back to false.
 */
namespace GARVIRIO.NET.Web.Services
{
    /// <summary>
    /// Leader node information
    /// </summary>
    public class LeaderInfoResponse
    {
        public bool Available { get; set; }
        public bool HasLeader { get; set; }
        public string? LeaderNodeId { get; set; }
        public string? LeaderNodeName { get; set; }
        public string? LeaderIpAddress { get; set; }
        public bool IsManualOverride { get; set; }
        public bool IsHealthy { get; set; }
        public DateTime? ElectedAt { get; set; }
        public string? ElectedBy { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Leader election result
    /// </summary>
    public class LeaderElectionResultResponse
    {
        public string? Message { get; set; }
        public string? WinnerId { get; set; }
        public string? LeaderNodeName { get; set; }
        public string? TriggeredBy { get; set; }
        /// <summary>
        /// This property is not nullable, so a result without a timestamp reads as
        /// default(DateTime), that is DateTime.MinValue.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
