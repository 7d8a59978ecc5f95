/*
 * Counts pages used since LastResetUtc, which defaults to the moment of construction in UTC.
 */
namespace CyleVel.Admin;

internal sealed class LimiterState
{
    public int SchemaVersion { get; set; } = 1;
    public long UsedPages { get; set; }
    public DateTimeOffset LastResetUtc { get; set; } = DateTimeOffset.UtcNow;
}
