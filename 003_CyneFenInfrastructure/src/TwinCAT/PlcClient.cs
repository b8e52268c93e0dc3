/*
 * Wraps one TwinCAT ADS connection to the PLC described by a PlcConnection, and offers async
 * reads, writes, symbol browsing and reactive change subscriptions on top of it. A successful
 * connect starts a repeating health-check timer. When that check finds the client gone or a
 * ReadState call failing, it marks the state Disconnected and arms a one-shot reconnect timer. The
 * reconnect timer rebuilds the client and either restarts monitoring or arms itself again with a
 * longer delay, until the attempt limit is reached. Subscriptions, last values and variable
 * handles are kept per symbol path in concurrent dictionaries, and reconnect, disconnect and
 * dispose all clear them. StateChanged fires only when the state value actually changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Ads.Reactive;
using TwinCAT.Ads.TypeSystem;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.TwinCAT;

/// <summary>
/// Wrapper for TwinCAT ADS client with caching and subscription management
/// </summary>
public class PlcClient : IDisposable
{
    private readonly ILogger<PlcClient> _logger;
    private readonly PlcConnection _config;
    // Notifications, reconnects and callers on several threads use these at once.
    private readonly ConcurrentDictionary<string, IDisposable> _subscriptions = new();
    /// <summary>
    /// Last value per symbol path. Only subscription notifications fill it, and unsubscribing or
    /// clearing empties it.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _variableCache = new();
    /// <summary>
    /// Variable handles per symbol path, used only by the generic read and write. They are created
    /// on the current client and deleted through it before that client is replaced.
    /// </summary>
    private readonly ConcurrentDictionary<string, uint> _variableHandles = new();
    private AdsClient? _adsClient;
    private bool _disposed;
    private System.Threading.Timer? _reconnectTimer;
    private System.Threading.Timer? _connectionCheckTimer;
    /// <summary>
    /// Counts attempts since the last successful connect or explicit ConnectAsync.
    /// ScheduleReconnect and TryReconnectAsync compare it with MaxReconnectAttempts.
    /// </summary>
    private int _reconnectAttempts = 0;
    private const int MaxReconnectAttempts = 10;
    private const int ReconnectIntervalMs = 5000;
    private const int ConnectionCheckIntervalMs = 3000;
    /// <summary>
    /// True from the moment a reconnect is scheduled until that attempt finishes. While it is set,
    /// health checks are skipped and further scheduling is ignored.
    /// </summary>
    private bool _isReconnecting = false;
    /// <summary>
    /// Cleared by DisconnectAsync and Dispose, so failures after a manual disconnect no longer
    /// schedule new attempts.
    /// </summary>
    private bool _autoReconnectEnabled = true;
    private readonly object _reconnectLock = new();

    public int PlcId => _config.Id;
    /// <summary>
    /// Set only through SetState, so it can lag the real link by up to one check interval.
    /// </summary>
    public PlcConnectionState State { get; private set; } = PlcConnectionState.Disconnected;
    public string? LastError { get; private set; }
    
    /// <summary>
    /// Returns true if the underlying ADS client reports as connected
    /// </summary>
    public bool IsReallyConnected => _adsClient?.IsConnected ?? false;

    // Events
    public event EventHandler<PlcConnectionState>? StateChanged;
    /// <summary>
    /// Raised on the notification thread, after the cache is updated and before the subscriber's
    /// OnNext.
    /// </summary>
    public event EventHandler<(string SymbolPath, object? Value, DateTime Timestamp)>? ValueChanged;

    /// <summary>
    /// Does not connect; ConnectAsync must be called before any read, write, browse or subscribe.
    /// </summary>
    public PlcClient(PlcConnection config, ILogger<PlcClient> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Connect to PLC
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        try
        {
            SetState(PlcConnectionState.Connecting);
            // An explicit connect starts a fresh retry budget and turns auto-reconnect back on
            // after a manual disconnect.
            _reconnectAttempts = 0;
            _autoReconnectEnabled = true;

            // A new client is created on every call and is held in the field used by all other
            // members.
            _adsClient = new AdsClient();

            // Parse AmsNetId
            var amsNetId = AmsNetId.Parse(_config.AmsNetId);
            var port = _config.Port;

            // Connect is blocking, so it runs on the thread pool.
            await Task.Run(() =>
            {
                _adsClient.Connect(amsNetId, port);
            });

            if (_adsClient.IsConnected)
            {
                SetState(PlcConnectionState.Connected);
                _logger.LogInformation("Connected to PLC {Name} ({AmsNetId}:{Port})", 
                    _config.Name, _config.AmsNetId, _config.Port);
                
                // Start monitoring connection health
                StartConnectionMonitoring();
                return true;
            }

            // Routes a connect that did not throw but left the client disconnected into the same
            // failure path.
            throw new Exception("Connection failed - client not connected");
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            SetState(PlcConnectionState.Error);
            _logger.LogError(ex, "Failed to connect to PLC {Name}", _config.Name);
            
            // Schedule reconnect on initial connection failure too
            if (_autoReconnectEnabled)
            {
                // The method still returns false at once; the retry runs later on the reconnect
                // timer. A config whose AmsNetId cannot be parsed fails the same way on every
                // attempt until the limit.
                ScheduleReconnect();
            }
            return false;
        }
    }

    /// <summary>
    /// Start periodic connection health monitoring
    /// </summary>
    private void StartConnectionMonitoring()
    {
        // Stopping first leaves at most one check timer, even after a reconnect calls this again.
        StopConnectionMonitoring();
        
        // First check after 3000 ms, then every 3000 ms on a thread-pool thread.
        _connectionCheckTimer = new System.Threading.Timer(
            CheckConnectionStatus,
            null,
            ConnectionCheckIntervalMs,
            ConnectionCheckIntervalMs);
    }

    /// <summary>
    /// Stop connection monitoring
    /// </summary>
    private void StopConnectionMonitoring()
    {
        _connectionCheckTimer?.Dispose();
        _connectionCheckTimer = null;
    }

    /// <summary>
    /// Check if the ADS client is still connected
    /// </summary>
    private void CheckConnectionStatus(object? state)
    {
        // Skipped while a reconnect is pending, so a check cannot schedule a second one.
        if (_disposed || _isReconnecting)
            return;

        try
        {
            // Check if ADS client reports disconnected or is null
            if (_adsClient == null || !_adsClient.IsConnected)
            {
                // Only a transition out of Connected reacts. If State is already Disconnected or
                // Error, nothing is scheduled from here.
                if (State == PlcConnectionState.Connected)
                {
                    _logger.LogWarning("PLC {Name} connection lost, initiating auto-reconnect", _config.Name);
                    SetState(PlcConnectionState.Disconnected);
                    
                    if (_autoReconnectEnabled)
                    {
                        ScheduleReconnect();
                    }
                }
            }
            else
            {
                // Connection seems OK - verify with a simple read to confirm PLC is responding
                try
                {
                    // A round trip to the target. A success also moves a non-Connected state back
                    // to Connected.
                    _adsClient.ReadState();
                    // Connection is healthy
                    if (State != PlcConnectionState.Connected)
                    {
                        SetState(PlcConnectionState.Connected);
                    }
                }
                catch
                {
                    // ADS client thinks it's connected but read failed - connection is dead
                    if (State == PlcConnectionState.Connected)
                    {
                        _logger.LogWarning("PLC {Name} connection appears dead, initiating auto-reconnect", _config.Name);
                        SetState(PlcConnectionState.Disconnected);
                        
                        if (_autoReconnectEnabled)
                        {
                            ScheduleReconnect();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed so the timer keeps firing.
            _logger.LogError(ex, "Error checking connection status for PLC {Name}", _config.Name);
        }
    }

    /// <summary>
    /// Schedule a reconnect attempt
    /// </summary>
    private void ScheduleReconnect()
    {
        lock (_reconnectLock)
        {
            // Duplicate requests while one is pending are ignored.
            if (_isReconnecting || _disposed)
                return;
                
            // The counter resets only on a successful reconnect or an explicit ConnectAsync.
            if (_reconnectAttempts >= MaxReconnectAttempts)
            {
                _logger.LogError("PLC {Name} max reconnect attempts ({Max}) reached, giving up", 
                    _config.Name, MaxReconnectAttempts);
                SetState(PlcConnectionState.Error);
                LastError = $"Max reconnect attempts ({MaxReconnectAttempts}) reached";
                return;
            }

            _isReconnecting = true;
            _reconnectAttempts++;
            
            // Backoff: 5s, 10s, 15s, then 15s max
            var delayMs = ReconnectIntervalMs * Math.Min(_reconnectAttempts, 3);
            
            _logger.LogInformation("PLC {Name} scheduling reconnect attempt {Attempt}/{Max} in {Delay}ms", 
                _config.Name, _reconnectAttempts, MaxReconnectAttempts, delayMs);

            // Only the newest reconnect timer is kept.
            _reconnectTimer?.Dispose();
            // The timer fires once because its period is Infinite. The async work runs in a Task
            // nobody awaits, so its errors are caught and logged here.
            _reconnectTimer = new System.Threading.Timer(_ =>
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await TryReconnectAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in reconnect timer callback for PLC {Name}", _config.Name);
                    }
                });
            }, null, delayMs, System.Threading.Timeout.Infinite);
        }
    }

    /// <summary>
    /// Attempt to reconnect to PLC
    /// </summary>
    private async Task TryReconnectAsync()
    {
        try
        {
            _logger.LogInformation("PLC {Name} attempting reconnect (attempt {Attempt}/{Max})", 
                _config.Name, _reconnectAttempts, MaxReconnectAttempts);

            // Clean up existing client
            try
            {
                // Subscriptions and the cache are dropped, and handles are deleted through the old
                // client before it is disposed. Existing observers get neither more values nor
                // completion, so callers must subscribe again.
                UnsubscribeAll();
                ClearAllHandles();
                _adsClient?.Disconnect();
                _adsClient?.Dispose();
                _adsClient = null;
            }
            catch { /* Ignore cleanup errors */ }

            SetState(PlcConnectionState.Connecting);

            _adsClient = new AdsClient();
            var amsNetId = AmsNetId.Parse(_config.AmsNetId);

            await Task.Run(() =>
            {
                _adsClient.Connect(amsNetId, _config.Port);
            });

            if (_adsClient.IsConnected)
            {
                // A success restores the full retry budget.
                _reconnectAttempts = 0;
                SetState(PlcConnectionState.Connected);
                _logger.LogInformation("PLC {Name} reconnected successfully", _config.Name);
                
                // The flag is cleared before monitoring restarts, so health checks resume.
                lock (_reconnectLock)
                {
                    _isReconnecting = false;
                }
                
                StartConnectionMonitoring();
            }
            else
            {
                throw new Exception("Reconnection failed - client not connected");
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            _logger.LogWarning(ex, "PLC {Name} reconnect attempt {Attempt} failed: {Message}", 
                _config.Name, _reconnectAttempts, ex.Message);
            
            // The flag must be cleared first, because ScheduleReconnect returns early while it is
            // set.
            lock (_reconnectLock)
            {
                _isReconnecting = false;
            }
            
            // Retry
            if (_autoReconnectEnabled && _reconnectAttempts < MaxReconnectAttempts)
            {
                ScheduleReconnect();
            }
            else
            {
                SetState(PlcConnectionState.Error);
            }
        }
    }

    /// <summary>
    /// Disconnect from PLC
    /// </summary>
    public async Task DisconnectAsync()
    {
        try
        {
            // Set first so a running health check or failed attempt does not schedule new
            // reconnects.
            _autoReconnectEnabled = false; // Disable auto-reconnect on manual disconnect
            StopConnectionMonitoring();
            // Disposing the timer stops a reconnect that has not fired yet.
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
            // A reconnect that was scheduled and is now cancelled no longer holds the flag.
            lock (_reconnectLock)
            {
                _isReconnecting = false;
            }
            
            // Unsubscribe all
            UnsubscribeAll();

            // Clear variable handles
            ClearAllHandles();

            if (_adsClient != null)
            {
                // Disconnect is blocking, so it runs on the thread pool.
                await Task.Run(() => _adsClient.Disconnect());
                _adsClient.Dispose();
                _adsClient = null;
            }

            SetState(PlcConnectionState.Disconnected);
            _logger.LogInformation("Disconnected from PLC {Name}", _config.Name);
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown; if one occurs before the final SetState, State stays
            // as it was.
            _logger.LogError(ex, "Error disconnecting from PLC {Name}", _config.Name);
        }
    }

    /// <summary>
    /// Read variable value
    /// </summary>
    public async Task<object?> ReadVariableAsync(string symbolPath)
    {
        // Because the method is async, the not-connected error reaches the caller through the
        // returned task.
        EnsureConnected();

        try
        {
            return await Task.Run(() =>
            {
                // Use the symbol-based read which returns IAdsSymbol
                var symbol = _adsClient!.ReadSymbol(symbolPath);
                return _adsClient.ReadValue(symbol);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read variable {SymbolPath} from PLC {Name}", symbolPath, _config.Name);
            // Rethrown after logging so callers see the original error.
            throw;
        }
    }

    /// <summary>
    /// Read variable value with type
    /// </summary>
    public async Task<T?> ReadVariableAsync<T>(string symbolPath)
    {
        EnsureConnected();

        try
        {
            return await Task.Run(() =>
            {
                // Created on first use of a path and reused afterwards. ReadAny<T> reads the data
                // as T, so T must match the PLC variable's layout.
                var handle = GetOrCreateHandle(symbolPath);
                return _adsClient!.ReadAny<T>(handle);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read variable {SymbolPath} from PLC {Name}", symbolPath, _config.Name);
            throw;
        }
    }

    /// <summary>
    /// Read multiple variables
    /// </summary>
    public async Task<Dictionary<string, object?>> ReadVariablesAsync(IEnumerable<string> symbolPaths)
    {
        // Paths are read one after another, one round trip each. An empty input gives an empty
        // dictionary, and a repeated path is read again, with the last result kept.
        var result = new Dictionary<string, object?>();

        foreach (var path in symbolPaths)
        {
            try
            {
                result[path] = await ReadVariableAsync(path);
            }
            catch
            {
                // Any failure, including not connected, stores null, so null can mean either a
                // failed read or a null value.
                result[path] = null;
            }
        }

        return result;
    }

    /// <summary>
    /// Write variable value - uses symbol's native type to ensure correct write
    /// </summary>
    public async Task WriteVariableAsync(string symbolPath, object value)
    {
        EnsureConnected();

        try
        {
            await Task.Run(() =>
            {
                // Read symbol first to get its native CLR type
                var symbol = _adsClient!.ReadSymbol(symbolPath);
                // The symbol's PLC type name selects the conversion, so the same JSON number is
                // written as different CLR types for different symbols.
                var convertedValue = ConvertJsonElementToClrType(value, symbol.DataType.Name);
                _adsClient.WriteValue(symbol, convertedValue);
            });
            // Logs the value as passed in, before conversion.
            _logger.LogDebug("Wrote value {Value} to {SymbolPath} on PLC {Name}", value, symbolPath, _config.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write variable {SymbolPath} on PLC {Name}", symbolPath, _config.Name);
            throw;
        }
    }

    /// <summary>
    /// Convert JsonElement to CLR type based on PLC data type
    /// </summary>
    private object ConvertJsonElementToClrType(object value, string plcDataType)
    {
        // Non-JSON values go to WriteValue unchanged.
        if (value is not System.Text.Json.JsonElement jsonElement)
        {
            // Already a CLR type, return as-is
            return value;
        }
        
        // Lower-casing lets "DINT" and "dint" match the same case.
        var dataTypeLower = plcDataType.ToLowerInvariant();
        
        // A JSON number converts to the CLR type of the PLC type's size, for example 42 for "dint"
        // becomes int 42. The Get methods throw for a non-integral or out-of-range number such as
        // 1.5, and WriteVariableAsync logs and rethrows that error. Unlisted types give long 3 for
        // 3 and double 3.5 for 3.5. JSON null becomes an empty string, and objects or arrays
        // become their raw JSON text.
        return jsonElement.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => jsonElement.GetString() ?? string.Empty,
            System.Text.Json.JsonValueKind.Number => dataTypeLower switch
            {
                // Integer types
                "bool" or "bit" => jsonElement.GetInt32() != 0,
                "int" => jsonElement.GetInt16(),
                "sint" or "int8" => (sbyte)jsonElement.GetInt32(),
                "byte" or "usint" or "uint8" => (byte)jsonElement.GetInt32(),
                "int16" => (short)jsonElement.GetInt32(),
                "word" or "uint" or "uint16" => jsonElement.GetUInt16(),
                "dint" or "int32" => jsonElement.GetInt32(),
                "dword" or "udint" or "uint32" => jsonElement.GetUInt32(),
                "lint" or "int64" => jsonElement.GetInt64(),
                "lword" or "ulint" or "uint64" => jsonElement.GetUInt64(),
                // Float types
                "real" or "float" => (float)jsonElement.GetSingle(),
                "lreal" or "double" => jsonElement.GetDouble(),
                // Default: try int64 first, fallback to double
                _ => jsonElement.TryGetInt64(out var intVal) ? intVal : (object)jsonElement.GetDouble()
            },
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Null => string.Empty,
            _ => jsonElement.GetRawText()
        };
    }

    /// <summary>
    /// Write variable value with type
    /// </summary>
    public async Task WriteVariableAsync<T>(string symbolPath, T value)
    {
        EnsureConnected();

        try
        {
            await Task.Run(() =>
            {
                // Uses the cached handle with no conversion; value is written as the binary layout
                // of T.
                var handle = GetOrCreateHandle(symbolPath);
                _adsClient!.WriteAny(handle, value);
            });
            _logger.LogDebug("Wrote value {Value} to {SymbolPath} on PLC {Name}", value, symbolPath, _config.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write variable {SymbolPath} on PLC {Name}", symbolPath, _config.Name);
            throw;
        }
    }

    /// <summary>
    /// Browse PLC symbols
    /// </summary>
    public async Task<List<SymbolInfo>> BrowseSymbolsAsync(string? parentPath = null)
    {
        EnsureConnected();

        try
        {
            return await Task.Run(() =>
            {
                // Flat mode lists every symbol by its full instance path, so "below parentPath" is a
                // prefix match on "parentPath.".
                var loader = SymbolLoaderFactory.Create(_adsClient!, new SymbolLoaderSettings(SymbolsLoadMode.Flat));
                var symbols = new List<SymbolInfo>();
                foreach (var symbol in loader.Symbols)
                {
                    // A null parentPath returns every symbol. The match is case-insensitive and
                    // includes all descendants: "MAIN" matches "MAIN.a" and "MAIN.fb.x", but not
                    // "MAIN" itself or "MAINX.y".
                    if (parentPath != null &&
                        !symbol.InstancePath.StartsWith(parentPath + ".", StringComparison.OrdinalIgnoreCase))
                        continue;

                    symbols.Add(new SymbolInfo
                    {
                        Name = symbol.InstanceName,
                        Path = symbol.InstancePath,
                        DataType = symbol.TypeName
                    });
                }
                return symbols;
            });
        }
        catch (Exception ex)
        {
            // Logged with the requested parent and rethrown.
            _logger.LogError(ex, "Failed to browse symbols below {ParentPath} on PLC {Name}", parentPath, _config.Name);
            throw;
        }
    }

    /// <summary>
    /// Subscribe to variable changes
    /// </summary>
    public IObservable<VariableValueDto> SubscribeVariable(string symbolPath)
    {
        // The connection is checked when the observable is built, not when it is subscribed.
        EnsureConnected();

        // The body runs once per subscriber, so each subscriber gets its own ADS notification.
        return Observable.Create<VariableValueDto>(observer =>
        {
            try
            {
                // First read the symbol to get a typed IAdsSymbol
                var symbol = _adsClient!.ReadSymbol(symbolPath);
                
                var subscription = _adsClient.WhenNotification(symbol, NotificationSettings.Default)
                    .Subscribe(result =>
                    {
                        var timestamp = result.TimeStamp.DateTime;
                        var dto = new VariableValueDto
                        {
                            VariableId = 0,
                            SymbolPath = symbolPath,
                            Value = result.Value,
                            Timestamp = timestamp,
                            IsValid = true
                        };

                        // The cache is updated before the event and the observer, so their
                        // handlers already see the new value through GetCachedValue.
                        _variableCache[symbolPath] = result.Value;
                        ValueChanged?.Invoke(this, (symbolPath, result.Value, timestamp));
                        observer.OnNext(dto);
                    }, ex =>
                    {
                        _logger.LogError(ex, "Error in subscription for {SymbolPath}", symbolPath);
                        observer.OnError(ex);
                    });

                // Keyed by path, so a second subscription to the same path overwrites the stored
                // disposable.
                _subscriptions[symbolPath] = subscription;

                // Disposing the caller's subscription stops the notification and removes the path
                // entry.
                return () =>
                {
                    subscription.Dispose();
                    _subscriptions.TryRemove(symbolPath, out _);
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to subscribe to {SymbolPath}", symbolPath);
                // Setup errors, such as an unknown symbol, reach the subscriber as OnError, and
                // the returned disposer does nothing.
                observer.OnError(ex);
                return () => { };
            }
        });
    }

    /// <summary>
    /// Unsubscribe from variable
    /// </summary>
    public void UnsubscribeVariable(string symbolPath)
    {
        // An unknown path does nothing. Observers of a removed subscription receive no completion.
        if (_subscriptions.TryGetValue(symbolPath, out var subscription))
        {
            subscription.Dispose();
            _subscriptions.TryRemove(symbolPath, out _);
            _variableCache.TryRemove(symbolPath, out _);
        }
    }

    /// <summary>
    /// Unsubscribe all variables
    /// </summary>
    public void UnsubscribeAll()
    {
        // Enumerating Values works on a snapshot, so entries added meanwhile are not disposed here
        // but are still removed by Clear.
        foreach (var subscription in _subscriptions.Values)
        {
            subscription.Dispose();
        }
        _subscriptions.Clear();
        _variableCache.Clear();
    }

    /// <summary>
    /// Get cached value
    /// </summary>
    public object? GetCachedValue(string symbolPath)
    {
        // Returns null both for a path never notified and for a notified null value.
        return _variableCache.GetValueOrDefault(symbolPath);
    }

    #region Private Methods

    private uint GetOrCreateHandle(string symbolPath)
    {
        // Locked so that two callers of one path do not both create a handle and lose one.
        lock (_variableHandles)
        {
            if (!_variableHandles.TryGetValue(symbolPath, out var handle))
            {
                // One round trip to the PLC; happens only once per path until the handles are
                // cleared.
                handle = _adsClient!.CreateVariableHandle(symbolPath);
                _variableHandles[symbolPath] = handle;
            }
            return handle;
        }
    }

    private void ClearAllHandles()
    {
        if (_adsClient != null)
        {
            foreach (var handle in _variableHandles.Values)
            {
                // Each deletion failure is ignored so the remaining handles are still tried and
                // the map is still cleared.
                try { _adsClient.DeleteVariableHandle(handle); }
                catch { }
            }
        }
        _variableHandles.Clear();
    }

    /// <summary>
    /// Checks the client itself, not State, so it passes or fails even where State disagrees.
    /// </summary>
    private void EnsureConnected()
    {
        if (_adsClient == null || !_adsClient.IsConnected)
        {
            throw new InvalidOperationException("PLC is not connected");
        }
    }

    /// <summary>
    /// Events fire only on a real change, on whatever thread calls this: a caller, a timer or the
    /// thread pool.
    /// </summary>
    private void SetState(PlcConnectionState newState)
    {
        if (State != newState)
        {
            State = newState;
            StateChanged?.Invoke(this, newState);
        }
    }

    #endregion

    /// <summary>
    /// Callers should dispose once they are done; no finalizer is declared.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the client without an explicit Disconnect and raises no state change. Setting
    /// _disposed makes later health checks and ScheduleReconnect return at once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _autoReconnectEnabled = false;
                StopConnectionMonitoring();
                _reconnectTimer?.Dispose();
                _reconnectTimer = null;
                UnsubscribeAll();
                ClearAllHandles();
                _adsClient?.Dispose();
            }
            _disposed = true;
        }
    }
}
