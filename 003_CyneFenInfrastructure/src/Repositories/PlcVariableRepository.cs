/*
 * Adds variable lookups by symbol path and by owning PLC connection to the generic Repository's
 * CRUD.
 */
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Infrastructure.Repositories;

/// <summary>
/// PLC 변수 Repository 구현
/// </summary>
public class PlcVariableRepository : Repository<PlcVariable>, IPlcVariableRepository
{
    public PlcVariableRepository(ApplicationDbContext context) : base(context)
    {
    }

    public async Task<PlcVariable?> GetBySymbolPathAsync(string symbolPath)
    {
        // Null when no variable has this path; if several match, the one returned is not fixed,
        // because the query sets no order.
        return await _dbSet.FirstOrDefaultAsync(v => v.SymbolPath == symbolPath);
    }

    public async Task<IEnumerable<PlcVariable>> GetByPlcIdAsync(int plcId)
    {
        return await _dbSet.Where(v => v.PlcConnectionId == plcId).ToListAsync();
    }
}
