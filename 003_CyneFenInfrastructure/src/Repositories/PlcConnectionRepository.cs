/*
 * Adds queries that return PLC connections with their variables loaded, on top of the generic
 * Repository's CRUD; startup connects each enabled PLC from this list.
 */
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Infrastructure.Repositories;

/// <summary>
/// PLC 연결 Repository 구현
/// </summary>
public class PlcConnectionRepository : Repository<PlcConnection>, IPlcConnectionRepository
{
    public PlcConnectionRepository(ApplicationDbContext context) : base(context)
    {
    }

    public async Task<IEnumerable<PlcConnection>> GetAllWithVariablesAsync()
    {
        // Include fills Variables in the same query, so no later load is needed.
        return await _dbSet.Include(c => c.Variables).ToListAsync();
    }

    public async Task<PlcConnection?> GetWithVariablesAsync(int id)
    {
        return await _dbSet.Include(c => c.Variables).FirstOrDefaultAsync(c => c.Id == id);
    }
}
