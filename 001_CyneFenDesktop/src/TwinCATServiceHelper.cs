/*
 * Decides whether TwinCAT is running by probing a fixed list of Windows service names, and polls
 * that check until a timeout. It also lists which names exist as services. Each probe opens a
 * ServiceController and reads Status, treating InvalidOperationException as "service not
 * installed".
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace CyneFen.Desktop;

/// <summary>
/// TwinCAT 서비스 관리 유틸리티
/// </summary>
public static class TwinCATServiceHelper
{
    /// <summary>
    /// Candidate names, tried in order; any one running is enough. ServiceController accepts either
    /// a service name or a display name.
    /// </summary>
    private static readonly string[] TwinCATServices = new[]
    {
        "TcSystemService",
        "TcEventLogger",
        "TwinCAT System Service"
    };

    /// <summary>
    /// TwinCAT 서비스가 실행 중인지 확인
    /// </summary>
    public static bool IsTwinCATRunning()
    {
        try
        {
            foreach (var serviceName in TwinCATServices)
            {
                try
                {
                    using var sc = new ServiceController(serviceName);
                    // Reading Status is the call that throws when the service does not exist.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    // 서비스가 없음
                    continue;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// TwinCAT 서비스 시작 대기
    /// </summary>
    public static async Task<bool> WaitForTwinCATAsync(int timeoutSeconds = 60, IProgress<string>? progress = null)
    {
        // Polls every 2 seconds, so the default 60 seconds gives about 30 checks. A zero or
        // negative timeout returns false without a single check.
        var startTime = DateTime.Now;
        var timeout = TimeSpan.FromSeconds(timeoutSeconds);

        while (DateTime.Now - startTime < timeout)
        {
            if (IsTwinCATRunning())
            {
                progress?.Report("TwinCAT 서비스가 실행 중입니다.");
                return true;
            }

            var remaining = timeout - (DateTime.Now - startTime);
            // Remaining seconds are truncated, so 59.7 is shown as 59.
            progress?.Report($"TwinCAT 서비스 대기 중... ({(int)remaining.TotalSeconds}초 남음)");

            await Task.Delay(2000);
        }

        progress?.Report("TwinCAT 서비스 대기 시간 초과");
        return false;
    }

    /// <summary>
    /// 설치된 TwinCAT 서비스 목록 반환
    /// </summary>
    public static List<string> GetInstalledTwinCATServices()
    {
        var installed = new List<string>();

        foreach (var serviceName in TwinCATServices)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                // The discarded read forces the lookup; installed but stopped services are still
                // listed.
                _ = sc.Status; // 서비스 존재 확인
                installed.Add(serviceName);
            }
            catch (InvalidOperationException)
            {
                // 서비스 없음
                continue;
            }
        }

        return installed;
    }
}
