namespace CyneFen.Licensing;

/// <summary>
/// The licence a licence file holds: who it is for, which machine it binds to and when it was
/// issued.
/// </summary>
public class LicenseInfo
{
    public string LicenseId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; }
}

public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool IsTrial { get; set; }
    public int TrialDaysRemaining { get; set; }
    public bool IsTrialExpired { get; set; }
    public LicenseInfo? License { get; set; }
}
