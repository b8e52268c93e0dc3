/*
 * Declares PLC variable storage with lookups by symbol path and by owning connection id; the
 * generic Repository base supplies the plain create, read, update and delete members.
 */
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Repositories;

public interface IPlcVariableRepository
{
    Task<PlcVariable?> GetBySymbolPathAsync(string symbolPath);
    Task<IEnumerable<PlcVariable>> GetByPlcIdAsync(int plcId);
    Task<IEnumerable<PlcVariable>> GetAllAsync();
    Task<PlcVariable?> GetByIdAsync(int id);
    Task AddAsync(PlcVariable variable);
    Task UpdateAsync(PlcVariable variable);
    Task DeleteAsync(PlcVariable variable);
}
