/*
 * Writes and queries system log rows, stamping each with the current UTC time, and purges rows
 * older than a cutoff directly in the database.
 */
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Infrastructure.Repositories;

/// <summary>
/// 시스템 로그 Repository 구현
/// </summary>
public class SystemLogRepository : Repository<SystemLog>, ISystemLogRepository
{
    public SystemLogRepository(ApplicationDbContext context) : base(context)
    {
    }

    public async Task AddLogAsync(string level, string category, string message, string? details)
    {
        // AddAsync saves at once, so each log line costs one database round trip.
        await AddAsync(new SystemLog
        {
            Timestamp = DateTime.UtcNow,
            Level = level,
            Category = category,
            Message = message,
            Details = details
        });
    }

    public async Task<IEnumerable<SystemLog>> GetLogsAsync(DateTime start, DateTime end, string? level, string? category, int limit)
    {
        // Both bounds are inclusive. Rows hold UTC times, and DateTime comparison ignores Kind, so
        // a window given in local time would be shifted.
        var query = _dbSet.Where(l => l.Timestamp >= start && l.Timestamp <= end);

        if (level != null)
        {
            query = query.Where(l => l.Level == level);
        }

        if (category != null)
        {
            query = query.Where(l => l.Category == category);
        }

        // Ordering before Take makes the limit keep the newest rows; a limit of 0 gives an empty
        // list.
        return await query.OrderByDescending(l => l.Timestamp).Take(limit).ToListAsync();
    }

    public async Task<IEnumerable<SystemLog>> GetRecentLogsAsync(int count)
    {
        return await _dbSet.OrderByDescending(l => l.Timestamp).Take(count).ToListAsync();
    }

    public async Task DeleteOldLogsAsync(DateTime before)
    {
        // ExecuteDeleteAsync runs one DELETE in the database without loading rows or needing
        // SaveChanges.
        await _dbSet.Where(l => l.Timestamp < before).ExecuteDeleteAsync();
    }
}
