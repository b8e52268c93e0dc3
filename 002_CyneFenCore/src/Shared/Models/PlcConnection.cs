namespace CyneFen.Shared.Models;

/// <summary>
/// Stored PLC connection, addressed by AMS Net ID and port (default 851), that owns the variables
/// read through it.
/// </summary>
public class PlcConnection
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AmsNetId { get; set; } = string.Empty;
    public int Port { get; set; } = 851;
    public string? IpAddress { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// Starts empty, so a new connection has a non-null variable list.
    /// </summary>
    public ICollection<PlcVariable> Variables { get; set; } = new List<PlcVariable>();
}
