/*
 * These tests store alarm rules, log definitions and variables through the test database, then
 * resolve the service under test and start it, connect the simulated PLC and write a value before
 * subscribing. Writes after the subscription become change notifications. The code under test
 * reacts to those notifications in the background, so each check either polls with WaitUntilAsync
 * or sleeps for a fixed time. Results are read back in three ways: from service events, from
 * AlarmLogs and VariableLogs rows queried through services.Query, and from the CSV files on disk.
 */
using System.Globalization;
using System.Text.Json;
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Services;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CyneFen.Tests;

/// <summary>
/// Alarms, value logging and CSV logging, driven by writes to the simulated PLC.
/// </summary>
public class MonitoringServiceTests
{
    /// <summary>
    /// Parses the text and returns the root JsonElement, boxed as object, so each write gets a JSON
    /// value rather than a typed number or string.
    /// </summary>
    private static object Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Walks one rule through its whole life: raise at 150, clear at 50, acknowledge after
    /// clearing, and three bursts of concurrent writes above the limit, each of which must raise
    /// exactly one alarm.
    /// </summary>
    [Fact]
    public async Task AlarmRaisesWhenTheConditionHoldsAndClearsWhenItStops()
    {
        using var services = new TestServices();
        // a fractional limit written with a point, where the decimal separator is a comma; the
        // culture flows to the evaluations and goes back when the test ends
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // With the limit 100.5, the values 150 and 101 to 110 are above it and 10 and 50 are below
        // it, so the rule's result depends on the limit's fraction being parsed correctly under
        // de-DE.
        var rule = new AlarmRule { Name = "Counter high", Condition = "MAIN.nCounter > 100.5", Severity = AlarmSeverity.Warning, IsEnabled = true };
        services.Db(context => context.AlarmRules.Add(rule));
        // a rule on a longer path that starts with the written one is not evaluated with its value
        services.Db(context => context.AlarmRules.Add(new AlarmRule { Name = "Limit high", Condition = "MAIN.nCounterLimit > 100", IsEnabled = true }));
        // Both rules are already stored when monitoring starts.
        var alarms = services.Provider.GetRequiredService<IAlarmService>();
        var triggered = new List<ActiveAlarmDto>();
        var cleared = new List<long>();
        // The handlers record every raise and every clear, and the counts of these lists are what
        // the later waits and assertions check.
        alarms.AlarmTriggered += (_, e) => triggered.Add(e.Alarm);
        alarms.AlarmCleared += (_, id) => cleared.Add(id);
        await alarms.StartMonitoringAsync();

        // The value 10 is written before subscribing, so the value reported on subscription is
        // below the limit and raises nothing.
        var variable = new PlcVariable { SymbolPath = "MAIN.nCounter", DataType = "DINT" };
        var connection = await services.ConnectAsync(variable);
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("10"));
        services.Plc.SubscribeVariables(connection.Id, connection.Variables);
        // evaluations run in the background, each on its own: let the first value's finish
        await Task.Delay(300);

        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("150"));
        // 150 is above 100.5, so one alarm is raised, and its TriggerValue is the value's text,
        // "150".
        await TestServices.WaitUntilAsync(() => triggered.Count == 1);
        var alarm = triggered[0];
        Assert.Equal((rule.Id, "Counter high", AlarmSeverity.Warning, AlarmState.Active, "150"),
            (alarm.AlarmRuleId, alarm.AlarmName, alarm.Severity, alarm.State, alarm.TriggerValue));
        // The alarm that was raised is also the only one the service reports as active.
        Assert.Equal(alarm.Id, Assert.Single(await alarms.GetActiveAlarmsAsync()).Id);

        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("50"));
        // 50 is below the limit, and the clear reports the same alarm id that the raise reported.
        await TestServices.WaitUntilAsync(() => cleared.Count == 1);
        Assert.Equal(alarm.Id, cleared[0]);
        // an acknowledge that comes after the clear leaves the alarm cleared
        await alarms.AcknowledgeAlarmAsync(alarm.Id, "operator");
        // Single also shows that the "Limit high" rule wrote no log row, even though 150 is above
        // its limit of 100.
        var log = services.Query(context => context.AlarmLogs.Single());
        Assert.Equal(AlarmState.Cleared, log.State);
        Assert.NotNull(log.ClearedAt);
        // The acknowledge did not raise the alarm again.
        Assert.Single(triggered);

        // values above the limit evaluated at once raise the rule's alarm once, and the next value below clears it
        for (var burst = 2; burst <= 4; burst++)
        {
            // Ten values, 101 to 110, are written concurrently, and all of them are above 100.5.
            await Task.WhenAll(Enumerable.Range(101, 10).Select(value => services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json($"{value}"))));
            await TestServices.WaitUntilAsync(() => triggered.Count >= burst);
            // The pause gives any extra raises time to arrive before the exact count is asserted.
            await Task.Delay(300);
            Assert.Equal(burst, triggered.Count);
            Assert.Single(await alarms.GetActiveAlarmsAsync());
            await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("50"));
            await TestServices.WaitUntilAsync(() => cleared.Count == burst);
            Assert.Empty(await alarms.GetActiveAlarmsAsync());
        }
        // Every raise came from the first rule and none from the rule on the longer path.
        Assert.All(triggered, a => Assert.Equal(rule.Id, a.AlarmRuleId));
        await services.Plc.DisconnectAllAsync();
    }

    /// <summary>
    /// A rule with DurationMs of 60000 must not raise while the condition has held for only about
    /// half a second.
    /// </summary>
    [Fact]
    public async Task DurationHoldsTheAlarmBack()
    {
        using var services = new TestServices();
        services.Db(context => context.AlarmRules.Add(new AlarmRule
        {
            Name = "Slow", Condition = "MAIN.nCounter > 100", IsEnabled = true, DurationMs = 60000
        }));
        var alarms = services.Provider.GetRequiredService<IAlarmService>();
        var triggered = 0;
        alarms.AlarmTriggered += (_, _) => triggered++;
        await alarms.StartMonitoringAsync();

        var connection = await services.ConnectAsync(new PlcVariable { SymbolPath = "MAIN.nCounter", DataType = "DINT" });
        // The value below the limit is written first, so the subscription starts with the
        // condition false, and the two writes after it make the condition true.
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("10"));
        services.Plc.SubscribeVariables(connection.Id, connection.Variables);
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("150"));
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("160"));

        // 500 ms is far shorter than the 60 s duration, so neither a raise event nor an AlarmLogs
        // row should exist yet.
        await Task.Delay(500);
        Assert.Equal(0, triggered);
        Assert.Empty(services.Query(context => context.AlarmLogs.ToList()));
        await services.Plc.DisconnectAllAsync();
    }

    /// <summary>
    /// Only the variable with EnableLogging set gets VariableLogs rows. MAIN.sStatus leaves
    /// EnableLogging at its default.
    /// </summary>
    [Fact]
    public async Task OnlyVariablesWithLoggingEnabledAreLogged()
    {
        using var services = new TestServices();
        var logged = new PlcVariable { SymbolPath = "MAIN.nCounter", DataType = "DINT", EnableLogging = true };
        var notLogged = new PlcVariable { SymbolPath = "MAIN.sStatus", DataType = "STRING" };
        // The returned instance is discarded, because the log service only has to exist before the
        // values start to change.
        services.Provider.GetRequiredService<ILogService>();
        var connection = await services.ConnectAsync(logged, notLogged);
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("1"));
        services.Plc.SubscribeVariables(connection.Id, connection.Variables);

        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("2"));
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.sStatus", Json("\"RUN\""));
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("3"));

        // Three rows are expected: 1, which is reported on subscription, followed by the writes 2
        // and 3.
        await TestServices.WaitUntilAsync(() => services.Query(context => context.VariableLogs.Count()) == 3);
        // The extra pause lets any row for MAIN.sStatus arrive, so the assertions below would see
        // it.
        await Task.Delay(200);
        var logs = services.Query(context => context.VariableLogs.ToList());
        Assert.All(logs, l => Assert.Equal(logged.Id, l.VariableId));
        // The rows are sorted before comparing, so the order in which they were stored does not
        // matter.
        Assert.Equal(new[] { "1", "2", "3" }, logs.Select(l => l.Value).Order());
        await services.Plc.DisconnectAllAsync();
    }

    /// <summary>
    /// Covers the CSV header, the order of columns, the quoting of fields, the switch to a numbered
    /// file when a file is full, and a restart of the loggers.
    /// </summary>
    [Fact]
    public async Task FileLoggerWritesHeaderAndQuotedRecords()
    {
        using var services = new TestServices();
        // A new folder for each run keeps the files of different runs apart.
        var folder = Path.Combine(Path.GetTempPath(), $"cynefen-csv-{Guid.NewGuid():N}");
        var counter = new PlcVariable { SymbolPath = "MAIN.nCounter", DataType = "DINT", DisplayName = "Counter" };
        var status = new PlcVariable { SymbolPath = "MAIN.sStatus", DataType = "STRING" };
        var connection = await services.ConnectAsync(counter, status);
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.nCounter", Json("5"));
        // The JSON string decodes to the text A,"B", which contains both a comma and quotes.
        await services.Plc.WriteVariableAsync(connection.Id, "MAIN.sStatus", Json("\"A,\\\"B\\\"\""));
        services.Plc.SubscribeVariables(connection.Id, connection.Variables);
        // a full file is continued in a numbered one
        Directory.CreateDirectory(folder);
        // A file is named after its definition's Name plus today's date, for example
        // full_yyyyMMdd.csv. Filling it to exactly 1 MiB makes it reach the 1 MB limit of the
        // "full" definition before logging starts.
        var full = Path.Combine(folder, $"full_{DateTime.Now:yyyyMMdd}.csv");
        File.WriteAllText(full, new string('x', 1024 * 1024));
        services.Db(context => context.LogFileDefinitions.Add(new LogFileDefinition
        {
            Name = "full", FilePath = folder, LogIntervalMs = 100, MaxFileSizeMb = 1,
            Variables = { new LogFileVariable { PlcVariableId = counter.Id } }
        }));
        services.Db(context => context.LogFileDefinitions.Add(new LogFileDefinition
        {
            Name = "line1",
            FilePath = folder,
            LogIntervalMs = 100,
            Variables =
            {
                new LogFileVariable { PlcVariableId = status.Id, ColumnOrder = 2, ColumnName = "Status, text" },
                new LogFileVariable { PlcVariableId = counter.Id, ColumnOrder = 1 }
            }
        }));

        var fileLogging = services.Provider.GetRequiredService<IFileLoggingService>();
        await fileLogging.StartAsync();
        var file = Path.Combine(folder, $"line1_{DateTime.Now:yyyyMMdd}.csv");
        // The condition requires the header plus at least two records.
        await TestServices.WaitUntilAsync(() => File.Exists(file) && ReadLines(file).Length >= 3);
        await fileLogging.StopAsync();
        // started again, the loggers write again
        var written = ReadLines(file).Length;
        await fileLogging.StartAsync();
        await TestServices.WaitUntilAsync(() => ReadLines(file).Length > written);
        await fileLogging.StopAsync();
        // The full file is left exactly as it was, and its header and records go to the file with
        // the _1 suffix.
        Assert.Equal(1024 * 1024, new FileInfo(full).Length);
        // With no ColumnName set, the counter's column takes the variable's DisplayName,
        // "Counter".
        Assert.Equal("Timestamp,Counter", ReadLines(Path.Combine(folder, $"full_{DateTime.Now:yyyyMMdd}_1.csv"))[0]);

        var lines = ReadLines(file);
        Assert.Equal("Timestamp,Counter,\"Status, text\"", lines[0]);
        // Each record is a timestamp with milliseconds, then 5, then the status quoted with its
        // inner quotes doubled: "A,""B""".
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3},5,""A,""""B""""""$", lines[1]);
        Directory.Delete(folder, true);
        await services.Plc.DisconnectAllAsync();
    }

    /// <summary>
    /// Opens the file with FileShare.ReadWrite, so the test can read it while a logger still has it
    /// open for writing. Splitting on Environment.NewLine with RemoveEmptyEntries drops the empty
    /// entry after the final line break.
    /// </summary>
    private static string[] ReadLines(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }
}
