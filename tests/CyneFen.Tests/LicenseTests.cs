/*
 * Tests licensing in two layers. LicenseService keeps license.dat and trial.dat in the application
 * base folder, while LicenseManager works on the folder it is given. A new installation is valid
 * as a 30-day trial. A trial started 31 days ago has expired. A licence whose signature does not
 * verify, or a key that is not a licence, is refused with a message in the status.
 */
using System.Globalization;
using System.Text;
using CyneFen.Infrastructure.Services;
using CyneFen.Licensing;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyneFen.Tests;

public class LicenseTests
{
    /// <summary>
    /// A licence in the expected JSON shape whose signature the verification refuses, as the tests
    /// assert.
    /// </summary>
    private const string ForgedLicense = """
        {"LicenseId":"L-1","CustomerName":"ACME","MachineId":"0000-0000-0000-0000","IssuedAt":"2026-01-01T00:00:00Z","Signature":"AAAA"}
        """;

    private static LicenseService NewInstallation()
    {
        // Removing both files makes the next LicenseService see a new installation. File.Delete
        // does not throw when a file is missing.
        foreach (var file in new[] { "license.dat", "trial.dat" })
        {
            File.Delete(Path.Combine(AppContext.BaseDirectory, file));
        }
        return new LicenseService(NullLogger<LicenseService>.Instance);
    }

    [Fact]
    public void NewInstallationIsAThirtyDayTrial()
    {
        var status = NewInstallation().GetLicenseStatus();

        Assert.True(status.IsValid);
        Assert.True(status.IsTrial);
        Assert.False(status.IsTrialExpired);
        Assert.Equal(30, status.TrialDaysRemaining);
        // The hardware id has 16 characters; the formatted id is the same text with dashes added.
        Assert.Equal(16, status.HardwareId.Length);
        Assert.Equal(status.HardwareId, status.FormattedHardwareId.Replace("-", ""));
    }

    [Fact]
    public void TrialExpiresAfterThirtyDays()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The trial start is written 31 days back in round-trip "O" format, one day past the
        // 30-day trial.
        File.WriteAllText(Path.Combine(folder, "trial.dat"), DateTime.UtcNow.AddDays(-31).ToString("O", CultureInfo.InvariantCulture));

        var result = new LicenseManager(folder).ValidateLicenseOrTrial();

        Assert.False(result.IsValid);
        Assert.True(result.IsTrial);
        Assert.True(result.IsTrialExpired);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LicenceWithABadSignatureIsRefused()
    {
        var service = NewInstallation();

        // The same forged text as a file is refused, and the status then turns invalid.
        Assert.False(service.ActivateLicenseFromFile(Encoding.UTF8.GetBytes(ForgedLicense)));

        var status = service.GetLicenseStatus();
        Assert.False(status.IsValid);
        Assert.Equal("라이선스 서명이 올바르지 않습니다.", status.Message);
        Assert.False(service.IsFeatureEnabled("any"));
    }

    [Fact]
    public void KeyThatIsNoLicenceIsRefused()
    {
        var service = NewInstallation();

        // A key that is not base64 is refused, but the status stays valid, so the running trial is
        // left untouched.
        Assert.False(service.ActivateLicense("not base64!"));
        Assert.True(service.GetLicenseStatus().IsValid);

        // Valid base64 that decodes to something other than a licence is refused and does make the
        // status invalid, unlike the key above.
        Assert.False(service.ActivateLicense(Convert.ToBase64String("hello"u8.ToArray())));
        var status = service.GetLicenseStatus();
        Assert.False(status.IsValid);
        Assert.Equal("라이선스 파일을 읽을 수 없습니다.", status.Message);
    }

    [Fact]
    public void LicenceFileIsReadButNeverPassesWithoutTheMakersSignature()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "customer.dat");
        File.WriteAllText(path, ForgedLicense);
        var manager = new LicenseManager(folder);

        // ReadLicenseInfo only parses the file, without checking the signature, and gives null for
        // a file that does not exist.
        Assert.Equal("ACME", manager.ReadLicenseInfo(path)?.CustomerName);
        Assert.Null(manager.ReadLicenseInfo(Path.Combine(folder, "missing.dat")));
        // Before anything is installed, validation reports that no licence file exists.
        Assert.Equal("라이선스 파일이 없습니다.", manager.ValidateLicense().Message);
        manager.InstallLicense(path);
        // Even once installed in the folder, the forged licence does not validate.
        Assert.False(manager.ValidateLicense().IsValid);
        // With no valid licence, ValidateLicenseOrTrial falls back to the trial.
        Assert.True(manager.ValidateLicenseOrTrial().IsTrial);
        Directory.Delete(folder, true);
    }
}
