/*
 * Stored definition of a CSV log file, whose initial values match LogFileDefinitionCreateDto. Its
 * Variables hold the columns in ColumnOrder, each pointing at a PLC variable.
 */
namespace CyneFen.Shared.Models;

/// <summary>
/// A CSV log file: which variables it records, how often, and how its files are named.
/// </summary>
public class LogFileDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string FilePath { get; set; } = "logs";
    public string FileNamePattern { get; set; } = "{Name}_{Date}.csv";
    /// <summary>
    /// Logging interval in milliseconds, defaulting to one second.
    /// </summary>
    public int LogIntervalMs { get; set; } = 1000;
    public bool LogOnChangeOnly { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string Delimiter { get; set; } = ",";
    public bool IncludeHeader { get; set; } = true;
    public string TimestampFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fff";
    /// <summary>
    /// MaxFileSizeMb and RetentionDays set limits by size and by age, defaulting to 10 MB and 30
    /// days.
    /// </summary>
    public int MaxFileSizeMb { get; set; } = 10;
    public int RetentionDays { get; set; } = 30;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// Starts empty rather than null, so code can add columns to a new definition without a null
    /// check.
    /// </summary>
    public ICollection<LogFileVariable> Variables { get; set; } = new List<LogFileVariable>();
}
