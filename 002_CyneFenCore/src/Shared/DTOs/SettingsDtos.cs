/*
 * Shapes for the settings API: single setting updates, the default log path, and server-side file
 * system browsing. Browsing covers drives, folders and image files, creating folders and checking
 * whether a path is valid. Result types report problems in an Error string beside their data.
 */
namespace CyneFen.Shared.DTOs;

public class SettingUpdateDto
{
    public string Value { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class LogPathSettingsDto
{
    /// <summary>
    /// DefaultLogPath is returned together with ApplicationBasePath, so a client can see where a
    /// relative path such as logs points.
    /// </summary>
    public string DefaultLogPath { get; set; } = string.Empty;
    public string ApplicationBasePath { get; set; } = string.Empty;
}

public class LogPathUpdateDto
{
    public string DefaultLogPath { get; set; } = string.Empty;
}

public class DriveListResult
{
    public List<DriveItem> Drives { get; set; } = new();
    public string? Error { get; set; }
}

public class DriveItem
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public long FreeSpace { get; set; }
    public string DriveType { get; set; } = string.Empty;
}

public class FolderBrowseRequest
{
    /// <summary>
    /// Path is nullable, so a request can leave it out.
    /// </summary>
    public string? Path { get; set; }
}

public class FolderBrowseResult
{
    public string? CurrentPath { get; set; }
    public string? ParentPath { get; set; }
    public List<FolderItem> Folders { get; set; } = new();
    /// <summary>
    /// IsRoot marks a listing at the top, where ParentPath gives no level to go up to.
    /// </summary>
    public bool IsRoot { get; set; }
    public string? Error { get; set; }
}

public class FolderItem
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}

public class CreateFolderRequest
{
    public string Path { get; set; } = string.Empty;
}

public class CreateFolderResult
{
    public bool Success { get; set; }
    public string FullPath { get; set; } = string.Empty;
    public string? Error { get; set; }
}

public class ImageBrowseRequest
{
    public string? Path { get; set; }
}

public class ImageBrowseResult
{
    public string? CurrentPath { get; set; }
    public string? ParentPath { get; set; }
    public List<FolderItem> Folders { get; set; } = new();
    /// <summary>
    /// Image browsing returns subfolders alongside the image files, so a client can move through
    /// folders while picking an image.
    /// </summary>
    public List<ImageFileItem> Images { get; set; } = new();
    public bool IsRoot { get; set; }
    public string? Error { get; set; }
}

public class ImageFileItem
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime ModifiedAt { get; set; }
    public string Extension { get; set; } = string.Empty;
}

public class PathValidationRequest
{
    public string Path { get; set; } = string.Empty;
}

public class PathValidationResult
{
    public bool IsValid { get; set; }
    public string FullPath { get; set; } = string.Empty;
    /// <summary>
    /// Exists and CanCreate report separately whether the path is already there and whether it
    /// could be made; FullPath is the resolved form.
    /// </summary>
    public bool Exists { get; set; }
    public bool CanCreate { get; set; }
    public string? Error { get; set; }
}
