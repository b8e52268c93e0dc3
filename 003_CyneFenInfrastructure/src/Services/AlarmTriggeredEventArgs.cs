/*
 * Event data that hands one ActiveAlarmDto to alarm-triggered handlers through its settable Alarm
 * property, initialized with the null-forgiving operator.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Services;

public class AlarmTriggeredEventArgs : EventArgs
{
    public ActiveAlarmDto Alarm { get; set; } = null!;
}
