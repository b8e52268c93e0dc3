/*
 * Settings window that copies the AppSettings values into its controls when it loads and writes
 * them back on Save, but only after the port has been validated. It also mirrors state held by the
 * App object. Start and Stop, the dashboard links and the update check all call into App. After
 * each awaited call, the window re-reads App's state through ShowServerState and ShowPendingUpdate
 * instead of keeping its own copy. Download joins the manifest's download path to the configured
 * update server address and passes the result to the shell.
 */
using System.Windows;

namespace CyneFen.Desktop;

/// <summary>
/// 설정 창: settings, web server, update check, licence and installed TwinCAT services.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Casts Application.Current on every access, so it throws InvalidCastException if the running
    /// application is not an App.
    /// </summary>
    private static App CurrentApp => (App)Application.Current;

    public MainWindow()
    {
        InitializeComponent();
        // The window fills its controls from settings and App state when the Loaded event fires,
        // after InitializeComponent has created them.
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadSettings();
        ShowServerState();
        ShowPendingUpdate();

        var services = TwinCATServiceHelper.GetInstalledTwinCATServices();
        // Lists the installed service names one per line, or shows a placeholder word when the
        // list is empty.
        TwinCATServicesText.Text = services.Count > 0 ? string.Join("\n", services) : "없음";
    }

    private void LoadSettings()
    {
        WebPortTextBox.Text = AppSettings.WebPort.ToString();
        AutoStartCheckBox.IsChecked = AppSettings.AutoStart;
        WaitForTwinCATCheckBox.IsChecked = AppSettings.WaitForTwinCAT;
        UpdateServerUrlTextBox.Text = AppSettings.UpdateServerUrl;
        AutoCheckUpdateCheckBox.IsChecked = AppSettings.AutoCheckUpdate;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is written unless the port is valid.
        if (!int.TryParse(WebPortTextBox.Text.Trim(), out var port) || port < 1 || port > 65535)
        {
            MessageBox.Show("포트는 1에서 65535 사이의 숫자여야 합니다.",
                "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Each setter saves settings.json; AutoStart also writes the Run key.
        AppSettings.WebPort = port;
        // IsChecked is a nullable bool, so comparing with true stores an indeterminate box as
        // false.
        AppSettings.AutoStart = AutoStartCheckBox.IsChecked == true;
        AppSettings.WaitForTwinCAT = WaitForTwinCATCheckBox.IsChecked == true;
        // The trimmed URL is stored as typed, and an empty value is accepted.
        AppSettings.UpdateServerUrl = UpdateServerUrlTextBox.Text.Trim();
        AppSettings.AutoCheckUpdate = AutoCheckUpdateCheckBox.IsChecked == true;

        // Saving does not touch a running server; the message tells the user that a new port needs
        // a server restart.
        MessageBox.Show("설정이 저장되었습니다.\n포트 변경은 웹 서버를 다시 시작하면 적용됩니다.",
            "저장 완료", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ShowServerState()
    {
        var running = CurrentApp.IsServerRunning;
        // Exactly one of Start and Stop is enabled, always matching IsServerRunning.
        ServerStatusText.Text = running ? "실행 중" : "중지됨";
        StartServerButton.IsEnabled = !running;
        StopServerButton.IsEnabled = running;
    }

    private async void StartServer_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled while the server starts, so it is not started twice.
        StartServerButton.IsEnabled = false;
        await CurrentApp.StartWebServerAsync();
        // State is read again rather than assumed, so a start that failed leaves Start enabled.
        ShowServerState();
    }

    private async void StopServer_Click(object sender, RoutedEventArgs e)
    {
        StopServerButton.IsEnabled = false;
        // Start is already disabled here, because Stop is enabled only while the server is
        // running.
        await CurrentApp.StopWebServerAsync();
        ShowServerState();
    }

    private void AdminDashboard_Click(object sender, RoutedEventArgs e)
    {
        CurrentApp.OpenBrowser("/admin");
    }

    private void UserDashboard_Click(object sender, RoutedEventArgs e)
    {
        CurrentApp.OpenBrowser("/");
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The App reports the result, or the failure, in a balloon tip.
        CheckUpdateButton.IsEnabled = false;
        await CurrentApp.CheckForUpdateAsync(false);
        CheckUpdateButton.IsEnabled = true;
        // Refreshes the update text, since the check may have set or replaced PendingUpdate.
        ShowPendingUpdate();
    }

    private void ShowPendingUpdate()
    {
        var update = CurrentApp.PendingUpdate;
        // A null update means no newer version is known, so Download is switched off.
        if (update == null)
        {
            UpdateInfoText.Text = "확인된 새 버전이 없습니다.";
            DownloadButton.IsEnabled = false;
            return;
        }

        UpdateInfoText.Text = $"새 버전: {update.Version}\n{update.ReleaseNotes}";
        // A manifest without a download URL shows its notes but cannot be downloaded.
        DownloadButton.IsEnabled = !string.IsNullOrEmpty(update.DownloadUrl);
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        var downloadUrl = CurrentApp.PendingUpdate?.DownloadUrl;
        // Checked again on click, because PendingUpdate is read afresh from the App.
        if (string.IsNullOrEmpty(downloadUrl)) return;

        // The manifest gives a path such as /releases/CyneFen-1.2.0.zip on the update server.
        var url = downloadUrl.Contains("://")
            ? downloadUrl
            : $"{AppSettings.UpdateServerUrl.TrimEnd('/')}/{downloadUrl.TrimStart('/')}";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A failure to launch the shell is reported in a dialog instead of escaping the click
            // handler.
            MessageBox.Show($"브라우저를 열 수 없습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        // Opened modally and owned by this window, so it stays above it until closed.
        new LicenseDialog { Owner = this }.ShowDialog();
    }
}
