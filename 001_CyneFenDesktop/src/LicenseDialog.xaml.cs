/*
 * Dialog that shows this machine's ID and its license or trial state, and installs a license file.
 * On load it fills in the machine ID, then the status from ValidateLicenseOrTrial. Browsing reads
 * the chosen file and compares its normalized machine ID with the current one, warning on a
 * mismatch. It then installs the file, re-validates, refreshes the status and offers a restart.
 * LicenseApplied records a successful install and becomes the DialogResult when the close button
 * is used.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using CyneFen.Licensing;
using Microsoft.Win32;

namespace CyneFen.Desktop
{
    /// <summary>
    /// 라이선스 관리 다이얼로그
    /// </summary>
    public partial class LicenseDialog : Window
    {
        /// <summary>
        /// Created with a null argument and shared by every handler in the dialog.
        /// </summary>
        private readonly LicenseManager _licenseManager;

        /// <summary>
        /// Set to true only after post-install validation succeeds; nothing resets it to false.
        /// </summary>
        public bool LicenseApplied { get; private set; }

        public LicenseDialog()
        {
            InitializeComponent();
            _licenseManager = new LicenseManager(null);

            // Status loading waits for Loaded, so the window and its resources are in place before
            // the FindResource lookups.
            Loaded += LicenseDialog_Loaded;
        }

        private void LicenseDialog_Loaded(object sender, RoutedEventArgs e)
        {
            LoadMachineId();
            LoadLicenseStatus();
        }

        private void LoadMachineId()
        {
            try
            {
                var machineId = _licenseManager.GetFormattedMachineId();
                MachineIdTextBox.Text = machineId;
            }
            catch (Exception ex)
            {
                // On failure the text box holds the error text, which the copy button would then
                // copy.
                MachineIdTextBox.Text = $"오류: {ex.Message}";
            }
        }

        private void LoadLicenseStatus()
        {
            try
            {
                // Branch order: a valid trial or full license first, then an expired trial, then
                // anything else; result.Message is shown only in that last case.
                var result = _licenseManager.ValidateLicenseOrTrial();

                if (result.IsValid)
                {
                    if (result.IsTrial)
                    {
                        // The brushes come from resources named WarningColor, SuccessColor and
                        // ErrorColor; FindResource throws if a key is missing.
                        StatusIndicator.Fill = (Brush)FindResource("WarningColor");
                        StatusText.Text = "체험판 사용 중";
                        LicenseInfoText.Text = $"남은 기간: {result.TrialDaysRemaining}일\n체험판 기간이 종료되면 라이선스가 필요합니다.";
                    }
                    else
                    {
                        StatusIndicator.Fill = (Brush)FindResource("SuccessColor");
                        StatusText.Text = "정식 라이선스";
                        var license = result.License;
                        // A valid non-trial result can carry no License object; a generic line is
                        // shown then.
                        if (license != null)
                        {
                            LicenseInfoText.Text = $"고객명: {license.CustomerName}\n" +
                                                  $"발급일: {license.IssuedAt:yyyy-MM-dd}\n" +
                                                  $"라이선스 ID: {license.LicenseId}";
                        }
                        else
                        {
                            LicenseInfoText.Text = "라이선스가 유효합니다.";
                        }
                    }
                }
                else if (result.IsTrialExpired)
                {
                    StatusIndicator.Fill = (Brush)FindResource("ErrorColor");
                    StatusText.Text = "체험판 만료";
                    LicenseInfoText.Text = "체험판 기간이 만료되었습니다.\n라이선스를 구입하여 적용해주세요.";
                }
                else
                {
                    StatusIndicator.Fill = (Brush)FindResource("ErrorColor");
                    StatusText.Text = "라이선스 없음";
                    LicenseInfoText.Text = result.Message;
                }
            }
            catch (Exception ex)
            {
                StatusIndicator.Fill = (Brush)FindResource("ErrorColor");
                StatusText.Text = "상태 확인 실패";
                LicenseInfoText.Text = ex.Message;
            }
        }

        private void CopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies whatever the text box holds; a clipboard exception is reported rather
                // than thrown.
                Clipboard.SetText(MachineIdTextBox.Text);
                MessageBox.Show("Machine ID가 클립보드에 복사되었습니다.",
                    "복사 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"복사 실패: {ex.Message}",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BrowseLicense_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "라이선스 파일 (*.dat)|*.dat|모든 파일 (*.*)|*.*",
                Title = "라이선스 파일 선택",
                DefaultExt = ".dat"
            };

            // ShowDialog returns a nullable bool; only an explicit true proceeds, so cancelling
            // changes nothing.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // 라이선스 파일을 읽어서 Machine ID 확인
                    var licenseData = _licenseManager.ReadLicenseInfo(dialog.FileName);
                    // A null result is treated as an invalid file; exceptions while reading reach
                    // the outer catch.
                    if (licenseData == null)
                    {
                        MessageBox.Show("유효하지 않은 라이선스 파일입니다.",
                            "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // 현재 Machine ID와 비교
                    var currentMachineId = _licenseManager.GetCurrentMachineId();
                    // Dashes are removed from the license's ID, so "ab-12-cd" becomes "AB12CD".
                    // The current ID is used as returned, and the comparison ignores case.
                    var licenseMachineId = licenseData.MachineId.Replace("-", "").ToUpperInvariant();

                    if (!string.Equals(currentMachineId, licenseMachineId, StringComparison.OrdinalIgnoreCase))
                    {
                        var result = MessageBox.Show(
                            $"이 라이선스는 다른 시스템용으로 발급되었습니다.\n\n" +
                            $"라이선스 Machine ID: {licenseData.MachineId}\n" +
                            $"현재 Machine ID: {currentMachineId}\n\n" +
                            $"그래도 적용하시겠습니까?",
                            "Machine ID 불일치",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // A mismatch does not block installation; answering Yes continues with the
                        // foreign license.
                        if (result != MessageBoxResult.Yes) return;
                    }

                    // 라이선스 설치
                    _licenseManager.InstallLicense(dialog.FileName);

                    // 재검증
                    var validationResult = _licenseManager.ValidateLicense();
                    // Uses ValidateLicense rather than the trial-aware call, so a running trial
                    // does not count as an applied license.
                    if (validationResult.IsValid)
                    {
                        LicenseApplied = true;
                        MessageBox.Show(
                            $"라이선스가 성공적으로 적용되었습니다.\n\n" +
                            $"고객명: {licenseData.CustomerName}\n" +
                            $"발급일: {licenseData.IssuedAt:yyyy-MM-dd}",
                            "라이선스 적용 완료",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        // Refreshes the on-screen status before the restart prompt, so it is
                        // current even if the user declines.
                        LoadLicenseStatus();

                        // 프로그램 재시작 안내
                        var restartResult = MessageBox.Show(
                            "라이선스 변경을 완전히 적용하려면 프로그램을 재시작해야 합니다.\n\n" +
                            "지금 재시작하시겠습니까?",
                            "재시작 필요",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (restartResult == MessageBoxResult.Yes)
                        {
                            RestartApplication();
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            $"라이선스 적용 실패: {validationResult.Message}",
                            "오류",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"라이선스 적용 중 오류 발생: {ex.Message}",
                        "오류",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// The new process is started before shutdown. If Process.Start throws, Shutdown is never
        /// reached and the error is shown. An empty ProcessPath does nothing without a message.
        /// </summary>
        private void RestartApplication()
        {
            try
            {
                // 현재 실행 파일 경로
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    // 새 인스턴스 시작
                    Process.Start(exePath);
                    // 현재 프로세스 종료
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"재시작 실패: {ex.Message}\n수동으로 프로그램을 재시작해주세요.",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // True only if a license was applied during this dialog session. DialogResult can only
            // be set on a window shown with ShowDialog.
            DialogResult = LicenseApplied;
            Close();
        }
    }
}
