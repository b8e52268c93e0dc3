using System.Net.Http.Json;
using CyneFen.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

namespace CyneFen.Tests;

/// <summary>
/// The web program as Main starts it, on its own SQLite file and content root (where releases
/// are kept).
/// </summary>
public sealed class WebFactory : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("cynefen-web-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={Path.Combine(Root, "cynefen.db")}");
        builder.UseContentRoot(Root);
    }

    /// <summary>
    /// A client signed in as the seeded user of that name (the password is the name).
    /// </summary>
    public async Task<HttpClient> SignInAsync(string username)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username, password = username });
        response.EnsureSuccessStatusCode();
        return client;
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}

internal static class HttpExtensions
{
    public static async Task<System.Text.Json.JsonElement> JsonAsync(this HttpResponseMessage response)
    {
        return await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
    }

    /// <summary>
    /// Stores a connection to the simulated PLC and one variable on it; returns their ids.
    /// </summary>
    public static async Task<(int PlcId, int VariableId)> AddSimulatedPlcAsync(this HttpClient admin,
        string symbolPath = "MAIN.nCounter", string dataType = "DINT", bool isPublicWritable = false, bool enableLogging = false)
    {
        var plc = await (await admin.PostAsJsonAsync("/api/plcconnections",
            new { name = "Sim", amsNetId = TestServices.AmsNetId, isEnabled = true })).JsonAsync();
        var plcId = plc.GetProperty("id").GetInt32();
        var variable = await (await admin.PostAsJsonAsync("/api/variables",
            new { plcConnectionId = plcId, symbolPath, dataType, displayName = "Counter", isPublicWritable, enableLogging })).JsonAsync();
        return (plcId, variable.GetProperty("id").GetInt32());
    }
}
