/*
 * Declares async pushes of PLC variable values, connection states with optional error text, new
 * alarms and cleared alarm-log ids.
 */
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;

namespace CyneFen.Web.Hubs;

public interface IPlcHubService
{
    Task SendVariableValueAsync(int plcId, VariableValueDto value);
    Task SendPlcStateAsync(int plcId, PlcConnectionState state, string? errorMessage = null);
    Task SendAlarmAsync(ActiveAlarmDto alarm);
    Task SendAlarmClearedAsync(long alarmLogId);
}
