using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Models;
using CyneFen.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneFen.Tests;

/// <summary>
/// The infrastructure services on their own SQLite file, wired by the web program's
/// ConfigureServices but not started, and the simulated PLC's one target. The simulated PLC's
/// values are shared by the whole test run, so the tests run one after another and set the
/// values they rely on.
/// </summary>
internal sealed class TestServices : IDisposable
{
    public const string AmsNetId = "127.0.0.1.1.1";

    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"cynefen-test-{Guid.NewGuid():N}.db");

    public ServiceProvider Provider { get; }
    public IPlcService Plc => Provider.GetRequiredService<IPlcService>();

    public TestServices()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration["ConnectionStrings:DefaultConnection"] = $"Data Source={_databasePath}";
        Program.ConfigureServices(builder);
        Provider = builder.Services.BuildServiceProvider();

        using var scope = Provider.CreateScope();
        DbInitializer.InitializeAsync(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>()).GetAwaiter().GetResult();
    }

    public void Db(Action<ApplicationDbContext> action)
    {
        using var scope = Provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        action(context);
        context.SaveChanges();
    }

    public T Query<T>(Func<ApplicationDbContext, T> query)
    {
        using var scope = Provider.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>
    /// Stores a connection to the simulated PLC with the given variables and connects to it,
    /// without subscribing.
    /// </summary>
    public async Task<PlcConnection> ConnectAsync(params PlcVariable[] variables)
    {
        var connection = new PlcConnection { Name = "Sim", AmsNetId = AmsNetId, Port = 851, IsEnabled = true };
        foreach (var variable in variables)
        {
            connection.Variables.Add(variable);
        }
        Db(context => context.PlcConnections.Add(connection));
        Assert.True(await Plc.ConnectAsync(connection));
        return connection;
    }

    public void Dispose()
    {
        Provider.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(_databasePath);
    }

    /// <summary>
    /// Polls until the condition holds, for work that the services do in the background.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the condition");
            await Task.Delay(20);
        }
    }
}
