/*
 * Declares an alarm contract: setup, starting and stopping monitoring, listing active alarms,
 * acknowledging or clearing them by alarm log id, and events raised on trigger and clear.
 */
using CyneFen.Shared.DTOs;

namespace CyneFen.Infrastructure.Services;

public interface IAlarmService
{
    Task InitializeAsync();
    Task StartMonitoringAsync();
    Task StopMonitoringAsync();
    Task<IEnumerable<ActiveAlarmDto>> GetActiveAlarmsAsync();
    Task AcknowledgeAlarmAsync(long alarmLogId, string acknowledgedBy);
    Task ClearAlarmAsync(long alarmLogId);
    
    event EventHandler<AlarmTriggeredEventArgs> AlarmTriggered;
    /// <summary>
    /// The long argument has the same type as the alarm log ids taken by AcknowledgeAlarmAsync and
    /// ClearAlarmAsync.
    /// </summary>
    event EventHandler<long> AlarmCleared;
}
