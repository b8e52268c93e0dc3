/*
 * Shapes exchanged with the PLC API: live variable values, browsed symbols, discovered devices,
 * connection test results and PLC details, and the read, create and update forms of connections
 * and variables. Connection and variable DTOs mirror the PlcConnection and PlcVariable entities
 * without their timestamps and child collections. The update types make every field nullable.
 */
using CyneFen.Shared.Enums;

namespace CyneFen.Shared.DTOs;

public class VariableValueDto
{
    public int VariableId { get; set; }
    public string SymbolPath { get; set; } = string.Empty;
    /// <summary>
    /// Value is typed object because variables can have any PLC data type; IsValid tells whether
    /// the read succeeded.
    /// </summary>
    public object? Value { get; set; }
    public DateTime Timestamp { get; set; }
    public bool IsValid { get; set; }
}

/// <summary>
/// One PLC symbol as the browse lists it: its name, full path and PLC data type.
/// </summary>
public class SymbolInfo
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
}

public class DiscoveredPlcDevice
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The AMS Net ID is kept as text.
    /// </summary>
    public string AmsNetId { get; set; } = string.Empty;
    public string? HostName { get; set; }
    public string? IpAddress { get; set; }
    public bool IsLocal { get; set; }
    public bool IsReachable { get; set; }
    public string Comment { get; set; } = string.Empty;
    public string? TwinCATVersion { get; set; }
}

/// <summary>
/// PlcInfo and ErrorMessage are both optional beside the Success flag.
/// </summary>
public class ConnectionTestResult
{
    public bool Success { get; set; }
    public PlcInfo? PlcInfo { get; set; }
    public string? ErrorMessage { get; set; }
}

public class PlcInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public string TwinCATVersion { get; set; } = string.Empty;
    /// <summary>
    /// The numeric ADS state, with AdsStateText giving its readable name.
    /// </summary>
    public int AdsState { get; set; }
    public string AdsStateText { get; set; } = string.Empty;
}

public class PlcConnectionDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AmsNetId { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public int Port { get; set; }
    public bool IsEnabled { get; set; }
    public PlcConnectionState State { get; set; }
}

public class PlcConnectionCreateDto
{
    public string Name { get; set; } = string.Empty;
    public string AmsNetId { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    /// <summary>
    /// The port defaults to 851, the same default as the PlcConnection entity.
    /// </summary>
    public int Port { get; set; } = 851;
    public bool IsEnabled { get; set; }
}

public class PlcConnectionUpdateDto
{
    public string? Name { get; set; }
    public string? AmsNetId { get; set; }
    public string? IpAddress { get; set; }
    public int? Port { get; set; }
    public bool? IsEnabled { get; set; }
}

public class PlcStatusDto
{
    public int PlcId { get; set; }
    public PlcConnectionState State { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime LastUpdated { get; set; }
}

public class TestVariableDto
{
    public string SymbolPath { get; set; } = string.Empty;
}

public class PlcVariableDto
{
    public int Id { get; set; }
    public int PlcConnectionId { get; set; }
    public string SymbolPath { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string DataType { get; set; } = string.Empty;
    public string? Unit { get; set; }
    public bool EnableLogging { get; set; }
    public int LogIntervalMs { get; set; }
    public bool EnableOnChange { get; set; }
    public bool IsPublicWritable { get; set; }
}

public class PlcVariableCreateDto
{
    public int PlcConnectionId { get; set; }
    public string SymbolPath { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string DataType { get; set; } = string.Empty;
    public string? Unit { get; set; }
    public bool EnableLogging { get; set; }
    public int LogIntervalMs { get; set; }
    public bool EnableOnChange { get; set; }
    public bool IsPublicWritable { get; set; }
}

/// <summary>
/// Has no SymbolPath, DataType or PlcConnectionId, so an update through this type cannot move a
/// variable to another symbol or connection.
/// </summary>
public class PlcVariableUpdateDto
{
    public string? DisplayName { get; set; }
    public string? Unit { get; set; }
    public bool? EnableLogging { get; set; }
    public int? LogIntervalMs { get; set; }
    public bool? EnableOnChange { get; set; }
    public bool? IsPublicWritable { get; set; }
}

/// <summary>
/// Bound from the request body, so Value arrives as a JsonElement.
/// </summary>
public class WriteVariableRequest
{
    /// <summary>
    /// The null-forgiving initializer silences the nullable warning; the request body is expected
    /// to set Value.
    /// </summary>
    public object Value { get; set; } = null!;
}
