/*
 * Per-profile page counter and the UTC time of its last reset.
 */
namespace CyleVel.Service;

public class LimiterState
{
    public int SchemaVersion { get; set; } = 1;

    public long UsedPages { get; set; }

    public DateTimeOffset LastResetUtc { get; set; }
}
