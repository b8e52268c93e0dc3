/*
 * Checks the settings API in two tests, each on a fresh WebFactory. The first covers key/value
 * settings (single, batch and listing) and the separate log-path endpoint. The second covers
 * folder and image browsing under the factory's temporary content root. Both confirm that an
 * operator is refused.
 */
using System.Net;
using System.Net.Http.Json;

namespace CyneFen.Tests;

public class SettingsApiTests
{
    [Fact]
    public async Task SettingsGetPutBatchAndLogPath()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");

        // DefaultLogPath comes seeded with "logs", while Theme does not exist until the PUT below
        // creates it.
        Assert.Equal("logs", (await (await admin.GetAsync("/api/settings/DefaultLogPath")).JsonAsync()).GetProperty("value").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/settings/Theme")).StatusCode);
        // A PUT to a missing key creates it along with its description. The status code is not
        // checked here.
        await admin.PutAsJsonAsync("/api/settings/Theme", new { value = "dark", description = "화면 테마" });
        // The batch body maps keys to values: it overwrites Theme and creates Language in one
        // request.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/settings", new Dictionary<string, string> { ["Theme"] = "light", ["Language"] = "ko" })).StatusCode);
        var all = await (await admin.GetAsync("/api/settings")).JsonAsync();
        // The listing is ordered by key, so the seeded key comes first only because of its name.
        Assert.Equal(new[] { "DefaultLogPath", "Language", "Theme" }, all.EnumerateArray().Select(s => s.GetProperty("key").GetString()));
        var theme = await (await admin.GetAsync("/api/settings/Theme")).JsonAsync();
        // The batch changed Theme's value but kept the description from the single PUT.
        Assert.Equal(("light", "화면 테마"), (theme.GetProperty("value").GetString(), theme.GetProperty("description").GetString()));

        // The log-path endpoint answers with the stored path, and the GET after it reads the same
        // value back.
        var logPath = await (await admin.PutAsJsonAsync("/api/settings/log-path", new { defaultLogPath = "D:/plc-logs" })).JsonAsync();
        Assert.Equal("D:/plc-logs", logPath.GetProperty("defaultLogPath").GetString());
        Assert.Equal("D:/plc-logs", (await (await admin.GetAsync("/api/settings/log-path")).JsonAsync()).GetProperty("defaultLogPath").GetString());
        var operatorClient = await factory.SignInAsync("operator");
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PutAsJsonAsync("/api/settings/Theme", new { value = "x" })).StatusCode);
    }

    [Fact]
    public async Task FileBrowsing()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        var root = factory.Root;
        // The test later expects this file to be listed as an image and served as image/png.
        File.WriteAllBytes(Path.Combine(root, "logo.png"), [0x89, 0x50, 0x4E, 0x47]);

        // The only requirement is that at least one drive is reported, so this holds on any host.
        Assert.NotEqual(0, (await (await admin.GetAsync("/api/settings/browse/drives")).JsonAsync()).GetProperty("drives").GetArrayLength());
        var created = await (await admin.PostAsJsonAsync("/api/settings/browse/create-folder", new { path = Path.Combine(root, "images") })).JsonAsync();
        Assert.True(created.GetProperty("success").GetBoolean());
        var again = await (await admin.PostAsJsonAsync("/api/settings/browse/create-folder", new { path = Path.Combine(root, "images") })).JsonAsync();
        // Creating an existing folder is reported through an error property in the body. The
        // status code is not asserted.
        Assert.Equal("폴더가 이미 존재합니다.", again.GetProperty("error").GetString());

        var folders = await (await admin.PostAsJsonAsync("/api/settings/browse/folders", new { path = root })).JsonAsync();
        // Only subfolders are listed, in name order. releases already exists in the content root,
        // and files such as logo.png and cynefen.db are left out.
        Assert.Equal(new[] { "images", "releases" }, folders.GetProperty("folders").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
        var missing = await (await admin.PostAsJsonAsync("/api/settings/browse/folders", new { path = Path.Combine(root, "nope") })).JsonAsync();
        Assert.Equal("폴더가 존재하지 않습니다.", missing.GetProperty("error").GetString());

        var images = await (await admin.PostAsJsonAsync("/api/settings/browse/images", new { path = root })).JsonAsync();
        // The database file is in the same folder but does not count as an image.
        var image = Assert.Single(images.GetProperty("images").EnumerateArray());
        Assert.Equal(".png", image.GetProperty("extension").GetString());
        var served = await admin.GetAsync($"/api/settings/image?path={Uri.EscapeDataString(Path.Combine(root, "logo.png"))}");
        Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
        // Serving a path that exists but is not an image, the database file, gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/settings/image?path={Uri.EscapeDataString(Path.Combine(root, "cynefen.db"))}")).StatusCode);

        var valid = await (await admin.PostAsJsonAsync("/api/settings/validate-path", new { path = Path.Combine(root, "new") })).JsonAsync();
        // A missing path is valid and creatable, and the next line shows validation alone does not
        // create it.
        Assert.Equal((true, false, true), (valid.GetProperty("isValid").GetBoolean(), valid.GetProperty("exists").GetBoolean(), valid.GetProperty("canCreate").GetBoolean()));
        Assert.False(Directory.Exists(Path.Combine(root, "new")));

        // browsing the server's folders and images is the admin's, like the settings it serves
        var operatorClient = await factory.SignInAsync("operator");
        // Every browsing call answers Forbidden for the operator, including validate-path.
        Assert.All(new[]
        {
            await operatorClient.PostAsJsonAsync("/api/settings/browse/folders", new { path = root }),
            await operatorClient.PostAsJsonAsync("/api/settings/browse/images", new { path = root }),
            await operatorClient.GetAsync($"/api/settings/image?path={Uri.EscapeDataString(Path.Combine(root, "logo.png"))}"),
            await operatorClient.PostAsJsonAsync("/api/settings/validate-path", new { path = Path.Combine(root, "a", "b") })
        }, response => Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode));
        // The refused validation left no folder behind.
        Assert.False(Directory.Exists(Path.Combine(root, "a")));
    }
}
