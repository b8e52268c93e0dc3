/*
 * Pushes PLC values, connection states and alarms to every connected client of the signed-in hub,
 * and bare values to every client of the public hub; Program wires the PLC and alarm events to
 * these methods.
 */
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using Microsoft.AspNetCore.SignalR;

namespace CyneFen.Web.Hubs;

/// <summary>
/// Sends to every client of PlcHub: VariableValue(plcId, value), PlcState(plcId, state,
/// errorMessage), Alarm(alarm) and AlarmCleared(alarmLogId).
/// </summary>
public class PlcHubService : IPlcHubService
{
    private readonly IHubContext<PlcHub> _hubContext;

    public PlcHubService(IHubContext<PlcHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public Task SendVariableValueAsync(int plcId, VariableValueDto value)
    {
        // Both hubs use the method name VariableValue, but with different arguments; this one
        // sends plcId and a DTO.
        return _hubContext.Clients.All.SendAsync("VariableValue", plcId, value);
    }

    public Task SendPlcStateAsync(int plcId, PlcConnectionState state, string? errorMessage = null)
    {
        // When errorMessage is omitted it is sent as null, so clients always receive three
        // arguments.
        return _hubContext.Clients.All.SendAsync("PlcState", plcId, state, errorMessage);
    }

    public Task SendAlarmAsync(ActiveAlarmDto alarm)
    {
        return _hubContext.Clients.All.SendAsync("Alarm", alarm);
    }

    public Task SendAlarmClearedAsync(long alarmLogId)
    {
        return _hubContext.Clients.All.SendAsync("AlarmCleared", alarmLogId);
    }
}

/// <summary>
/// Sends VariableValue(variableId, value, timestamp) to every client of PublicPlcHub.
/// </summary>
public class PublicPlcHubService : IPublicPlcHubService
{
    private readonly IHubContext<PublicPlcHub> _hubContext;

    public PublicPlcHubService(IHubContext<PublicPlcHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public Task SendVariableValueAsync(int variableId, object? value, string timestamp)
    {
        // The timestamp arrives already formatted; Program passes the round-trip "O" form.
        return _hubContext.Clients.All.SendAsync("VariableValue", variableId, value, timestamp);
    }
}
