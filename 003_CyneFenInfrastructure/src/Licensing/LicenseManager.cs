using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyneFen.Licensing;

/// <summary>
/// 라이선스 관리. A licence file is JSON (LicenseId, CustomerName, MachineId, IssuedAt, Signature)
/// signed by the maker with RSA-SHA256 and bound to one machine ID; without a valid licence the
/// program runs as a 30-day trial counted from the first check. The licence and the trial record
/// sit in the folder given to the constructor, or beside the program.
/// </summary>
public class LicenseManager
{
    private const int TrialDays = 30;
    private const string LicenseFileName = "license.dat";
    private const string TrialFileName = "trial.dat";

    /// <summary>
    /// The maker's public key (SubjectPublicKeyInfo, DER, base64); its private key is not part of
    /// this program.
    /// </summary>
    private const string PublicKey =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwZTZ/rWPFf4wnYFHUVDQVaUT640ep8dGvS/GXTms38MhBHXZ" +
        "yh+s83aeH7/biAzUzAvuyUXOOYVTD12RyKmbuyV6doHBgYjX2drirH2HPkmTF+guPWYO5CwOkjiEVBHLcr7JNioNQNGv" +
        "8eWsqpNUV2XDhqPuNSZj2zClBvp1HC/b+Yn2ZE07crnRsd44G+4om+dQ7Ao83BUJcsEhUXYN1HzfsL9gL3W4eqVofNW9" +
        "LdnuOL/thHA4o/6nyHo1oy8h2jHVNbWD/NK15d6hi2Z/HQLa3kEkwbbxo3QxzlHDJwAFa5hcGicKROR3ZwTlxp0JwyTH" +
        "YqJ6SAvLKfjkZ0JrZwIDAQAB";

    private readonly string _folder;

    public LicenseManager(string? folder = null)
    {
        _folder = folder ?? AppContext.BaseDirectory;
    }

    private string LicensePath => Path.Combine(_folder, LicenseFileName);
    private string TrialPath => Path.Combine(_folder, TrialFileName);

    /// <summary>
    /// 16 upper-case hex digits derived from this machine, without dashes.
    /// </summary>
    public string GetCurrentMachineId()
    {
        var source = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Platform}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return Convert.ToHexString(hash, 0, 8);
    }

    /// <summary>
    /// The machine ID in groups of four, e.g. 1A2B-3C4D-5E6F-7A8B.
    /// </summary>
    public string GetFormattedMachineId()
    {
        return string.Join("-", GetCurrentMachineId().Chunk(4).Select(c => new string(c)));
    }

    public void InstallLicense(string filePath)
    {
        File.Copy(filePath, LicensePath, true);
    }

    public void InstallLicenseFromBytes(byte[] licenseData)
    {
        File.WriteAllBytes(LicensePath, licenseData);
    }

    /// <summary>
    /// Returns null when the file cannot be read as a licence.
    /// </summary>
    public LicenseInfo? ReadLicenseInfo(string filePath)
    {
        return ReadLicenseFile(filePath)?.ToInfo();
    }

    public LicenseValidationResult ValidateLicense()
    {
        if (!File.Exists(LicensePath))
        {
            return Invalid("라이선스 파일이 없습니다.");
        }

        var file = ReadLicenseFile(LicensePath);
        if (file == null)
        {
            return Invalid("라이선스 파일을 읽을 수 없습니다.");
        }

        if (!HasValidSignature(file))
        {
            return Invalid("라이선스 서명이 올바르지 않습니다.");
        }

        var license = file.ToInfo();
        if (!string.Equals(license.MachineId.Replace("-", ""), GetCurrentMachineId(), StringComparison.OrdinalIgnoreCase))
        {
            return Invalid("이 라이선스는 다른 시스템용으로 발급되었습니다.");
        }

        return new LicenseValidationResult
        {
            IsValid = true,
            Message = "라이선스가 유효합니다.",
            License = license
        };
    }

    /// <summary>
    /// A valid licence, else the trial: valid for 30 days from the first check, then expired.
    /// </summary>
    public LicenseValidationResult ValidateLicenseOrTrial()
    {
        var licenseResult = ValidateLicense();
        if (licenseResult.IsValid)
        {
            return licenseResult;
        }

        var daysRemaining = TrialDays - (DateTime.UtcNow - GetTrialStart()).Days;
        if (daysRemaining > 0)
        {
            return new LicenseValidationResult
            {
                IsValid = true,
                IsTrial = true,
                TrialDaysRemaining = daysRemaining,
                Message = $"체험판 사용 중입니다. 남은 기간: {daysRemaining}일"
            };
        }

        return new LicenseValidationResult
        {
            IsTrial = true,
            IsTrialExpired = true,
            Message = "체험판 기간이 만료되었습니다. 라이선스가 필요합니다."
        };
    }

    /// <summary>
    /// The trial starts at the first check, which writes the trial record.
    /// </summary>
    private DateTime GetTrialStart()
    {
        if (File.Exists(TrialPath) &&
            DateTime.TryParse(File.ReadAllText(TrialPath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start))
        {
            return start;
        }

        start = DateTime.UtcNow;
        File.WriteAllText(TrialPath, start.ToString("O", CultureInfo.InvariantCulture));
        return start;
    }

    private static LicenseValidationResult Invalid(string message)
    {
        return new LicenseValidationResult { IsValid = false, Message = message };
    }

    private static LicenseFile? ReadLicenseFile(string filePath)
    {
        try
        {
            var file = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllBytes(filePath));
            return string.IsNullOrEmpty(file?.MachineId) || string.IsNullOrEmpty(file.Signature) ? null : file;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool HasValidSignature(LicenseFile file)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(file.SignedText()), Convert.FromBase64String(file.Signature!),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The file as stored; the signature covers the four licence fields, one per line, the date
    /// in round-trip form.
    /// </summary>
    private class LicenseFile
    {
        public string LicenseId { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public DateTime IssuedAt { get; set; }
        public string? Signature { get; set; }

        public string SignedText() =>
            string.Join("\n", LicenseId, CustomerName, MachineId, IssuedAt.ToString("O", CultureInfo.InvariantCulture));

        public LicenseInfo ToInfo() => new()
        {
            LicenseId = LicenseId,
            CustomerName = CustomerName,
            MachineId = MachineId,
            IssuedAt = IssuedAt
        };
    }
}
