/*
 * Entity Framework Core context for the program's database, with one DbSet for each of the twelve
 * shared entity types. The provider and connection come in through the options, so whoever creates
 * the context decides where the data lives.
 */
using CyneFen.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CyneFen.Infrastructure.Data;

/// <summary>
/// The program's database (SQLite). Relations follow the navigation and foreign key names of the
/// entities.
/// </summary>
public class ApplicationDbContext : DbContext
{
    /// <summary>
    /// Options are passed to the base class, so this context sets no provider of its own.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression-bodied property that calls Set&lt;T&gt;() on every access, not a
    /// stored field.
    /// </summary>
    public DbSet<PlcConnection> PlcConnections => Set<PlcConnection>();
    public DbSet<PlcVariable> PlcVariables => Set<PlcVariable>();
    public DbSet<AlarmRule> AlarmRules => Set<AlarmRule>();
    public DbSet<AlarmLog> AlarmLogs => Set<AlarmLog>();
    public DbSet<VariableLog> VariableLogs => Set<VariableLog>();
    public DbSet<SystemLog> SystemLogs => Set<SystemLog>();
    public DbSet<LogFileDefinition> LogFileDefinitions => Set<LogFileDefinition>();
    public DbSet<LogFileVariable> LogFileVariables => Set<LogFileVariable>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Layout> Layouts => Set<Layout>();
    public DbSet<UserScreenAccess> UserScreenAccesses => Set<UserScreenAccess>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
}
