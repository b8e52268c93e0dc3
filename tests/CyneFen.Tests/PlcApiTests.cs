/*
 * Each test starts its own WebFactory and signs in a user to get an HttpClient, or uses an
 * anonymous client for the public routes. It then drives the routes for PLC connections,
 * variables, values and public access, and reads the responses with JsonAsync.
 * AddSimulatedPlcAsync stores a connection to the simulated PLC with one variable and returns both
 * ids. Most routes that touch values only work after that connection's connect call. Two tests
 * also take IPlcService from factory.Services, so they can watch its cache and its change event
 * while the HTTP calls run.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;

namespace CyneFen.Tests;

/// <summary>
/// PLC connections, variables and their values over HTTP, against the simulated PLC.
/// </summary>
public class PlcApiTests
{
    /// <summary>
    /// Covers the full cycle for a stored connection: create, read, list, update, delete, and
    /// delete a second time.
    /// </summary>
    [Fact]
    public async Task PlcConnectionsCreateListGetUpdateDelete()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");

        var created = await admin.PostAsJsonAsync("/api/plcconnections", new { name = "Line 1", amsNetId = "192.168.0.10.1.1", isEnabled = true });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var body = await created.JsonAsync();
        var id = body.GetProperty("id").GetInt32();
        // The request sets no port, and the created connection reports 851.
        Assert.Equal(851, body.GetProperty("port").GetInt32());

        // The update body has no amsNetId, and the read-back below shows the stored address
        // unchanged.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/plcconnections/{id}", new { name = "Line 2", port = 852 })).StatusCode);
        var connection = await (await admin.GetAsync($"/api/plcconnections/{id}")).JsonAsync();
        // State 0 is what an unconnected connection reports.
        Assert.Equal(("Line 2", "192.168.0.10.1.1", 852, 0), (connection.GetProperty("name").GetString(),
            connection.GetProperty("amsNetId").GetString(), connection.GetProperty("port").GetInt32(), connection.GetProperty("state").GetInt32()));
        Assert.Equal(1, (await (await admin.GetAsync("/api/plcconnections")).JsonAsync()).GetArrayLength());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/plcconnections/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/plcconnections/{id}")).StatusCode);
        // A second delete of the same id finds nothing and returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/plcconnections/{id}")).StatusCode);
    }

    /// <summary>
    /// Covers connect, status, disconnect and connect again on a stored connection with one
    /// variable, then a connect that fails.
    /// </summary>
    [Fact]
    public async Task ConnectStatusDisconnectWithVariablesSubscribed()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        var (plcId, variableId) = await admin.AddSimulatedPlcAsync();
        var plcService = factory.Services.GetRequiredService<CyneFen.Core.Interfaces.IPlcService>();

        var connect = await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null);
        Assert.Equal(HttpStatusCode.OK, connect.StatusCode);
        var status = await (await admin.GetAsync($"/api/plcconnections/{plcId}/status")).JsonAsync();
        // State 2 is what a connected connection reports.
        Assert.Equal(2, status.GetProperty("state").GetInt32());
        // the subscription caches the variable's value
        await TestServices.WaitUntilAsync(() => plcService.GetCachedValue(plcId, "MAIN.nCounter") is int);

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/plcconnections/{plcId}/disconnect", null)).StatusCode);
        Assert.Equal(0, (await (await admin.GetAsync($"/api/plcconnections/{plcId}/status")).JsonAsync()).GetProperty("state").GetInt32());
        // Disconnecting a connection that is not connected, or reading a variable through it,
        // returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/plcconnections/{plcId}/disconnect", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/variables/{variableId}/value")).StatusCode);

        // connected again, the variable is watched again: a written value reaches the program
        var values = new List<object?>();
        // The event is raised off the test thread, so both the handler and the poll lock the list.
        plcService.VariableValueChanged += (_, e) => { lock (values) values.Add(e.Value); };
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null)).StatusCode);
        // 999 can only reach the event if reconnecting restored the subscription.
        await admin.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value = 999 });
        await TestServices.WaitUntilAsync(() => { lock (values) return values.Contains(999); });

        // a connection to a target that does not answer fails with the reason
        var nowhere = (await (await admin.PostAsJsonAsync("/api/plcconnections", new { name = "Nowhere", amsNetId = "10.9.8.7.1.1" })).JsonAsync()).GetProperty("id").GetInt32();
        var failed = await admin.PostAsync($"/api/plcconnections/{nowhere}/connect", null);
        Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
        Assert.Contains("10.9.8.7.1.1", (await failed.JsonAsync()).GetProperty("error").GetString());
    }

    /// <summary>
    /// These routes need no stored connection: the test connection, the device scan, symbol
    /// browsing, and a single test read.
    /// </summary>
    [Fact]
    public async Task ConnectionTestScanBrowseAndTestRead()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");

        var test = await admin.PostAsJsonAsync("/api/plcconnections/test", new { amsNetId = TestServices.AmsNetId, port = 851 });
        // Test results report the state text under plcInfo.adsStateText, and "Run" is expected for
        // the simulated address.
        Assert.Equal("Run", (await test.JsonAsync()).GetProperty("plcInfo").GetProperty("adsStateText").GetString());
        var unknown = await admin.PostAsJsonAsync("/api/plcconnections/test", new { amsNetId = "10.9.8.7.1.1", port = 851 });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // A failed test returns 400 and names the address under "message", while the failed
        // connect above uses "error".
        Assert.Contains("10.9.8.7.1.1", (await unknown.JsonAsync()).GetProperty("message").GetString());

        var devices = await (await admin.GetAsync("/api/plcconnections/scan")).JsonAsync();
        // Single requires that exactly one scanned device is local. That device is the simulated
        // PLC, and it is reachable.
        var local = devices.EnumerateArray().Single(d => d.GetProperty("isLocal").GetBoolean());
        Assert.Equal(TestServices.AmsNetId, local.GetProperty("amsNetId").GetString());
        Assert.True(local.GetProperty("isReachable").GetBoolean());

        var (plcId, _) = await admin.AddSimulatedPlcAsync();
        // Browsing symbols is refused with 400 until the connection is connected.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/plcconnections/{plcId}/symbols")).StatusCode);
        await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null);
        var symbols = await (await admin.GetAsync($"/api/plcconnections/{plcId}/symbols?parentPath=MAIN")).JsonAsync();
        Assert.Contains(symbols.EnumerateArray(), s => s.GetProperty("path").GetString() == "MAIN.fTemperature"
            && s.GetProperty("dataType").GetString() == "REAL");

        var read = await (await admin.PostAsJsonAsync($"/api/plcconnections/{plcId}/test-variable", new { symbolPath = "MAIN.sStatus" })).JsonAsync();
        // valueType reports the type of the value read, which is "String" for the STRING symbol.
        Assert.Equal("String", read.GetProperty("valueType").GetString());
        var missing = await admin.PostAsJsonAsync($"/api/plcconnections/{plcId}/test-variable", new { symbolPath = "MAIN.nMissing" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        // Reading a symbol the PLC does not have returns 400, and the message names the path.
        Assert.Contains("MAIN.nMissing", (await missing.JsonAsync()).GetProperty("message").GetString());
    }

    /// <summary>
    /// Covers the full cycle for a stored variable: update, read, filtered list and delete.
    /// </summary>
    [Fact]
    public async Task VariablesCreateListGetUpdateDelete()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        var (plcId, variableId) = await admin.AddSimulatedPlcAsync();

        // The update sets only the display fields and the public write flag, and the read-back
        // shows symbolPath keeps its stored value.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/variables/{variableId}",
            new { displayName = "Count", unit = "pcs", isPublicWritable = true })).StatusCode);
        var variable = await (await admin.GetAsync($"/api/variables/{variableId}")).JsonAsync();
        Assert.Equal(("Count", "pcs", true, "MAIN.nCounter"), (variable.GetProperty("displayName").GetString(), variable.GetProperty("unit").GetString(),
            variable.GetProperty("isPublicWritable").GetBoolean(), variable.GetProperty("symbolPath").GetString()));
        Assert.Equal(1, (await (await admin.GetAsync($"/api/variables?plcId={plcId}")).JsonAsync()).GetArrayLength());
        // The list is filtered by plcId, so an id with no variables returns an empty array.
        Assert.Equal(0, (await (await admin.GetAsync($"/api/variables?plcId={plcId + 1}")).JsonAsync()).GetArrayLength());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/variables/{variableId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/variables/{variableId}")).StatusCode);
    }

    /// <summary>
    /// An operator, not only admin, can write and read a value.
    /// </summary>
    [Fact]
    public async Task ReadAndWriteAVariablesValue()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        var (plcId, variableId) = await admin.AddSimulatedPlcAsync("MAIN.fTemperature", "REAL");
        await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null);
        var operatorClient = await factory.SignInAsync("operator");

        Assert.Equal(HttpStatusCode.OK, (await operatorClient.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value = 36.6 })).StatusCode);
        var value = await (await operatorClient.GetAsync($"/api/variables/{variableId}/value")).JsonAsync();
        // The JSON number 36.6 is stored as a REAL and read back as the single 36.6f, so the
        // comparison is done in float precision.
        Assert.Equal(36.6f, value.GetProperty("value").GetSingle());
        Assert.True(value.GetProperty("isValid").GetBoolean());

        var bad = await operatorClient.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value = "warm" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // Text cannot be converted to a REAL, and the error message names the PLC type.
        Assert.Contains("REAL", (await bad.JsonAsync()).GetProperty("message").GetString());
    }

    /// <summary>
    /// An anonymous client can read values and logs and can write only to variables marked
    /// public-writable.
    /// </summary>
    [Fact]
    public async Task PublicReadWriteAndLogs()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        // This variable is both public-writable and logged, and the public log routes below read
        // its log.
        var (plcId, writable) = await admin.AddSimulatedPlcAsync("MAIN.sStatus", "STRING", isPublicWritable: true, enableLogging: true);
        var readOnly = (await (await admin.PostAsJsonAsync("/api/variables",
            new { plcConnectionId = plcId, symbolPath = "MAIN.bMotorOn", dataType = "BOOL" })).JsonAsync()).GetProperty("id").GetInt32();
        await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null);
        var anyone = factory.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await anyone.PostAsJsonAsync($"/api/public/variables/{writable}/write", new { value = "PUBLIC" })).StatusCode);
        Assert.Equal("PUBLIC", (await (await anyone.GetAsync($"/api/public/variables/{writable}/value")).JsonAsync()).GetProperty("value").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await anyone.PostAsJsonAsync($"/api/public/variables/{readOnly}/write", new { value = true })).StatusCode);
        // An id that does not exist returns 404 on the public route.
        Assert.Equal(HttpStatusCode.NotFound, (await anyone.GetAsync("/api/public/variables/999/value")).StatusCode);

        // The poll waits until the recent log for the variable shows the publicly written value.
        // .Result blocks inside the predicate, which gives it a boolean to return.
        await TestServices.WaitUntilAsync(() => anyone.GetAsync($"/api/public/logs/variables/{writable}/recent").Result
            .JsonAsync().Result.EnumerateArray().Any(l => l.GetProperty("value").GetString() == "PUBLIC"));
        Assert.NotEqual(0, (await (await anyone.GetAsync($"/api/public/logs/variables/{writable}")).JsonAsync()).GetArrayLength());
        // Both system log routes must return entries, one unfiltered and one filtered to the
        // Maintenance category.
        Assert.NotEqual(0, (await (await anyone.GetAsync("/api/public/logs/system/recent")).JsonAsync()).GetArrayLength());
        Assert.NotEqual(0, (await (await anyone.GetAsync("/api/public/logs/system?category=Maintenance")).JsonAsync()).GetArrayLength());
    }
}
