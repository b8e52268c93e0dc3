/*
 * Stored screen layout, identified by Id, with a flag marking the default one.
 */
namespace CyneFen.Shared.Models;

public class Layout
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}
