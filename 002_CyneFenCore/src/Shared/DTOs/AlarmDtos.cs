/*
 * Request and response shapes for the alarm API: alarms that are currently raised, alarm rules for
 * reading, creating and updating, and entries of the alarm history. They mirror the AlarmRule and
 * AlarmLog entities but leave out the navigation properties and the audit timestamps.
 */
using CyneFen.Shared.Enums;

namespace CyneFen.Shared.DTOs;

/// <summary>
/// An alarm as currently raised, tied to its rule by AlarmRuleId, with the rule name copied in for
/// display.
/// </summary>
public class ActiveAlarmDto
{
    public long Id { get; set; }
    public int AlarmRuleId { get; set; }
    public string AlarmName { get; set; } = string.Empty;
    public AlarmSeverity Severity { get; set; }
    public AlarmState State { get; set; }
    public DateTime TriggeredAt { get; set; }
    /// <summary>
    /// The value that triggered the alarm, kept as text whatever the variable's type.
    /// </summary>
    public string? TriggerValue { get; set; }
}

public class AlarmRuleDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Condition { get; set; } = string.Empty;
    public AlarmSeverity Severity { get; set; }
    public bool IsEnabled { get; set; }
    public int? DurationMs { get; set; }
}

public class AlarmRuleCreateDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Condition { get; set; } = string.Empty;
    public AlarmSeverity Severity { get; set; }
    public bool IsEnabled { get; set; }
    public int? DurationMs { get; set; }
}

/// <summary>
/// Every field is nullable, so a request can leave out any of them.
/// </summary>
public class AlarmRuleUpdateDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Condition { get; set; }
    public AlarmSeverity? Severity { get; set; }
    public bool? IsEnabled { get; set; }
    public int? DurationMs { get; set; }
}

/// <summary>
/// A history entry: AcknowledgedAt, AcknowledgedBy and ClearedAt stay null until they are set.
/// </summary>
public class AlarmLogDto
{
    public long Id { get; set; }
    public string AlarmName { get; set; } = string.Empty;
    public AlarmSeverity Severity { get; set; }
    public AlarmState State { get; set; }
    public DateTime TriggeredAt { get; set; }
    public DateTime? AcknowledgedAt { get; set; }
    public DateTime? ClearedAt { get; set; }
    public string? AcknowledgedBy { get; set; }
}
