namespace CyneFen.Shared.Enums;

public enum PlcConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Error
}

/// <summary>
/// Inactive is the in-memory state of a rule with no alarm; stored alarm logs are Active,
/// Acknowledged or Cleared.
/// </summary>
public enum AlarmState
{
    Inactive,
    Active,
    Acknowledged,
    Cleared
}

public enum AlarmSeverity
{
    Info,
    Warning,
    Critical
}
