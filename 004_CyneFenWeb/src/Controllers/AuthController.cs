/*
 * Signs users in with a cookie after checking their password hash against the Users table, and
 * signs them out again; LoginRequest is the body of a login call.
 */
using System.Security.Claims;
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Web.Controllers;

/// <summary>
/// 로그인 / 로그아웃 (cookie). The claims carry the user id, name and role.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly ApplicationDbContext _context;

    public AuthController(ApplicationDbContext context)
    {
        _context = context;
    }

    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Username == request.Username);
        // A missing user and a wrong password get the same reply. Only Failed is rejected, so
        // SuccessRehashNeeded still signs in, and the stored hash is not updated.
        if (user == null || new PasswordHasher<User>().VerifyHashedPassword(user, user.PasswordHash, request.Password)
            == PasswordVerificationResult.Failed)
        {
            return Unauthorized(new { message = "사용자 이름 또는 비밀번호가 올바르지 않습니다." });
        }

        // Giving the identity an authentication type makes IsAuthenticated true; role checks read
        // the Role claim.
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, user.Role)
        }, CookieAuthenticationDefaults.AuthenticationScheme);

        // SignInAsync sets the authentication cookie on this response.
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
        return Ok(new { username = user.Username, role = user.Role });
    }

    [HttpPost("logout")]
    public async Task<IActionResult> Logout()
    {
        // Logout has no [Authorize], so it answers Ok even when there is no session.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return Ok(new { message = "로그아웃되었습니다." });
    }
}

public class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
