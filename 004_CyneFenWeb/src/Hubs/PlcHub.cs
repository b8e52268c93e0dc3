using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace CyneFen.Web.Hubs;

/// <summary>
/// Live values, PLC states and alarms for signed-in users, at /hubs/plc.
/// </summary>
[Authorize]
public class PlcHub : Hub
{
}

/// <summary>
/// Live variable values for anyone, at /hubs/public.
/// </summary>
public class PublicPlcHub : Hub
{
}
