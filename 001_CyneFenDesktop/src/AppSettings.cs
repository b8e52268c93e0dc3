/*
 * Holds five application settings in static fields, loads them once from settings.json beside the
 * executable, and rewrites the whole file whenever any property setter runs. AutoStart is also
 * kept in the current user's Run registry key. Its setter writes or removes the Run entry, and a
 * successful load replaces the file's value with whether that entry exists. File and registry
 * failures are swallowed, so callers keep the in-memory or default values and never see an error.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace CyneFen.Desktop;

/// <summary>
/// 앱 설정 관리 정적 클래스
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Per-user Run key under HKEY_CURRENT_USER; a value here makes Windows launch the program at
    /// logon.
    /// </summary>
    private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Name of the Run value; IsAutoStartEnabled only checks that this value exists, not which path
    /// it holds.
    /// </summary>
    private const string AppName = "CyneFen";

    /// <summary>
    /// Defaults stay in effect when the file is absent or unreadable, or when it lacks a key.
    /// </summary>
    private static int _webPort = 5000;
    private static bool _autoStart = false;
    private static bool _waitForTwinCAT = true;
    private static string _updateServerUrl = "https://update-server.example";
    private static bool _autoCheckUpdate = true;

    /// <summary>
    /// The static constructor runs before first use of any member, so the getters already see
    /// loaded values without an explicit init call.
    /// </summary>
    static AppSettings()
    {
        LoadSettings();
    }

    /// <summary>
    /// 웹서버 포트
    /// </summary>
    public static int WebPort
    {
        get => _webPort;
        set
        {
            // Every setter saves all fields, not just the changed one, so the file always holds a
            // full snapshot.
            _webPort = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// Windows 시작 시 자동 실행
    /// </summary>
    public static bool AutoStart
    {
        get => _autoStart;
        set
        {
            _autoStart = value;
            // If the registry write fails silently, the file still records the requested value,
            // but the next successful load replaces it with the registry state.
            SetAutoStart(value);
            SaveSettings();
        }
    }

    /// <summary>
    /// TwinCAT 서비스 시작 대기
    /// </summary>
    public static bool WaitForTwinCAT
    {
        get => _waitForTwinCAT;
        set
        {
            _waitForTwinCAT = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// 업데이트 서버 URL
    /// </summary>
    public static string UpdateServerUrl
    {
        get => _updateServerUrl;
        set
        {
            _updateServerUrl = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// 시작 시 자동 업데이트 확인
    /// </summary>
    public static bool AutoCheckUpdate
    {
        get => _autoCheckUpdate;
        set
        {
            _autoCheckUpdate = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// 자동 실행 설정 (레지스트리)
    /// </summary>
    private static void SetAutoStart(bool enable)
    {
        try
        {
            // Opened writable so SetValue and DeleteValue work; a missing key yields null and the
            // method does nothing.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            if (key == null) return;

            if (enable)
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    // The path is quoted so that a path containing spaces is run as a single
                    // command.
                    key.SetValue(AppName, $"\"{exePath}\"");
                }
            }
            else
            {
                // Passing false makes disabling a no-op when no entry exists, instead of throwing.
                key.DeleteValue(AppName, false);
            }
        }
        catch (Exception)
        {
            // 레지스트리 접근 실패 시 무시
        }
    }

    /// <summary>
    /// 현재 자동 실행 상태 확인
    /// </summary>
    public static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
            // False when the key or the value is missing; any exception also yields false.
            return key?.GetValue(AppName) != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 설정 파일 경로
    /// </summary>
    private static string SettingsFilePath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

    private static void SaveSettings()
    {
        try
        {
            // Anonymous object whose property names match the keys LoadSettings reads back.
            var settings = new
            {
                WebPort = _webPort,
                AutoStart = _autoStart,
                WaitForTwinCAT = _waitForTwinCAT,
                UpdateServerUrl = _updateServerUrl,
                AutoCheckUpdate = _autoCheckUpdate
            };

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(SettingsFilePath, json);
        }
        catch (Exception)
        {
            // 파일 쓰기 실패 시 무시
        }
    }

    /// <summary>
    /// A missing key keeps its default. A wrong type, such as WebPort stored as a string, throws,
    /// so later keys keep their defaults and the registry check is skipped.
    /// </summary>
    private static void LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (root.TryGetProperty("WebPort", out var webPort))
                    _webPort = webPort.GetInt32();

                if (root.TryGetProperty("AutoStart", out var autoStart))
                    _autoStart = autoStart.GetBoolean();

                if (root.TryGetProperty("WaitForTwinCAT", out var waitForTwinCAT))
                    _waitForTwinCAT = waitForTwinCAT.GetBoolean();

                if (root.TryGetProperty("UpdateServerUrl", out var updateServerUrl))
                    _updateServerUrl = updateServerUrl.GetString() ?? "https://update-server.example";

                if (root.TryGetProperty("AutoCheckUpdate", out var autoCheckUpdate))
                    _autoCheckUpdate = autoCheckUpdate.GetBoolean();
            }

            // 레지스트리에서 실제 자동실행 상태 확인
            _autoStart = IsAutoStartEnabled();
        }
        catch (Exception)
        {
            // 파일 읽기 실패 시 기본값 사용
        }
    }
}
