/*
 * Serves an authenticated HTTP API over key/value application settings stored through the Entity
 * Framework context. It also offers server file-system helpers for picking and checking a log
 * folder or an image. Settings handlers find a row by key with FindAsync, insert it if absent or
 * update it in place, then commit once with SaveChangesAsync. File-system handlers share one
 * pattern: a relative path is joined to AppContext.BaseDirectory and normalized with
 * Path.GetFullPath before it is checked or listed. Most of them report problems in the Error field
 * of an HTTP 200 body rather than through an error status code.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Models;

namespace CyneFen.Web.Controllers;

/// <summary>
/// The class-level Authorize means every action needs an authenticated caller, and actions marked
/// with the Admin role add a role check on top of that.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class SettingsController : ControllerBase
{
    /// <summary>
    /// The injected context is shared by all settings handlers; changes they make are tracked on it
    /// and only written when SaveChangesAsync runs.
    /// </summary>
    private readonly ApplicationDbContext _dbContext;

    public SettingsController(ApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// 모든 설정 조회
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<AppSetting>>> GetAll()
    {
        // Sorting by Key gives clients a stable order, and an empty table yields an empty list
        // with status 200 rather than 404.
        var settings = await _dbContext.AppSettings.OrderBy(s => s.Key).ToListAsync();
        return Ok(settings);
    }

    /// <summary>
    /// 특정 설정 조회
    /// </summary>
    [HttpGet("{key}")]
    public async Task<ActionResult<AppSetting>> GetByKey(string key)
    {
        // FindAsync searches by primary key and returns an entity already tracked by this context
        // before querying the database.
        var setting = await _dbContext.AppSettings.FindAsync(key);
        if (setting == null)
        {
            return NotFound();
        }
        return Ok(setting);
    }

    /// <summary>
    /// 설정 저장
    /// </summary>
    [HttpPut("{key}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Update(string key, [FromBody] SettingUpdateDto dto)
    {
        // Upsert: a missing key creates a new row from the DTO, so this endpoint also serves as
        // "create setting".
        var setting = await _dbContext.AppSettings.FindAsync(key);
        if (setting == null)
        {
            setting = new AppSetting
            {
                Key = key,
                Value = dto.Value,
                Description = dto.Description,
                UpdatedAt = DateTime.UtcNow
            };
            _dbContext.AppSettings.Add(setting);
        }
        else
        {
            setting.Value = dto.Value;
            // A null Description keeps the stored text, so a client can change just the value,
            // while Value is overwritten unconditionally.
            if (dto.Description != null)
            {
                setting.Description = dto.Description;
            }
            setting.UpdatedAt = DateTime.UtcNow;
        }

        // One SaveChangesAsync call writes either the insert or the update, and the saved entity
        // is echoed back.
        await _dbContext.SaveChangesAsync();
        return Ok(setting);
    }

    /// <summary>
    /// 여러 설정 일괄 저장
    /// </summary>
    [HttpPut]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateBatch([FromBody] Dictionary<string, string> settings)
    {
        // Each entry is upserted like Update, but Description is never set or changed here, and
        // all changes stay in the change tracker until the single save below.
        foreach (var kvp in settings)
        {
            var setting = await _dbContext.AppSettings.FindAsync(kvp.Key);
            if (setting == null)
            {
                // Rows created by a batch have no Description.
                setting = new AppSetting
                {
                    Key = kvp.Key,
                    Value = kvp.Value,
                    UpdatedAt = DateTime.UtcNow
                };
                _dbContext.AppSettings.Add(setting);
            }
            else
            {
                setting.Value = kvp.Value;
                setting.UpdatedAt = DateTime.UtcNow;
            }
        }

        await _dbContext.SaveChangesAsync();
        // Success returns 200 with an empty body, unlike Update, which echoes the entity.
        return Ok();
    }

    /// <summary>
    /// 로그 저장 경로 설정 조회
    /// </summary>
    [HttpGet("log-path")]
    public async Task<ActionResult<LogPathSettingsDto>> GetLogPathSettings()
    {
        // The fallback "logs" is used both when the row is absent and when its Value is null.
        var defaultLogPath = await _dbContext.AppSettings.FindAsync("DefaultLogPath");
        // The base directory is returned so a client can see what a relative value such as "logs"
        // resolves against in the path handlers below.
        var appBasePath = AppContext.BaseDirectory;

        return Ok(new LogPathSettingsDto
        {
            DefaultLogPath = defaultLogPath?.Value ?? "logs",
            ApplicationBasePath = appBasePath
        });
    }

    /// <summary>
    /// 로그 저장 경로 설정 저장
    /// </summary>
    [HttpPut("log-path")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateLogPath([FromBody] LogPathUpdateDto dto)
    {
        // Same upsert as Update but with a fixed key; the Korean description is written only when
        // the row is created, so an existing description is left as it is.
        var setting = await _dbContext.AppSettings.FindAsync("DefaultLogPath");
        if (setting == null)
        {
            setting = new AppSetting
            {
                Key = "DefaultLogPath",
                Value = dto.DefaultLogPath,
                Description = "로그 파일의 기본 저장 경로",
                UpdatedAt = DateTime.UtcNow
            };
            _dbContext.AppSettings.Add(setting);
        }
        else
        {
            setting.Value = dto.DefaultLogPath;
            setting.UpdatedAt = DateTime.UtcNow;
        }

        await _dbContext.SaveChangesAsync();
        
        // The response echoes the stored value as given, not the absolute path it would resolve
        // to.
        return Ok(new LogPathSettingsDto
        {
            DefaultLogPath = setting.Value,
            ApplicationBasePath = AppContext.BaseDirectory
        });
    }

    /// <summary>
    /// 드라이브 목록 조회
    /// </summary>
    [HttpGet("browse/drives")]
    public ActionResult<DriveListResult> GetDrives()
    {
        try
        {
            // Only ready drives are kept, because reading TotalSize or VolumeLabel on a drive that
            // is not ready throws; an empty volume label falls back to the drive type name, such
            // as "Fixed".
            var drives = DriveInfo.GetDrives()
                .Where(d => d.IsReady)
                .Select(d => new DriveItem
                {
                    Name = d.Name,
                    Label = string.IsNullOrEmpty(d.VolumeLabel) ? d.DriveType.ToString() : d.VolumeLabel,
                    TotalSize = d.TotalSize,
                    FreeSpace = d.AvailableFreeSpace,
                    DriveType = d.DriveType.ToString()
                })
                .ToList();

            return Ok(new DriveListResult { Drives = drives });
        }
        catch (Exception ex)
        {
            // A failure still answers 200 with an empty list, so callers must check Error rather
            // than the status code.
            return Ok(new DriveListResult
            {
                Drives = new List<DriveItem>(),
                Error = ex.Message
            });
        }
    }

    /// <summary>
    /// 폴더 탐색
    /// </summary>
    [HttpPost("browse/folders")]
    [Authorize(Roles = "Admin")]
    public ActionResult<FolderBrowseResult> BrowseFolders([FromBody] FolderBrowseRequest request)
    {
        try
        {
            var currentPath = request.Path;

            // A blank path is not resolved against the base directory; it returns an empty result
            // flagged IsRoot with no folders.
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                return Ok(new FolderBrowseResult
                {
                    CurrentPath = "",
                    ParentPath = null,
                    Folders = new List<FolderItem>(),
                    IsRoot = true
                });
            }

            // 상대 경로를 절대 경로로 변환
            if (!Path.IsPathRooted(currentPath))
            {
                // For example, "logs" with a base directory of "/app/" becomes "/app/logs".
                currentPath = Path.Combine(AppContext.BaseDirectory, currentPath);
            }

            // GetFullPath collapses "." and ".." segments, so "/app/logs/../data" becomes
            // "/app/data"; an invalid path string throws here and is reported by the outer catch.
            currentPath = Path.GetFullPath(currentPath);

            // A missing folder still returns the resolved CurrentPath and its ParentPath, so the
            // caller has a place to move up to.
            if (!Directory.Exists(currentPath))
            {
                return Ok(new FolderBrowseResult
                {
                    CurrentPath = currentPath,
                    ParentPath = Path.GetDirectoryName(currentPath),
                    Folders = new List<FolderItem>(),
                    Error = "폴더가 존재하지 않습니다."
                });
            }

            var folders = new List<FolderItem>();

            // Only an UnauthorizedAccessException from listing the folder itself gets the specific
            // message here; other exceptions fall through to the outer catch.
            try
            {
                // 하위 폴더 목록
                var subDirs = Directory.GetDirectories(currentPath);
                foreach (var subDir in subDirs)
                {
                    try
                    {
                        // Each entry has its own try, so one unreadable subfolder is skipped
                        // without aborting the whole listing.
                        var d = new DirectoryInfo(subDir);

                        // 숨김 폴더나 시스템 폴더 제외
                        if ((d.Attributes & FileAttributes.Hidden) != 0 ||
                            (d.Attributes & FileAttributes.System) != 0)
                            continue;

                        folders.Add(new FolderItem
                        {
                            Name = d.Name,
                            FullPath = d.FullName,
                            CreatedAt = d.CreationTime,
                            ModifiedAt = d.LastWriteTime
                        });
                    }
                    catch
                    {
                        // 접근 권한 없는 폴더는 건너뜀
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return Ok(new FolderBrowseResult
                {
                    CurrentPath = currentPath,
                    ParentPath = Path.GetDirectoryName(currentPath),
                    Folders = new List<FolderItem>(),
                    Error = "이 폴더에 접근할 수 없습니다."
                });
            }

            // ParentPath is null at a root, because GetDirectoryName returns null for one; IsRoot
            // holds when the path equals its own root, such as "C:\" or "/".
            return Ok(new FolderBrowseResult
            {
                CurrentPath = currentPath,
                ParentPath = Path.GetDirectoryName(currentPath),
                Folders = folders.OrderBy(f => f.Name).ToList(),
                IsRoot = Path.GetPathRoot(currentPath) == currentPath
            });
        }
        catch (Exception ex)
        {
            // The outer catch echoes the raw request path, not the resolved one, because
            // resolution may be what failed.
            return Ok(new FolderBrowseResult
            {
                CurrentPath = request.Path,
                ParentPath = null,
                Folders = new List<FolderItem>(),
                Error = $"폴더를 탐색할 수 없습니다: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 폴더 생성
    /// </summary>
    [HttpPost("browse/create-folder")]
    [Authorize(Roles = "Admin")]
    public ActionResult<CreateFolderResult> CreateFolder([FromBody] CreateFolderRequest request)
    {
        try
        {
            // There is no blank check: an empty path resolves to the base directory itself, which
            // exists, so the call reports that the folder already exists.
            var fullPath = request.Path;

            // 상대 경로를 절대 경로로 변환
            if (!Path.IsPathRooted(fullPath))
            {
                fullPath = Path.Combine(AppContext.BaseDirectory, fullPath);
            }

            fullPath = Path.GetFullPath(fullPath);

            // An existing folder counts as Success false, so callers can tell "created now" apart
            // from "was already there".
            if (Directory.Exists(fullPath))
            {
                return Ok(new CreateFolderResult
                {
                    Success = false,
                    FullPath = fullPath,
                    Error = "폴더가 이미 존재합니다."
                });
            }

            // CreateDirectory also creates missing intermediate folders; for "a/b/c" under a base
            // where only the base exists, all three are made.
            Directory.CreateDirectory(fullPath);

            return Ok(new CreateFolderResult
            {
                Success = true,
                FullPath = fullPath
            });
        }
        catch (Exception ex)
        {
            return Ok(new CreateFolderResult
            {
                Success = false,
                FullPath = request.Path,
                Error = $"폴더를 생성할 수 없습니다: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 이미지 파일 탐색
    /// </summary>
    [HttpPost("browse/images")]
    [Authorize(Roles = "Admin")]
    public ActionResult<ImageBrowseResult> BrowseImages([FromBody] ImageBrowseRequest request)
    {
        try
        {
            var currentPath = request.Path;

            // 빈 경로면 루트 사용
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                return Ok(new ImageBrowseResult
                {
                    CurrentPath = "",
                    ParentPath = null,
                    Folders = new List<FolderItem>(),
                    Images = new List<ImageFileItem>(),
                    IsRoot = true
                });
            }

            // 상대 경로를 절대 경로로 변환
            if (!Path.IsPathRooted(currentPath))
            {
                currentPath = Path.Combine(AppContext.BaseDirectory, currentPath);
            }

            currentPath = Path.GetFullPath(currentPath);

            if (!Directory.Exists(currentPath))
            {
                return Ok(new ImageBrowseResult
                {
                    CurrentPath = currentPath,
                    ParentPath = Path.GetDirectoryName(currentPath),
                    Folders = new List<FolderItem>(),
                    Images = new List<ImageFileItem>(),
                    Error = "폴더가 존재하지 않습니다."
                });
            }

            var folders = new List<FolderItem>();
            var images = new List<ImageFileItem>();
            // Extensions are compared after lowercasing, so ".JPG" matches. This list matches the
            // content-type switch in GetImage, and the two must change together or listed images
            // will return 404 on preview.
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".svg", ".ico" };

            // One try covers both listings, so an access error while reading files after folders
            // were collected discards those folders as well.
            try
            {
                // 하위 폴더 목록
                var subDirs = Directory.GetDirectories(currentPath);
                foreach (var subDir in subDirs)
                {
                    try
                    {
                        var d = new DirectoryInfo(subDir);

                        if ((d.Attributes & FileAttributes.Hidden) != 0 ||
                            (d.Attributes & FileAttributes.System) != 0)
                            continue;

                        folders.Add(new FolderItem
                        {
                            Name = d.Name,
                            FullPath = d.FullName,
                            CreatedAt = d.CreationTime,
                            ModifiedAt = d.LastWriteTime
                        });
                    }
                    catch
                    {
                        // 접근 권한 없는 폴더는 건너뜀
                    }
                }

                // 이미지 파일 목록
                var files = Directory.GetFiles(currentPath);
                foreach (var file in files)
                {
                    try
                    {
                        var f = new FileInfo(file);

                        // Files are skipped only for the Hidden attribute; the System check
                        // applied to folders is not made here.
                        if ((f.Attributes & FileAttributes.Hidden) != 0)
                            continue;

                        // Extension includes the dot, so "photo.PNG" gives ".png", and a file with
                        // no extension gives an empty string and is skipped.
                        var ext = f.Extension.ToLowerInvariant();
                        if (!imageExtensions.Contains(ext))
                            continue;

                        images.Add(new ImageFileItem
                        {
                            Name = f.Name,
                            FullPath = f.FullName,
                            Size = f.Length,
                            ModifiedAt = f.LastWriteTime,
                            Extension = ext
                        });
                    }
                    catch
                    {
                        // 접근 권한 없는 파일은 건너뜀
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return Ok(new ImageBrowseResult
                {
                    CurrentPath = currentPath,
                    ParentPath = Path.GetDirectoryName(currentPath),
                    Folders = new List<FolderItem>(),
                    Images = new List<ImageFileItem>(),
                    Error = "이 폴더에 접근할 수 없습니다."
                });
            }

            // Folders and images are each sorted by name before returning, and IsRoot follows the
            // same root rule as BrowseFolders.
            return Ok(new ImageBrowseResult
            {
                CurrentPath = currentPath,
                ParentPath = Path.GetDirectoryName(currentPath),
                Folders = folders.OrderBy(f => f.Name).ToList(),
                Images = images.OrderBy(i => i.Name).ToList(),
                IsRoot = Path.GetPathRoot(currentPath) == currentPath
            });
        }
        catch (Exception ex)
        {
            return Ok(new ImageBrowseResult
            {
                CurrentPath = request.Path,
                ParentPath = null,
                Folders = new List<FolderItem>(),
                Images = new List<ImageFileItem>(),
                Error = $"폴더를 탐색할 수 없습니다: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 이미지 파일 조회 (미리보기용)
    /// </summary>
    [HttpGet("image")]
    [Authorize(Roles = "Admin")]
    public IActionResult GetImage([FromQuery] string path)
    {
        try
        {
            // Unlike the browse handlers, this endpoint uses real status codes: 404 for a missing
            // path, file or unsupported type, and 400 for exceptions.
            if (string.IsNullOrWhiteSpace(path))
            {
                return NotFound("경로가 지정되지 않았습니다.");
            }

            // 상대 경로를 절대 경로로 변환
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, path);
            }

            path = Path.GetFullPath(path);

            var extension = Path.GetExtension(path).ToLowerInvariant();
            // The content type comes only from the extension, for example ".svg" gives
            // "image/svg+xml"; the file contents are not inspected, and any other extension yields
            // null.
            string? contentType = extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                ".svg" => "image/svg+xml",
                ".ico" => "image/x-icon",
                _ => null
            };

            // Checking the type first means an unsupported extension returns 404 without touching
            // the disk.
            if (contentType == null || !System.IO.File.Exists(path))
            {
                return NotFound("파일을 찾을 수 없습니다.");
            }

            // ASP.NET Core disposes the stream passed to File() after the response has been
            // written, so it is not wrapped in using here.
            var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            return File(fileStream, contentType);
        }
        catch (Exception ex)
        {
            // I/O errors, such as a file locked by another process, end here as 400 with the
            // exception message.
            return BadRequest($"이미지를 불러올 수 없습니다: {ex.Message}");
        }
    }

    /// <summary>
    /// 경로 유효성 검사 및 생성 가능 여부 확인
    /// </summary>
    [HttpPost("validate-path")]
    [Authorize(Roles = "Admin")]
    public ActionResult<PathValidationResult> ValidatePath([FromBody] PathValidationRequest request)
    {
        try
        {
            // There is no blank check, so an empty path resolves to the base directory.
            var path = request.Path;

            // 상대 경로를 절대 경로로 변환
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, path);
            }

            path = Path.GetFullPath(path);

            // Only a directory counts as existing; a file at the same path makes exists false.
            var exists = Directory.Exists(path);
            var canCreate = false;
            string? error = null;

            if (!exists)
            {
                // 경로가 없으면 생성 가능 여부 확인
                try
                {
                    // When the immediate parent exists, canCreate is set from that alone, and
                    // nothing is written to disk in this branch.
                    var parentDir = Path.GetDirectoryName(path);
                    if (parentDir != null && Directory.Exists(parentDir))
                    {
                        canCreate = true;
                    }
                    else
                    {
                        // The folders that the check creates are removed again from the topmost one.
                        var created = path;
                        // Walks up to the topmost missing ancestor. For "/data/a/b/c" with only
                        // "/data" present, created ends as "/data/a"; CreateDirectory then builds
                        // a, b and c, and the recursive Delete removes all three.
                        while (Path.GetDirectoryName(created) is { } parent && !Directory.Exists(parent))
                            created = parent;
                        Directory.CreateDirectory(path);
                        Directory.Delete(created, true);
                        canCreate = true;
                    }
                }
                catch (Exception ex)
                {
                    // A failed trial creation leaves canCreate false and puts the message in
                    // error, but the response is still 200.
                    error = $"경로를 생성할 수 없습니다: {ex.Message}";
                }
            }

            // IsValid is true when the folder exists or could be created.
            return Ok(new PathValidationResult
            {
                IsValid = exists || canCreate,
                FullPath = path,
                Exists = exists,
                CanCreate = canCreate,
                Error = error
            });
        }
        catch (Exception ex)
        {
            // This catch covers path strings that cannot be resolved, and it reports the raw
            // request path.
            return Ok(new PathValidationResult
            {
                IsValid = false,
                FullPath = request.Path,
                Exists = false,
                CanCreate = false,
                Error = $"잘못된 경로입니다: {ex.Message}"
            });
        }
    }
}
