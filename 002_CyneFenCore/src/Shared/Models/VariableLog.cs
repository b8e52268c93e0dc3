namespace CyneFen.Shared.Models;

/// <summary>
/// Stored value of one variable at one moment, kept as text.
/// </summary>
public class VariableLog
{
    public long Id { get; set; }
    public int VariableId { get; set; }
    public string Value { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}
