/*
 * Zeroes a profile's used-page count when a new local day, Monday-based week or calendar month has
 * started since its last reset, and stamps the reset time in UTC. Manual profiles never reset. The
 * state is changed in place, and the caller must persist it.
 */
namespace CyleVel.Service;

internal static class AutomaticResetPolicy
{
    public static bool ApplyIfNeeded(
        LimiterConfig config,
        LimiterState state,
        DateTimeOffset now)
    {
        if (config.ResetPeriod == ResetPeriod.Manual)
        {
            return false;
        }

        var currentLocalTime = now.ToLocalTime();
        var lastResetLocalTime = state.LastResetUtc.ToLocalTime();

        var shouldReset = config.ResetPeriod switch
        {
            ResetPeriod.Daily =>
                lastResetLocalTime.Date < currentLocalTime.Date,

            ResetPeriod.Weekly =>
                GetStartOfWeek(lastResetLocalTime.Date)
                    < GetStartOfWeek(currentLocalTime.Date),

            ResetPeriod.Monthly =>
                lastResetLocalTime.Year != currentLocalTime.Year ||
                lastResetLocalTime.Month != currentLocalTime.Month,

            _ => false
        };

        if (!shouldReset)
        {
            return false;
        }

        state.UsedPages = 0;
        state.LastResetUtc = now.ToUniversalTime();

        return true;
    }

    private static DateTime GetStartOfWeek(DateTime date)
    {
        const int firstDayOfWeek = (int)DayOfWeek.Monday;

        // Sunday is 0, so (0 - 1 + 7) % 7 = 6, which steps back to Monday; Wednesday gives 2.
        // Adding 7 keeps the value non-negative.
        var daysSinceFirstDayOfWeek =
            ((int)date.DayOfWeek - firstDayOfWeek + 7) % 7;

        return date.AddDays(-daysSinceFirstDayOfWeek).Date;
    }
}
