/*
 * Declares alarm rule storage; apart from GetEnabledRulesAsync, its members match the generic
 * Repository's, which AlarmRuleRepository inherits to fulfil them.
 */
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Repositories;

public interface IAlarmRuleRepository
{
    Task<IEnumerable<AlarmRule>> GetEnabledRulesAsync();
    Task<IEnumerable<AlarmRule>> GetAllAsync();
    Task<AlarmRule?> GetByIdAsync(int id);
    Task AddAsync(AlarmRule rule);
    Task UpdateAsync(AlarmRule rule);
    Task DeleteAsync(AlarmRule rule);
}
