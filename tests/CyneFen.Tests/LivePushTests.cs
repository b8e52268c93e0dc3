/*
 * Runs the app on real Kestrel so SignalR clients can connect over HTTP. A signed-in connection to
 * /hubs/plc receives "VariableValue" with the PLC id and "Alarm" pushes, while an anonymous one to
 * /hubs/public receives the variable id, value and timestamp. An anonymous connection to /hubs/plc
 * is refused. A single write of 321 has to reach both hubs and raise one alarm.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CyneFen.Shared.DTOs;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace CyneFen.Tests;

public class LivePushTests
{
    [Fact]
    public async Task HubClientsGetValuesAndAlarmsAfterAWrite()
    {
        await using var factory = new WebFactory();
        // Port 0 lets the server take a free port, and the address actually bound is read from
        // IServerAddressesFeature once it has started.
        factory.UseKestrel(0);
        factory.StartServer();
        var address = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The HTTP client and the signed-in hub share this cookie container, so the hub connects
        // with the admin's sign-in.
        var cookies = new CookieContainer();
        var admin = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(address) };
        (await admin.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "admin" })).EnsureSuccessStatusCode();

        var values = new ConcurrentQueue<(int PlcId, VariableValueDto Value)>();
        var alarms = new ConcurrentQueue<ActiveAlarmDto>();
        var publicValues = new ConcurrentQueue<(int VariableId, JsonElement Value, string Timestamp)>();
        // VariableValue on this hub carries the PLC id and a VariableValueDto; Alarm carries an
        // ActiveAlarmDto.
        await using var signedIn = new HubConnectionBuilder().WithUrl($"{address}/hubs/plc", o => o.Cookies = cookies).Build();
        signedIn.On<int, VariableValueDto>("VariableValue", (plcId, value) => values.Enqueue((plcId, value)));
        signedIn.On<ActiveAlarmDto>("Alarm", alarms.Enqueue);
        await signedIn.StartAsync();
        // The public hub needs no sign-in and sends the value as a raw JsonElement and the
        // timestamp as a string.
        await using var anonymous = new HubConnectionBuilder().WithUrl($"{address}/hubs/public").Build();
        anonymous.On<int, JsonElement, string>("VariableValue", (id, value, timestamp) => publicValues.Enqueue((id, value, timestamp)));
        await anonymous.StartAsync();
        await using var refused = new HubConnectionBuilder().WithUrl($"{address}/hubs/plc").Build();
        // Without the cookies, starting /hubs/plc fails with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => refused.StartAsync());

        var (plcId, variableId) = await admin.AddSimulatedPlcAsync();
        await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null);
        // The value is reset to 0 before the rule exists, so the later write of 321 is the one
        // that makes the condition true.
        await admin.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value = 0 });
        await admin.PostAsJsonAsync("/api/alarms/rules", new { name = "Counter high", condition = "MAIN.nCounter > 100", isEnabled = true });
        await admin.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value = 321 });

        // The DTO value arrives as a JsonElement, so it is checked as a JSON number equal to 321.
        // The wait lasts until both hubs have that value and an alarm has arrived.
        await TestServices.WaitUntilAsync(() => values.Any(v => v.Value.Value is JsonElement { ValueKind: JsonValueKind.Number } n && n.GetInt32() == 321)
            && publicValues.Any(v => v.Value.ValueKind == JsonValueKind.Number && v.Value.GetInt32() == 321) && !alarms.IsEmpty);
        var pushed = values.Last();
        Assert.Equal((plcId, variableId, "MAIN.nCounter"), (pushed.PlcId, pushed.Value.VariableId, pushed.Value.SymbolPath));
        // Exactly one alarm was pushed, and its trigger value is the written number as text.
        Assert.Equal(("Counter high", "321"), (alarms.Single().AlarmName, alarms.Single().TriggerValue));
        var publicValue = publicValues.Last();
        Assert.Equal(variableId, publicValue.VariableId);
        // The public timestamp is a string that parses as a date.
        Assert.True(DateTime.TryParse(publicValue.Timestamp, out _));
    }
}
