// Stand-in for the Beckhoff TwinCAT ADS client package: a simulated PLC, in process, written from the
// callers in PlcClient.cs / PlcService.cs. This file holds the PLC side: targets and symbol values loaded
// from simulated-plc.json (or the file named by CYNEFEN_SIMULATED_PLC), shared by all clients.

using System.Globalization;
using System.Text.Json;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads;

internal static class SimulatedPlc
{
    public const string ConfigVariable = "CYNEFEN_SIMULATED_PLC";

    private static readonly Lazy<List<SimulatedTarget>> _targets = new(Load);

    public static IReadOnlyList<SimulatedTarget> Targets => _targets.Value;

    public static SimulatedTarget Find(AmsNetId netId, int port)
    {
        var id = netId.ToString();
        return Targets.FirstOrDefault(t => t.NetId.ToString() == id && t.Port == port)
            ?? throw new KeyNotFoundException($"Target {id}:{port} not found");
    }

    private static List<SimulatedTarget> Load()
    {
        var path = Environment.GetEnvironmentVariable(ConfigVariable);
        if (string.IsNullOrEmpty(path))
            path = Path.Combine(AppContext.BaseDirectory, "simulated-plc.json");

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var targets = new List<SimulatedTarget>();
        foreach (var t in doc.RootElement.GetProperty("targets").EnumerateArray())
        {
            var target = new SimulatedTarget(
                AmsNetId.Parse(t.GetProperty("amsNetId").GetString()!),
                t.GetProperty("port").GetInt32(),
                Enum.Parse<AdsState>(t.GetProperty("state").GetString()!, ignoreCase: true));

            foreach (var s in t.GetProperty("symbols").EnumerateArray())
            {
                var value = s.GetProperty("value");
                object start = value.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => value.GetString()!,
                    _ => value.GetRawText()
                };
                target.Add(new SimulatedVariable(s.GetProperty("path").GetString()!, s.GetProperty("type").GetString()!, start));
            }
            targets.Add(target);
        }
        return targets;
    }
}

internal sealed class SimulatedTarget(AmsNetId netId, int port, AdsState state)
{
    private readonly Dictionary<string, SimulatedVariable> _variables = new(StringComparer.OrdinalIgnoreCase);

    public AmsNetId NetId { get; } = netId;
    public int Port { get; } = port;
    public AdsState State { get; } = state;
    public IReadOnlyCollection<SimulatedVariable> Variables => _variables.Values;

    public void Add(SimulatedVariable variable) => _variables.Add(variable.InstancePath, variable);

    public SimulatedVariable Find(string path) =>
        _variables.TryGetValue(path, out var variable)
            ? variable
            : throw new KeyNotFoundException($"Symbol '{path}' not found on target {NetId}:{Port}");
}

internal sealed record SimulatedDataType(string Name) : IDataType;

/// <summary>One PLC variable: its symbol information and its current value.</summary>
internal sealed class SimulatedVariable : IAdsSymbol
{
    private readonly object _lock = new();
    private readonly Type _clrType;
    private readonly List<Action<object, DateTimeOffset>> _listeners = new();
    private object _value;
    private DateTimeOffset _changedAt = DateTimeOffset.Now;

    public SimulatedVariable(string path, string typeName, object startValue)
    {
        InstancePath = path;
        TypeName = typeName.ToUpperInvariant();
        DataType = new SimulatedDataType(TypeName);
        // Only elementary types load here. TwinCAT also serves structures, arrays and time types,
        // but any other type name in the JSON file stops the whole load with
        // NotSupportedException.
        _clrType = ClrTypeOf(TypeName)
            ?? throw new NotSupportedException($"Symbol '{path}': PLC type {typeName} is not supported");
        _value = ConvertValue(startValue);
    }

    public string InstancePath { get; }
    public string InstanceName => InstancePath[(InstancePath.LastIndexOf('.') + 1)..];
    public string TypeName { get; }
    public IDataType DataType { get; }

    public object Value
    {
        get { lock (_lock) return _value; }
    }

    public void Write(object? value)
    {
        var converted = ConvertValue(value);
        lock (_lock)
        {
            if (Equals(_value, converted))
                return;
            _value = converted;
            _changedAt = DateTimeOffset.Now;
            // Listeners run at once, under the lock, on the writer's thread. Real ADS
            // notifications arrive later, on the client's own notification thread.
            foreach (var listener in _listeners.ToList())
                listener(_value, _changedAt);
        }
    }

    /// <summary>Sends the current value at once, then every change, until the result is disposed.</summary>
    public IDisposable Listen(Action<object, DateTimeOffset> listener)
    {
        lock (_lock)
        {
            listener(_value, _changedAt);
            _listeners.Add(listener);
        }
        return new Unlisten(() => { lock (_lock) _listeners.Remove(listener); });
    }

    public object ConvertValue(object? value)
    {
        if (value is null)
            throw new ArgumentException($"Cannot write null to symbol '{InstancePath}' ({TypeName})");
        if (value.GetType() == _clrType)
            return value;
        try
        {
            return System.Convert.ChangeType(value, _clrType, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new ArgumentException(
                $"Cannot convert value '{value}' ({value.GetType().Name}) to {TypeName} for symbol '{InstancePath}'", ex);
        }
    }

    private static Type? ClrTypeOf(string plcType) => plcType switch
    {
        "BOOL" => typeof(bool),
        "SINT" => typeof(sbyte),
        "BYTE" or "USINT" => typeof(byte),
        "INT" => typeof(short),
        "WORD" or "UINT" => typeof(ushort),
        "DINT" => typeof(int),
        "DWORD" or "UDINT" => typeof(uint),
        "LINT" => typeof(long),
        "ULINT" or "LWORD" => typeof(ulong),
        "REAL" => typeof(float),
        "LREAL" => typeof(double),
        "STRING" => typeof(string),
        _ => null
    };

    private sealed class Unlisten(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
