namespace CyleVel.Licensing;

/// <summary>
/// Outcome of a licence check; Payload is set only for a valid licence.
/// </summary>
public sealed record LicenseValidationResult(bool IsValid, string Message, LicensePayload? Payload)
{
    public static LicenseValidationResult Invalid(string message) => new(false, message, null);
}

/// <summary>
/// The signed part of a licence. A null ExpiresUtc means the licence never expires.
/// </summary>
public sealed class LicensePayload
{
    public string Customer { get; set; } = string.Empty;

    public DateTimeOffset? ExpiresUtc { get; set; }
}
