using CyneFen.Shared.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Infrastructure.Data;

/// <summary>
/// 데이터베이스 생성 및 초기 데이터
/// </summary>
public static class DbInitializer
{
    /// <summary>
    /// Creates the schema when missing and seeds an empty database once: the users admin and
    /// operator (password = user name), the Default layout and the default log path.
    /// </summary>
    public static async Task InitializeAsync(ApplicationDbContext context)
    {
        await context.Database.EnsureCreatedAsync();

        if (await context.Users.AnyAsync())
        {
            return;
        }

        var hasher = new PasswordHasher<User>();
        foreach (var (username, role) in new[] { ("admin", "Admin"), ("operator", "Operator") })
        {
            var user = new User { Username = username, Role = role };
            user.PasswordHash = hasher.HashPassword(user, username);
            context.Users.Add(user);
        }

        context.Layouts.Add(new Layout { Name = "Default", IsDefault = true });
        context.AppSettings.Add(new AppSetting
        {
            Key = "DefaultLogPath",
            Value = "logs",
            Description = "로그 파일의 기본 저장 경로",
            UpdatedAt = DateTime.UtcNow
        });

        await context.SaveChangesAsync();
    }
}
