/*
 * Declares licensing: a raw and formatted hardware id, status, activation from a key or raw bytes,
 * feature checks and a PLC connection limit.
 */
using CyneFen.Shared.DTOs;

namespace CyneFen.Infrastructure.Services;

public interface ILicenseService
{
    string GetHardwareId();
    string GetFormattedHardwareId();
    LicenseStatusDto GetLicenseStatus();
    bool ActivateLicense(string licenseKey);
    bool ActivateLicenseFromFile(byte[] licenseData);
    bool IsFeatureEnabled(string featureName);
    int GetMaxPlcConnections();
}
