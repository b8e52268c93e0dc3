/*
 * Shapes for system status: licence state, version details, the published update manifest and the
 * result of comparing it with the running program. UpdateCheckResult repeats the manifest fields
 * and adds the current version and whether an update is available.
 */
namespace CyneFen.Shared.DTOs;

public class LicenseStatusDto
{
    public string HardwareId { get; set; } = string.Empty;
    /// <summary>
    /// The same hardware ID in a grouped form for display; HardwareId is the raw form.
    /// </summary>
    public string FormattedHardwareId { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public int MaxPlcConnections { get; set; }
    public List<string> Features { get; set; } = new();
    public string? Message { get; set; }
    /// <summary>
    /// The trial fields apply only when IsTrial is true; the customer fields come from an installed
    /// licence.
    /// </summary>
    public bool IsTrial { get; set; }
    public int TrialDaysRemaining { get; set; }
    public bool IsTrialExpired { get; set; }
    public string? CustomerName { get; set; }
    public DateTime? IssuedAt { get; set; }
    public string? LicenseId { get; set; }
}

public class VersionInfo
{
    public string Version { get; set; } = string.Empty;
    public string BuildDate { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
}

/// <summary>
/// The release manifest, <c>releases/latest.json</c>, as the update server publishes it.
/// </summary>
public class UpdateInfo
{
    /// <summary>
    /// The version arrives as text; UpdateService parses it with Version.TryParse and treats a
    /// value that will not parse as invalid data.
    /// </summary>
    public string? Version { get; set; }
    public string? ReleaseDate { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? DownloadUrl { get; set; }
    public bool Mandatory { get; set; }
}

public class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public string? CurrentVersion { get; set; }
    public string? LatestVersion { get; set; }
    public string? ReleaseDate { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? DownloadUrl { get; set; }
    public bool Mandatory { get; set; }
}
