/*
 * Serves an admin-only API for publishing application update packages kept in a "releases" folder
 * under the content root. An upload saves the package under a name built from its version, moves
 * any file of the same name into a backup subfolder, and rewrites latest.json. GetCurrentRelease
 * reads latest.json back to describe the current release. Listing and deletion work directly on
 * the files in the folder: .json files are left out of the list, and latest.json cannot be
 * deleted.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace CyneFen.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Roles = "Admin")]
public class UpdateController : ControllerBase
{
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<UpdateController> _logger;
    private readonly string _releasesPath;

    public UpdateController(IWebHostEnvironment environment, ILogger<UpdateController> logger)
    {
        _environment = environment;
        _logger = logger;
        // Every action resolves its files against this folder. It is created here whenever the
        // controller is constructed, so a removed folder comes back on the next request.
        _releasesPath = Path.Combine(_environment.ContentRootPath, "releases");
        
        if (!Directory.Exists(_releasesPath))
        {
            Directory.CreateDirectory(_releasesPath);
        }
    }

    [HttpGet("current")]
    public ActionResult<UpdateReleaseInfo> GetCurrentRelease()
    {
        var latestPath = Path.Combine(_releasesPath, "latest.json");
        
        // With no latest.json yet, the response is 200 with an empty release (FileSize 0,
        // UploadedAt null) rather than 404, so callers always get the same shape.
        if (!System.IO.File.Exists(latestPath))
        {
            return Ok(new UpdateReleaseInfo
            {
                Version = "없음",
                ReleaseDate = "",
                ReleaseNotes = "배포된 업데이트가 없습니다.",
                FileName = "",
                FileSize = 0,
                UploadedAt = null
            });
        }

        try
        {
            var json = System.IO.File.ReadAllText(latestPath);
            // Case-insensitive matching lets the camelCase names written by UploadUpdate bind to
            // the PascalCase properties. A malformed file lands in the catch and yields 500.
            var release = System.Text.Json.JsonSerializer.Deserialize<UpdateReleaseInfo>(json, 
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return Ok(release);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read latest.json");
            return StatusCode(500, new { message = "업데이트 정보를 읽을 수 없습니다." });
        }
    }

    /// <summary>
    /// The limit is 524288000 = 500 × 1024 × 1024 bytes and covers the whole request body, form
    /// fields included.
    /// </summary>
    [HttpPost("upload")]
    [RequestSizeLimit(524288000)] // 500MB
    public async Task<ActionResult<UpdateReleaseInfo>> UploadUpdate(
        [FromForm] IFormFile file,
        [FromForm] string version,
        [FromForm] string releaseNotes,
        [FromForm] bool mandatory = false)
    {
        // A missing or zero-byte file is rejected before any disk access.
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { message = "파일이 없습니다." });
        }

        var allowedExtensions = new[] { ".zip", ".exe", ".msi" };
        // Only the last extension counts and its case is folded, so "setup.tar.ZIP" passes as
        // ".zip". A name with no extension gives an empty string and is rejected.
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        
        if (!allowedExtensions.Contains(extension))
        {
            return BadRequest(new { message = "허용되지 않는 파일 형식입니다. (zip, exe, msi만 가능)" });
        }

        // Version.TryParse needs two to four numeric parts, so "1.0" and "1.0.0" pass while "1"
        // and "1.0.0-beta" fail. The raw version string, not the parsed value, goes into the file
        // name.
        if (!Version.TryParse(version, out _))
        {
            return BadRequest(new { message = "올바른 버전 형식이 아닙니다. (예: 1.0.0)" });
        }

        try
        {
            // The stored name comes from the version and extension, not the client's file name.
            // Uploading 1.2.0 as "x.ZIP" yields "CyneFen-1.2.0.zip".
            var fileName = $"CyneFen-{version}{extension}";
            var filePath = Path.Combine(_releasesPath, fileName);

            // Re-uploading the same version and extension moves the existing file to
            // releases/backup with a local timestamp suffix (e.g.
            // "CyneFen-1.2.0.zip.20240101120000") instead of overwriting it.
            if (System.IO.File.Exists(filePath))
            {
                var backupPath = Path.Combine(_releasesPath, "backup", $"{fileName}.{DateTime.Now:yyyyMMddHHmmss}");
                // Creating the backup folder is a no-op when it already exists, so repeated
                // backups just add more timestamped files.
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                System.IO.File.Move(filePath, backupPath);
            }

            // FileMode.Create would truncate an existing file, but after the move above the path
            // is free. The stream is closed before latest.json is written, so the package is
            // complete on disk first.
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }

            // ReleaseDate and UploadedAt both use server local time. DownloadUrl is a relative
            // path such as "/releases/CyneFen-1.2.0.zip".
            var releaseInfo = new UpdateReleaseInfo
            {
                Version = version,
                ReleaseDate = DateTime.Now.ToString("yyyy-MM-dd"),
                ReleaseNotes = releaseNotes,
                DownloadUrl = $"/releases/{fileName}",
                Mandatory = mandatory,
                FileName = fileName,
                FileSize = file.Length,
                UploadedAt = DateTime.Now
            };

            // latest.json is overwritten on every successful upload, so the most recent upload
            // becomes current even when its version is lower than the previous one.
            var latestPath = Path.Combine(_releasesPath, "latest.json");
            var json = System.Text.Json.JsonSerializer.Serialize(releaseInfo, 
                new System.Text.Json.JsonSerializerOptions 
                { 
                    WriteIndented = true,
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                });
            await System.IO.File.WriteAllTextAsync(latestPath, json);

            _logger.LogInformation("Update uploaded: {Version}, {FileName}", version, fileName);
            return Ok(releaseInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upload update file");
            // Unlike the other handlers in this controller, this failure response also includes
            // the exception message.
            return StatusCode(500, new { message = "파일 업로드에 실패했습니다.", error = ex.Message });
        }
    }

    [HttpGet("releases")]
    public ActionResult<IEnumerable<ReleaseFileInfo>> GetReleaseFiles()
    {
        try
        {
            // Checked again because the folder can disappear after construction. In that case an
            // empty array is returned rather than an error.
            if (!Directory.Exists(_releasesPath))
            {
                return Ok(Array.Empty<ReleaseFileInfo>());
            }

            // GetFiles lists only the top level, so files in the backup subfolder never appear.
            // Any name ending in ".json" is skipped, not just latest.json, and because the match
            // is case-sensitive a ".JSON" file is still listed. Entries are ordered newest first
            // by file system creation time.
            var files = Directory.GetFiles(_releasesPath)
                .Where(f => !f.EndsWith(".json"))
                .Select(f => new FileInfo(f))
                .Select(fi => new ReleaseFileInfo
                {
                    FileName = fi.Name,
                    FileSize = fi.Length,
                    UploadedAt = fi.CreationTime,
                    DownloadUrl = $"/releases/{fi.Name}"
                })
                .OrderByDescending(f => f.UploadedAt)
                .ToList();

            return Ok(files);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list release files");
            return StatusCode(500, new { message = "파일 목록을 가져올 수 없습니다." });
        }
    }

    [HttpDelete("releases/{fileName}")]
    public ActionResult DeleteReleaseFile(string fileName)
    {
        try
        {
            // Trailing separators are trimmed so the root matches the form returned by
            // Path.GetDirectoryName, which has none.
            var releasesRoot = Path.GetFullPath(_releasesPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var filePath = Path.GetFullPath(Path.Combine(releasesRoot, fileName));

            // Only names that resolve to a file directly inside the releases folder are accepted.
            // "CyneFen-1.2.0.zip" passes, while "../x" or "backup/x" resolves to another directory
            // and gets 400. The ordinal comparison is case-sensitive.
            if (!string.Equals(Path.GetDirectoryName(filePath), releasesRoot, StringComparison.Ordinal))
            {
                return BadRequest(new { message = "잘못된 파일 이름입니다." });
            }
            
            if (!System.IO.File.Exists(filePath))
            {
                return NotFound(new { message = "파일을 찾을 수 없습니다." });
            }

            // This check runs after the existence test, so a missing latest.json gives 404 rather
            // than 400. The package that latest.json points to is not protected by it.
            if (Path.GetFileName(filePath).Equals("latest.json", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { message = "latest.json은 삭제할 수 없습니다." });
            }

            System.IO.File.Delete(filePath);
            _logger.LogInformation("Release file deleted: {FileName}", fileName);
            return Ok(new { message = "파일이 삭제되었습니다." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete release file: {FileName}", fileName);
            return StatusCode(500, new { message = "파일 삭제에 실패했습니다." });
        }
    }

    [HttpGet("clients")]
    public ActionResult<ClientsInfo> GetConnectedClients()
    {
        // Reports a fixed count of zero together with the current local time.
        return Ok(new ClientsInfo { ConnectedCount = 0, LastCheckTime = DateTime.Now });
    }
}

/// <summary>
/// Shape returned by the current-release and upload endpoints and stored in latest.json. UploadedAt
/// is null only in the no-release response.
/// </summary>
public class UpdateReleaseInfo
{
    public string Version { get; set; } = string.Empty;
    public string ReleaseDate { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTime? UploadedAt { get; set; }
}

/// <summary>
/// Built from file system metadata by GetReleaseFiles on each call and not persisted.
/// </summary>
public class ReleaseFileInfo
{
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTime UploadedAt { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
}

public class ClientsInfo
{
    public int ConnectedCount { get; set; }
    public DateTime LastCheckTime { get; set; }
}
