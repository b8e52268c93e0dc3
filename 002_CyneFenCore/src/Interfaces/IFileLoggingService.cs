namespace CyneFen.Core.Interfaces;

/// <summary>
/// 檔案記錄服務介面
/// </summary>
public interface IFileLoggingService
{
    /// <summary>
    /// 啟動所有檔案記錄器
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止所有檔案記錄器
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 重新載入配置
    /// </summary>
    Task ReloadConfigurationAsync();

    /// <summary>
    /// 服務是否正在運行
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// 取得所有記錄器狀態
    /// </summary>
    IReadOnlyDictionary<int, FileLoggerStatus> GetLoggerStatuses();
}

/// <summary>
/// 檔案記錄器狀態
/// </summary>
public class FileLoggerStatus
{
    /// <summary>
    /// Keys of the dictionary returned by GetLoggerStatuses are log file ids of this type.
    /// </summary>
    public int LogFileId { get; set; }
    public string LogFileName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    /// <summary>
    /// Null while no file is open; CurrentFileSizeBytes and RecordsWritten are counters for that
    /// current file and its writes.
    /// </summary>
    public string? CurrentFilePath { get; set; }
    public long CurrentFileSizeBytes { get; set; }
    public int RecordsWritten { get; set; }
    /// <summary>
    /// Null until the first record is written; LastError holds the latest failure text, or null
    /// when none has happened.
    /// </summary>
    public DateTime? LastWriteTime { get; set; }
    public string? LastError { get; set; }
}
