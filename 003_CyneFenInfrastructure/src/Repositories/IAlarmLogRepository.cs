/*
 * Declares storage for alarm log entries: history within a time window, optionally narrowed by
 * rule and state and capped in rows; the active alarms and their counts; and acknowledging or
 * clearing one entry by its long id.
 */
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Repositories;

public interface IAlarmLogRepository
{
    Task<IEnumerable<AlarmLog>> GetLogsAsync(DateTime start, DateTime end, int? alarmRuleId = null, AlarmState? state = null, int limit = 100);
    Task<IEnumerable<AlarmLog>> GetActiveAlarmsAsync();
    Task<int> GetActiveCountAsync();
    Task<int> GetUnacknowledgedCountAsync();
    Task AcknowledgeAsync(long id, string acknowledgedBy);
    Task ClearAsync(long id);
    Task<AlarmLog?> GetByIdAsync(long id);
    Task AddAsync(AlarmLog log);
}
