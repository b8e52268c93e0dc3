// Stand-in for the Beckhoff TwinCAT ADS client package, talking to a simulated in-process PLC
// (see SimulatedPlc.cs). Written from the callers in PlcClient.cs / PlcService.cs; only the members
// those files use are here.

using System.Collections.Concurrent;
using System.Globalization;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads;

public sealed class AdsClient : IDisposable
{
    private readonly ConcurrentDictionary<uint, SimulatedVariable> _handles = new();
    private SimulatedTarget? _target;
    private uint _lastHandle;
    private bool _disposed;

    public bool IsConnected => _target != null && !_disposed;

    /// <summary>
    /// Unlike the library, which connects through the ADS router, this stub picks a target from the
    /// in-process simulated PLC.
    /// </summary>
    public void Connect(AmsNetId netId, int port)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _target = SimulatedPlc.Find(netId, port);
    }

    public void Disconnect()
    {
        _target = null;
        _handles.Clear();
    }

    public void Dispose()
    {
        Disconnect();
        _disposed = true;
    }

    public StateInfo ReadState() => new() { AdsState = Target.State };

    public IAdsSymbol ReadSymbol(string name) => Target.Find(name);

    public object ReadValue(ISymbol symbol) => Target.Find(symbol.InstancePath).Value;

    public void WriteValue(ISymbol symbol, object value) => Target.Find(symbol.InstancePath).Write(value);

    public uint CreateVariableHandle(string variableName)
    {
        var variable = Target.Find(variableName);
        var handle = Interlocked.Increment(ref _lastHandle);
        _handles[handle] = variable;
        return handle;
    }

    public void DeleteVariableHandle(uint variableHandle)
    {
        _ = Target;
        if (!_handles.TryRemove(variableHandle, out _))
            throw new KeyNotFoundException($"Variable handle {variableHandle} not found");
    }

    /// <summary>
    /// The library marshals the handle's raw bytes as T. This stub converts the stored value with
    /// Convert.ChangeType, so a stored int can be read as double, and a failed conversion throws
    /// ArgumentException.
    /// </summary>
    public T ReadAny<T>(uint variableHandle)
    {
        var variable = FindHandle(variableHandle);
        var value = variable.Value;
        if (value is T typed)
            return typed;
        try
        {
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new ArgumentException(
                $"Cannot read symbol '{variable.InstancePath}' ({variable.TypeName}) as {typeof(T).Name}", ex);
        }
    }

    public void WriteAny(uint variableHandle, object value) => FindHandle(variableHandle).Write(value);

    /// <summary>The connected target; throws when the client is not connected or disposed.</summary>
    internal SimulatedTarget Target
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _target ?? throw new InvalidOperationException("ADS client is not connected");
        }
    }

    private SimulatedVariable FindHandle(uint variableHandle)
    {
        _ = Target;
        return _handles.TryGetValue(variableHandle, out var variable)
            ? variable
            : throw new KeyNotFoundException($"Variable handle {variableHandle} not found");
    }
}

public sealed class AmsNetId
{
    private readonly byte[] _bytes;

    private AmsNetId(byte[] bytes) => _bytes = bytes;

    /// <summary>The simulated PLC's first target.</summary>
    public static AmsNetId Local => SimulatedPlc.Targets[0].NetId;

    public static AmsNetId Parse(string netId)
    {
        var parts = netId.Split('.');
        var bytes = new byte[6];
        if (parts.Length != 6)
            throw InvalidNetId(netId);
        for (var i = 0; i < 6; i++)
        {
            if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out bytes[i]))
                throw InvalidNetId(netId);
        }
        return new AmsNetId(bytes);
    }

    private static FormatException InvalidNetId(string text) =>
        new($"'{text}' is not a valid AMS Net ID (expected six dot-separated bytes, e.g. 192.168.0.1.1.1)");

    public override string ToString() => string.Join('.', _bytes);
}

/// <summary>
/// The library's AdsState has further states, such as Shutdown; this stub keeps only these.
/// </summary>
public enum AdsState
{
    Invalid = 0,
    Idle = 1,
    Reset = 2,
    Init = 3,
    Start = 4,
    Run = 5,
    Stop = 6,
    Error = 11,
    Config = 15
}

public struct StateInfo
{
    public AdsState AdsState { get; set; }
}

public sealed class NotificationSettings
{
    private NotificationSettings() { }

    /// <summary>The simulated PLC notifies on change whatever the settings.</summary>
    public static NotificationSettings Default { get; } = new();
}

public class ValueNotification
{
    public ValueNotification(object? value, DateTimeOffset timeStamp)
    {
        Value = value;
        TimeStamp = timeStamp;
    }

    public object? Value { get; }
    public DateTimeOffset TimeStamp { get; }
}
