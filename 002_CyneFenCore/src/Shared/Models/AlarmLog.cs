/*
 * Stored record of one alarm occurrence raised by a rule, tracking when it fired, what value set
 * it off, and when and by whom it was acknowledged or cleared.
 */
using CyneFen.Shared.Enums;

namespace CyneFen.Shared.Models;

public class AlarmLog
{
    public long Id { get; set; }
    public int AlarmRuleId { get; set; }
    /// <summary>
    /// Navigation to the rule named by AlarmRuleId; null unless it has been loaded.
    /// </summary>
    public AlarmRule? AlarmRule { get; set; }
    public AlarmState State { get; set; }
    public DateTime TriggeredAt { get; set; }
    public string? TriggerValue { get; set; }
    public DateTime? AcknowledgedAt { get; set; }
    public string? AcknowledgedBy { get; set; }
    public DateTime? ClearedAt { get; set; }
}
