/*
 * Declares logging of variable values and system events, plus cleanup of logs older than a given
 * number of days that returns an int.
 */
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Services;

public interface ILogService
{
    Task LogVariableValueAsync(int variableId, string value);
    Task LogSystemEventAsync(string level, string category, string message, string? details = null);
    Task<int> CleanupOldLogsAsync(int daysToKeep);
}
