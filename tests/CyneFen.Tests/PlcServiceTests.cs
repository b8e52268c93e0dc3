/*
 * These tests call the PLC service directly through TestServices.Plc, against the simulated PLC.
 * They cover connecting, writing JSON values, typed reads, change events after subscribing, the
 * value cache, disconnecting, error messages that name what was missing, and symbol browsing.
 */
using System.Text.Json;
using CyneFen.Core.Interfaces;
using CyneFen.Shared.Models;

namespace CyneFen.Tests;

public class PlcServiceTests
{
    /// <summary>
    /// Returns the parsed root JsonElement as object, the same form of value that reaches the
    /// service from the API.
    /// </summary>
    private static object Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task ConnectReadWriteNotifyDisconnect()
    {
        using var services = new TestServices();
        var plc = services.Plc;
        // The helper is called without variables, so the connection starts with none subscribed.
        var connection = await services.ConnectAsync();
        Assert.True(plc.IsConnected(connection.Id));

        // JSON values, as the API hands them on, are converted by the symbol's PLC type
        await plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("7"));
        await plc.WriteVariableAsync(connection.Id, "MAIN.fTemperature", Json("21.75"));
        // The DINT symbol reads back as an int and the REAL symbol as a float. 21.75 is exact in
        // float, so the comparison holds exactly.
        Assert.Equal(7, await plc.ReadVariableAsync(connection.Id, "MAIN.nCounter"));
        Assert.Equal(21.75f, await plc.ReadVariableAsync(connection.Id, "MAIN.fTemperature"));

        var changes = new List<VariableValueChangedEventArgs>();
        plc.VariableValueChanged += (_, e) => { lock (changes) changes.Add(e); };
        // The variable's Id of 12 is the VariableId that every change event for this subscription
        // carries.
        plc.SubscribeVariables(connection.Id, new[] { new PlcVariable { Id = 12, SymbolPath = "MAIN.nCounter" } });
        await plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("42"));

        // the current value when subscribed, then the change
        await TestServices.WaitUntilAsync(() => { lock (changes) return changes.Count == 2; });
        // The order shows the subscribe value 7 arrives before the write of 42.
        Assert.Equal(new object?[] { 7, 42 }, changes.Select(c => c.Value));
        Assert.All(changes, c => Assert.Equal((connection.Id, 12), (c.PlcId, c.VariableId)));
        Assert.Equal(42, plc.GetCachedValue(connection.Id, "MAIN.nCounter"));

        await plc.DisconnectAsync(connection.Id);
        Assert.False(plc.IsConnected(connection.Id));
        // After disconnecting, a read throws, and the message names the connection id.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => plc.ReadVariableAsync(connection.Id, "MAIN.nCounter"));
        Assert.Equal($"PLC {connection.Id} is not connected", error.Message);
    }

    [Fact]
    public async Task FailuresSayWhatWasNotFound()
    {
        using var services = new TestServices();
        var plc = services.Plc;

        // A connect that fails returns false instead of throwing, and GetLastError keeps the
        // reason, including the address.
        Assert.False(await plc.ConnectAsync(new PlcConnection { Id = 5, Name = "Nowhere", AmsNetId = "10.9.8.7.1.1", Port = 851 }));
        Assert.False(plc.IsConnected(5));
        Assert.Contains("10.9.8.7.1.1", plc.GetLastError(5));

        // "1.2.3" is a malformed address, so the test fails and its message repeats the address.
        var test = await plc.TestConnectionAsync("1.2.3", 851);
        Assert.False(test.Success);
        Assert.Contains("1.2.3", test.ErrorMessage);
        Assert.True((await plc.TestConnectionAsync(TestServices.AmsNetId, 851)).Success);

        var connection = await services.ConnectAsync();
        var unknown = await Assert.ThrowsAnyAsync<Exception>(() => plc.ReadVariableAsync(connection.Id, "MAIN.nMissing"));
        Assert.Contains("MAIN.nMissing", unknown.Message);
        // The text "many" cannot be written to the DINT symbol.
        await Assert.ThrowsAnyAsync<Exception>(() => plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("\"many\"")));
        // a failed read in a batch is reported as null beside the values read
        var values = await plc.ReadVariablesAsync(connection.Id, new[] { "MAIN.nMissing", "MAIN.sStatus" });
        Assert.Null(values["MAIN.nMissing"]);
        Assert.IsType<string>(values["MAIN.sStatus"]);
        await plc.DisconnectAllAsync();
    }

    [Fact]
    public async Task BrowseListsTheSymbolsBelowAPath()
    {
        using var services = new TestServices();
        var connection = await services.ConnectAsync();

        var all = await services.Plc.BrowseSymbolsAsync(connection.Id);
        var counter = Assert.Single(all, s => s.Path == "MAIN.nCounter");
        Assert.Equal(("nCounter", "DINT"), (counter.Name, counter.DataType));
        // Asking for "MAIN" returns the same count as the unfiltered browse, so every symbol here
        // is below MAIN, and "GVL" returns nothing.
        Assert.Equal(all.Count, (await services.Plc.BrowseSymbolsAsync(connection.Id, "MAIN")).Count);
        Assert.Empty(await services.Plc.BrowseSymbolsAsync(connection.Id, "GVL"));
        await services.Plc.DisconnectAllAsync();
    }
}
