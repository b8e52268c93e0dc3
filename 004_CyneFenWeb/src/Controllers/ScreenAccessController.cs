/*
 * Exposes REST endpoints that grant, list, change and revoke each user's view and edit rights on
 * layouts, stored as UserScreenAccess rows. Every action needs an authenticated caller, and all
 * but two also need the Admin role. Those two read the caller's id and role from claims, treat the
 * Admin role as full access, and otherwise look only at rows where CanView is true. Each request
 * works through the injected ApplicationDbContext, and each write action commits with a single
 * SaveChangesAsync. Reads project rows into DTOs, using empty strings where a related user or
 * layout is absent.
 */
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CyneFen.Web.Controllers;

/// <summary>
/// The class-level Authorize requires an authenticated user for every action, and the per-action
/// Roles = "Admin" adds a role check on top of that.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ScreenAccessController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<ScreenAccessController> _logger;

    public ScreenAccessController(ApplicationDbContext context, ILogger<ScreenAccessController> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Get all screen access entries (Admin only)
    /// </summary>
    [HttpGet]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<IEnumerable<ScreenAccessDto>>> GetAll()
    {
        // The Select projection fills UserName and LayoutName with an empty string when the
        // related row is absent, so the DTO never carries a null name.
        var accesses = await _context.UserScreenAccesses
            .Include(a => a.User)
            .Include(a => a.Layout)
            .Select(a => new ScreenAccessDto
            {
                Id = a.Id,
                UserId = a.UserId,
                UserName = a.User != null ? a.User.Username : "",
                LayoutId = a.LayoutId,
                LayoutName = a.Layout != null ? a.Layout.Name : "",
                CanView = a.CanView,
                CanEdit = a.CanEdit
            })
            .ToListAsync();

        return Ok(accesses);
    }

    /// <summary>
    /// Get screen access entries for a specific layout
    /// </summary>
    [HttpGet("layout/{layoutId}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<IEnumerable<ScreenAccessDto>>> GetByLayout(int layoutId)
    {
        // An unknown layoutId returns 200 with an empty list, not 404.
        var accesses = await _context.UserScreenAccesses
            .Include(a => a.User)
            .Include(a => a.Layout)
            .Where(a => a.LayoutId == layoutId)
            .Select(a => new ScreenAccessDto
            {
                Id = a.Id,
                UserId = a.UserId,
                UserName = a.User != null ? a.User.Username : "",
                LayoutId = a.LayoutId,
                LayoutName = a.Layout != null ? a.Layout.Name : "",
                CanView = a.CanView,
                CanEdit = a.CanEdit
            })
            .ToListAsync();

        return Ok(accesses);
    }

    /// <summary>
    /// Get layouts accessible to current user
    /// </summary>
    [HttpGet("my-layouts")]
    public async Task<ActionResult<IEnumerable<UserLayoutAccessDto>>> GetMyLayouts()
    {
        // When the NameIdentifier claim is missing, the id becomes 0, and the non-admin query
        // below uses that value as is.
        var userId = int.Parse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "0");
        // Only the first role claim is read, and the Admin test below compares that single value
        // exactly, including case.
        var userRole = User.FindFirst(ClaimTypes.Role)?.Value;

        // Admins can access all layouts
        if (userRole == "Admin")
        {
            // Admins get every layout with both flags forced to true, whether or not any access
            // rows exist for them.
            var allLayouts = await _context.Layouts
                .Select(l => new UserLayoutAccessDto
                {
                    LayoutId = l.Id,
                    LayoutName = l.Name,
                    CanView = true,
                    CanEdit = true,
                    IsDefault = l.IsDefault
                })
                .ToListAsync();

            return Ok(allLayouts);
        }

        // Rows with CanView false are dropped even when CanEdit is true, so a row with CanView
        // false and CanEdit true never appears here.
        var layouts = await _context.UserScreenAccesses
            .Include(a => a.Layout)
            .Where(a => a.UserId == userId && a.CanView)
            .Select(a => new UserLayoutAccessDto
            {
                LayoutId = a.LayoutId,
                LayoutName = a.Layout != null ? a.Layout.Name : "",
                CanView = a.CanView,
                CanEdit = a.CanEdit,
                IsDefault = a.Layout != null && a.Layout.IsDefault
            })
            .ToListAsync();

        return Ok(layouts);
    }

    /// <summary>
    /// Check if current user has access to a layout
    /// </summary>
    [HttpGet("check/{layoutId}")]
    public async Task<ActionResult<bool>> CheckAccess(int layoutId)
    {
        // Claims are read the same way as in GetMyLayouts, with a missing id becoming 0.
        var userId = int.Parse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "0");
        var userRole = User.FindFirst(ClaimTypes.Role)?.Value;

        // Admins always have access
        if (userRole == "Admin")
        {
            // Admins return before any query runs, so the result is true even for a layoutId that
            // does not exist.
            return Ok(true);
        }

        // Only CanView decides the result; CanEdit plays no part.
        var hasAccess = await _context.UserScreenAccesses
            .AnyAsync(a => a.UserId == userId && a.LayoutId == layoutId && a.CanView);

        return Ok(hasAccess);
    }

    /// <summary>
    /// Create screen access entry (Admin only)
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ScreenAccessDto>> Create([FromBody] ScreenAccessCreateDto dto)
    {
        // Check for existing
        var existing = await _context.UserScreenAccesses
            .FirstOrDefaultAsync(a => a.UserId == dto.UserId && a.LayoutId == dto.LayoutId);

        // The duplicate check runs before the user and layout lookups, so an existing pair yields
        // 409 without validating either id.
        if (existing != null)
        {
            return Conflict("Access entry already exists for this user and layout");
        }

        // Both lookups run before either result is checked, and the user is checked first, so when
        // both are missing the response says "User not found".
        var user = await _context.Users.FindAsync(dto.UserId);
        var layout = await _context.Layouts.FindAsync(dto.LayoutId);

        if (user == null)
        {
            return BadRequest("User not found");
        }

        if (layout == null)
        {
            return BadRequest("Layout not found");
        }

        var access = new UserScreenAccess
        {
            UserId = dto.UserId,
            LayoutId = dto.LayoutId,
            CanView = dto.CanView,
            CanEdit = dto.CanEdit
        };

        // The new Id is assigned during SaveChangesAsync and is then read back into the response
        // below.
        _context.UserScreenAccesses.Add(access);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Created screen access for user {UserId} on layout {LayoutId}", dto.UserId, dto.LayoutId);

        // The Location header points at the layout listing route for this layoutId, while the body
        // carries the new entry.
        return CreatedAtAction(nameof(GetByLayout), new { layoutId = dto.LayoutId }, new ScreenAccessDto
        {
            Id = access.Id,
            UserId = access.UserId,
            UserName = user.Username,
            LayoutId = access.LayoutId,
            LayoutName = layout.Name,
            CanView = access.CanView,
            CanEdit = access.CanEdit
        });
    }

    /// <summary>
    /// Bulk assign layout to multiple users (Admin only)
    /// </summary>
    [HttpPost("bulk")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> BulkAssign([FromBody] ScreenAccessBulkDto dto)
    {
        // Only the layout is validated; the listed user ids are not looked up in Users.
        var layout = await _context.Layouts.FindAsync(dto.LayoutId);
        if (layout == null)
        {
            return BadRequest("Layout not found");
        }

        // Each user id is upserted: an existing row gets both flags overwritten, unlike Update,
        // and any other id gets a new row.
        foreach (var userId in dto.UserIds)
        {
            // Each lookup queries the database, so rows added earlier in this loop are not seen
            // yet. A user id listed twice with no existing row therefore adds two rows.
            var existing = await _context.UserScreenAccesses
                .FirstOrDefaultAsync(a => a.UserId == userId && a.LayoutId == dto.LayoutId);

            if (existing != null)
            {
                existing.CanView = dto.CanView;
                existing.CanEdit = dto.CanEdit;
            }
            else
            {
                _context.UserScreenAccesses.Add(new UserScreenAccess
                {
                    UserId = userId,
                    LayoutId = dto.LayoutId,
                    CanView = dto.CanView,
                    CanEdit = dto.CanEdit
                });
            }
        }

        // One SaveChangesAsync commits all the updates and inserts from the loop together.
        await _context.SaveChangesAsync();
        // Count is the number of ids submitted, which includes rows that were updated rather than
        // created.
        _logger.LogInformation("Bulk assigned layout {LayoutId} to {Count} users", dto.LayoutId, dto.UserIds.Count);

        return NoContent();
    }

    /// <summary>
    /// Update screen access (Admin only)
    /// </summary>
    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ScreenAccessDto>> Update(int id, [FromBody] ScreenAccessUpdateDto dto)
    {
        // User and Layout are included so the response below can carry their names.
        var access = await _context.UserScreenAccesses
            .Include(a => a.User)
            .Include(a => a.Layout)
            .FirstOrDefaultAsync(a => a.Id == id);

        if (access == null)
        {
            return NotFound();
        }

        // A null flag leaves the stored value unchanged. For example, {CanView: false} with
        // CanEdit null turns off viewing and keeps editing as it was.
        if (dto.CanView.HasValue)
        {
            access.CanView = dto.CanView.Value;
        }

        if (dto.CanEdit.HasValue)
        {
            access.CanEdit = dto.CanEdit.Value;
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated screen access {AccessId}", id);

        return Ok(new ScreenAccessDto
        {
            Id = access.Id,
            UserId = access.UserId,
            UserName = access.User?.Username ?? "",
            LayoutId = access.LayoutId,
            LayoutName = access.Layout?.Name ?? "",
            CanView = access.CanView,
            CanEdit = access.CanEdit
        });
    }

    /// <summary>
    /// Delete screen access entry (Admin only)
    /// </summary>
    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Delete(int id)
    {
        // FindAsync looks the entry up by primary key, without loading the related user or layout.
        var access = await _context.UserScreenAccesses.FindAsync(id);
        if (access == null)
        {
            return NotFound();
        }

        _context.UserScreenAccesses.Remove(access);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Deleted screen access {AccessId}", id);

        return NoContent();
    }

    /// <summary>
    /// Revoke all access for a user (Admin only)
    /// </summary>
    [HttpDelete("user/{userId}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteByUser(int userId)
    {
        // Every row for the user is removed in one save. A user with no rows, or an unknown user,
        // still gets 204.
        var accesses = await _context.UserScreenAccesses
            .Where(a => a.UserId == userId)
            .ToListAsync();

        _context.UserScreenAccesses.RemoveRange(accesses);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Deleted all screen accesses for user {UserId}", userId);

        return NoContent();
    }
}
