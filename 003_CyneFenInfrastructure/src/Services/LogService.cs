/*
 * Records PLC variable values and system events through repositories, and purges old log entries.
 * The constructor subscribes to the PLC service's value-change event. Each change is handled on a
 * thread-pool task that looks up the variable by symbol path and, if its logging flag is set,
 * passes the value as text to LogVariableValueAsync. Every operation resolves its repositories
 * from a new DI scope. A one-slot semaphore lets only one variable-log write and last-value update
 * run at a time. Dispose unsubscribes from the event and disposes the semaphore.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Repositories;
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Services;

/// <summary>
/// PLC 변수 값 로깅 및 이력 관리 서비스 구현
/// </summary>
public class LogService : ILogService, IDisposable
{
    private readonly ILogger<LogService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IPlcService _plcService;
    /// <summary>
    /// Maps a variable id to the text of its most recently stored value, and is written only while
    /// _logSemaphore is held.
    /// </summary>
    private readonly Dictionary<int, string> _lastVariableValues = new();
    private readonly SemaphoreSlim _logSemaphore = new(1, 1);
    private bool _disposed;

    public LogService(ILogger<LogService> logger, IServiceScopeFactory scopeFactory, IPlcService plcService)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _plcService = plcService;

        // PLC 변수 값 변경 이벤트 구독
        _plcService.VariableValueChanged += OnVariableValueChanged;
    }

    private void OnVariableValueChanged(object? sender, VariableValueChangedEventArgs e)
    {
        // The handler returns immediately and nothing awaits this task, so any exception inside it
        // is caught and written to the logger here.
        _ = Task.Run(async () =>
        {
            try
            {
                // A null value is logged as an empty string.
                var valueStr = e.Value?.ToString() ?? string.Empty;

                using var scope = _scopeFactory.CreateScope();
                var repository = scope.ServiceProvider.GetRequiredService<IPlcVariableRepository>();
                var variable = await repository.GetBySymbolPathAsync(e.SymbolPath);

                if (variable is null)
                {
                    // Changes for symbol paths with no registered variable are dropped without a
                    // log entry.
                    return;
                }

                if (variable.EnableLogging)
                {
                    await LogVariableValueAsync(variable.Id, valueStr);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error logging variable value for {SymbolPath}", e.SymbolPath);
            }
        });
    }

    /// <inheritdoc />
    public async Task LogVariableValueAsync(int variableId, string value)
    {
        // Event tasks can arrive concurrently, and Dictionary is not thread-safe, so the database
        // add and the dictionary write are done one caller at a time.
        await _logSemaphore.WaitAsync();
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<IVariableLogRepository>();

            var log = new VariableLog
            {
                VariableId = variableId,
                Value = value,
                Timestamp = DateTime.UtcNow
            };

            await repository.AddLogAsync(log);
            // The dictionary is updated only after AddLogAsync completes, so a failed write keeps
            // the previous value and rethrows once the semaphore is released.
            _lastVariableValues[variableId] = value;
        }
        finally
        {
            _logSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task LogSystemEventAsync(string level, string category, string message, string? details = null)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<ISystemLogRepository>();

            await repository.AddLogAsync(level, category, message, details);

            // Matching ignores case, so "ERROR" maps to Error, while unrecognised levels such as
            // "Trace" fall back to Information.
            var logLevel = level.ToLowerInvariant() switch
            {
                "error" => LogLevel.Error,
                "warning" => LogLevel.Warning,
                "info" => LogLevel.Information,
                "debug" => LogLevel.Debug,
                _ => LogLevel.Information
            };

            // The logger entry is written only after the repository add succeeds, and failures in
            // either step are caught below.
            _logger.Log(logLevel, "[{Category}] {Message}", category, message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to log system event: {Message}", message);
        }
    }

    /// <inheritdoc />
    public async Task<int> CleanupOldLogsAsync(int daysToKeep)
    {
        // For example, daysToKeep = 30 puts the cutoff 30 days before the current UTC time, and
        // both log tables are cleared up to that point.
        var cutoffDate = DateTime.UtcNow.AddDays(-daysToKeep);

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var variableLogRepo = scope.ServiceProvider.GetRequiredService<IVariableLogRepository>();
            var systemLogRepo = scope.ServiceProvider.GetRequiredService<ISystemLogRepository>();

            await variableLogRepo.DeleteOldLogsAsync(cutoffDate);
            await systemLogRepo.DeleteOldLogsAsync(cutoffDate);

            _logger.LogInformation("Cleaned up old logs before {CutoffDate}", cutoffDate);

            // 로그 정리 완료 이벤트
            await LogSystemEventAsync("Info", "Maintenance",
                $"자동 로그 정리 완료: {daysToKeep}일 이전 로그 삭제됨");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up old logs");
        }

        return 0;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// When disposing is false, only the flag is set, and the event subscription and semaphore are
    /// left untouched.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls do nothing after the first.
        if (!_disposed)
        {
            if (disposing)
            {
                _plcService.VariableValueChanged -= OnVariableValueChanged;
                _logSemaphore.Dispose();
            }
            _disposed = true;
        }
    }
}
