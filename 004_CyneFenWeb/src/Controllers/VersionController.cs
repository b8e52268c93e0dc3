/*
 * Serves version metadata over HTTP. An anonymous GET returns the running assembly's three-part
 * version, a build date and the hosting environment name. An authorized GET fetches a
 * latest-release JSON manifest from the server named in UPDATE_SERVER_URL and compares its version
 * with the assembly's. Any failure while reaching or reading that server becomes a 503 carrying
 * the exception message.
 */
using CyneFen.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;
using System.Text.Json;

namespace CyneFen.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
public class VersionController : ControllerBase
{
    [HttpGet]
    [AllowAnonymous]
    public ActionResult<VersionInfo> GetVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version ?? new Version(1, 0, 0);
        var buildDate = GetBuildDate(assembly);

        return Ok(new VersionInfo
        {
            Version = version.ToString(3),
            BuildDate = buildDate,
            Environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production"
        });
    }

    [HttpGet("check-update")]
    [Authorize]
    public async Task<ActionResult<UpdateCheckResult>> CheckUpdate([FromServices] IHttpClientFactory httpClientFactory)
    {
        try
        {
            var client = httpClientFactory.CreateClient();
            var updateServerUrl = Environment.GetEnvironmentVariable("UPDATE_SERVER_URL") ?? "https://updates.example";
            var json = await client.GetStringAsync($"{updateServerUrl}/releases/latest.json");
            // Case-insensitive matching binds keys like "version" or "Version". A JSON literal
            // null yields a null manifest, which is handled below as no update.
            var manifest = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (manifest == null)
            {
                return Ok(new UpdateCheckResult { IsUpdateAvailable = false });
            }

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            // An unparseable manifest version becomes 1.0.0, so it is never newer than a current
            // version of 1.0.0 or above, while LatestVersion still returns the raw string.
            var latestVersion = Version.TryParse(manifest.Version, out var parsed) ? parsed : new Version(1, 0, 0);

            return Ok(new UpdateCheckResult
            {
                IsUpdateAvailable = latestVersion > currentVersion,
                CurrentVersion = currentVersion.ToString(3),
                LatestVersion = manifest.Version,
                ReleaseDate = manifest.ReleaseDate,
                ReleaseNotes = manifest.ReleaseNotes,
                DownloadUrl = manifest.DownloadUrl,
                Mandatory = manifest.Mandatory
            });
        }
        catch (Exception ex)
        {
            // Catches transport failures, non-success responses from GetStringAsync and malformed
            // JSON alike.
            return StatusCode(503, new { message = "업데이트 서버에 연결할 수 없습니다.", detail = ex.Message });
        }
    }

    private static string GetBuildDate(Assembly assembly)
    {
        try
        {
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (informationalVersion != null)
            {
                // A '+' in the informational version carries build metadata such as the source
                // revision, not a date, so the build date is the assembly file's time here too.
                if (informationalVersion.InformationalVersion.Contains('+'))
                {
                    return System.IO.File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd");
                }
            }

            var location = assembly.Location;
            if (!string.IsNullOrEmpty(location))
            {
                return System.IO.File.GetLastWriteTime(location).ToString("yyyy-MM-dd");
            }
        }
        catch { }

        // Reached when Location is empty or a file call throws, giving today's local date instead
        // of a build date.
        return DateTime.Now.ToString("yyyy-MM-dd");
    }
}
