/*
 * Manages TwinCAT ADS connections to several PLCs keyed by integer id, each wrapped in a PlcClient
 * that is stored only once its connect succeeds. Reads, writes, browsing and subscriptions look
 * the client up by id and throw InvalidOperationException when it is absent, while state, error
 * and cached-value queries fall back to defaults. SubscribeVariables turns each client observable
 * into VariableValueChanged events and records the subscription under a "plcId:symbolPath" key, so
 * duplicates are skipped and a per-PLC teardown can find them. Client state changes are relayed as
 * ConnectionStateChanged events. The test and scan methods open short-lived AdsClient instances
 * that are never stored.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using Microsoft.Win32;
using TwinCAT.Ads;
using CyneFen.Core.Interfaces;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;

namespace CyneFen.Infrastructure.TwinCAT;

public class PlcService : IPlcService
{
    private readonly Microsoft.Extensions.Logging.ILogger<PlcService> _logger;
    /// <summary>
    /// Used to give each PlcClient its own typed logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Holds only clients whose ConnectAsync returned true; presence here is what GetClient and
    /// GetConnectedPlcIds treat as connected, while IsConnected also checks the client's own state.
    /// </summary>
    private readonly ConcurrentDictionary<int, PlcClient> _clients = new();
    /// <summary>
    /// Keyed as "plcId:symbolPath" so one PLC's entries can be selected by prefix; values are the
    /// Rx subscriptions created in SubscribeVariables.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDisposable> _subscriptions = new();
    /// <summary>
    /// The error of the last failed connect per id, whose client is not kept, until a connect succeeds.
    /// </summary>
    private readonly ConcurrentDictionary<int, string?> _connectErrors = new();
    /// <summary>
    /// Makes a second Dispose call a no-op.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Raised from each subscription callback in SubscribeVariables with the PLC id and the
    /// PlcVariable's Id and path.
    /// </summary>
    public event EventHandler<VariableValueChangedEventArgs>? VariableValueChanged;
    public event EventHandler<PlcConnectionStateChangedEventArgs>? ConnectionStateChanged;

    public PlcService(Microsoft.Extensions.Logging.ILogger<PlcService> logger, ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    public async Task<bool> ConnectAsync(Shared.Models.PlcConnection config)
    {
        try
        {
            // An id that is already stored returns true without connecting again; the passed
            // config is then ignored beyond its Id.
            if (_clients.ContainsKey(config.Id))
            {
                _logger.LogWarning("PLC {PlcId} is already connected", config.Id);
                return true;
            }

            var clientLogger = _loggerFactory.CreateLogger<PlcClient>();
            // The handler is attached before connecting, so any state change the client raises
            // while connecting is also forwarded.
            var client = new PlcClient(config, clientLogger);

            // Forward state changes - wrapped in try-catch to prevent handler exceptions from crashing
            client.StateChanged += (_, state) =>
            {
                try
                {
                    // LastError is attached only for the Error state; every other state carries a
                    // null message.
                    ConnectionStateChanged?.Invoke(this, new PlcConnectionStateChangedEventArgs
                    {
                        PlcId = config.Id,
                        PlcName = config.Name,
                        State = state,
                        ErrorMessage = state == PlcConnectionState.Error ? client.LastError : null
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in ConnectionStateChanged event handler for PLC {PlcId}", config.Id);
                }
            };

            var result = await client.ConnectAsync();
            // Only a successful client is offered to the dictionary; if TryAdd loses, the method
            // still returns true because a client for the id is stored.
            if (result && !_clients.TryAdd(config.Id, client))
            {
                // A concurrent connect for the same id stored its client first, so this one is
                // released.
                client.Dispose();
            }
            else if (result)
            {
                // A success clears the error left by an earlier failed attempt, so GetLastError
                // then reads from the live client.
                _connectErrors.TryRemove(config.Id, out _);
                _logger.LogInformation("PLC {PlcName} ({PlcId}) connected successfully", config.Name, config.Id);
            }
            else
            {
                // The failed client's LastError is saved before disposal, since the client itself
                // is not kept.
                _connectErrors[config.Id] = client.LastError;
                client.Dispose();
            }

            return result;
        }
        catch (Exception ex)
        {
            // An exception is reported as false; _connectErrors is not updated on this path, so
            // GetLastError keeps whatever it held before.
            _logger.LogError(ex, "Failed to connect to PLC {PlcId}", config.Id);
            return false;
        }
    }

    public async Task DisconnectAsync(int plcId)
    {
        // The PLC's subscriptions are dropped so that a later connect subscribes the new client.
        // Removing first means other callers stop finding this client while it is being
        // disconnected and disposed.
        UnsubscribeAll(plcId);
        if (_clients.TryRemove(plcId, out var client))
        {
            await client.DisconnectAsync();
            client.Dispose();
            _logger.LogInformation("PLC {PlcId} disconnected", plcId);
        }
    }

    public async Task DisconnectAllAsync()
    {
        // Keys returns a snapshot, so the removals made by the concurrent DisconnectAsync calls do
        // not disturb the enumeration.
        var tasks = _clients.Keys.Select(DisconnectAsync);
        await Task.WhenAll(tasks);
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(string amsNetId, int port)
    {
        AdsClient? testClient = null;
        try
        {
            // This client is never added to _clients, so a test does not affect any stored
            // connection for the same target.
            testClient = new AdsClient();
            // A malformed id makes Parse throw, which the catch turns into a failed result
            // carrying the exception message.
            var netId = AmsNetId.Parse(amsNetId);

            // The blocking Connect runs on the thread pool so the caller's thread is not held
            // while it waits.
            await Task.Run(() => testClient.Connect(netId, port));

            if (testClient.IsConnected)
            {
                var stateInfo = testClient.ReadState();
                var adsState = stateInfo.AdsState;

                // DeviceName and TwinCATVersion are fixed text; only the ADS state is read from
                // the device.
                var plcInfo = new PlcInfo
                {
                    DeviceName = $"TwinCAT Device ({amsNetId})",
                    TwinCATVersion = "3.x",
                    AdsState = (int)adsState,
                    AdsStateText = adsState.ToString()
                };

                _logger.LogInformation("Connection test successful for {AmsNetId}:{Port} - ADS State: {State}",
                    amsNetId, port, adsState);

                return new ConnectionTestResult
                {
                    Success = true,
                    PlcInfo = plcInfo
                };
            }

            return new ConnectionTestResult
            {
                Success = false,
                ErrorMessage = "연결에 실패했습니다. TwinCAT 런타임이 실행 중인지 확인하세요."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection test failed for {AmsNetId}:{Port}", amsNetId, port);
            return new ConnectionTestResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        finally
        {
            if (testClient != null)
            {
                // Cleanup errors are swallowed so an exception thrown here cannot replace the
                // result being returned.
                try { testClient.Disconnect(); testClient.Dispose(); }
                catch { }
            }
        }
    }

    public PlcConnectionState GetConnectionState(int plcId)
    {
        if (_clients.TryGetValue(plcId, out var client))
        {
            return client.State;
        }
        // An id with no stored client reads as Disconnected, including one whose last connect
        // failed.
        return PlcConnectionState.Disconnected;
    }

    public string? GetLastError(int plcId)
    {
        if (_clients.TryGetValue(plcId, out var client))
        {
            return client.LastError;
        }
        // Falls back to the error saved by a failed connect; null when the id never failed or its
        // last connect succeeded.
        return _connectErrors.GetValueOrDefault(plcId);
    }

    public async Task<object?> ReadVariableAsync(int plcId, string symbolPath)
    {
        // GetClient throws InvalidOperationException for an id not in _clients; the pass-through
        // methods below behave the same way.
        var client = GetClient(plcId);
        return await client.ReadVariableAsync(symbolPath);
    }

    public async Task<Dictionary<string, object?>> ReadVariablesAsync(int plcId, IEnumerable<string> symbolPaths)
    {
        var client = GetClient(plcId);
        return await client.ReadVariablesAsync(symbolPaths);
    }

    public async Task WriteVariableAsync(int plcId, string symbolPath, object? value)
    {
        var client = GetClient(plcId);
        await client.WriteVariableAsync(symbolPath, value);
    }

    public async Task<List<SymbolInfo>> BrowseSymbolsAsync(int plcId, string? parentPath = null)
    {
        var client = GetClient(plcId);
        return await client.BrowseSymbolsAsync(parentPath);
    }

    public IObservable<VariableValueDto> SubscribeVariable(int plcId, string symbolPath)
    {
        var client = GetClient(plcId);
        // Nothing is recorded in _subscriptions for this observable, so the caller owns and
        // disposes its own subscription.
        return client.SubscribeVariable(symbolPath);
    }

    public void SubscribeVariables(int plcId, IEnumerable<PlcVariable> variables)
    {
        // The lookup happens before the loop, so an unknown id throws before any variable is
        // subscribed.
        var client = GetClient(plcId);

        foreach (var variable in variables)
        {
            var key = $"{plcId}:{variable.SymbolPath}";
            // An existing key is skipped, so calling again with an overlapping list subscribes
            // only the new paths.
            if (_subscriptions.ContainsKey(key))
                continue;

            // Symbol.ValueChanged는 값 변경 시에만 발생함 (ADS 내부 변경 감지 메커니즘)
            // 이는 Beckhoff의 데이터셋 리스트 업로드와 동일한 방식
            var subscription = client.SubscribeVariable(variable.SymbolPath)
                .Subscribe(
                    dto =>
                    {
                        try
                        {
                            dto.VariableId = variable.Id;
                            // The event args take value and timestamp from the DTO, and ids and
                            // path from the captured PlcVariable.
                            VariableValueChanged?.Invoke(this, new VariableValueChangedEventArgs
                            {
                                PlcId = plcId,
                                VariableId = variable.Id,
                                SymbolPath = variable.SymbolPath,
                                Value = dto.Value,
                                Timestamp = dto.Timestamp
                            });
                        }
                        catch (Exception ex)
                        {
                            // A throwing event handler is logged here so the exception does not
                            // reach the observable pipeline.
                            _logger.LogError(ex, "Error in VariableValueChanged event handler for {SymbolPath} on PLC {PlcId}",
                                variable.SymbolPath, plcId);
                        }
                    },
                    ex => _logger.LogError(ex, "Subscription error for {SymbolPath} on PLC {PlcId}", variable.SymbolPath, plcId)
                );

            // The key is stored only after Subscribe has returned the handle.
            _subscriptions[key] = subscription;
        }
    }

    public void UnsubscribeVariable(int plcId, string symbolPath)
    {
        // The key must be built the same way as in SubscribeVariables for the lookup to match.
        var key = $"{plcId}:{symbolPath}";
        if (_subscriptions.TryRemove(key, out var subscription))
        {
            subscription.Dispose();
        }

        // The client is asked to drop the symbol whether or not a key was found here.
        if (_clients.TryGetValue(plcId, out var client))
        {
            client.UnsubscribeVariable(symbolPath);
        }
    }

    public void UnsubscribeAll(int plcId)
    {
        // The prefix includes the colon, so "3:" selects "3:MAIN.x" but not "13:MAIN.x"; ToList
        // copies the matches before any removal.
        var keysToRemove = _subscriptions.Keys.Where(k => k.StartsWith($"{plcId}:")).ToList();
        foreach (var key in keysToRemove)
        {
            if (_subscriptions.TryRemove(key, out var subscription))
            {
                subscription.Dispose();
            }
        }

        if (_clients.TryGetValue(plcId, out var client))
        {
            // With no stored client, only the recorded subscriptions are released.
            client.UnsubscribeAll();
        }
    }

    public object? GetCachedValue(int plcId, string symbolPath)
    {
        if (_clients.TryGetValue(plcId, out var client))
        {
            return client.GetCachedValue(symbolPath);
        }
        // A null result does not distinguish an unknown PLC from a null cached value.
        return null;
    }

    public IEnumerable<int> GetConnectedPlcIds()
    {
        // ToList copies the ids so callers can iterate while connects and disconnects change the
        // dictionary.
        return _clients.Keys.ToList();
    }

    public Task<List<DiscoveredPlcDevice>> ScanLocalDevicesAsync()
    {
        // Everything below runs synchronously, including blocking ADS connects and file reads, and
        // the list is wrapped in a completed task at the end.
        var devices = new List<DiscoveredPlcDevice>();

        try
        {
            _logger.LogInformation("Scanning for TwinCAT devices from router...");

            // 1. Get local AMS Net ID from the TwinCAT router
            var localNetId = AmsNetId.Local;
            _logger.LogInformation("Local AMS Net ID: {LocalNetId}", localNetId);

            // The local entry is marked reachable up front and only downgraded if the ADS probe
            // throws.
            var localDevice = new DiscoveredPlcDevice
            {
                Name = $"{Environment.MachineName} (Local)",
                AmsNetId = localNetId.ToString(),
                HostName = Environment.MachineName,
                IpAddress = GetLocalIpAddress(),
                IsLocal = true,
                IsReachable = true,
                Comment = "로컬 TwinCAT 시스템"
            };

            // Try to get more info from ADS
            try
            {
                using var testClient = new AdsClient();
                // Port 851 is also the port each route probe in ReadStaticRoutesFromXml connects
                // to.
                testClient.Connect(localNetId, 851); // PLC Runtime
                if (testClient.IsConnected)
                {
                    var stateInfo = testClient.ReadState();
                    localDevice.TwinCATVersion = "3.x"; // ADS state doesn't give version
                    localDevice.Comment = $"ADS 상태: {stateInfo.AdsState}";
                }
            }
            catch (Exception ex)
            {
                // A failed probe still keeps the local device in the list, with the error text in
                // its comment.
                localDevice.IsReachable = false;
                localDevice.Comment = "연결 실패: " + ex.Message;
                _logger.LogWarning(ex, "Failed to connect to local TwinCAT");
            }

            devices.Add(localDevice);

            // 2. Read StaticRoutes.xml directly
            var routeDevices = ReadStaticRoutesFromXml();
            // A route whose NetId text equals the local id's string form is skipped, so the local
            // system is listed once.
            foreach (var device in routeDevices)
            {
                // Skip if it's the local device we already added
                if (device.AmsNetId == localNetId.ToString())
                    continue;

                devices.Add(device);
            }

            _logger.LogInformation("Found {Count} TwinCAT device(s)", devices.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning for TwinCAT devices");
        }

        // An outer failure still returns whatever was added before it, rather than a faulted task.
        return Task.FromResult(devices);
    }

    /// <summary>
    /// Read TwinCAT routes directly from StaticRoutes.xml file
    /// </summary>
    private List<DiscoveredPlcDevice> ReadStaticRoutesFromXml()
    {
        var devices = new List<DiscoveredPlcDevice>();

        // Common paths for StaticRoutes.xml
        var possiblePaths = new[]
        {
            @"C:\TwinCAT\3.1\Target\StaticRoutes.xml",
            @"C:\TwinCAT\3.0\Target\StaticRoutes.xml",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Beckhoff\TwinCAT3\StaticRoutes.xml")
        };

        string? routeFilePath = null;
        // Only the first existing candidate file is read; later paths are not consulted.
        foreach (var path in possiblePaths)
        {
            if (File.Exists(path))
            {
                routeFilePath = path;
                break;
            }
        }

        if (routeFilePath == null)
        {
            _logger.LogWarning("StaticRoutes.xml not found");
            // A missing file yields an empty list, not an error.
            return devices;
        }

        try
        {
            _logger.LogInformation("Reading routes from: {Path}", routeFilePath);

            var doc = XDocument.Load(routeFilePath);
            // Route elements are collected at any depth; their Name, Address and NetId children
            // are read as text and may each be absent.
            var routes = doc.Descendants("Route");

            foreach (var route in routes)
            {
                var name = route.Element("Name")?.Value;
                var address = route.Element("Address")?.Value;
                var netId = route.Element("NetId")?.Value;

                // A route without a NetId is skipped, since it can be neither probed nor
                // identified.
                if (string.IsNullOrEmpty(netId)) continue;

                // Without a Name the display name is built from the net id, e.g. "Route
                // (5.1.2.3.1.1)", and HostName stays null.
                var device = new DiscoveredPlcDevice
                {
                    Name = name ?? $"Route ({netId})",
                    AmsNetId = netId,
                    IpAddress = address,
                    HostName = name,
                    IsLocal = false,
                    IsReachable = false,
                    Comment = "라우터에 등록된 장치"
                };

                // Quick connectivity test with timeout
                try
                {
                    using var testClient = new AdsClient();
                    // Connect runs on a pool thread so the wait below can give up; the inner catch
                    // turns a connect exception into false.
                    var connectTask = Task.Run(() =>
                    {
                        try
                        {
                            testClient.Connect(AmsNetId.Parse(netId), 851);
                            return testClient.IsConnected;
                        }
                        catch
                        {
                            return false;
                        }
                    });

                    // The device becomes reachable only when the task finished within 1000 ms and
                    // reported a connected client; otherwise it keeps IsReachable false and its
                    // default comment.
                    if (connectTask.Wait(1000) && connectTask.Result) // 1 second timeout
                    {
                        device.IsReachable = true;

                        // Try to read version/state quickly
                        try
                        {
                            // A failed state read still leaves the device marked reachable, with a
                            // shorter comment.
                            var stateInfo = testClient.ReadState();
                            device.TwinCATVersion = "3.x";
                            device.Comment = $"ADS 상태: {stateInfo.AdsState}";
                        }
                        catch
                        {
                            device.Comment = "연결됨";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the connect task, such as from creating the AdsClient, go
                    // into the comment and the device is still listed.
                    device.Comment = "연결 실패: " + ex.Message;
                    _logger.LogDebug(ex, "Failed to connect to route {NetId}", netId);
                }

                devices.Add(device);
            }

            // This count covers routes only, not the local device added by the caller.
            _logger.LogInformation("Found {Count} routes in StaticRoutes.xml", devices.Count);
        }
        catch (Exception ex)
        {
            // A file that fails to load or parse is logged, and any devices read before the error
            // are still returned.
            _logger.LogError(ex, "Error reading StaticRoutes.xml");
        }

        return devices;
    }

    private string? GetLocalIpAddress()
    {
        try
        {
            // Returns the first IPv4 address in the host's DNS entry, or null when there is none
            // or the lookup throws.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
        }
        catch { }
        return null;
    }

    public bool IsConnected(int plcId)
    {
        // Needs a stored client, a Connected state and the client's own IsReallyConnected check;
        // any one missing gives false.
        return _clients.TryGetValue(plcId, out var client) &&
               client.State == PlcConnectionState.Connected &&
               client.IsReallyConnected;
    }

    private PlcClient GetClient(int plcId)
    {
        if (!_clients.TryGetValue(plcId, out var client))
        {
            // Thrown for any id not in _clients, including one whose connect failed or that was
            // disconnected.
            throw new InvalidOperationException($"PLC {plcId} is not connected");
        }
        return client;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only the disposing path releases anything; the flag is set either way so repeat calls do
        // nothing.
        if (!_disposed)
        {
            if (disposing)
            {
                // Subscriptions are released before the clients they listen to are disposed.
                foreach (var sub in _subscriptions.Values)
                {
                    sub.Dispose();
                }
                _subscriptions.Clear();

                foreach (var client in _clients.Values)
                {
                    // Clients are disposed directly here, without the DisconnectAsync call that
                    // DisconnectAsync makes.
                    client.Dispose();
                }
                _clients.Clear();
            }
            _disposed = true;
        }
    }
}
