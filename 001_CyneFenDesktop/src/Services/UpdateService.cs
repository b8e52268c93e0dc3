using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyneFen.Desktop.Services;

/// <summary>
/// The published release manifest with the result of comparing it against this program.
/// </summary>
public class UpdateInfo : CyneFen.Shared.DTOs.UpdateInfo
{
    public bool IsUpdateAvailable { get; set; }
}

/// <summary>
/// Reads the release manifest, releases/latest.json, that UpdateController writes on the update
/// server.
/// </summary>
public class UpdateService
{
    private static readonly HttpClient HttpClient = new();

    private readonly string _updateServerUrl;

    public UpdateService(string updateServerUrl)
    {
        _updateServerUrl = updateServerUrl.TrimEnd('/');
    }

    /// <summary>
    /// Returns null when no release is published (404). Network errors, other status codes and a
    /// malformed manifest throw.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        using var response = await HttpClient.GetAsync($"{_updateServerUrl}/releases/latest.json");
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();

        // The manifest is written in camelCase.
        var info = await response.Content.ReadFromJsonAsync<UpdateInfo>(
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (info == null || !Version.TryParse(info.Version, out var latestVersion))
        {
            throw new InvalidDataException($"업데이트 정보의 버전이 올바르지 않습니다: {info?.Version}");
        }

        // Parts missing from the manifest version count as lower than the assembly's zeros, so
        // "1.2.0" is not newer than 1.2.0.0.
        var currentVersion = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);
        info.IsUpdateAvailable = latestVersion > currentVersion;
        return info;
    }
}
