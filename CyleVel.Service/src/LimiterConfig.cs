/*
 * Per-profile settings. ResetPeriod drives automatic resets, and MaxPages must be non-negative to
 * be saved.
 */
namespace CyleVel.Service;

public class LimiterConfig
{
    public int SchemaVersion { get; set; } = 2;

    public bool IsEnabled { get; set; }

    public long MaxPages { get; set; }

    public ResetPeriod ResetPeriod { get; set; }

    public bool BlockWhenPageCountUnknown { get; set; }
}
