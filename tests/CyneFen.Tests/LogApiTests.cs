/*
 * Three tests, each on a fresh WebFactory signed in as admin. The first checks variable logging to
 * the database, the system log with its filters, and the admin-only cleanup that empties both. The
 * second creates, edits, reorders and deletes a CSV log file definition and its variable columns.
 * The third lets a running CSV logger write a file, reads it back through the content, download
 * and status endpoints, and checks that adding and reordering columns reaches the logger while it
 * runs.
 */
using System.Net;
using System.Net.Http.Json;

namespace CyneFen.Tests;

/// <summary>
/// Variable and system logs, and the CSV log files with their definitions.
/// </summary>
public class LogApiTests
{
    [Fact]
    public async Task VariableLogsSystemLogsAndCleanup()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        // Logging is switched on for the variable so that its writes are recorded.
        var (plcId, variableId) = await admin.AddSimulatedPlcAsync(enableLogging: true);
        await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null);
        await admin.PostAsJsonAsync($"/api/variables/{variableId}/value", new { value = 77 });

        // Logged values are stored as text, so the entry is matched against "77" as a string.
        await TestServices.WaitUntilAsync(() => admin.GetAsync($"/api/logs/variables/{variableId}/recent?count=5").Result
            .JsonAsync().Result.EnumerateArray().Any(l => l.GetProperty("value").GetString() == "77"));
        Assert.NotEqual(0, (await (await admin.GetAsync($"/api/logs/variables/{variableId}")).JsonAsync()).GetArrayLength());
        var count = (await (await admin.GetAsync($"/api/logs/variables/count?variableId={variableId}")).JsonAsync()).GetProperty("count").GetInt64();
        // The write of 77 is not the only entry counted for the variable.
        Assert.True(count >= 2);
        // the automatic cleanup at start logged itself
        var system = await (await admin.GetAsync("/api/logs/system?level=Info&category=Maintenance")).JsonAsync();
        // The Maintenance entry left by the start-up cleanup contains the text 30일.
        Assert.Contains("30일", system[0].GetProperty("message").GetString());
        Assert.Equal(0, (await (await admin.GetAsync("/api/logs/system?level=Error")).JsonAsync()).GetArrayLength());
        Assert.NotEqual(0, (await (await admin.GetAsync("/api/logs/system/recent?count=1")).JsonAsync()).GetArrayLength());

        var operatorClient = await factory.SignInAsync("operator");
        // Cleanup is admin-only: the operator gets 403 Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.DeleteAsync("/api/logs/cleanup?daysToKeep=0")).StatusCode);
        // With daysToKeep=0, every entry is old enough to be removed.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/api/logs/cleanup?daysToKeep=0")).StatusCode);
        Assert.Equal(0, (await (await admin.GetAsync($"/api/logs/variables/count?variableId={variableId}")).JsonAsync()).GetProperty("count").GetInt64());
        // The cleanup empties the system log as well as the variable logs.
        Assert.Equal(0, (await (await admin.GetAsync("/api/logs/system/recent")).JsonAsync()).GetArrayLength());
    }

    [Fact]
    public async Task LogFileDefinitionsAndTheirVariables()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        var (plcId, counter) = await admin.AddSimulatedPlcAsync();
        var status = (await (await admin.PostAsJsonAsync("/api/variables",
            new { plcConnectionId = plcId, symbolPath = "MAIN.sStatus", dataType = "STRING" })).JsonAsync()).GetProperty("id").GetInt32();

        var created = await admin.PostAsJsonAsync("/api/logfiles", new { name = "line1", isEnabled = false });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var definition = await created.JsonAsync();
        var id = definition.GetProperty("id").GetInt32();
        // A definition created with only a name gets these defaults: folder "logs", pattern
        // "{Name}_{Date}.csv", a comma delimiter and 1000 ms.
        Assert.Equal(("logs", "{Name}_{Date}.csv", ",", 1000), (definition.GetProperty("filePath").GetString(),
            definition.GetProperty("fileNamePattern").GetString(), definition.GetProperty("delimiter").GetString(), definition.GetProperty("logIntervalMs").GetInt32()));
        // A second definition with the same name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/logfiles", new { name = "line1" })).StatusCode);

        // The update sends only delimiter and description, which the GET below shows were applied.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/logfiles/{id}", new { delimiter = ";", description = "press" })).StatusCode);
        var first = (await (await admin.PostAsJsonAsync($"/api/logfiles/{id}/variables", new { plcVariableId = counter, columnOrder = 0 })).JsonAsync()).GetProperty("id").GetInt32();
        var second = (await (await admin.PostAsJsonAsync($"/api/logfiles/{id}/variables", new { plcVariableId = status, columnOrder = 1, columnName = "State" })).JsonAsync()).GetProperty("id").GetInt32();
        // The same variable twice in one definition is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/logfiles/{id}/variables", new { plcVariableId = status })).StatusCode);
        // An unknown variable id is also refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/logfiles/{id}/variables", new { plcVariableId = 999 })).StatusCode);

        // Reorder takes the column ids in their new order, so State moves in front of the column
        // created first.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/logfiles/{id}/variables/reorder", new[] { second, first })).StatusCode);
        var variables = await (await admin.GetAsync($"/api/logfiles/{id}/variables")).JsonAsync();
        // The first column was added without a columnName, so it reads null.
        Assert.Equal(new[] { "State", null }, variables.EnumerateArray().Select(v => v.GetProperty("columnName").GetString()));
        var loaded = await (await admin.GetAsync($"/api/logfiles/{id}")).JsonAsync();
        Assert.Equal((";", "press", 2), (loaded.GetProperty("delimiter").GetString(), loaded.GetProperty("description").GetString(), loaded.GetProperty("variables").GetArrayLength()));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/logfiles/{id}/variables/{first}")).StatusCode);
        // Deleting a column that is already gone gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/logfiles/{id}/variables/{first}")).StatusCode);
        // The definition list includes each definition's columns, and one column is left here.
        Assert.Equal(1, (await (await admin.GetAsync("/api/logfiles")).JsonAsync())[0].GetProperty("variables").GetArrayLength());
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/logfiles/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/logfiles/{id}")).StatusCode);
    }

    [Fact]
    public async Task CsvLoggingFilesContentDownloadAndStatus()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        var (plcId, counter) = await admin.AddSimulatedPlcAsync();
        await admin.PostAsync($"/api/plcconnections/{plcId}/connect", null);
        var folder = Path.Combine(factory.Root, "csv");
        // The files go to a folder under the factory root, with a record every 100 ms.
        var id = (await (await admin.PostAsJsonAsync("/api/logfiles", new { name = "press", filePath = folder, logIntervalMs = 100 })).JsonAsync()).GetProperty("id").GetInt32();
        var countColumn = (await (await admin.PostAsJsonAsync($"/api/logfiles/{id}/variables", new { plcVariableId = counter, columnName = "Count" })).JsonAsync()).GetProperty("id").GetInt32();

        // The name follows the default pattern: the definition name, an underscore, then today's
        // local date as yyyyMMdd.
        var fileName = $"press_{DateTime.Now:yyyyMMdd}.csv";
        // With at least 3 lines at page size 2 there are at least two pages, which the assertions
        // below rely on.
        await TestServices.WaitUntilAsync(() => admin.GetAsync($"/api/logfiles/{id}/files/content?fileName={fileName}&pageSize=2").Result
            .JsonAsync().Result is var c && c.TryGetProperty("totalLines", out var n) && n.GetInt32() >= 3);

        var files = await (await admin.GetAsync($"/api/logfiles/{id}/files")).JsonAsync();
        Assert.Equal(fileName, Assert.Single(files.EnumerateArray()).GetProperty("fileName").GetString());
        var content = await (await admin.GetAsync($"/api/logfiles/{id}/files/content?fileName={fileName}&pageSize=2")).JsonAsync();
        // The header line starts with Timestamp, followed by each column's name.
        Assert.Equal("Timestamp,Count", content.GetProperty("headers").GetString());
        Assert.Equal(2, content.GetProperty("lines").GetArrayLength());
        // With page size 2, only two lines come back per page, and the rest of the file is spread
        // over further pages.
        Assert.True(content.GetProperty("totalPages").GetInt32() >= 2);

        var download = await admin.GetAsync($"/api/logfiles/{id}/files/download?fileName={fileName}");
        Assert.Equal("text/csv", download.Content.Headers.ContentType?.MediaType);
        // The download may start with a byte order mark, so U+FEFF is trimmed before the header is
        // compared.
        Assert.StartsWith("Timestamp,Count", (await download.Content.ReadAsStringAsync()).TrimStart('\uFEFF'));
        // A file name that climbs out of the folder with "../" is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/logfiles/{id}/files/download?fileName=../cynefen.db")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/logfiles/{id}/files/content?fileName=none.csv")).StatusCode);

        var statuses = await (await admin.GetAsync("/api/logfiles/status")).JsonAsync();
        // The status object is keyed by the definition id as a string.
        var logger = statuses.GetProperty(id.ToString());
        Assert.True(logger.GetProperty("isActive").GetBoolean());
        Assert.True(logger.GetProperty("recordsWritten").GetInt32() >= 2);

        // a reorder reaches the running logger: the records that follow have the columns in the new order
        var status = (await (await admin.PostAsJsonAsync("/api/variables", new { plcConnectionId = plcId, symbolPath = "MAIN.sStatus", dataType = "STRING" })).JsonAsync()).GetProperty("id").GetInt32();
        await admin.PostAsJsonAsync($"/api/variables/{status}/value", new { value = "RUN" });
        await admin.PostAsJsonAsync($"/api/variables/{counter}/value", new { value = 5 });
        // The new column is added at order 1, after Count, so the records then end with the
        // counter, then the status.
        var statusColumn = (await (await admin.PostAsJsonAsync($"/api/logfiles/{id}/variables", new { plcVariableId = status, columnOrder = 1 })).JsonAsync()).GetProperty("id").GetInt32();
        // Takes the last non-empty line of the file and strips a trailing carriage return, so CRLF
        // line ends compare the same.
        string LastRecord() => admin.GetStringAsync($"/api/logfiles/{id}/files/download?fileName={fileName}").Result.TrimEnd().Split('\n')[^1].TrimEnd('\r');
        await TestServices.WaitUntilAsync(() => LastRecord().EndsWith(",5,RUN"));
        // Column ids are sent in their new order: status first, then the counter.
        await admin.PutAsJsonAsync($"/api/logfiles/{id}/variables/reorder", new[] { statusColumn, countColumn });
        // Waiting for the swapped ending shows that the running logger picked up the new order.
        await TestServices.WaitUntilAsync(() => LastRecord().EndsWith(",RUN,5"));
    }
}
