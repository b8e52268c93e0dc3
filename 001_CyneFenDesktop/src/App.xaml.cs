/*
 * Runs the program as a tray application that hosts an ASP.NET Core web server inside the same
 * process. Startup stops early if another instance holds the named mutex or the web port already
 * has a listener, can wait for the TwinCAT service, then builds and starts the web app and may
 * check for updates in the background. The tray menu opens the settings window, opens dashboard
 * pages in the browser, or exits, and the tooltip follows PLC connection events from the web app's
 * IPlcService. _webApp and _isServerRunning record the server's state, and StartWebServerAsync and
 * StopWebServerAsync keep the two in step.
 */
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using CyneFen.Core.Interfaces;
using CyneFen.Desktop.Services;
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.Enums;
using CyneFen.Web;

namespace CyneFen.Desktop;

public partial class App : Application
{
    /// <summary>
    /// The "Global\" prefix puts the mutex in the machine-wide namespace, so a copy started in
    /// another user session is detected as well.
    /// </summary>
    private const string MutexName = "Global\\CyneFen_Desktop_SingleInstance";
    /// <summary>
    /// Static so that ownership lasts for the whole process. Each early shutdown path sets it to
    /// null so that OnExit does not release it a second time.
    /// </summary>
    private static Mutex? _mutex;

    private TaskbarIcon? _trayIcon;
    private MainWindow? _mainWindow;
    private WebApplication? _webApp;
    /// <summary>
    /// Becomes true only after StartAsync returns. The catch in StartWebServerAsync checks it to
    /// decide whether a half-built app must be torn down.
    /// </summary>
    private bool _isServerRunning = false;
    private UpdateService? _updateService;
    /// <summary>
    /// Set only when a check finds an update and never cleared, so the settings window can still
    /// read it through PendingUpdate after the balloon has gone.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 이중 실행 방지
        bool createdNew;
        try
        {
            // With initiallyOwned set to true, createdNew is true only when this call created the
            // mutex and now owns it; if another process already holds it, createdNew is false and
            // this process owns nothing.
            _mutex = new Mutex(true, MutexName, out createdNew);
        }
        catch (Exception)
        {
            // 이전 인스턴스가 비정상 종료되어 mutex가 abandoned 상태일 수 있음
            createdNew = false;
        }

