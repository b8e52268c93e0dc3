/*
 * Stores sampled PLC variable values, singly or in batches, and reads them per variable, newest
 * first, within a time window or as the latest few; it also purges and counts rows.
 */
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Infrastructure.Repositories;

/// <summary>
/// 변수 로그 Repository 구현
/// </summary>
public class VariableLogRepository : Repository<VariableLog>, IVariableLogRepository
{
    public VariableLogRepository(ApplicationDbContext context) : base(context)
    {
    }

    public Task AddLogAsync(VariableLog log)
    {
        return AddAsync(log);
    }

    public async Task AddLogsAsync(IEnumerable<VariableLog> logs)
    {
        // AddRange with a single SaveChanges writes the whole batch in one save rather than one
        // save per row.
        _dbSet.AddRange(logs);
        await _context.SaveChangesAsync();
    }

    public async Task<IEnumerable<VariableLog>> GetLogsAsync(int variableId, DateTime start, DateTime end, int limit = 1000)
    {
        // Both bounds are inclusive; without an explicit limit, at most 1000 rows come back.
        return await _dbSet
            .Where(l => l.VariableId == variableId && l.Timestamp >= start && l.Timestamp <= end)
            .OrderByDescending(l => l.Timestamp)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<IEnumerable<VariableLog>> GetRecentLogsAsync(int variableId, int count = 100)
    {
        return await _dbSet
            .Where(l => l.VariableId == variableId)
            .OrderByDescending(l => l.Timestamp)
            .Take(count)
            .ToListAsync();
    }

    public async Task DeleteOldLogsAsync(DateTime before)
    {
        await _dbSet.Where(l => l.Timestamp < before).ExecuteDeleteAsync();
    }

    public async Task<long> GetLogCountAsync(int? variableId = null)
    {
        var query = _dbSet.AsQueryable();
        if (variableId.HasValue)
        {
            query = query.Where(l => l.VariableId == variableId.Value);
        }
        // LongCount keeps a very large table from overflowing an int; a null variableId counts the
        // rows of every variable.
        return await query.LongCountAsync();
    }
}
