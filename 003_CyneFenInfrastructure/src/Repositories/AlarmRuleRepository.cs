/*
 * Stores alarm rules through the generic Repository base and adds one query for the rules that are
 * switched on.
 */
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Infrastructure.Repositories;

/// <summary>
/// 알람 규칙 Repository 구현
/// </summary>
public class AlarmRuleRepository : Repository<AlarmRule>, IAlarmRuleRepository
{
    public AlarmRuleRepository(ApplicationDbContext context) : base(context)
    {
    }

    public async Task<IEnumerable<AlarmRule>> GetEnabledRulesAsync()
    {
        // The filter runs in the database, and the list is complete before it is returned.
        return await _dbSet.Where(r => r.IsEnabled).ToListAsync();
    }
}
