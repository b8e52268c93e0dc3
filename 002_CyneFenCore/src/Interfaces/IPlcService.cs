using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;

namespace CyneFen.Core.Interfaces;

/// <summary>
/// PLC 服務介面
/// </summary>
public interface IPlcService
{
    /// <summary>
    /// 連線事件
    /// </summary>
    event EventHandler<PlcConnectionStateChangedEventArgs>? ConnectionStateChanged;

    /// <summary>
    /// 變數值變更事件
    /// </summary>
    event EventHandler<VariableValueChangedEventArgs>? VariableValueChanged;

    /// <summary>
    /// 連線到 PLC
    /// </summary>
    Task<bool> ConnectAsync(PlcConnection config);

    /// <summary>
    /// 斷開 PLC 連線
    /// </summary>
    Task DisconnectAsync(int plcId);

    /// <summary>
    /// 斷開所有 PLC 連線
    /// </summary>
    Task DisconnectAllAsync();

    /// <summary>
    /// 測試連線 (不建立持久連線)
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(string amsNetId, int port);

    /// <summary>
    /// 掃描本地網路上的 ADS 裝置
    /// </summary>
    Task<List<DiscoveredPlcDevice>> ScanLocalDevicesAsync();

    /// <summary>
    /// 取得連線狀態
    /// </summary>
    PlcConnectionState GetConnectionState(int plcId);

    /// <summary>
    /// 取得連線錯誤訊息
    /// </summary>
    string? GetLastError(int plcId);

    /// <summary>
    /// 檢查是否已連線
    /// </summary>
    bool IsConnected(int plcId);

    /// <summary>
    /// 取得已連線的 PLC ID 列表
    /// </summary>
    IEnumerable<int> GetConnectedPlcIds();

    /// <summary>
    /// 讀取變數值
    /// </summary>
    Task<object?> ReadVariableAsync(int plcId, string symbolPath);

    /// <summary>
    /// 批次讀取變數值
    /// </summary>
    Task<Dictionary<string, object?>> ReadVariablesAsync(int plcId, IEnumerable<string> symbolPaths);

    /// <summary>
    /// 寫入變數值
    /// </summary>
    Task WriteVariableAsync(int plcId, string symbolPath, object value);

    /// <summary>
    /// 瀏覽符號表
    /// </summary>
    Task<List<SymbolInfo>> BrowseSymbolsAsync(int plcId, string? parentPath = null);

    /// <summary>
    /// 訂閱變數變更
    /// </summary>
    IObservable<VariableValueDto> SubscribeVariable(int plcId, string symbolPath);

    /// <summary>
    /// 批次訂閱多個變數 (使用配置的訂閱參數)
    /// </summary>
    void SubscribeVariables(int plcId, IEnumerable<PlcVariable> variables);

    /// <summary>
    /// 取消訂閱變數
    /// </summary>
    void UnsubscribeVariable(int plcId, string symbolPath);

    /// <summary>
    /// 取消訂閱 PLC 所有變數
    /// </summary>
    void UnsubscribeAll(int plcId);

    /// <summary>
    /// 取得快取的變數值
    /// </summary>
    object? GetCachedValue(int plcId, string symbolPath);
}

#region Event Args

/// <summary>
/// Raised through ConnectionStateChanged whenever a controller's connection state changes;
/// ErrorMessage carries the failure text when the new state comes from an error.
/// </summary>
public class PlcConnectionStateChangedEventArgs : EventArgs
{
    public int PlcId { get; set; }
    /// <summary>
    /// Defaults to empty so that handlers can format it without a null check.
    /// </summary>
    public string PlcName { get; set; } = string.Empty;
    public PlcConnectionState State { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Raised through VariableValueChanged for subscribed variables; Value may be null when the
/// controller returns no value.
/// </summary>
public class VariableValueChangedEventArgs : EventArgs
{
    public int PlcId { get; set; }
    /// <summary>
    /// Identifies the configured PlcVariable passed to SubscribeVariables, while SymbolPath gives
    /// the controller-side address of the same variable.
    /// </summary>
    public int VariableId { get; set; }
    public string SymbolPath { get; set; } = string.Empty;
    public object? Value { get; set; }
    /// <summary>
    /// Time attached to the value change, so handlers can order or log updates without reading the
    /// clock themselves.
    /// </summary>
    public DateTime Timestamp { get; set; }
}

#endregion
