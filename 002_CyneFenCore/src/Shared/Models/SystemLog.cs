namespace CyneFen.Shared.Models;

/// <summary>
/// Stored system log entry with a level, a category and a message as text, plus optional details.
/// </summary>
public class SystemLog
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Details { get; set; }
}
