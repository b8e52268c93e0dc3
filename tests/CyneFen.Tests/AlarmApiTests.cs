/*
 * Tests the alarm HTTP API against a fresh WebFactory with an admin and an operator client. The
 * first test creates, updates, lists, reads and deletes a rule, and checks that an operator may
 * not create one. The second connects a simulated PLC and writes MAIN.nCounter so that the rule
 * "MAIN.nCounter > 100" raises alarms. It then drives one alarm through acknowledge and clear by
 * hand, lets a second clear by itself once the value falls, and reads back the cleared log.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyneFen.Tests;

public class AlarmApiTests
{
    [Fact]
    public async Task AlarmRulesCreateListGetUpdateDelete()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");

        // The rule is created enabled, with severity 2. The Created response carries the new id,
        // which all later calls use.
        var created = await admin.PostAsJsonAsync("/api/alarms/rules", new { name = "Hot", condition = "MAIN.fTemperature > 80", severity = 2, isEnabled = true });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.JsonAsync()).GetProperty("id").GetInt32();

        // The PUT sends only durationMs and isEnabled. The GET after it still shows name "Hot" and
        // severity 2, so the fields left out of an update keep their values.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/alarms/rules/{id}", new { durationMs = 2000, isEnabled = false })).StatusCode);
        var rule = await (await admin.GetAsync($"/api/alarms/rules/{id}")).JsonAsync();
        Assert.Equal(("Hot", 2, false, 2000), (rule.GetProperty("name").GetString(), rule.GetProperty("severity").GetInt32(),
            rule.GetProperty("isEnabled").GetBoolean(), rule.GetProperty("durationMs").GetInt32()));
        // The list holds only the rule just created.
        Assert.Equal(1, (await (await admin.GetAsync("/api/alarms/rules")).JsonAsync()).GetArrayLength());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/alarms/rules/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/alarms/rules/{id}")).StatusCode);
        var operatorClient = await factory.SignInAsync("operator");
        // An operator posting a rule gets 403 Forbidden, so rule creation is for the admin only.
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsJsonAsync("/api/alarms/rules", new { name = "x", condition = "A > 1" })).StatusCode);
    }

    [Fact]
    public async Task WriteRaisesAlarmThatIsAcknowledgedClearedAndAutoCleared()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        var operatorClient = await factory.SignInAsync("operator");
        // The helper gives the new connection id and the id of the variable written below, which
        // the rule reads as MAIN.nCounter. The connection is opened before any write so the value
        // reaches the PLC.
        var (plcId, variableId) = await admin.AddSimulatedPlcAsync();
        await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null);
        await admin.PostAsJsonAsync("/api/alarms/rules", new { name = "Counter high", condition = "MAIN.nCounter > 100", severity = 1, isEnabled = true });

        // each write is evaluated in the background: the one before a raise is given time to finish
        async Task<JsonElement> RaiseAsync(int value)
        {
            await admin.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value = 0 });
            await Task.Delay(300);
            await admin.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value });
            JsonElement active = default;
            // The predicate blocks on .Result and stores the last response in active, so the array
            // that met the condition is the one returned.
            await TestServices.WaitUntilAsync(() =>
                (active = admin.GetAsync("/api/alarms/logs/active").Result.JsonAsync().Result).GetArrayLength() == 1);
            return active[0];
        }

        // raised, acknowledged by the operator, then cleared by hand
        var alarm = await RaiseAsync(150);
        var id = alarm.GetProperty("id").GetInt64();
        // A freshly raised alarm has state 1, and triggerValue is the value that raised it, as
        // text: "150".
        Assert.Equal(("Counter high", 1, "150"), (alarm.GetProperty("alarmName").GetString(), alarm.GetProperty("state").GetInt32(), alarm.GetProperty("triggerValue").GetString()));
        var counts = await (await admin.GetAsync("/api/alarms/logs/count")).JsonAsync();
        // Before acknowledgement the alarm counts both as active and as unacknowledged.
        Assert.Equal((1, 1), (counts.GetProperty("activeCount").GetInt32(), counts.GetProperty("unacknowledgedCount").GetInt32()));

        Assert.Equal(HttpStatusCode.OK, (await operatorClient.PostAsync($"/api/alarms/logs/{id}/acknowledge", null)).StatusCode);
        // An alarm can be acknowledged only once; a second attempt gives 400 BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await operatorClient.PostAsync($"/api/alarms/logs/{id}/acknowledge", null)).StatusCode);
        // Once acknowledged, the alarm no longer counts in activeCount, although it has not been
        // cleared yet.
        Assert.Equal(0, (await (await admin.GetAsync("/api/alarms/logs/count")).JsonAsync()).GetProperty("activeCount").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await operatorClient.PostAsync($"/api/alarms/logs/{id}/clear", null)).StatusCode);
        // Clearing works once; clearing again gives 400, and an unknown id gives 404 NotFound.
        Assert.Equal(HttpStatusCode.BadRequest, (await operatorClient.PostAsync($"/api/alarms/logs/{id}/clear", null)).StatusCode);
        // With no alarm of id 999, the clear call is answered 404.
        Assert.Equal(HttpStatusCode.NotFound, (await operatorClient.PostAsync("/api/alarms/logs/999/clear", null)).StatusCode);

        // raised again, and cleared by itself when the value falls back
        var second = (await RaiseAsync(120)).GetProperty("id").GetInt64();
        // Writing 5 makes "MAIN.nCounter > 100" false, so the second alarm clears without any
        // call.
        await admin.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value = 5 });
        await TestServices.WaitUntilAsync(() => admin.GetAsync("/api/alarms/logs/active").Result.JsonAsync().Result.GetArrayLength() == 0);

        var logs = await (await admin.GetAsync("/api/alarms/logs?state=Cleared")).JsonAsync();
        // Both alarms are in the Cleared log, the newer one first.
        Assert.Equal(new[] { second, id }, logs.EnumerateArray().Select(l => l.GetProperty("id").GetInt64()));
        // The acknowledging user's name is kept on the first alarm's log entry.
        Assert.Equal("operator", logs[1].GetProperty("acknowledgedBy").GetString());
        // After the auto-clear, no log entry is left in the Active state.
        Assert.Equal(0, (await (await admin.GetAsync("/api/alarms/logs?state=Active")).JsonAsync()).GetArrayLength());
    }
}
