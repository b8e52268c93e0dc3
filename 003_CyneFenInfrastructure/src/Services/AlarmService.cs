/*
 * Raises alarms from PLC variable changes by checking stored rule conditions, and clears them
 * again. The constructor subscribes to the PLC service's value-change event, and changes are
 * handled only between StartMonitoringAsync and StopMonitoringAsync. Each change is evaluated on a
 * thread-pool task that opens its own DI scope for the rule and log repositories. An in-memory
 * state per rule, and the time its condition first became true, are shared by those tasks and by
 * the manual clear path. Triggers write a log and raise AlarmTriggered, and clears raise
 * AlarmCleared.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Repositories;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.Services;

public class AlarmService : IAlarmService, IDisposable
{
    private readonly ILogger<AlarmService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IPlcService _plcService;
    /// <summary>
    /// Keyed by rule id. A compare-and-swap on this map from Inactive to Active decides which
    /// evaluation may write a new alarm log.
    /// </summary>
    private readonly ConcurrentDictionary<int, AlarmState> _alarmStates = new();
    /// <summary>
    /// Keyed by rule id; holds the moment the rule's condition became true and stayed true. It is
    /// removed as soon as an evaluation finds the condition false.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTime> _alarmStartTimes = new();
    private CancellationTokenSource? _cts;
    private bool _isRunning;
    private bool _disposed;

    public event EventHandler<AlarmTriggeredEventArgs>? AlarmTriggered;
    public event EventHandler<long>? AlarmCleared;

    public AlarmService(
        ILogger<AlarmService> logger,
        IServiceScopeFactory scopeFactory,
        IPlcService plcService)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _plcService = plcService;

        // Subscribe to PLC variable changes for alarm evaluation
        _plcService.VariableValueChanged += OnVariableValueChanged;
    }

    /// <summary>
    /// TryAdd keeps any state already recorded, so calling this again does not reset an Active rule
    /// to Inactive.
    /// </summary>
    public async Task InitializeAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var alarmRuleRepo = scope.ServiceProvider.GetRequiredService<IAlarmRuleRepository>();

        var rules = await alarmRuleRepo.GetEnabledRulesAsync();
        foreach (var rule in rules)
        {
            _alarmStates.TryAdd(rule.Id, AlarmState.Inactive);
        }

        _logger.LogInformation("AlarmService initialized with {Count} rules", rules.Count());
    }

    /// <summary>
    /// _isRunning is set before the rules are loaded, so value changes arriving during
    /// initialization are already evaluated.
    /// </summary>
    public async Task StartMonitoringAsync()
    {
        if (_isRunning) return;

        _cts = new CancellationTokenSource();
        _isRunning = true;

        // Initialize alarm states
        await InitializeAsync();

        _logger.LogInformation("Alarm monitoring started");
    }

    /// <summary>
    /// Clearing the flag makes the handler ignore later changes; evaluations already running on the
    /// thread pool still finish.
    /// </summary>
    public Task StopMonitoringAsync()
    {
        if (!_isRunning) return Task.CompletedTask;

        _cts?.Cancel();
        _isRunning = false;

        _logger.LogInformation("Alarm monitoring stopped");
        return Task.CompletedTask;
    }

    public async Task<IEnumerable<ActiveAlarmDto>> GetActiveAlarmsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var alarmLogRepo = scope.ServiceProvider.GetRequiredService<IAlarmLogRepository>();

        var alarms = await alarmLogRepo.GetActiveAlarmsAsync();
        // A log whose rule is not loaded is reported as "Unknown" with Info severity.
        return alarms.Select(log => new ActiveAlarmDto
        {
            Id = log.Id,
            AlarmRuleId = log.AlarmRuleId,
            AlarmName = log.AlarmRule?.Name ?? "Unknown",
            Severity = log.AlarmRule?.Severity ?? AlarmSeverity.Info,
            State = log.State,
            TriggeredAt = log.TriggeredAt,
            TriggerValue = log.TriggerValue
        });
    }

    public async Task AcknowledgeAlarmAsync(long alarmLogId, string acknowledgedBy)
    {
        using var scope = _scopeFactory.CreateScope();
        var alarmLogRepo = scope.ServiceProvider.GetRequiredService<IAlarmLogRepository>();

        // Only the log is updated here; the in-memory rule state is not touched.
        await alarmLogRepo.AcknowledgeAsync(alarmLogId, acknowledgedBy);

        _logger.LogInformation("Alarm {AlarmLogId} acknowledged by {User}",
            alarmLogId, acknowledgedBy);
    }

    /// <summary>
    /// An unknown id does nothing, and no AlarmCleared event is raised.
    /// </summary>
    public async Task ClearAlarmAsync(long alarmLogId)
    {
        using var scope = _scopeFactory.CreateScope();
        var alarmLogRepo = scope.ServiceProvider.GetRequiredService<IAlarmLogRepository>();

        var log = await alarmLogRepo.GetByIdAsync(alarmLogId);
        if (log != null)
        {
            await alarmLogRepo.ClearAsync(alarmLogId);

            // Update alarm state
            _alarmStates.AddOrUpdate(log.AlarmRuleId, AlarmState.Inactive, (_, _) => AlarmState.Inactive);

            AlarmCleared?.Invoke(this, alarmLogId);

            _logger.LogInformation("Alarm {AlarmLogId} cleared", alarmLogId);
        }
    }

    /// <summary>
    /// Runs on the PLC service's thread; the work is moved to the thread pool so the publisher is
    /// not blocked. Exceptions are logged, because nothing awaits the task.
    /// </summary>
    private void OnVariableValueChanged(object? sender, VariableValueChangedEventArgs e)
    {
        if (!_isRunning) return;

        // Fire and forget alarm evaluation
        _ = Task.Run(async () =>
        {
            try
            {
                await EvaluateAlarmsForVariableAsync(e.SymbolPath, e.Value);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error evaluating alarms for variable {SymbolPath}", e.SymbolPath);
            }
        });
    }

    /// <summary>
    /// A new scope per change keeps repository instances apart across the concurrent evaluations
    /// started by the handler.
    /// </summary>
    private async Task EvaluateAlarmsForVariableAsync(string symbolPath, object? value)
    {
        using var scope = _scopeFactory.CreateScope();
        var alarmRuleRepo = scope.ServiceProvider.GetRequiredService<IAlarmRuleRepository>();
        var alarmLogRepo = scope.ServiceProvider.GetRequiredService<IAlarmLogRepository>();

        // Get rules that might be affected by this variable
        var rules = await alarmRuleRepo.GetEnabledRulesAsync();

        // Every enabled rule is reloaded on each change, and a rule matches when its condition
        // names the symbol path as a whole, not as the start or end of a longer path.
        foreach (var rule in rules.Where(r => Regex.IsMatch(r.Condition, $@"(?<![\w.]){Regex.Escape(symbolPath)}(?![\w.\[])")))
        {
            // Covers rules that were enabled after InitializeAsync ran.
            _alarmStates.TryAdd(rule.Id, AlarmState.Inactive);

            var conditionMet = EvaluateCondition(rule.Condition, symbolPath, value);

            if (conditionMet)
            {
                // Track when condition first became true
                _alarmStartTimes.TryAdd(rule.Id, DateTime.UtcNow);

                if (_alarmStartTimes.TryGetValue(rule.Id, out var startTime))
                {
                    // The duration is only checked when a new value arrives. For DurationMs 5000,
                    // a first true reading at t gives about 0 ms and no trigger, and a true
                    // reading at t+6 s gives 6000 ≥ 5000 and triggers. A null DurationMs triggers
                    // on the first true reading.
                    var duration = DateTime.UtcNow - startTime;

                    // Check if duration requirement is met
                    if (duration.TotalMilliseconds >= (rule.DurationMs ?? 0))
                    {
                        // Only the evaluation that moves the rule from Inactive to Active triggers
                        if (_alarmStates.TryUpdate(rule.Id, AlarmState.Active, AlarmState.Inactive))
                        {
                            // The trigger value is the raw value's ToString, or null when the
                            // value is null.
                            await TriggerAlarmAsync(rule, value?.ToString(), alarmLogRepo);
                        }
                    }
                }
            }
            else
            {
                // Condition no longer met, reset start time
                _alarmStartTimes.TryRemove(rule.Id, out _);

                // Check if alarm should be auto-cleared
                if (_alarmStates.TryGetValue(rule.Id, out var state) &&
                    (state == AlarmState.Active || state == AlarmState.Acknowledged))
                {
                    // Find and clear active alarm
                    var activeLog = (await alarmLogRepo.GetActiveAlarmsAsync())
                        .FirstOrDefault(l => l.AlarmRuleId == rule.Id && l.State != AlarmState.Cleared);

                    // When no open log is found, the rule's state stays Active or Acknowledged.
                    if (activeLog != null)
                    {
                        await alarmLogRepo.ClearAsync(activeLog.Id);
                        _alarmStates.AddOrUpdate(rule.Id, AlarmState.Inactive, (_, _) => AlarmState.Inactive);
                        AlarmCleared?.Invoke(this, activeLog.Id);

                        _logger.LogInformation("Alarm {RuleName} auto-cleared (condition no longer met)",
                            rule.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The caller has already marked the rule Active; writes the log and notifies subscribers.
    /// </summary>
    private async Task TriggerAlarmAsync(AlarmRule rule, string? triggerValue, IAlarmLogRepository alarmLogRepo)
    {
        // Uses UTC, like the start times above.
        var log = new AlarmLog
        {
            AlarmRuleId = rule.Id,
            State = AlarmState.Active,
            TriggeredAt = DateTime.UtcNow,
            TriggerValue = triggerValue
        };

        await alarmLogRepo.AddAsync(log);

        _alarmStates.AddOrUpdate(rule.Id, AlarmState.Active, (_, _) => AlarmState.Active);

        // Built after AddAsync so the DTO carries the log's Id as it stands once the repository
        // has stored it.
        var dto = new ActiveAlarmDto
        {
            Id = log.Id,
            AlarmRuleId = rule.Id,
            AlarmName = rule.Name,
            Severity = rule.Severity,
            State = AlarmState.Active,
            TriggeredAt = log.TriggeredAt,
            TriggerValue = triggerValue
        };

        // Subscribers run on the evaluation's thread-pool thread, not the PLC thread.
        AlarmTriggered?.Invoke(this, new AlarmTriggeredEventArgs { Alarm = dto });

        _logger.LogWarning("Alarm triggered: {RuleName} (Severity: {Severity})",
            rule.Name, rule.Severity);
    }

    /// <summary>
    /// Simple condition evaluator. Supports basic comparisons.
    /// Examples: 
    ///   - "MAIN.bMotorOverload == TRUE"
    ///   - "MAIN.nCounter > 100"
    ///   - "MAIN.fTemperature >= 80.5"
    /// </summary>
    private bool EvaluateCondition(string condition, string symbolPath, object? value)
    {
        try
        {
            // A plain substring test; the caller's regex has already done the whole-path match.
            if (!condition.Contains(symbolPath))
                return false;

            // Parse the condition - this is a simple implementation
            var operators = new[] { ">=", "<=", "!=", "==", ">", "<" };
            string? op = null;
            string? rightOperand = null;

            foreach (var oper in operators)
            {
                // The first operator in list order that appears anywhere wins, not the leftmost
                // one. Requiring idx > 0 rejects a condition that starts with the operator.
                var idx = condition.IndexOf(oper);
                if (idx > 0)
                {
                    op = oper;
                    // Everything after the operator is the right operand. For "MAIN.nCounter >
                    // 100" this is "100".
                    rightOperand = condition.Substring(idx + oper.Length).Trim();
                    break;
                }
            }

            // A null value never meets any condition, "!=" included.
            if (op == null || rightOperand == null || value == null)
                return false;

            // Try to compare based on value type; both sides are read with the invariant culture,
            // so a point is always the decimal separator.
            if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out var numValue) &&
                double.TryParse(rightOperand, CultureInfo.InvariantCulture, out var numRight))
            {
                // Equality allows a tolerance of 0.0001, so 80.50001 == 80.5 is true (the
                // difference is 0.00001).
                return op switch
                {
                    ">" => numValue > numRight,
                    "<" => numValue < numRight,
                    ">=" => numValue >= numRight,
                    "<=" => numValue <= numRight,
                    "==" => Math.Abs(numValue - numRight) < 0.0001,
                    "!=" => Math.Abs(numValue - numRight) >= 0.0001,
                    _ => false
                };
            }

            // Boolean comparison
            if (bool.TryParse(value.ToString(), out var boolValue) &&
                bool.TryParse(rightOperand, out var boolRight))
            {
                // bool.TryParse ignores case, so "TRUE" in a condition matches a value whose
                // ToString gives "True". Relational operators on booleans give false.
                return op switch
                {
                    "==" => boolValue == boolRight,
                    "!=" => boolValue != boolRight,
                    _ => false
                };
            }

            // String comparison
            return op switch
            {
                "==" => value.ToString() == rightOperand,
                "!=" => value.ToString() != rightOperand,
                _ => false
            };
        }
        catch (Exception ex)
        {
            // Any parse or conversion failure counts as the condition not being met.
            _logger.LogError(ex, "Error evaluating condition: {Condition}", condition);
            return false;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The event is detached only on an explicit Dispose. The flag makes repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _plcService.VariableValueChanged -= OnVariableValueChanged;
            }
            _disposed = true;
        }
    }
}
