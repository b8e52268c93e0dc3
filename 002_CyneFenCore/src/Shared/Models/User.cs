namespace CyneFen.Shared.Models;

/// <summary>
/// A sign-in account; Role is "Admin" or "Operator".
/// </summary>
public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
}
