/*
 * Reads and updates alarm history records through the EF Core set and context inherited from the
 * base repository. Queries filter by a time window, rule and state, and load each log's rule with
 * it. Acknowledge and clear look a log up by key, change its state and timestamps, and save
 * straight away.
 */
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Infrastructure.Repositories;

/// <summary>
/// 알람 이력 Repository 구현
/// </summary>
public class AlarmLogRepository : Repository<AlarmLog>, IAlarmLogRepository
{
    public AlarmLogRepository(ApplicationDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Both time bounds are inclusive, and each optional filter is added only when given, so
    /// passing null leaves that column unfiltered.
    /// </summary>
    public async Task<IEnumerable<AlarmLog>> GetLogsAsync(
        DateTime start,
        DateTime end,
        int? alarmRuleId = null,
        AlarmState? state = null,
        int limit = 100)
    {
        var query = _dbSet.AsQueryable();

        query = query.Where(l => l.TriggeredAt >= start && l.TriggeredAt <= end);

        if (alarmRuleId.HasValue)
        {
            query = query.Where(l => l.AlarmRuleId == alarmRuleId.Value);
        }

        if (state.HasValue)
        {
            query = query.Where(l => l.State == state.Value);
        }

        // Sorting newest first before Take makes limit keep the most recent matches; with limit
        // 100 and 250 matching logs, the latest 100 come back.
        return await query
            .Include(l => l.AlarmRule)
            .OrderByDescending(l => l.TriggeredAt)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Acknowledged alarms are listed with active ones, so the result holds every log not yet
    /// cleared.
    /// </summary>
    public async Task<IEnumerable<AlarmLog>> GetActiveAlarmsAsync()
    {
        return await _dbSet
            .Where(l => l.State == AlarmState.Active || l.State == AlarmState.Acknowledged)
            .Include(l => l.AlarmRule)
            .OrderByDescending(l => l.TriggeredAt)
            .ToListAsync();
    }

    public async Task<int> GetActiveCountAsync()
    {
        return await _dbSet.CountAsync(l => l.State == AlarmState.Active);
    }

    public async Task<int> GetUnacknowledgedCountAsync()
    {
        // Counts logs still in the Active state that carry no acknowledgement time.
        return await _dbSet.CountAsync(l => l.State == AlarmState.Active && l.AcknowledgedAt == null);
    }

    public async Task AcknowledgeAsync(long id, string acknowledgedBy)
    {
        var log = await _dbSet.FindAsync(id);

        // An alarm already cleared stays cleared, so it does not come back into the active list.
        if (log != null && log.State != AlarmState.Cleared)
        {
            log.State = AlarmState.Acknowledged;
            log.AcknowledgedAt = DateTime.UtcNow;
            log.AcknowledgedBy = acknowledgedBy;

            await _context.SaveChangesAsync();
        }
    }

    public async Task ClearAsync(long id)
    {
        // There is no state check, so an Active or Acknowledged log becomes Cleared, and an id
        // with no row is ignored without error.
        var log = await _dbSet.FindAsync(id);

        if (log != null)
        {
            log.State = AlarmState.Cleared;
            log.ClearedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();
        }
    }

    public async Task<AlarmLog?> GetByIdAsync(long id)
    {
        return await _dbSet.FindAsync(id);
    }
}