        if (!createdNew)
        {
            // 다른 인스턴스가 완전히 이중으로 실행 중일 수 있으니 조용히 종료하지 않음
            MessageBox.Show(
                "GARRERIA Monitor가 이미 실행 중입니다.\n기존 프로세스를 종료하고 다시 시도하세요.",
                "이중 실행 방지",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // This instance never owned the mutex, so there is nothing to release and only the
            // handle is disposed.
            _mutex?.Dispose();
            _mutex = null;
            Shutdown();
            return;
        }

        // 포트 사용 여부 확인 — 다른 프로세스가 포트를 점유 중이면 시작 중단
        if (IsPortInUse(AppSettings.WebPort))
        {
            MessageBox.Show(
                $"포트 {AppSettings.WebPort}이(가) 이미 사용 중입니다.\n" +
                "GARRERIA Monitor가 이미 실행 중이거나 다른 프로그램이 포트를 사용 중입니다.",
                "포트 충돌",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Here the mutex is owned, so it is released before it is disposed, which lets a later
            // start succeed.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            _mutex = null;
            Shutdown();
            return;
        }

        // 트레이 앱으로 설정
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // 트레이 아이콘 초기화
        InitializeTrayIcon();

        // TwinCAT 서비스 대기
        if (AppSettings.WaitForTwinCAT)
        {
            // Progress<T> created on the UI thread posts its reports back to that thread, so the
            // balloon calls reach the tray icon on the UI thread.
            var progress = new Progress<string>(msg =>
            {
                ShowBalloonTip("GARRERIA Monitor", msg);
            });

            // 먼저 현재 상태 확인
            if (!TwinCATServiceHelper.IsTwinCATRunning())
            {
                // The tray icon was created just above, so messages from the wait can appear as
                // balloon tips.
                ShowBalloonTip("GARRERIA Monitor", "TwinCAT 서비스 시작을 기다리는 중...");
                var serviceStarted = await TwinCATServiceHelper.WaitForTwinCATAsync(
                    120, progress);

                if (!serviceStarted)
                {
                    var result = MessageBox.Show(
                        "TwinCAT 서비스가 실행되지 않았습니다.\n\n" +
                        "TwinCAT 없이 계속 진행하시겠습니까?\n" +
                        "(PLC 연결이 동작하지 않을 수 있습니다)",
                        "TwinCAT 서비스 없음",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    // Answering Yes falls through and starts the web server without TwinCAT.
                    if (result == MessageBoxResult.No)
                    {
                        _mutex?.ReleaseMutex();
                        _mutex?.Dispose();
                        _mutex = null;
                        Shutdown();
                        return;
                    }
                }
            }
        }

        // 웹 서버 시작
        await StartWebServerAsync();

        // 시작 시 업데이트 확인 (백그라운드, 조용히)
        if (AppSettings.AutoCheckUpdate)
        {
            // The task is discarded so that startup does not wait for the network.
            // CheckForUpdateAsync catches every exception itself, so the discarded task never
            // faults.
            _ = CheckForUpdateAsync(silent: true);
        }
    }

    /// <summary>
    /// Returns the service's result, or null if the check throws. In silent mode the "up to date"
    /// and failure balloons are suppressed, but an available update is still announced.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(bool silent = false)
    {
        try
        {
            // Created lazily and shared with the UpdateService property, so both use one instance.
            _updateService ??= new UpdateService(AppSettings.UpdateServerUrl);
            var info = await _updateService.CheckForUpdateAsync();

            // Comparing with true makes a null result count as "no update".
            if (info?.IsUpdateAvailable == true)
            {
                _pendingUpdate = info;
                if (!silent)
                {
                    ShowBalloonTip("GARRERIA Monitor 업데이트",
                        $"새 버전 {info.Version}이 있습니다.\n설정 창에서 업데이트하세요.");
                }
                else
                {
                    // 조용한 체크도 업데이트 있으면 알림
                    ShowBalloonTip("GARRERIA Monitor 업데이트 가능",
                        $"새 버전 {info.Version}이 있습니다.");
                }
            }
            else if (!silent && info != null)
            {
                ShowBalloonTip("GARRERIA Monitor", "최신 버전을 사용 중입니다.");
            }

            return info;
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                ShowBalloonTip("업데이트 확인 실패", ex.Message);
            }
            return null;
        }
    }

    public UpdateInfo? PendingUpdate => _pendingUpdate;

    public UpdateService UpdateService => _updateService ??= new UpdateService(AppSettings.UpdateServerUrl);

    private static bool IsPortInUse(int port)
    {
        try
        {
            var listeners = System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties()
                .GetActiveTcpListeners();
            return listeners.Any(ep => ep.Port == port);
        }
        catch
        {
            // IP 조회 실패 시 false 반환하여 시작은 시도
            return false;
        }
    }

    /// <summary>
    /// A call while the server is running does nothing. Steps run in this order: build, pipeline
    /// setup, database seeding, service setup, PLC event subscription, and StartAsync last, so
    /// nothing listens on the port until seeding and setup have finished.
    /// </summary>
    public async Task StartWebServerAsync()
    {
        if (_isServerRunning) return;

        try
        {
            // 웹 앱 빌드 및 시작
            // The content root (releases folder) is the program's folder, not the working directory,
            // which is System32 when Windows starts the program from the Run key.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });

            // 지정 포트에서 수신 on
            builder.WebHost.UseUrls($"http://localhost:{AppSettings.WebPort}");

            // 웹 서비스 설정
            Program.ConfigureServices(builder);

            _webApp = builder.Build();

            // 웹 앱 설정
            Program.ConfigureApp(_webApp);

            // 초기 설정 데이터 로드 (DbInitializer 호출)
            using (var scope = _webApp.Services.CreateScope())
            {
                // The scope is disposed after seeding, which releases the scoped DbContext before
                // the server starts.
                var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                await DbInitializer.InitializeAsync(context);
            }

            // 서비스 초기화
            await Program.InitializeServicesAsync(_webApp);

            // PLC 연결 상태를 트레이 아이콘에 표시
            // The event is raised on PLC threads, and for a first connect before the PLC service
            // stores the client, so the event's own state counts and the icon is set on the UI
            // thread. The connects made during initialization came before this subscription, so
            // their state is shown once here.
            var plc = _webApp.Services.GetRequiredService<IPlcService>();
            plc.ConnectionStateChanged += (_, e) =>
            {
                // The event's state stands for the PLC that changed. The other PLCs are asked
                // directly, with e.PlcId left out because its stored state may lag. Example: PLC 1
                // disconnects while PLC 2 is connected, so connected is true and the tooltip stays
                // "connected".
                var connected = e.State == PlcConnectionState.Connected ||
                                plc.GetConnectedPlcIds().Any(id => id != e.PlcId && plc.IsConnected(id));
                // BeginInvoke queues the update without blocking the PLC thread that raised the
                // event.
                Dispatcher.BeginInvoke(() => UpdateTrayIcon(connected));
            };
            // Still on the UI thread here, so the icon is set directly; it shows "connected" if
            // any PLC is connected.
            UpdateTrayIcon(plc.GetConnectedPlcIds().Any(plc.IsConnected));

            await _webApp.StartAsync();
            _isServerRunning = true;

            ShowBalloonTip("GARRERIA PLC Monitor", $"웹 서버가 포트 {AppSettings.WebPort}에서 시작되었습니다.\nhttp://localhost:{AppSettings.WebPort}");
        }
        catch (Exception ex)
        {
            // An app built by a failed start is stopped and released with its services, so the
            // next start does not leave it running behind the new one.
            if (!_isServerRunning && _webApp != null)
            {
                // Runs only when StartAsync did not complete; _webApp is cleared so that a retry
                // builds a new app.
                await _webApp.StopAsync();
                await _webApp.DisposeAsync();
                _webApp = null;
            }
            MessageBox.Show($"웹 서버 시작 실패: {ex.Message}\n\n{ex.StackTrace}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public async Task StopWebServerAsync()
    {
        if (!_isServerRunning || _webApp == null) return;

        try
        {
            await _webApp.StopAsync();
            await _webApp.DisposeAsync();
            // Cleared only after a successful stop and dispose. If either throws, the flag stays
            // true and a later call tries again.
            _webApp = null;
            _isServerRunning = false;

            ShowBalloonTip("GARRERIA PLC Monitor", "웹 서버가 중지되었습니다.");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"웹 서버 중지 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Looks for the icon first as a file next to the executable, then as a pack resource, then
    /// falls back to the system application icon.
    /// </summary>
    private void InitializeTrayIcon()
    {
        // Windows 파일 시스템에서 아이콘 파일 로드 (가장 안정적인 방법)
        var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
        System.Drawing.Icon? icon = null;

        if (System.IO.File.Exists(iconPath))
        {
            icon = new System.Drawing.Icon(iconPath);
        }
        else
        {
            // fallback: Pack URI 리소스
            var iconUri = new Uri("pack://application:,,,/icon.ico", UriKind.Absolute);
            try
            {
                var streamInfo = GetResourceStream(iconUri);
                if (streamInfo != null)
                {
                    icon = new System.Drawing.Icon(streamInfo.Stream);
                }
            }
            catch { }
        }

        _trayIcon = new TaskbarIcon
        {
            Icon = icon ?? System.Drawing.SystemIcons.Application,
            ToolTipText = "GARRERIA PLC Monitor"
        };

        // 컨텍스트 메뉴 생성
        var contextMenu = new System.Windows.Controls.ContextMenu();

        var settingsItem = new System.Windows.Controls.MenuItem { Header = "설정 열기" };
        settingsItem.Click += (s, args) => ShowMainWindow();
        contextMenu.Items.Add(settingsItem);

        contextMenu.Items.Add(new System.Windows.Controls.Separator());

        var adminItem = new System.Windows.Controls.MenuItem { Header = "관리자 대시보드" };
        // OpenBrowser appends these paths to the localhost address built from the configured port.
        adminItem.Click += (s, args) => OpenBrowser("/admin");
        contextMenu.Items.Add(adminItem);

        var dashboardItem = new System.Windows.Controls.MenuItem { Header = "사용자 대시보드" };
        dashboardItem.Click += (s, args) => OpenBrowser("/");
        contextMenu.Items.Add(dashboardItem);

        contextMenu.Items.Add(new System.Windows.Controls.Separator());

        var exitItem = new System.Windows.Controls.MenuItem { Header = "종료" };
        exitItem.Click += (s, args) => ExitApplication();
        contextMenu.Items.Add(exitItem);

        _trayIcon.ContextMenu = contextMenu;

        // 더블클릭 시 설정창 열기
        _trayIcon.TrayMouseDoubleClick += (s, args) => ShowMainWindow();
    }

    public void ShowMainWindow()
    {
        try
        {
            // A closed WPF window cannot be shown again, so a new one is created when there is
            // none or the previous one is not loaded.
            if (_mainWindow == null || !_mainWindow.IsLoaded)
            {
                _mainWindow = new MainWindow();
            }
            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }
        catch (Exception ex)
        {
            // Log error to file for debugging
            var logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
            // WriteAllText overwrites the file, so error.log keeps only the latest failure.
            System.IO.File.WriteAllText(logPath, $"설정 창 열기 실패: {ex.Message}\n\n{ex.StackTrace}\n\nInner: {ex.InnerException?.Message}\n{ex.InnerException?.StackTrace}");
            MessageBox.Show($"설정 창 열기 실패: {ex.Message}\n\n자세한 내용은 error.log 파일을 확인하세요.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void OpenBrowser(string path)
    {
        var url = $"http://localhost:{AppSettings.WebPort}{path}";
        try
        {
            // UseShellExecute lets Windows open the URL with the default browser rather than
            // treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"브라우저를 열 수 없습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void ShowBalloonTip(string title, string message)
    {
        // Does nothing before InitializeTrayIcon has run.
        _trayIcon?.ShowBalloonTip(title, message, BalloonIcon.Info);
    }

    public void UpdateTrayIcon(bool isConnected)
    {
        if (_trayIcon != null)
        {
            _trayIcon.ToolTipText = isConnected
                ? "GARRERIA PLC Monitor - 연결됨"
                : "GARRERIA PLC Monitor - 연결 끊김";
        }
    }

    public bool IsServerRunning
    {
        get => _isServerRunning;
        // The setter changes only the flag and leaves _webApp as it is; StartWebServerAsync and
        // StopWebServerAsync both check this flag first.
        set => _isServerRunning = value;
    }

    private void ExitApplication()
    {
        _trayIcon?.Dispose();
        // With ShutdownMode set to OnExplicitShutdown, closing windows never ends the application,
        // so an explicit Shutdown is needed.
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _trayIcon?.Dispose();
        // ReleaseMutex must run on the thread that owns the mutex. OnExit runs on the UI thread
        // that created it, and _mutex is null when this process never owned it.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
