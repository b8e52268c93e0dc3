/*
 * Data shapes for logging: single variable values, system log entries, CSV log file definitions
 * with their variable columns, and the listing and paged reading of the files those definitions
 * produce. The create DTO carries the same defaults as the LogFileDefinition entity, so omitted
 * fields behave the same through either type. The update DTO makes every field nullable.
 */
namespace CyneFen.Shared.DTOs;

public class VariableLogDto
{
    public long Id { get; set; }
    public int VariableId { get; set; }
    public string VariableName { get; set; } = string.Empty;
    /// <summary>
    /// The logged value is stored as text, whatever the PLC data type.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}

public class SystemLogDto
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Details { get; set; }
}

public class LogFileDefinitionDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string FileNamePattern { get; set; } = string.Empty;
    public int LogIntervalMs { get; set; }
    public bool LogOnChangeOnly { get; set; }
    public bool IsEnabled { get; set; }
    public string Delimiter { get; set; } = string.Empty;
    public bool IncludeHeader { get; set; }
    public string TimestampFormat { get; set; } = string.Empty;
    public int MaxFileSizeMb { get; set; }
    public int RetentionDays { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so a definition without variables serialises as [] rather than
    /// null.
    /// </summary>
    public List<LogFileVariableDto> Variables { get; set; } = new();
}

/// <summary>
/// Fields left out of the request keep the working defaults of a new definition.
/// </summary>
public class LogFileDefinitionCreateDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string FilePath { get; set; } = "logs";
    /// <summary>
    /// The default name pattern contains brace placeholders; this type keeps it only as a string.
    /// </summary>
    public string FileNamePattern { get; set; } = "{Name}_{Date}.csv";
    public int LogIntervalMs { get; set; } = 1000;
    public bool LogOnChangeOnly { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string Delimiter { get; set; } = ",";
    public bool IncludeHeader { get; set; } = true;
    /// <summary>
    /// A .NET custom date format with millisecond precision.
    /// </summary>
    public string TimestampFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fff";
    public int MaxFileSizeMb { get; set; } = 10;
    public int RetentionDays { get; set; } = 30;
}

/// <summary>
/// Every field is nullable, so a request can leave out any of them.
/// </summary>
public class LogFileDefinitionUpdateDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? FilePath { get; set; }
    public string? FileNamePattern { get; set; }
    public string? Delimiter { get; set; }
    public string? TimestampFormat { get; set; }
    public int? LogIntervalMs { get; set; }
    public int? MaxFileSizeMb { get; set; }
    public int? RetentionDays { get; set; }
    public bool? LogOnChangeOnly { get; set; }
    public bool? IsEnabled { get; set; }
    public bool? IncludeHeader { get; set; }
}

/// <summary>
/// One CSV column: the PLC variable it reads, its position by ColumnOrder and an optional header
/// text in ColumnName.
/// </summary>
public class LogFileVariableDto
{
    public int Id { get; set; }
    public int LogFileDefinitionId { get; set; }
    public int PlcVariableId { get; set; }
    /// <summary>
    /// VariableName and SymbolPath are optional and are copied in from the referenced variable for
    /// display.
    /// </summary>
    public string? VariableName { get; set; }
    public string? SymbolPath { get; set; }
    public int ColumnOrder { get; set; }
    public string? ColumnName { get; set; }
}

public class LogFileVariableCreateDto
{
    public int PlcVariableId { get; set; }
    public int ColumnOrder { get; set; }
    public string? ColumnName { get; set; }
}

/// <summary>
/// One log file found on disk, with its size in bytes and its file times.
/// </summary>
public class LogFileInfoDto
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class LogFileContentDto
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// The header line is kept apart from the data Lines, and the Delimiter is sent along so a
    /// client can split both into columns.
    /// </summary>
    public string Headers { get; set; } = string.Empty;
    public List<string> Lines { get; set; } = new();
    public int TotalLines { get; set; }
    /// <summary>
    /// Page, PageSize and TotalPages describe which slice of TotalLines is held in Lines.
    /// </summary>
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
    public string Delimiter { get; set; } = string.Empty;
}
