namespace CyneFen.Shared.Models;

/// <summary>
/// Stored PLC variable: a symbol path on one connection with its data type, unit and settings for
/// logging and public writing.
/// </summary>
public class PlcVariable
{
    public int Id { get; set; }
    public int PlcConnectionId { get; set; }
    public string SymbolPath { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string DataType { get; set; } = string.Empty;
    public string? Unit { get; set; }
    public bool EnableLogging { get; set; }
    /// <summary>
    /// LogIntervalMs has no default here, so an unset interval is 0.
    /// </summary>
    public int LogIntervalMs { get; set; }
    public bool EnableOnChange { get; set; }
    public bool IsPublicWritable { get; set; }
    public DateTime CreatedAt { get; set; }
}
