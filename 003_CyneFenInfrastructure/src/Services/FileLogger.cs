/*
 * Polls cached PLC values for one log file definition on a background loop and appends them as
 * delimited text rows, choosing, naming and rolling files as it goes. StartAsync launches
 * LoggingLoopAsync, which each cycle snapshots the configuration, reads values in column order,
 * decides whether to write, and hands them to WriteRecordAsync. That method picks the file path,
 * reopens the writer when needed, and formats rows through BuildHeader, BuildRecord and
 * FormatValue. One lock guards the configuration, the open writer and the status fields shared
 * with UpdateConfiguration, GetStatus, StopAsync and Dispose.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CyneFen.Core.Interfaces;
using CyneFen.Shared.Models;
using Microsoft.Extensions.Logging;

namespace CyneFen.Infrastructure.Services;

/// <summary>
/// 개별 로그파일 설정에 대한 로거
/// </summary>
internal class FileLogger : IDisposable
{
    private LogFileDefinition _config;
    /// <summary>
    /// Holds the values of the last written record, keyed by log variable id. Each new poll is
    /// compared against it for change detection.
    /// </summary>
    private Dictionary<int, object?> _lastValues = new();
    private readonly IPlcService _plcService;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _config, the writer, the current file state and the counters that GetStatus reads.
    /// </summary>
    private readonly object _lock = new();

    private CancellationTokenSource? _cts;
    private Task? _loggingTask;
    private StreamWriter? _currentWriter;
    private string? _currentFilePath;
    /// <summary>
    /// Holds the bytes in the current file. It is read from disk when the file opens and then grown
    /// by each row's UTF-8 byte count plus the newline length.
    /// </summary>
    private long _currentFileSize;
    private int _recordsWritten;
    private DateTime? _lastWriteTime;
    private string? _lastError;

    public string LogFileName => _config.Name;

    public FileLogger(LogFileDefinition config, IPlcService plcService, ILogger logger)
    {
        _config = config;
        _plcService = plcService;
        _logger = logger;
    }

    /// <summary>
    /// 설정 업데이트
    /// </summary>
    public void UpdateConfiguration(LogFileDefinition config)
    {
        lock (_lock)
        {
            // The new definition takes effect when the loop next copies it at the start of a
            // cycle.
            _config = config;
        }
    }

    /// <summary>
    /// 로깅 시작
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linking to the caller's token lets either the caller or StopAsync and Dispose end the
        // loop. The method returns a completed task at once while the loop runs on the thread
        // pool.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loggingTask = Task.Run(() => LoggingLoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 로깅 중지
    /// </summary>
    public async Task StopAsync()
    {
        _cts?.Cancel();

        if (_loggingTask != null)
        {
            try
            {
                // Waiting for the loop first means no write is in progress when the writer is
                // disposed below.
                await _loggingTask;
            }
            catch (OperationCanceledException)
            {
                // 정상 종료
            }
        }

        lock (_lock)
        {
            _currentWriter?.Dispose();
            _currentWriter = null;
        }
    }

    /// <summary>
    /// 로깅 루프
    /// </summary>
    private async Task LoggingLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                LogFileDefinition config;
                lock (_lock)
                {
                    // Copying the reference under the lock gives the whole cycle one consistent
                    // definition, even if UpdateConfiguration swaps it mid-cycle.
                    config = _config;
                }

                // A disabled or empty definition is rechecked once a second instead of at its log
                // interval.
                if (!config.IsEnabled || config.Variables.Count == 0)
                {
                    await Task.Delay(1000, cancellationToken);
                    continue;
                }

                // 현재 값 수집
                var values = new Dictionary<int, object?>();
                var hasChanges = false;

                foreach (var variable in config.Variables.OrderBy(v => v.ColumnOrder))
                {
                    // Variables without a linked PLC variable get no entry in values, so they
                    // become empty cells in BuildRecord.
                    if (variable.PlcVariable != null)
                    {
                        var value = _plcService.GetCachedValue(
                            variable.PlcVariable.PlcConnectionId,
                            variable.PlcVariable.SymbolPath);
                        values[variable.Id] = value;

                        // 변경 감지
                        if (_lastValues.TryGetValue(variable.Id, out var lastValue))
                        {
                            // Equals compares boxed values by value, so an unchanged 12.5 is not a
                            // change, and two nulls count as equal.
                            if (!Equals(value, lastValue))
                                hasChanges = true;
                        }
                        else
                        {
                            // A variable missing from the previous record counts as a change, so
                            // the first cycle after start writes whenever any variable is linked.
                            hasChanges = true;
                        }
                    }
                }

                // 변경 시에만 기록 옵션 체크
                if (config.LogOnChangeOnly && !hasChanges)
                {
                    // With change-only logging, an unchanged poll still waits the full interval
                    // before polling again.
                    await Task.Delay(config.LogIntervalMs, cancellationToken);
                    continue;
                }

                if (values.Count > 0)
                {
                    await WriteRecordAsync(config, values);
                    // _lastValues is replaced only after a write, so skipped cycles keep comparing
                    // against the last values written.
                    _lastValues = values;
                }

                await Task.Delay(config.LogIntervalMs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // The error is kept for GetStatus, and the loop waits five seconds before its next
                // cycle so a lasting fault does not spin.
                _lastError = ex.Message;
                _logger.LogError(ex, "Error in file logger {LogFileName}", _config.Name);
                await Task.Delay(5000, cancellationToken); // 오류 시 대기 후 재시도
            }
        }
    }

    /// <summary>
    /// 레코드 기록
    /// </summary>
    private async Task WriteRecordAsync(LogFileDefinition config, Dictionary<int, object?> values)
    {
        try
        {
            // 파일 경로 결정
            var basePath = config.FilePath;
            if (!Path.IsPathRooted(basePath))
            {
                // A relative folder is resolved against the application base directory, not the
                // working directory.
                basePath = Path.Combine(AppContext.BaseDirectory, basePath);
            }

            // 디렉토리 생성
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            // 파일명 생성
            var fileName = GenerateFileName(config);
            var filePath = Path.Combine(basePath, fileName);
            // A file that has reached the size limit is continued in the next numbered file
            // (name_1.csv, name_2.csv, ...), as a pattern without a time token names it again.
            for (var part = 1; config.MaxFileSizeMb > 0 && File.Exists(filePath) &&
                 new FileInfo(filePath).Length >= config.MaxFileSizeMb * 1024L * 1024; part++)
            {
                // With a 10 MB limit, and Log.csv and Log_1.csv both at 10 MB or more, the loop
                // tries Log_1.csv, then Log_2.csv. It stops at the first file that is missing or
                // still under the limit.
                filePath = Path.Combine(basePath, $"{Path.GetFileNameWithoutExtension(fileName)}_{part}{Path.GetExtension(fileName)}");
            }

            // 파일 변경 또는 크기 초과 시 새 파일 생성
            if (_currentFilePath != filePath || _currentWriter == null ||
                (_currentFileSize > 0 && _currentFileSize >= config.MaxFileSizeMb * 1024 * 1024))
            {
                // The writer is reopened when the chosen path differs, when no writer is open, or
                // when the tracked size has reached the limit. A date or time token in the pattern
                // changes the path, and so starts a new file.
                lock (_lock)
                {
                    _currentWriter?.Dispose();
                    _currentWriter = null;
                }

                // This is checked before the writer is created, because opening in append mode
                // creates the file, and the result decides whether a header is written.
                var isNewFile = !File.Exists(filePath);
                var writer = new StreamWriter(filePath, append: true, Encoding.UTF8);
                // AutoFlush pushes each line to disk, so the FileInfo length read below already
                // includes the header.
                writer.AutoFlush = true;

                // 헤더 작성 (새 파일인 경우에만)
                if (isNewFile && config.IncludeHeader)
                {
                    var header = BuildHeader(config);
                    await writer.WriteLineAsync(header);
                }

                lock (_lock)
                {
                    _currentWriter = writer;
                    _currentFilePath = filePath;
                    // Reading the length from disk counts any content left in a file from an
                    // earlier run.
                    _currentFileSize = new FileInfo(filePath).Length;
                }
            }

            // 레코드 작성
            var record = BuildRecord(config, values);

            lock (_lock)
            {
                if (_currentWriter != null)
                {
                    _currentWriter.WriteLine(record);
                    _currentFileSize += Encoding.UTF8.GetByteCount(record) + Environment.NewLine.Length;
                    _recordsWritten++;
                    _lastWriteTime = DateTime.Now;
                    _lastError = null;
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged here instead of thrown, so the loop still replaces _lastValues and
            // keeps its interval.
            _lastError = ex.Message;
            _logger.LogError(ex, "Error writing to log file {LogFileName}", config.Name);
        }
    }

    /// <summary>
    /// 파일명 생성
    /// </summary>
    private string GenerateFileName(LogFileDefinition config)
    {
        var pattern = config.FileNamePattern;
        var now = DateTime.Now;

        // {Name} 치환
        pattern = pattern.Replace("{Name}", config.Name);

        // {Date:format} 치환
        var dateMatch = Regex.Match(pattern, @"\{Date:([^}]+)\}");
        if (dateMatch.Success)
        {
            var format = dateMatch.Groups[1].Value;
            // Only the first {Date:format} match is used, though Replace swaps every identical
            // copy of it. The plain {Date} token is replaced only when no formatted token exists.
            pattern = pattern.Replace(dateMatch.Value, now.ToString(format));
        }
        else
        {
            pattern = pattern.Replace("{Date}", now.ToString("yyyyMMdd"));
        }

        // {Time:format} 치환
        var timeMatch = Regex.Match(pattern, @"\{Time:([^}]+)\}");
        if (timeMatch.Success)
        {
            var format = timeMatch.Groups[1].Value;
            pattern = pattern.Replace(timeMatch.Value, now.ToString(format));
        }
        else
        {
            // Plain {Time} uses HHmmss, so a pattern containing it produces a new file name for
            // each second in which a record is written.
            pattern = pattern.Replace("{Time}", now.ToString("HHmmss"));
        }

        return pattern;
    }

    /// <summary>
    /// 헤더 생성
    /// </summary>
    private string BuildHeader(LogFileDefinition config)
    {
        var sb = new StringBuilder();
        sb.Append("Timestamp");

        foreach (var variable in config.Variables.OrderBy(v => v.ColumnOrder))
        {
            sb.Append(config.Delimiter);
            // The column name falls back from the configured name to the PLC variable's display
            // name, then to Column plus the order number, such as Column3.
            var columnName = variable.ColumnName ?? variable.PlcVariable?.DisplayName ?? $"Column{variable.ColumnOrder}";
            // CSV 이스케이프
            if (columnName.Contains(config.Delimiter) || columnName.Contains("\""))
            {
                // With a comma delimiter, A,B becomes "A,B", and Say "hi" becomes "Say ""hi""".
                columnName = "\"" + columnName.Replace("\"", "\"\"") + "\"";
            }
            sb.Append(columnName);
        }

        return sb.ToString();
    }

    /// <summary>
    /// 레코드 생성
    /// </summary>
    private string BuildRecord(LogFileDefinition config, Dictionary<int, object?> values)
    {
        var sb = new StringBuilder();

        // 타임스탬프
        var timestamp = DateTime.Now.ToString(config.TimestampFormat, CultureInfo.InvariantCulture);
        sb.Append(timestamp);

        foreach (var variable in config.Variables.OrderBy(v => v.ColumnOrder))
        {
            sb.Append(config.Delimiter);

            // A missing value still leaves its delimiter, so every row has as many columns as the
            // header.
            if (values.TryGetValue(variable.Id, out var value))
            {
                var strValue = FormatValue(value);
                // CSV 이스케이프
                if (strValue.Contains(config.Delimiter) || strValue.Contains("\""))
                {
                    strValue = "\"" + strValue.Replace("\"", "\"\"") + "\"";
                }
                sb.Append(strValue);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 값 포맷팅
    /// </summary>
    private static string FormatValue(object? value)
    {
        // Numbers are formatted with G in the invariant culture, so the decimal separator is
        // always a period whatever the machine's culture. Booleans become TRUE or FALSE, and null
        // becomes an empty cell.
        return value switch
        {
            null => "",
            bool b => b ? "TRUE" : "FALSE",
            float f => f.ToString("G", CultureInfo.InvariantCulture),
            double d => d.ToString("G", CultureInfo.InvariantCulture),
            decimal m => m.ToString("G", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };
    }

    /// <summary>
    /// 상태 조회
    /// </summary>
    public FileLoggerStatus GetStatus()
    {
        lock (_lock)
        {
            return new FileLoggerStatus
            {
                LogFileId = _config.Id,
                LogFileName = _config.Name,
                IsActive = _config.IsEnabled && _loggingTask != null && !_loggingTask.IsCompleted,
                CurrentFilePath = _currentFilePath,
                CurrentFileSizeBytes = _currentFileSize,
                RecordsWritten = _recordsWritten,
                LastWriteTime = _lastWriteTime,
                LastError = _lastError
            };
        }
    }

    public void Dispose()
    {
        // Unlike StopAsync, Dispose cancels the loop without awaiting it, then closes the writer
        // under the lock.
        _cts?.Cancel();
        _cts?.Dispose();
        lock (_lock)
        {
            _currentWriter?.Dispose();
            _currentWriter = null;
        }
    }
}
