/*
 * Declares PLC connection storage; the two WithVariables methods load each connection's Variables
 * along with it, and the generic Repository base supplies the other members.
 */
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Repositories;

public interface IPlcConnectionRepository
{
    Task<IEnumerable<PlcConnection>> GetAllWithVariablesAsync();
    Task<PlcConnection?> GetWithVariablesAsync(int id);
    Task<PlcConnection?> GetByIdAsync(int id);
    Task AddAsync(PlcConnection connection);
    Task UpdateAsync(PlcConnection connection);
    Task DeleteAsync(PlcConnection connection);
}
