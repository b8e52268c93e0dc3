using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Repositories;

public interface ISystemLogRepository
{
    Task AddLogAsync(string level, string category, string message, string? details);
    /// <summary>
    /// Newest first; a null level or category does not filter.
    /// </summary>
    Task<IEnumerable<SystemLog>> GetLogsAsync(DateTime start, DateTime end, string? level, string? category, int limit);
    Task<IEnumerable<SystemLog>> GetRecentLogsAsync(int count);
    Task DeleteOldLogsAsync(DateTime before);
}
