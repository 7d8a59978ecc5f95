/*
 * Per-profile print-limit settings: an enable flag, a page cap, a reset period and blocking when
 * the page count is unknown.
 */
namespace CyleVel.Admin;

internal sealed class LimiterConfig
{
    public int SchemaVersion { get; set; } = 2;
    public bool IsEnabled { get; set; }
    public long MaxPages { get; set; }
    public ResetPeriod ResetPeriod { get; set; }
    public bool BlockWhenPageCountUnknown { get; set; }
}
