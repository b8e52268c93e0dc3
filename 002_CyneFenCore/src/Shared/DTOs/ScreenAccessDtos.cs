/*
 * Per-user screen rights: each record grants one user View and/or Edit on one layout. The bulk
 * form applies the same two flags to several users for one layout, and UserLayoutAccessDto gives
 * the same rights from one user's side, including whether the layout is the default.
 */
namespace CyneFen.Shared.DTOs;

public class ScreenAccessDto
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public int LayoutId { get; set; }
    public string LayoutName { get; set; } = string.Empty;
    public bool CanView { get; set; }
    public bool CanEdit { get; set; }
}

public class UserLayoutAccessDto
{
    public int LayoutId { get; set; }
    public string LayoutName { get; set; } = string.Empty;
    public bool CanView { get; set; }
    public bool CanEdit { get; set; }
    public bool IsDefault { get; set; }
}

public class ScreenAccessCreateDto
{
    public int UserId { get; set; }
    public int LayoutId { get; set; }
    public bool CanView { get; set; }
    public bool CanEdit { get; set; }
}

/// <summary>
/// The same CanView and CanEdit values are applied to every user listed in UserIds for the one
/// LayoutId.
/// </summary>
public class ScreenAccessBulkDto
{
    public int LayoutId { get; set; }
    public List<int> UserIds { get; set; } = new();
    public bool CanView { get; set; }
    public bool CanEdit { get; set; }
}

public class ScreenAccessUpdateDto
{
    /// <summary>
    /// Null leaves that right unchanged in the request.
    /// </summary>
    public bool? CanView { get; set; }
    public bool? CanEdit { get; set; }
}
