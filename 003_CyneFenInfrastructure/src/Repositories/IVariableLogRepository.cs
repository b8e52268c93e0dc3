/*
 * Declares asynchronous storage for variable value logs: single or batch inserts, reads by time
 * window or most recent entries, a count, and deletion before a cutoff.
 */
using Microsoft.EntityFrameworkCore;
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Repositories;

public interface IVariableLogRepository
{
    Task AddLogAsync(VariableLog log);
    Task AddLogsAsync(IEnumerable<VariableLog> logs);
    Task<IEnumerable<VariableLog>> GetLogsAsync(int variableId, DateTime start, DateTime end, int limit = 1000);
    Task<IEnumerable<VariableLog>> GetRecentLogsAsync(int variableId, int count = 100);
    Task DeleteOldLogsAsync(DateTime before);
    Task<long> GetLogCountAsync(int? variableId = null);
}
