/*
 * Stored alarm rule: a condition held as text, a severity, an enabled flag and an optional
 * DurationMs, with creation and update times.
 */
using CyneFen.Shared.Enums;

namespace CyneFen.Shared.Models;

public class AlarmRule
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Condition { get; set; } = string.Empty;
    public AlarmSeverity Severity { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>
    /// Nullable, so a rule can have no duration set.
    /// </summary>
    public int? DurationMs { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
