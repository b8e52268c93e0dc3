/*
 * Stored key–value setting; Key is the primary key, so each key has at most one row.
 */
using System.ComponentModel.DataAnnotations;

namespace CyneFen.Shared.Models;

public class AppSetting
{
    [Key]
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Values are stored as text, whatever they represent.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime UpdatedAt { get; set; }
}
