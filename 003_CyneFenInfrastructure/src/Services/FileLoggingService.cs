using System.Collections.Concurrent;
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CyneFen.Infrastructure.Services;

/// <summary>
/// Service for managing multiple file loggers
/// </summary>
public class FileLoggingService : IFileLoggingService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IPlcService _plcService;
    private readonly ILogger<FileLoggingService> _logger;
    
    /// <summary>
    /// Keyed by log file definition Id, so each enabled definition has at most one logger.
    /// </summary>
    private readonly ConcurrentDictionary<int, FileLogger> _loggers = new();
    /// <summary>
    /// One token shared by every logger. StopAsync cancels it, and StartAsync makes a new one, so
    /// the loggers of a later start run again.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private bool _isRunning;

    public bool IsRunning => _isRunning;

    public FileLoggingService(
        IServiceScopeFactory scopeFactory,
        IPlcService plcService,
        ILogger<FileLoggingService> logger)
    {
        _scopeFactory = scopeFactory;
        _plcService = plcService;
        _logger = logger;
    }

    /// <summary>
    /// Start the file logging service and initialize loggers
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Plain bool check, so two concurrent StartAsync calls can both pass and both reload.
        if (_isRunning) return;

        _logger.LogInformation("Starting file logging service...");
        _isRunning = true;
        _cts = new CancellationTokenSource();

        // Load log file configurations and start loggers
        await ReloadConfigurationAsync();

        _logger.LogInformation("File logging service started with {Count} active loggers", _loggers.Count);
    }

    /// <summary>
    /// Stop the file logging service
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_isRunning) return;

        _logger.LogInformation("Stopping file logging service...");
        _isRunning = false;

        _cts.Cancel();

        // Stop all loggers
        foreach (var logger in _loggers.Values)
        {
            await logger.StopAsync();
            logger.Dispose();
        }

        _loggers.Clear();

        _logger.LogInformation("File logging service stopped");
    }

    /// <summary>
    /// Reload configuration from database and update loggers
    /// </summary>
    public async Task ReloadConfigurationAsync()
    {
        // A fresh scope per reload gives a short-lived DbContext, because this service outlives
        // any single scope.
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Get enabled log file definitions
        var logFileDefinitions = await dbContext.LogFileDefinitions
            .Include(l => l.Variables)
                .ThenInclude(v => v.PlcVariable)
            .Where(l => l.IsEnabled)
            .ToListAsync();

        // Any definition that is disabled or deleted is absent from this set, so its logger is
        // removed below.
        var activeIds = logFileDefinitions.Select(l => l.Id).ToHashSet();

        // Remove loggers that are no longer in the configuration or disabled
        var toRemove = _loggers.Keys.Where(id => !activeIds.Contains(id)).ToList();
        foreach (var id in toRemove)
        {
            // TryRemove guards against the entry vanishing between the key snapshot and this loop.
            if (_loggers.TryRemove(id, out var logger))
            {
                await logger.StopAsync();
                logger.Dispose();
                _logger.LogInformation("Removed file logger: {LogFileName}", logger.LogFileName);
            }
        }

        // Add or update loggers
        foreach (var definition in logFileDefinitions)
        {
            // An existing logger is reconfigured in place rather than restarted, so it keeps
            // running across reloads.
            if (_loggers.TryGetValue(definition.Id, out var existingLogger))
            {
                // Update configuration
                existingLogger.UpdateConfiguration(definition);
            }
            else
            {
                // Create new logger
                var newLogger = new FileLogger(definition, _plcService, _logger);
                // The logger starts only if it won the insert. A logger that loses a race is never
                // started or disposed.
                if (_loggers.TryAdd(definition.Id, newLogger))
                {
                    await newLogger.StartAsync(_cts.Token);
                    _logger.LogInformation("Added new file logger: {LogFileName}", definition.Name);
                }
            }
        }
    }

    /// <summary>
    /// Get status of all loggers
    /// </summary>
    public IReadOnlyDictionary<int, FileLoggerStatus> GetLoggerStatuses()
    {
        // Snapshot copy, so callers never see later additions or removals.
        return _loggers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GetStatus());
    }

    public void Dispose()
    {
        // Cancelling first signals loggers to stop before each one is disposed.
        _cts.Cancel();
        _cts.Dispose();

        foreach (var logger in _loggers.Values)
        {
            logger.Dispose();
        }

        _loggers.Clear();
    }
}
