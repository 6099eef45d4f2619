/*
 * Plain record of one persisted log line. The non-nullable strings start as empty strings rather
 * than null, so a freshly built entry never holds null in RunId, Level, Category, Operation or
 * Message. The remaining fields stay null until set.
 */
namespace VELTETRA.Logging.Database {
    public class LogEntry {
        public long Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string RunId { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string? Details { get; set; }
        public string? OperationId { get; set; }
        public string? CorrelationId { get; set; }
        public string? UserId { get; set; }
        public string? IpAddress { get; set; }
        public int? ProcessId { get; set; }
        public string? MachineName { get; set; }
        public string? Source { get; set; }
        public string? SourceId { get; set; }
        public string? CapabilityId { get; set; }
        public string? HostId { get; set; }
    }
}
