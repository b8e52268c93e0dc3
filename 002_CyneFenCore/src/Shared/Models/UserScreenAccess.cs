namespace CyneFen.Shared.Models;

/// <summary>
/// Stored right of one user on one layout; the two navigations are null unless loaded.
/// </summary>
public class UserScreenAccess
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public int LayoutId { get; set; }
    public Layout? Layout { get; set; }
    public bool CanView { get; set; }
    public bool CanEdit { get; set; }
}
