/*
 * Covers the release and version endpoints. One test uploads, lists, serves and deletes release
 * packages. Another starts a second instance on a real Kestrel port as the update server and
 * checks the version and update check against it. The last confirms the user and admin dashboards
 * are served. The Release helper builds the multipart upload that the first two tests send.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace CyneFen.Tests;

public class UpdateApiTests
{
    /// <summary>
    /// The form carries fixed "package" bytes and release notes under the field names file, version
    /// and releaseNotes. Only the file name and version vary, to exercise the upload checks.
    /// </summary>
    private static MultipartFormDataContent Release(string fileName, string version) => new()
    {
        { new ByteArrayContent(Encoding.UTF8.GetBytes("package")), "file", fileName },
        { new StringContent(version), "version" },
        { new StringContent("버그 수정"), "releaseNotes" }
    };

    [Fact]
    public async Task ReleasesUploadListServeAndDelete()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        // Before any upload, the current version is a fixed placeholder text rather than an error.
        Assert.Equal("없음", (await (await admin.GetAsync("/api/update/current")).JsonAsync()).GetProperty("version").GetString());

        // A file with the wrong extension is rejected, and so is a version that is not numeric.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/update/upload", Release("setup.txt", "1.2.0"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/update/upload", Release("setup.zip", "one"))).StatusCode);
        var uploaded = await admin.PostAsync("/api/update/upload", Release("Setup.ZIP", "1.2.0"));
        // The extension check ignores case, and the stored name is rebuilt from the version. For
        // example, "Setup.ZIP" with 1.2.0 becomes CyneFen-1.2.0.zip.
        Assert.Equal("/releases/CyneFen-1.2.0.zip", (await uploaded.JsonAsync()).GetProperty("downloadUrl").GetString());

        Assert.Equal("1.2.0", (await (await admin.GetAsync("/api/update/current")).JsonAsync()).GetProperty("version").GetString());
        var files = await (await admin.GetAsync("/api/update/releases")).JsonAsync();
        // latest.json exists (it is served below) but is kept out of the release list.
        Assert.Equal("CyneFen-1.2.0.zip", Assert.Single(files.EnumerateArray()).GetProperty("fileName").GetString());
        // This client never signs in, yet it can read latest.json and download the package under
        // /releases.
        var anyone = factory.CreateClient();
        Assert.Equal("1.2.0", (await (await anyone.GetAsync("/releases/latest.json")).JsonAsync()).GetProperty("version").GetString());
        Assert.Equal("package", await anyone.GetStringAsync("/releases/CyneFen-1.2.0.zip"));

        // The endpoint refuses to delete latest.json, and a second delete of the package gives
        // NotFound.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("/api/update/releases/latest.json")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/api/update/releases/CyneFen-1.2.0.zip")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/update/releases/CyneFen-1.2.0.zip")).StatusCode);
    }

    [Fact]
    public async Task VersionAndUpdateCheckAgainstASecondInstance()
    {
        await using var updateServer = new WebFactory();
        // Port 0 lets the system pick a free port. The real address is read back so the other
        // instance can reach this one over HTTP.
        updateServer.UseKestrel(0);
        updateServer.StartServer();
        var address = updateServer.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // 99.1.0 is newer than the checking instance's 1.0.0, so an update is reported below.
        await (await updateServer.SignInAsync("admin")).PostAsync("/api/update/upload", Release("setup.msi", "99.1.0"));

        await using var factory = new WebFactory();
        var client = factory.CreateClient();
        // the build date is the program file's, whatever the build adds to the informational version
        var program = typeof(CyneFen.Web.Program).Assembly.Location;
        var built = File.GetLastWriteTime(program);
        // buildDate is expected as year-month-day from this write time. The finally block restores
        // the real time for later runs.
        File.SetLastWriteTime(program, new DateTime(2024, 5, 6, 12, 0, 0));
        try
        {
            var version = await (await client.GetAsync("/api/version")).JsonAsync();
            Assert.Equal(("1.0.0", "2024-05-06"), (version.GetProperty("version").GetString(), version.GetProperty("buildDate").GetString()));
        }
        finally
        {
            File.SetLastWriteTime(program, built);
        }
        // The version endpoint is open to anyone, but the update check needs a signed-in user.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/version/check-update")).StatusCode);
        var admin = await factory.SignInAsync("admin");
        try
        {
            // The variable is set after the instance started and takes effect, so it is read on
            // each check.
            Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", address);
            var check = await (await admin.GetAsync("/api/version/check-update")).JsonAsync();
            Assert.True(check.GetProperty("isUpdateAvailable").GetBoolean());
            // downloadUrl is the path on the update server, not an absolute URL.
            Assert.Equal(("1.0.0", "99.1.0", "/releases/CyneFen-99.1.0.msi"), (check.GetProperty("currentVersion").GetString(),
                check.GetProperty("latestVersion").GetString(), check.GetProperty("downloadUrl").GetString()));

            Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", address + "/nothing");
            // When the server cannot be reached at that base path, the check answers
            // ServiceUnavailable.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await admin.GetAsync("/api/version/check-update")).StatusCode);
        }
        finally
        {
            // The variable belongs to the whole process, so it is cleared here to keep it out of
            // other tests.
            Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", null);
        }
    }

    [Fact]
    public async Task DashboardsAreServed()
    {
        await using var factory = new WebFactory();
        var client = factory.CreateClient();

        Assert.Contains("사용자 대시보드", await client.GetStringAsync("/"));
        Assert.Contains("관리자 대시보드", await client.GetStringAsync("/admin/"));
        // With redirects turned off, /admin without a slash shows its permanent redirect instead
        // of being followed to /admin/.
        Assert.Equal(HttpStatusCode.MovedPermanently, (await factory.CreateClient(new() { AllowAutoRedirect = false }).GetAsync("/admin")).StatusCode);
    }
}
