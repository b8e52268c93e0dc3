using CyneFen.Licensing;
using CyneFen.Shared.DTOs;
using Microsoft.Extensions.Logging;

namespace CyneFen.Infrastructure.Services;

/// <summary>
/// 라이선스 서비스 구현
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly ILogger<LicenseService> _logger;
    private readonly LicenseManager _licenseManager;
    private LicenseValidationResult? _cachedResult;

    public LicenseService(ILogger<LicenseService> logger)
    {
        _logger = logger;
        _licenseManager = new LicenseManager();
        // Validation runs once at construction; later calls use the cached result until activation
        // replaces it.
        ValidateAndCacheLicense();
    }

    /// <summary>
    /// 하드웨어 ID 조회
    /// </summary>
    public string GetHardwareId()
    {
        return _licenseManager.GetCurrentMachineId();
    }

    /// <summary>
    /// 포맷된 하드웨어 ID 조회
    /// </summary>
    public string GetFormattedHardwareId()
    {
        return _licenseManager.GetFormattedMachineId();
    }

    /// <summary>
    /// 라이선스 상태 조회
    /// </summary>
    public LicenseStatusDto GetLicenseStatus()
    {
        var status = new LicenseStatusDto
        {
            HardwareId = GetHardwareId(),
            FormattedHardwareId = GetFormattedHardwareId(),
            IsValid = false,
            MaxPlcConnections = 1, // 기본값
            Features = new List<string>()
        };

        // 캐시된 결과가 없으면 다시 검증
        if (_cachedResult == null)
        {
            // Kept as a guard, though ValidateAndCacheLicense always sets a result, even on
            // exceptions.
            ValidateAndCacheLicense();
        }

        if (_cachedResult == null)
        {
            status.Message = "라이선스가 활성화되지 않았습니다.";
            return status;
        }

        status.IsValid = _cachedResult.IsValid;
        status.Message = _cachedResult.Message;

        // 체험판 정보 설정
        status.IsTrial = _cachedResult.IsTrial;
        status.TrialDaysRemaining = _cachedResult.TrialDaysRemaining;
        status.IsTrialExpired = _cachedResult.IsTrialExpired;

        // 체험판인 경우
        if (_cachedResult.IsTrial)
        {
            // 체험판(유효): 무제한 연결 허용
            // 체험판(만료): 연결 차단 (0)
            status.MaxPlcConnections = _cachedResult.IsValid ? 999 : 0;
        }
        else
        {
            // 정식 라이선스
            var license = _cachedResult.License;
            if (license != null)
            {
                status.CustomerName = license.CustomerName;
                status.IssuedAt = license.IssuedAt;
                status.LicenseId = license.LicenseId;
                // 999 is the value reported for a licensed install, with no per-license limit read
                // here.
                status.MaxPlcConnections = 999; // 현재 라이선스 구조에서는 제한 없음
            }
        }

        return status;
    }

    /// <summary>
    /// 라이선스 활성화
    /// </summary>
    public bool ActivateLicense(string licenseKey)
    {
        try
        {
            // Base64 문자열을 바이트 배열로 변환 후 설치
            var licenseData = Convert.FromBase64String(licenseKey);
            // Invalid Base64 throws FormatException, caught below and returned as false.
            return ActivateLicenseFromFile(licenseData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "라이선스 활성화 중 오류 발생");
            return false;
        }
    }

    /// <summary>
    /// 라이선스 파일로 활성화
    /// </summary>
    public bool ActivateLicenseFromFile(byte[] licenseData)
    {
        try
        {
            // 라이선스 설치
            _licenseManager.InstallLicenseFromBytes(licenseData);

            // 검증 및 캐시
            var result = _licenseManager.ValidateLicense();
            // Cached even when invalid, so status calls show the failure message and not the
            // previous state.
            _cachedResult = result;

            if (result.IsValid)
            {
                _logger.LogInformation("라이선스 활성화 성공. 고객: {CustomerName}",
                    result.License?.CustomerName);
                return true;
            }
            else
            {
                _logger.LogWarning("라이선스 검증 실패: {Message}", result.Message);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "라이선스 파일 설치 중 오류 발생");
            return false;
        }
    }

    /// <summary>
    /// 기능 사용 가능 여부 확인
    /// </summary>
    public bool IsFeatureEnabled(string featureName)
    {
        // 캐시된 결과가 없으면 다시 검증
        if (_cachedResult == null)
        {
            ValidateAndCacheLicense();
        }

        // 현재 라이선스 구조에서는 유효한 라이선스면 모든 기능 사용 가능
        return _cachedResult?.IsValid ?? false;
    }

    /// <summary>
    /// 최대 PLC 연결 수 조회
    /// </summary>
    public int GetMaxPlcConnections()
    {
        // 캐시된 결과가 없으면 다시 검증
        if (_cachedResult == null)
        {
            ValidateAndCacheLicense();
        }

        if (!(_cachedResult?.IsValid ?? false))
        {
            // Unlike GetLicenseStatus, an invalid or expired trial still gets 1 connection here,
            // not 0.
            return 1; // 유효하지 않으면 최소 1개만 허용
        }

        // 현재 라이선스 구조에서는 제한 없음 (999)
        return 999;
    }

    /// <summary>
    /// 라이선스 검증 및 캐시
    /// </summary>
    private void ValidateAndCacheLicense()
    {
        try
        {
            // Falls back to trial status when no license is installed.
            _cachedResult = _licenseManager.ValidateLicenseOrTrial();

            if (_cachedResult.IsValid)
            {
                if (_cachedResult.IsTrial)
                {
                    _logger.LogInformation("체험판 사용 중. 남은 기간: {Days}일",
                        _cachedResult.TrialDaysRemaining);
                }
                else
                {
                    _logger.LogInformation("라이선스 검증 완료. 고객: {CustomerName}",
                        _cachedResult.License?.CustomerName);
                }
            }
            else
            {
                _logger.LogWarning("라이선스 검증 실패: {Message}", _cachedResult.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "라이선스 검증 중 오류 발생");
            // A failed validation is still cached, so callers do not re-validate on every call.
            _cachedResult = new LicenseValidationResult
            {
                IsValid = false,
                Message = "라이선스 검증 중 오류 발생: " + ex.Message
            };
        }
    }
}
